/*
 * Keeps a local screenshot gallery and draws it as an IMGUI panel, alongside the UI state fields
 * the rest of KingdomUI reads and a scorer for model search. OpenGallery switches the shared panel
 * field to Gallery and remembers the one it replaced. The first load reads the JSON index from
 * persistent storage once, and every later change edits that in-memory list and rewrites the whole
 * file. The capture coroutine waits for the frame to finish rendering, writes a full PNG and a
 * thumbnail PNG, inserts the photo at the front of the list and hands both textures to the cache
 * that the drawing code reads by photo id. Comment, feedback, download and share actions all work
 * on the photo currently selected in the grid.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TorreTor.World;
using TorreTor.Social;
using TorreTor.Economy;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UIElements;

namespace TorreTor.UI
{
    public sealed partial class KingdomUI : MonoBehaviour
    {
        // The gallery is local-first. It stores full PNG screenshots, small PNG thumbnails and a
        // JSON index in persistent storage so they survive play sessions.
        private GalleryStore galleryStore;
        /// <summary>
        /// The photo shown in the preview pane and acted on by the comment, feedback, download and
        /// share buttons. When it is null, the draw shows a prompt and no buttons.
        /// </summary>
        private GalleryPhoto selectedGalleryPhoto;
        private Vector2 galleryGridScroll;
        /// <summary>
        /// Set for the whole capture coroutine. It greys out both capture buttons and makes a
        /// second start return at once.
        /// </summary>
        private bool galleryCaptureBusy;
        /// <summary>
        /// Edited text for the selected photo's comment. It reaches the photo and the index file
        /// only through SAVE COMMENT or SEND FEEDBACK, so switching photos drops unsaved edits.
        /// </summary>
        private string galleryCommentDraft = "";
        // Loaded gallery textures by "thumb:<id>" and "full:<id>" (LoadGalleryTexture).
        private readonly Dictionary<string, Texture2D> galleryTextures = new Dictionary<string, Texture2D>();
        private Vector2 modelBrowserScroll;
        private Texture2D aiModelPreview;
        private bool aiModelGenerating;
        private AiTopologyMode ck3dTopology = AiTopologyMode.Quads;
        private Texture2D aiDesignPreview;
        private bool aiDesignGenerating;
        // Text that IMGUI fields edit starts as "", never null: the draws call string methods
        // on it (Trim, IndexOf, ToUpperInvariant) without checking.
        private string modelBrowserSearch = "", modelBrowserCategory = "All";
        private string aiModelPrompt = "", aiModelStatus = "", aiModelImagePath = "";
        // The CK 3D AI form starts on the first house style, the middle detail level and a
        // polygon target inside the 50..50,000 that GenerateNativeCrystalAsset accepts.
        private string ck3dStyle = "Crystal Fantasy", ck3dPolygonText = "2000";
        private int ck3dComplexity = 2;
        private bool ck3dUnwrapUvs = true;
        private readonly List<string> ck3dRecentJobs = new List<string>();
        private string aiDesignPrompt = "", aiDesignStyle = "Concept Art", aiDesignAspect = "1:1", aiDesignSavedPath = "", aiDesignStatus = "";
        // 3D text starts at Add3DText's own defaults.
        private string text3DValue = "";
        private float text3DSize = 5f, text3DDepth = 0.18f;
        private VisualElement helpPanelRoot;
        private VisualElement learningPanelRoot;
        private bool infoPanelsReady;
        private bool infoPanelsAttempted;
        private VisualElement worldsPanelRoot;
        private VisualElement worldsPanelContainer;
        private TextField worldsNameField;
        private VisualElement worldsListContainer;
        private Label worldsEmptyLabel;
        private bool worldsPanelReady;
        private bool worldsPanelAttempted;
        private string deleteArmedWorldIdToolkit;
        private VisualElement worldsFloatingHost;
        private VisualElement worldsFloatingContent;
        private bool worldsPanelFloating;
        private bool worldsFloatingDragging;
        private Vector2 worldsFloatingDragOffset;
        private string newWorldName = "";
        // Starts dirty so the list is built the first time the panel shows: the marker below
        // starts as Worlds, the opening panel, so it alone would not force that.
        private bool worldsListDirty = true;
        private Panel lastRefreshedWorldsPanelFor;
        private UIDocument toolkitDocument;
        private VisualElement toolkitRoot;
        private VisualElement tooltipBox;
        private Label tooltipLabel;
        private string imguiTooltipText;
        private VisualElement imguiTooltipAnchor;
        private Label worldNameLabel;
        private Label crystalsLabel;
        private Button undoButton;
        private Button redoButton;
        private Button playModeButton;
        private Button notificationsButton;
        private Button adminButton;
        private Button musicButton;
        private Button themeButton;
        private Button giftCardButton;
        private bool toolkitChromeReady;
        private StyleSheet activeThemeStyleSheet;
        private bool toolkitChromeAttempted;
        // The toolkit nav buttons by panel, so RefreshToolkitChrome can mark the open one.
        private readonly Dictionary<Panel, Button> navButtons = new Dictionary<Panel, Button>();
        private const int CurrentStyleVersion = 16;
        private const float NavigationWidth = 156f;
        private const float LeftPanelShift = 92f;
        private const float IslandOverlayWidth = 620f;
        /// <summary>
        /// Besides the island overlay, the gallery layout reuses this 44-pixel value to offset its
        /// scroll view and to trim its subtitle width.
        /// </summary>
        private const float IslandOverlayHeight = 44f;
        private const float IslandOverlayY = 74f;
        private SandboxController sandbox;
        private RelayMultiplayerService multiplayer;
        private AdminAnalyticsService analytics;
        // Made in Awake, which says why.
        private LocalAccountService accounts;
        private LocalSocialService social;
        private CrystalWallet wallet;
        private NotificationCenter notifications;
        private AvatarSaveService avatarSaves;
        private Panel panel;
        /// <summary>
        /// The panel to return to when the Gallery closes. OpenGallery sets it just before
        /// switching.
        /// </summary>
        private Panel previousPanel;
        private FeedbackMessage selectedFeedback;
        private string editingPollId;
        private PollType pollTypeSelection = PollType.MultipleChoice;
        private Poll selectedAdminPoll;
        private Vector2 pollsScroll;
        private PlayerAccount selectedAdminUser;
        private string deleteArmedUsername;
        private string adminUserSearch = "", adminBanReason = "", adminDirectText = "", adminReply = "", crystalValueText = "", costRateText = "";
        // The poll form also goes back to these values after each create or update.
        private string pollQuestionText = "", pollOption1 = "", pollOption2 = "", pollOption3 = "", pollOption4 = "", pollRatingMaxText = "5";
        private bool showPassword;
        private bool showConfirmPassword;
        private bool securitySignupOpen;
        private bool passwordRecoveryOpen;
        private bool recoveryQuestionsLoaded;
        private string[] recoveryQuestions;
        private string authUsername = "", authDisplayName = "", authEmail = "", authPassword = "", authConfirm = "", authError = "";
        private string recoveryUsername = "", recoveryPassword = "", recoveryConfirm = "", recoveryMessage = "";
        // Each of the three sign-up questions cycles through these choices. The picks start on
        // three different ones, because SignUp refuses a repeated question.
        private readonly string[] securityQuestionChoices =
        {
            "What was the name of your first pet?", "In which city were you born?", "What is your favorite food?",
            "What was the name of your first school?", "What is your favorite book?", "What street did you grow up on?"
        };
        /// <summary>
        /// Positions in securityQuestionChoices, one for each of the three sign-up questions.
        /// </summary>
        private readonly int[] securityQuestionIndices = { 0, 1, 2 };
        /// <summary>
        /// Answers typed for the three picked questions, in the same order as the indices above.
        /// </summary>
        private readonly string[] securityAnswers = { "", "", "" };
        private ForumTopic selectedForumTopic;
        private string friendSearch = "", directText = "", forumReply = "", forumSearch = "", newTopicTitle = "", communityText = "";
        private string sessionAddress = "", sessionText = "", feedbackSubject = "", feedbackText = "";
        private Vector2 environmentScroll;
        private int explorePage;
        private bool publishFormOpen;
        private bool exploreCloudTab;
        private bool cloudSignUpMode;
        private bool cloudBusy;
        private bool cloudWorldsLoaded;
        private string cloudUsername = "", cloudPassword = "", cloudConfirm = "", cloudAuthError = "", cloudStatus = "";
        // World thumbnails by world id, null results included (GetWorldThumbnail).
        private readonly Dictionary<string, Texture2D> thumbnailCache = new Dictionary<string, Texture2D>();
        private FriendProfile selectedFriend;
        private SocialTab socialTab;
        private bool signUpMode;
        private bool notificationPanel;
        private bool newTopicMode;
        private float toastUntil;
        private string toast = "";
        private bool hidePlaytestHint;
        private bool hideStatusBar;
        private bool jukeboxPanelOpen;
        private bool bugReportOpen;
        private bool bugReportBusy;
        private string bugTitle = "", bugSteps = "", bugExpected = "", bugReportMessage = "", bugScreenshotPath = "";
        private bool bugIncludeScreenshot;
        private bool aboutModalOpen;
        private bool giftCardModalOpen;
        // $25 starts selected, with the custom field showing it as SelectGiftCardAmount would.
        private decimal giftCardAmount = 25m;
        private string giftCardCustomAmount = "25";
        private bool walletModalOpen;
        private Vector2 walletHistoryScroll;
        private Vector2 cinemaScroll;
        private bool cinemaBusy;
        private int cinemaExportedFrames;
        private readonly List<CinemaWaypoint> cinemaWaypoints = new List<CinemaWaypoint>();
        private string cinemaDurationText = "8";

        private bool colorStudioOpen;
        // Both side panels start open; the carets fold them and the panel buttons reopen them.
        private bool toolPanelOpen = true;
        private bool rightPanelOpen = true;
        private bool statsOverlayOpen;
        private bool hideUIForScreenshot; // captures the world WITHOUT the Kingdom Studio chrome
        private Vector2 chatScroll;
        private Vector2 marketScroll;
        private string storeSearch = "", storeCategory = "Featured";
        // Store thumbnails by resource path, null results included (GetStoreThumbnail).
        private readonly Dictionary<string, Texture2D> storeThumbnailCache = new Dictionary<string, Texture2D>();
        private Vector2 socialScroll;
        private Vector2 helpScroll;
        private Vector2 learningScroll;
        private Vector2 buildScroll;
        private Vector2 cityScroll;
        private Vector2 avatarScroll;
        private Vector2 adminScroll;
        private Vector2 lobbyScroll;
        private Vector2 sceneScroll;
        private string sceneSearch = "";
        private string deleteArmedWorldId;
        private GameBehavior draggingBehavior;
        private bool logicEditorOpen;
        private GameLogicKind? draggingLogicKind;
        private string draggingLogicNodeId;
        private string connectingLogicNodeId;
        private Vector2 logicDragOffset;
        private GameLogicNode editingLogicNode;
        private BuildShape? draggingPrimitive;
        private bool draggingUploadedTexture;
        private string modelPath = "", uploadedTexturePath = "";
        private GUIStyle title;
        private GUIStyle card;
        private GUIStyle small;
        private GUIStyle helpBody;
        private GUIStyle selectedButton;
        private GUIStyle candyCard;
        private GUIStyle candyButton;
        private GUIStyle candySecondaryButton;
        private GUIStyle candyShadow;
        private GUIStyle candyRim;
        private GUIStyle loginField;
        private GUIStyle loginLabel;
        private GUIStyle loginPanel;
        private GUIStyle loginPanelShadow;
        private GUIStyle loginPanelShine;
        private GUIStyle wheelButton;
        private GUIStyle wheelCenter;
        private Texture2D panelTexture;
        private Texture2D cardTexture;
        private Texture2D accentTexture;
        private Texture2D vehicleBubbleTailTexture;
        private Texture2D brandLogo;
        private Texture2D giftCardTexture;
        private Texture2D companyLogoTexture;
        private Texture2D creditFrameTexture;
        private Texture2D creditTitleBarTexture;
        private Texture2D creditBodyTexture;
        private Texture2D cloudTexture;
        private Texture2D cloudShadowTexture;
        private Texture2D skyGradientTexture;
        private Texture2D sunGlowTexture;
        private Texture2D wheelRingTexture;
        private Texture2D[] realisticCloudTextures;
        private Texture2D loginGlassTexture;
        private Texture2D loginRimTexture;
        private Texture2D loginShadowTexture;
        private Texture2D loginShineTexture;
        private Texture2D loginFocusedFieldTexture;
        private Texture2D logoGlowTexture;
        private Texture2D sparkleTexture;
        private Texture2D cloudSpriteSheet;
        private Texture2D skyBackdropTexture;
        private Texture2D logoRaysTexture;
        private Texture2D loginAuraTexture;
        private Texture2D hueWheelTexture;
        private Texture2D svPickerTexture;
        private Texture2D avatarBackdropTexture;
        private Texture2D avatarGlassPanelTexture;
        private Texture2D avatarRailTexture;
        private Texture2D avatarRailSelectedTexture;
        private GUIStyle avatarGlassPanel;
        private GUIStyle avatarRailButton;
        private GUIStyle avatarRailButtonSelected;
        private Texture2D exploreGlassPanelTexture;
        private Texture2D exploreRailTexture;
        private Texture2D exploreRailSelectedTexture;
        private Texture2D exploreBackdropTexture;
        private GUIStyle exploreGlassPanel;
        private GUIStyle exploreRailButton;
        private GUIStyle exploreRailButtonSelected;
        private Color exploreTextColor;
        private Color exploreMutedTextColor;
        private Texture2D avatarLightBackdropTexture;
        private Texture2D avatarPillTexture;
        private GUIStyle avatarPillButton;
        private GUIStyle avatarPillButtonAccent;
        private Texture2D avatarEnvironmentTexture;
        private Texture2D avatarFrostPanelTexture;
        private GUIStyle avatarFrostPanel;
        private float pickerHue;
        private float pickerSaturation = 0.55f;
        private float pickerValue = 1f;
        // The hue svPickerTexture was built for, and the piece the HSV fields were seeded from.
        private float renderedPickerHue;
        private string colorPickerPieceId;
        private bool draggingAvatarPreview;
        private AvatarColorSlot avatarColorSlot = AvatarColorSlot.Hair;
        private AvatarCreatorCategory avatarCategory = AvatarCreatorCategory.Body;
        private bool avatarLooksOpen;
        private Vector2 avatarLooksScroll;
        private bool avatarSpawnsOpen;
        private Vector2 avatarSpawnsScroll;
        private bool avatarFullscreen;
        // The look being edited. LOAD copies a saved look into it field by field, so it always
        // exists; it starts dirty so the first Avatar draw builds the preview.
        private AvatarAppearance avatarDraft = new AvatarAppearance();
        private bool avatarPreviewDirty = true;
        private string newLookName = "";
        private int styleVersion;
        // The theme the IMGUI styles were built for, and every texture they were built from,
        // so EnsureStyles can tell when to rebuild and destroy the old ones.
        private UiTheme styledTheme;
        private readonly List<Texture2D> styleTextures = new List<Texture2D>();
        private float statsFps;
        /// <summary>
        /// All gallery files sit under persistentDataPath/TorreTor/Gallery. Thumbnails and share
        /// copies go in subfolders beside gallery.json, and each property rebuilds its path on
        /// every call.
        /// </summary>
        private static string GalleryFolder => Path.Combine(Application.persistentDataPath, "TorreTor", "Gallery");
        private static string GalleryThumbnailFolder => Path.Combine(GalleryFolder, "Thumbnails");
        private static string GalleryShareFolder => Path.Combine(GalleryFolder, "Shared");
        private static string GalleryIndexPath => Path.Combine(GalleryFolder, "gallery.json");

        /// <summary>Toggles the Gallery as a focused popout, preserving the prior workspace.</summary>
        private void OpenGallery()
        {
            // A second press while the Gallery is open acts as a toggle and closes it.
            if (panel == Panel.Gallery) { CloseGallery(); return; }
            // The right panel is forced open and the index is loaded before the first draw. A
            // capture made earlier may already have loaded it.
            previousPanel = panel; panel = Panel.Gallery; rightPanelOpen = true; EnsureGalleryLoaded();
        }

        private void CloseGallery()
        {
            // Falls back to Worlds when the remembered panel is itself Gallery, so closing always
            // leaves the Gallery.
            panel = previousPanel == Panel.Gallery ? Panel.Worlds : previousPanel;
            // The store stays loaded, and EnsureGalleryLoaded only auto-selects on its first load.
            // After a close and reopen, nothing is selected until a thumbnail is clicked.
            selectedGalleryPhoto = null;
            galleryCommentDraft = "";
            rightPanelOpen = true;
        }

        private void EnsureGalleryLoaded()
        {
            // Loads at most once per component. Later captures edit the in-memory list directly.
            if (galleryStore != null) return;
            try
            {
                Directory.CreateDirectory(GalleryFolder);
                // The thumbnail and share folders are created up front, so later writes and copies
                // into them never hit a missing directory.
                Directory.CreateDirectory(GalleryThumbnailFolder);
                Directory.CreateDirectory(GalleryShareFolder);
                galleryStore = File.Exists(GalleryIndexPath)
                    ? JsonUtility.FromJson<GalleryStore>(File.ReadAllText(GalleryIndexPath))
                    : new GalleryStore();
                // Guards against a null result from JsonUtility, so the store is never null after
                // a read.
                galleryStore ??= new GalleryStore();
                // An index without a photos list still gets one, so the grid and the capture
                // insert can use it without checks.
                galleryStore.photos ??= new List<GalleryPhoto>();

                // Stale index entries should never appear as broken thumbnails.
                galleryStore.photos.RemoveAll(photo => photo == null || string.IsNullOrEmpty(photo.fileName)
                    || !File.Exists(PhotoPath(photo)));
                // Photo 0 is the newest capture, because captures insert at the front.
                if (selectedGalleryPhoto == null && galleryStore.photos.Count > 0)
                    SelectGalleryPhoto(galleryStore.photos[0]);
            }
            catch (Exception error)
            {
                // Any failure while reading or parsing leaves a fresh store. It is non-null, so
                // the load is not retried this session.
                galleryStore = new GalleryStore();
                ShowToast("Gallery could not be loaded: " + error.Message);
            }
        }

        private static string PhotoPath(GalleryPhoto photo) => Path.Combine(GalleryFolder, photo.fileName);
        /// <summary>
        /// Thumbnail file names are the photo id plus .png, while full photos use the
        /// world-and-time file name.
        /// </summary>
        private static string ThumbnailPath(GalleryPhoto photo) => Path.Combine(GalleryThumbnailFolder, photo.thumbnailFileName);

        private void SaveGalleryIndex()
        {
            try
            {
                Directory.CreateDirectory(GalleryFolder);
                // Rewrites the whole index, pretty-printed, from the in-memory store on every
                // save.
                File.WriteAllText(GalleryIndexPath, JsonUtility.ToJson(galleryStore, true));
            }
            catch (Exception error) { ShowToast("Gallery could not be saved: " + error.Message); }
        }

        private void SelectGalleryPhoto(GalleryPhoto photo)
        {
            selectedGalleryPhoto = photo;
            // Seeds the comment box from the photo, or with an empty string when no photo is
            // passed.
            galleryCommentDraft = photo?.comment ?? "";
        }

        private Texture2D LoadGalleryTexture(GalleryPhoto photo, bool thumbnail)
        {
            if (photo == null) return null;
            // Full and thumbnail images of one photo are cached separately. For example, id abc
            // gives the keys "thumb:abc" and "full:abc".
            string key = (thumbnail ? "thumb:" : "full:") + photo.id;
            // The cached != null check also catches a destroyed Unity texture, which compares
            // equal to null, so it is loaded again.
            if (galleryTextures.TryGetValue(key, out Texture2D cached) && cached != null) return cached;
            string path = thumbnail ? ThumbnailPath(photo) : PhotoPath(photo);
            // A missing thumbnail falls back to the full PNG. That large image is then cached
            // under the thumb key as well.
            if (!File.Exists(path) && thumbnail) path = PhotoPath(photo);
            try
            {
                // Read first, so a file deleted or locked since the index loaded leaves no texture.
                byte[] bytes = File.ReadAllBytes(path);
                // LoadImage resizes this 2x2 placeholder to the PNG's real size.
                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                { name = (thumbnail ? "Gallery Thumbnail " : "Gallery Photo ") + photo.id };
                texture.wrapMode = TextureWrapMode.Clamp; texture.filterMode = FilterMode.Bilinear;
                // A failed decode, like a read error in the catch, caches nothing, so the next
                // draw tries the file again.
                if (!texture.LoadImage(bytes)) { UnityEngine.Object.Destroy(texture); return null; }
                galleryTextures[key] = texture;
                return texture;
            }
            catch { return null; }
        }

        private void DrawGalleryPanel()
        {
            EnsureGalleryLoaded();
            // The Escape key event is consumed before closing, so no other IMGUI code in this
            // frame reacts to the same press.
            if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape) { Event.current.Use(); CloseGallery(); return; }
            // Leaves 170 px on the left for navigation, 18 px on the right, 78 px at the top and
            // 48 px at the bottom. On a 1920x1080 screen this gives width 1732 and height 954.
            float left = 170f, top = 78f, width = Screen.width - left - 18f, height = Screen.height - top - 48f;
            GUI.Box(new Rect(left, top, width, height), GUIContent.none, GUI.skin.box);
            GUI.Label(new Rect(left + 22f, top + 15f, 300f, 30f), "SCREENSHOT GALLERY", title);
            GUI.Label(new Rect(left + 22f, top + 48f, width - IslandOverlayHeight, 22f), "Capture memories, document bugs, add context, and export a normal PNG for sharing.", small);
            // Disables both capture buttons while a capture runs. GUI.enabled is reset right
            // after, so the rest of the panel stays usable.
            GUI.enabled = !galleryCaptureBusy;
            if (GUI.Button(new Rect(left + 22f, top + 78f, 190f, 40f), new GUIContent("CAPTURE GAME ONLY", "Takes a clean screenshot without menus or creator controls.")))
                StartCoroutine(CaptureGalleryScreenshot(false));
            if (GUI.Button(new Rect(left + 220f, top + 78f, 190f, 40f), new GUIContent("CAPTURE WITH UI", "Captures exactly what is currently visible, including the interface.")))
                StartCoroutine(CaptureGalleryScreenshot(true));
            GUI.enabled = true;
            if (galleryCaptureBusy) GUI.Label(new Rect(left + 424f, top + 88f, 200f, 22f), "Capturing screenshot…", small);
            // Returns right after closing, so no gallery widgets draw in the frame that closed it.
            if (GUI.Button(new Rect(left + width - 180f, top + 14f, 158f, 38f), new GUIContent("×  CLOSE GALLERY", "Close Gallery and return to the previous workspace. (Esc)"))) { CloseGallery(); return; }

            float gridTop = top + 132f;
            // The grid takes 43% of the panel, kept between 330 and 560 px. At width 1732 that is
            // 745, clamped to 560, so the preview starts at 768 and is 1112 wide.
            float listWidth = Mathf.Clamp(width * 0.43f, 330f, 560f);
            float previewLeft = left + listWidth + 38f;
            float previewWidth = width - listWidth - 60f;
            GUI.Box(new Rect(left + 18f, gridTop, listWidth, height - 150f), GUIContent.none, card);
            GUI.Label(new Rect(left + 34f, gridTop + 14f, listWidth - 32f, 22f), $"PHOTOS  •  {galleryStore.photos.Count}", small);
            // Fits as many 170 px columns as possible, with a floor of 2. From 560 px:
            // (560-30)/170 = 3.1, so 3 columns, each about 177 px wide.
            int columns = Mathf.Max(2, Mathf.FloorToInt((listWidth - 30f) / 170f));
            float thumbWidth = (listWidth - 30f) / columns, thumbHeight = 132f;
            // Example: 7 photos in 3 columns need 3 rows. The scroll content is then 3 x 144 + 8 =
            // 440 px tall, or the viewport-based minimum if that is larger.
            int rows = Mathf.CeilToInt(galleryStore.photos.Count / (float)columns);
            galleryGridScroll = GUI.BeginScrollView(new Rect(left + 26f, gridTop + IslandOverlayHeight, listWidth - 16f, height - 204f),
                galleryGridScroll, new Rect(0, 0, listWidth - 42f, Mathf.Max(height - 220f, rows * (thumbHeight + 12f) + 8f)));
            for (int i = 0; i < galleryStore.photos.Count; i++)
            {
                // Photos fill the grid row by row in list order, so the newest sits top-left.
                var photo = galleryStore.photos[i]; int col = i % columns, row = i / columns;
                Rect cell = new(col * thumbWidth, row * (thumbHeight + 12f), thumbWidth - 8f, thumbHeight);
                Color previous = GUI.backgroundColor;
                // Tints only the selected cell. The previous colour is restored right after, so
                // later widgets are not tinted.
                if (photo == selectedGalleryPhoto) GUI.backgroundColor = new Color(.35f, .8f, 1f);
                if (GUI.Button(cell, GUIContent.none)) SelectGalleryPhoto(photo);
                GUI.backgroundColor = previous;
                Texture2D texture = LoadGalleryTexture(photo, true);
                // The thumbnail is letterboxed into a 92 px tall strip at the top of the cell,
                // leaving room for the date label under it.
                if (texture != null) GUI.DrawTexture(AspectFit(new Rect(cell.x + 5, cell.y + 5, cell.width - 18, 92f), texture.width, texture.height), texture, ScaleMode.ScaleToFit, false);
                GUI.Label(new Rect(cell.x + 7, cell.y + 100, cell.width - 20, 26f), GalleryDate(photo), new GUIStyle(small) { fontSize = 10, alignment = TextAnchor.MiddleCenter });
            }
            GUI.EndScrollView();

            GUI.Box(new Rect(previewLeft, gridTop, previewWidth, height - 150f), GUIContent.none, card);
            // With nothing selected, only a prompt is drawn, and the method stops before any
            // action button exists.
            if (selectedGalleryPhoto == null)
            {
                GUI.Label(new Rect(previewLeft + 24f, gridTop + 30f, previewWidth - 48f, 60f), "Take a screenshot or select a thumbnail to preview it here.", new GUIStyle(small) { wordWrap = true, alignment = TextAnchor.MiddleCenter });
                return;
            }
            // The preview is at most 390 px tall and at most 52% of the card height. At height 954
            // the card is 804, 52% is 418, so 390 wins.
            Rect large = new(previewLeft + 20f, gridTop + 18f, previewWidth - 40f, Mathf.Min(390f, (height - 150f) * 0.52f));
            // The full-size texture is cached on first view and kept after selection moves on.
            Texture2D fullImage = LoadGalleryTexture(selectedGalleryPhoto, false);
            if (fullImage != null) GUI.DrawTexture(AspectFit(large, fullImage.width, fullImage.height), fullImage, ScaleMode.ScaleToFit, false);
            else GUI.Box(large, "Image unavailable", card);
            float detailY = large.yMax + 12f;
            GUI.Label(new Rect(previewLeft + 20f, detailY, previewWidth - 40f, 22f), selectedGalleryPhoto.worldName + "  •  " + GalleryDate(selectedGalleryPhoto) + "  •  " + (selectedGalleryPhoto.includedUi ? "With UI" : "Game only"), small);
            GUI.Label(new Rect(previewLeft + 20f, detailY + 29f, 120f, 20f), "PHOTO COMMENT", small);
            // The text area returns the edited text each frame. It is stored only in the draft
            // until a button saves it.
            galleryCommentDraft = GUI.TextArea(new Rect(previewLeft + 20f, detailY + 52f, previewWidth - 40f, 76f), galleryCommentDraft, card);
            float actionsY = detailY + 138f;
            // Saving trims the draft, writes it to the photo and rewrites the whole index file.
            if (GUI.Button(new Rect(previewLeft + 20f, actionsY, 126f, 36f), new GUIContent("SAVE COMMENT", "Stores this note with the photo.")))
            { selectedGalleryPhoto.comment = (galleryCommentDraft ?? "").Trim(); SaveGalleryIndex(); ShowToast("Photo comment saved."); }
            if (GUI.Button(new Rect(previewLeft + 154f, actionsY, 126f, 36f), new GUIContent("SEND FEEDBACK", "Sends this screenshot and comment to the feedback inbox.")))
                SendGalleryFeedback();
            if (GUI.Button(new Rect(previewLeft + 288f, actionsY, 118f, 36f), new GUIContent("DOWNLOAD", "Copies the PNG to your Downloads folder.")))
                DownloadGalleryPhoto();
            // The share button stretches over the rest of the row but is never narrower than 100
            // px.
            if (GUI.Button(new Rect(previewLeft + 414f, actionsY, Mathf.Max(100f, previewWidth - 434f), 36f), new GUIContent("SHARE…", "Exports a share-ready PNG, copies its path, and opens its folder.")))
                ShareGalleryPhoto();
        }

        /// <summary>
        /// Scales a width x height image to fit the area and centres it. For example, 1920x1080 in
        /// a 400x200 area: scale = min(0.208, 0.185) = 0.185, so the image draws 356x200, inset
        /// about 22 px horizontally. A non-positive size returns the area unchanged.
        /// </summary>
        private static Rect AspectFit(Rect area, float width, float height)
        {
            if (width <= 0 || height <= 0) return area;
            float scale = Mathf.Min(area.width / width, area.height / height);
            float drawWidth = width * scale, drawHeight = height * scale;
            return new Rect(area.x + (area.width - drawWidth) * .5f, area.y + (area.height - drawHeight) * .5f, drawWidth, drawHeight);
        }

        private static string GalleryDate(GalleryPhoto photo)
        {
            // Text that does not parse as a date is shown as stored.
            if (!DateTime.TryParse(photo.createdAt, out var date)) return photo.createdAt;
            // createdAt is written as a UTC round-trip string. It is shown in local time as
            // abbreviated month, day, year and 12-hour clock.
            return date.ToLocalTime().ToString("MMM d, yyyy  h:mm tt");
        }

        private IEnumerator CaptureGalleryScreenshot(bool includeUi)
        {
            // A second start while one capture runs returns at once.
            if (galleryCaptureBusy) yield break;
            galleryCaptureBusy = true;
            if (!includeUi)
            {
                // Setting the flag and yielding one frame lets the interface drop out of the
                // picture before pixels are read.
                hideUIForScreenshot = true;
                yield return null;
            }
            // ScreenCapture must run after the frame has finished rendering, hence the wait for
            // end of frame.
            yield return new WaitForEndOfFrame();
            Texture2D full = null, thumbnail = null;
            string error = null;
            try
            {
                // Snapshot and encode synchronously so no smoothing/animation changes the saved pixels.
                full = ScreenCapture.CaptureScreenshotAsTexture();
                // The id is 32 hex digits with no dashes. Its first 6 digits go in the readable
                // file name, and the whole id names the thumbnail.
                string id = Guid.NewGuid().ToString("N");
                string safeWorld = sandbox.CurrentWorldName;
                // Characters that are illegal in file names become underscores, so any world name
                // gives a writable path.
                foreach (char invalid in Path.GetInvalidFileNameChars()) safeWorld = safeWorld.Replace(invalid, '_');
                // The file name uses local time, while createdAt below stores UTC for display and
                // sorting.
                string fileName = $"{safeWorld}_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}_{id.Substring(0, 6)}.png";
                string thumbnailName = id + ".png";
                Directory.CreateDirectory(GalleryFolder);
                Directory.CreateDirectory(GalleryThumbnailFolder);
                File.WriteAllBytes(Path.Combine(GalleryFolder, fileName), full.EncodeToPNG());
                // The thumbnail is at most 320 px wide. For example, a 1920x1080 capture becomes
                // 320x180.
                thumbnail = ResizeGalleryTexture(full, 320);
                File.WriteAllBytes(Path.Combine(GalleryThumbnailFolder, thumbnailName), thumbnail.EncodeToPNG());

                var photo = new GalleryPhoto
                {
                    id = id, fileName = fileName, thumbnailFileName = thumbnailName,
                    worldName = sandbox.CurrentWorldName, createdAt = DateTime.UtcNow.ToString("O"),
                    comment = "", includedUi = includeUi
                };
                // A capture can run before the panel was ever opened, so the index is loaded here
                // if needed.
                EnsureGalleryLoaded();
                // Inserting at index 0 keeps the list newest-first, so the grid and the first-load
                // selection both favour the latest shot.
                galleryStore.photos.Insert(0, photo);
                SelectGalleryPhoto(photo);
                SaveGalleryIndex();
                // Reuse the just-captured textures instead of re-reading either file.
                galleryTextures["full:" + id] = full; full = null;
                galleryTextures["thumb:" + id] = thumbnail; thumbnail = null;
            }
            catch (Exception caught) { error = caught.Message; }
            finally
            {
                // Runs on success and failure alike, so the interface and capture buttons always
                // come back. Only textures not handed to the cache are destroyed.
                hideUIForScreenshot = false;
                galleryCaptureBusy = false;
                if (full != null) UnityEngine.Object.Destroy(full);
                if (thumbnail != null) UnityEngine.Object.Destroy(thumbnail);
            }
            // The result is reported only after cleanup, with the exception message if any step
            // threw.
            ShowToast(error == null ? "Screenshot added to Gallery." : "Screenshot failed: " + error);
        }

        private static Texture2D ResizeGalleryTexture(Texture2D source, int maxWidth)
        {
            // Never upscales: a source narrower than maxWidth keeps its width. The height keeps
            // the aspect ratio and is at least 1.
            int width = Mathf.Min(maxWidth, source.width);
            int height = Mathf.Max(1, Mathf.RoundToInt(source.height * (width / (float)source.width)));
            // RGB24 drops alpha, which the thumbnail does not need.
            var target = new Texture2D(width, height, TextureFormat.RGB24, false);
            target.filterMode = FilterMode.Bilinear; target.wrapMode = TextureWrapMode.Clamp;
            var pixels = new Color[width * height];
            for (int y = 0; y < height; y++) for (int x = 0; x < width; x++)
                pixels[y * width + x] = source.GetPixelBilinear((x + .5f) / width, (y + .5f) / height);
            target.SetPixels(pixels);
            target.Apply();
            return target;
        }

        private void SendGalleryFeedback()
        {
            if (selectedGalleryPhoto == null) return;
            // The current draft is saved to the photo and the index first, so the feedback carries
            // the same comment the gallery stores.
            selectedGalleryPhoto.comment = (galleryCommentDraft ?? "").Trim(); SaveGalleryIndex();
            // An empty or blank comment is replaced by a stock line, so the submitted message is
            // never empty.
            string message = string.IsNullOrWhiteSpace(selectedGalleryPhoto.comment)
                ? "Screenshot submitted from the in-game Gallery." : selectedGalleryPhoto.comment;
            // The file path of the full PNG is sent, not the image data. When analytics is null,
            // nothing is submitted, though the toast still shows.
            analytics?.SubmitFeedback(accounts.Current.username, "Screenshot: " + selectedGalleryPhoto.worldName,
                message, PhotoPath(selectedGalleryPhoto));
            ShowToast("Screenshot sent to the feedback team.");
        }

        private void DownloadGalleryPhoto()
        {
            if (selectedGalleryPhoto == null) return;
            try
            {
                // Copies go to a TorreTor Screenshots folder under the user's Downloads directory,
                // which is created if absent.
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "TorreTor Screenshots");
                Directory.CreateDirectory(folder);
                string destination = UniqueDestination(folder, selectedGalleryPhoto.fileName);
                // UniqueDestination picks an unused name, so a repeat download adds a numbered
                // copy rather than failing on the no-overwrite copy.
                File.Copy(PhotoPath(selectedGalleryPhoto), destination, false);
                ShowToast("Downloaded: " + destination);
            }
            catch (Exception error) { ShowToast("Download failed: " + error.Message); }
        }

        private void ShareGalleryPhoto()
        {
            if (selectedGalleryPhoto == null) return;
            try
            {
                Directory.CreateDirectory(GalleryShareFolder);
                // Each share makes a new numbered copy in the Shared folder and leaves the
                // original untouched.
                string destination = UniqueDestination(GalleryShareFolder, selectedGalleryPhoto.fileName);
                File.Copy(PhotoPath(selectedGalleryPhoto), destination, false);
                GUIUtility.systemCopyBuffer = destination;
                // Opens the Shared folder through a file URI built from its absolute path.
                Application.OpenURL(new Uri(GalleryShareFolder).AbsoluteUri);
                ShowToast("Share copy created. Its path is on your clipboard.");
            }
            catch (Exception error) { ShowToast("Share export failed: " + error.Message); }
        }

        /// <summary>
        /// Returns the plain name if it is free, otherwise the first free numbered name from 2
        /// upward. For example, with a.png and a-2.png present, it returns a-3.png. The search runs
        /// until a free name is found.
        /// </summary>
        private static string UniqueDestination(string folder, string fileName)
        {
            string path = Path.Combine(folder, fileName);
            if (!File.Exists(path)) return path;
            string name = Path.GetFileNameWithoutExtension(fileName), ext = Path.GetExtension(fileName);
            for (int i = 2; ; i++)
            {
                path = Path.Combine(folder, $"{name}-{i}{ext}");
                if (!File.Exists(path)) return path;
            }
        }

        // Everyday words (lower case, as the query tokens are) and the catalog terms they stand
        // for; the terms are looked for in the lower-cased name, category and publisher, and the
        // words are also offered as search predictions.
        private static readonly Dictionary<string, string[]> ModelSearchAliases = new Dictionary<string, string[]>
        {
            ["car"] = new[] { "roadster", "vehicles" }, ["vehicle"] = new[] { "roadster", "car" },
            ["home"] = new[] { "house", "cottage" }, ["building"] = new[] { "house", "cottage", "shop", "tower", "architecture" },
            ["castle"] = new[] { "tower", "stone" }, ["store"] = new[] { "shop" }, ["box"] = new[] { "crate" },
            ["forest"] = new[] { "tree", "pine", "oak" }, ["plant"] = new[] { "tree", "flower", "grass" },
            ["animal"] = new[] { "horse", "dinosaur" }, ["dino"] = new[] { "t-rex", "dinosaur" },
            ["street"] = new[] { "road", "intersection", "lamp", "sign" }, ["train"] = new[] { "railroad" },
            ["light"] = new[] { "lamp", "lantern" }, ["river"] = new[] { "water", "waterfall" }, ["lake"] = new[] { "water", "pier" },
            ["dock"] = new[] { "pier" }, ["hill"] = new[] { "hills", "terrain" }, ["splash"] = new[] { "water", "bubble" },
            ["fx"] = new[] { "effects", "splash", "explosion" }, ["ball"] = new[] { "pogo" }
        };

        // Scores a catalog entry against a tokenized query: name hits weigh most, then any
        // field hit, plus a bonus for each alias of a token found in the entry's fields.
        private static int ModelSearchScore(ModelCatalogEntry entry, string query)
        {
            // A blank query scores every entry 1, so nothing is excluded for lacking a match.
            if (string.IsNullOrWhiteSpace(query)) return 1;
            // Splitting on spaces, commas and hyphens means "t-rex" in a query becomes two tokens,
            // though as an alias it is still matched whole.
            string[] tokens = query.ToLowerInvariant()
                .Split(new[] { ' ', ',', '-' }, StringSplitOptions.RemoveEmptyEntries);
            string haystack = $"{entry.Name} {entry.Category} {entry.Publisher}".ToLowerInvariant();
            int score = 0;
            foreach (string token in tokens)
            {
                // Each token earns only the best of its three field cases: 12 for a name prefix, 8
                // for anywhere in the name, 4 for the category or publisher.
                if (entry.Name.StartsWith(token, StringComparison.OrdinalIgnoreCase)) score += 12;
                else if (entry.Name.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0) score += 8;
                else if (haystack.Contains(token)) score += 4;
                // Alias bonuses add on top of the field score, 3 for each alias found. For
                // example, "car" against an entry named Red Roadster in Vehicles whose publisher
                // lacks "car" gets no direct hit, but roadster and vehicles both match, so it
                // scores 6.
                if (ModelSearchAliases.TryGetValue(token, out string[] aliases))
                    score += aliases.Count(@alias => haystack.Contains(@alias)) * 3;
            }
            return score;
        }
    }
}
