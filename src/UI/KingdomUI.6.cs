/*
 * Draws the editor's immediate-mode interface on each OnGUI call and builds the themed styles and
 * textures those draws use. After the screenshot check, OnGUI rebuilds styles if needed and shows
 * only the title screen when no account is signed in. Otherwise it lays out the top bar, one panel
 * picked from the panel field, the column carets, the overlays, the status bar, the prompts and
 * the modals, and draws the tooltip last so later draws sit on top. The column widths are worked
 * out in OnGUI and again in IsPointerOverInterface, which sets PointerOverUi. Styles are rebuilt
 * from a per-theme palette through Styled, Rounded and Paint, and each painted texture is tracked
 * so the next rebuild can destroy it.
 */
using System;
using TorreTor.Social;
using TorreTor.World;
using TMPro;
using UnityEngine;
using UnityEngine.UIElements;

namespace TorreTor.UI
{
    public sealed partial class KingdomUI : MonoBehaviour
    {
        /// <summary>
        /// Unity can call this several times per frame, once for layout, once for repaint and once
        /// per input event, and every draw and button check below runs in each call. IMGUI stacks
        /// draws in call order, which is why the modals and the tooltip are issued at the end.
        /// </summary>
        private void OnGUI()
        {
            if (hideUIForScreenshot)
            {
                // No backdrop, toast, modal, bubble, or tooltip chrome in capture.
                return;
            }

            // Styles are rebuilt before any draw because the title screen and every panel read
            // title, small, card and the skin settings made there.
            EnsureStyles();
            // With no signed-in account only the title screen draws, and nothing below runs on
            // that call, PointerOverUi included.
            if (accounts.Current == null) { DrawTitleScreen(); return; }
            // The avatar preview is on only while the Avatar panel is current, and it is switched
            // off again on every call where it is not.
            sandbox.SetAvatarPreviewActive(panel == Panel.Avatar);
            // Help and Learning always need the right column; Build and City need it only while
            // something is selected.
            bool rightPanelNeeded = (panel == Panel.Help || panel == Panel.Learning ||
                                    ((panel == Panel.Build || panel == Panel.City) && sandbox.Selected != null));
            // Help with the column open gives 540, Build with a selection gives 286, and a
            // collapsed or unneeded column gives 0, which later code reads as no right column.
            int RightWidth = rightPanelOpen && rightPanelNeeded ? (panel == Panel.Help || panel == Panel.Learning ? 540 : 286) : 0;
            // Only these four panels dock a collapsible tool panel on the left; every other panel
            // leaves just the navigation rail.
            bool hasLeftPanel = panel == Panel.Worlds || panel == Panel.Build || panel == Panel.City || panel == Panel.Game;
            // An open tool panel is 660 wide for Worlds, 460 for Build and 440 for City or Game;
            // closed, or on any other panel, the width falls back to NavigationWidth.
            // IsPointerOverInterface repeats this formula, so a change here has to be made there
            // as well.
            float panelWidth = toolPanelOpen && hasLeftPanel ? (panel == Panel.Worlds ? 660 : panel == Panel.Build ? 460 : 440) : NavigationWidth;
            // Pass 18 Runtime Input Contract: expose the current authoring/admin/library interface region so
            // world-edit/live/IDE camera writers yield while a click, wheel gesture, or keyboard field is in
            // progress.
            PointerOverUi = logicEditorOpen || IsPointerOverInterface(Event.current.mousePosition);

            // The IMGUI top bar, its buttons and the left rail draw only while toolkitChromeReady
            // is false.
            if (!toolkitChromeReady)
            {
                // Pass 9 taskbar convention: top bar with logo/title on left and system-menu actions
                // on right, bottom bar with status/playtest hint, right-side controls.
                GUI.Box(new Rect(0, 0, Screen.width, 68), GUIContent.none, GUI.skin.box);

                // Brand logo at the left of the top bar; clicking it opens the credits modal.
                if (brandLogo != null)
                {
                    Rect logoRect = new Rect(10, 1, 154, 66);
                    // The button has empty text and GUIStyle.none, so it is an invisible hit area
                    // that carries the tooltip; the logo is drawn over the same rectangle
                    // afterwards so it stays visible.
                    if (GUI.Button(logoRect, new GUIContent("", "About — TorreTor World credits and version info."), GUIStyle.none))
                        aboutModalOpen = !aboutModalOpen;
                    GUI.DrawTexture(logoRect, brandLogo, ScaleMode.ScaleToFit, true);
                }

                // The world name is upper-cased with invariant culture so the title reads the same
                // under any user locale.
                GUI.Label(new Rect(174, 14, 340, 24), sandbox.CurrentWorldName.ToUpperInvariant(), new GUIStyle(title) { fontSize = 17 });
                GUI.Label(new Rect(176, 39, 300, 18), "CREATOR MODE  •  SAVED LOCALLY", small);

                // Top-right system-menu cluster: Crystal Wallet badge, notification bell, then ⚙ (admin-only) / 📷 / 🎶 / 🚪.
                if (GUI.Button(new Rect(Screen.width - 178, 15, 154, 38),
                    new GUIContent(string.Format("◆  {0} Crystals", Crystals), "Crystal Wallet — view balance, purchases, transaction numbers, and receipts."),
                    card))
                    walletModalOpen = !walletModalOpen;
                // One style, built on each call, is shared by all the square icon buttons in the
                // cluster.
                var SmallBtn = new GUIStyle(GUI.skin.button) { fontSize = 18, alignment = TextAnchor.MiddleCenter };
                // The bell carries the unread count only when it is above zero, for example "🔔3";
                // at zero it shows the bell alone.
                if (GUI.Button(new Rect(Screen.width - 278, 15, 46, 38),
                    new GUIContent(notifications.UnreadCount > 0 ? "🔔" + notifications.UnreadCount : "🔔",
                        "Notifications — invites, purchases, and other alerts land here."), SmallBtn))
                    notificationPanel = !notificationPanel;
                // The admin button exists only for identities that can Moderate. With no identity
                // the null-conditional yields null, which is not == true, and && then skips
                // drawing the button.
                if ((accounts.CurrentIdentity?.Can(DomainPermission.Moderate)) == true &&
                    GUI.Button(new Rect(Screen.width - 336, 15, 46, 38),
                        new GUIContent("⚙", "Admin — moderation tools, analytics, and account management (visible to admins only)."), SmallBtn))
                {
                    // previousPanel is overwritten only when coming from another panel, so a
                    // second click while already on Admin keeps the panel to return to.
                    if (panel != Panel.Admin) previousPanel = panel;
                    panel = Panel.Admin;
                }
                // Pass 29 screenshot gallery.
                if (GUI.Button(new Rect(Screen.width - 390, 15, 46, 38),
                    new GUIContent("📷", "Gallery — capture, comment on, preview, download, and share screenshots."), SmallBtn))
                    OpenGallery();
                if (GUI.Button(new Rect(Screen.width - 444, 15, 46, 38),
                    new GUIContent(sandbox.JukeboxPlaying ? "🎵" : "🎶", "Music — open the jukebox to play, pause, or change the background track."), SmallBtn))
                    jukeboxPanelOpen = !jukeboxPanelOpen;
                if (GUI.Button(new Rect(Screen.width - 498, 15, 46, 38),
                    new GUIContent("🚪", "Log Out — end this session and return to the login screen."), SmallBtn))
                {
                    // Logging out ends the analytics session and stops an active playtest through
                    // TogglePlaytest(null) before accounts.Logout runs, then closes notifications
                    // and leaves the panel on Worlds.
                    analytics?.EndSession();
                    if (sandbox.IsPlaytesting) sandbox.TogglePlaytest(null);
                    accounts.Logout();
                    notificationPanel = false;
                    panel = Panel.Worlds;
                }
                // The gift card button spans from 616 to 508 px in from the right edge, leaving a
                // 10 px gap before the log-out button at 498.
                float giftCardX = Screen.width - 616f;
                if (GUI.Button(new Rect(giftCardX, 15, 108, 38),
                    new GUIContent("GIFT CARD", "Gift Cards — choose $25, $50, $100, or a custom amount.")))
                    OpenGiftCardPurchase();

                // Undo and redo sit at an x clamped to 360..520: at a width of 1920 the Min gives
                // 520; at 900 it gives 250, which the Max raises to 360.
                float metricsX = Mathf.Max(360f, Mathf.Min(520f, Screen.width - 650));
                // GUI.enabled greys out and disables every control drawn after it, so it is set
                // per button from CanUndo and CanRedo.
                GUI.enabled = sandbox.CanUndo;
                    if (GUI.Button(new Rect(metricsX, 15, 46, 38), new GUIContent("↶", "Undo (Ctrl+Z) — reverses your last change."), SmallBtn)) sandbox.Undo();
                GUI.enabled = sandbox.CanRedo;
                    if (GUI.Button(new Rect(metricsX + 54, 15, 46, 38), new GUIContent("↷", "Redo (Ctrl+Y) — reapplies a change you just undid."), SmallBtn)) sandbox.Redo();
                // The reset to true is needed; otherwise every control drawn later in this call
                // would stay disabled whenever redo is unavailable.
                GUI.enabled = true;

                // The left rail is inside this branch too, so it is absent once toolkitChromeReady
                // is true.
                DrawLeftRail();
            }

            // The else-if chain draws at most one panel body per call. Social, Market, Help and
            // Learning need their column open; Avatar through Gallery draw whatever the column
            // state. Help and Learning draw here only while infoPanelsReady is false.
            if (panel == Panel.Social && rightPanelOpen) DrawSocialPanel();
            else if (panel == Panel.Market && rightPanelOpen) DrawMarketPanel();
            else if (panel == Panel.Avatar) DrawAvatarPanel();
            else if (panel == Panel.Admin) DrawAdminPanel();
            else if (panel == Panel.Explore) DrawExplorePanel();
            else if (panel == Panel.ModelBrowser) DrawModelBrowserPanel();
            else if (panel == Panel.ModelStudio) DrawModelStudioPanel();
            else if (panel == Panel.SceneManager) DrawSceneManagerPanel();
            else if (panel == Panel.Environment) DrawEnvironmentPanel();
            else if (panel == Panel.Lighting) DrawLightingPanel();
            else if (panel == Panel.Cinema) DrawCinemaPanel();
            else if (panel == Panel.Gallery) DrawGalleryPanel();
            else if (panel == Panel.Help && rightPanelOpen) { if (!infoPanelsReady) DrawHelpPanel(); } // Pass 11: Help renders in right column
            else if (panel == Panel.Learning && rightPanelOpen) { if (!infoPanelsReady) DrawLearningCenterPanel(); } // Pass 11: Learning Center likewise
            else if (toolPanelOpen)
            {
                // The current matrix is saved so the shift below applies only to the tool panel
                // draws.
                var toolTransform = GUI.matrix;
                // The translation by LeftPanelShift on x is composed in front of the saved matrix,
                // so it moves the whole left panel sideways while the panel keeps its own
                // coordinates.
                GUI.matrix = Matrix4x4.Translate(new Vector3(LeftPanelShift, 0, 0)) * toolTransform;

                // Worlds draws here only while worldsPanelReady is false.
                if (panel == Panel.Worlds) { if (!worldsPanelReady) DrawWorldsPanel(); }
                else if (panel == Panel.Build) DrawBuildPanel();
                else if (panel == Panel.City) DrawCityPanel();
                // Game only: Help, Learning, Social or Market with their column collapsed reach here too.
                else if (panel == Panel.Game) DrawGamePanel();

                // Restoring the matrix puts the collapse caret and every later draw back in
                // unshifted screen coordinates.
                GUI.matrix = toolTransform;
            }
            // The caret straddles the panel's right edge, from panelWidth - 14 and 28 wide.
            // Clicking it flips toolPanelOpen, and panelWidth takes the new value on the next
            // call.
            if (hasLeftPanel && GUI.Button(new Rect(panelWidth - 14, 82, 28, 38), toolPanelOpen ? "‹" : "›")) toolPanelOpen = !toolPanelOpen;

            if (rightPanelNeeded)
            {
                // With the column open the caret sits 14 px into its left edge; when collapsed,
                // RightWidth is 0 and the caret sits 30 px in from the screen edge, fully visible.
                if (GUI.Button(new Rect(Screen.width - RightWidth - (rightPanelOpen ? 14 : 30), 82, 30, 38), rightPanelOpen ? "›" : "‹")) rightPanelOpen = !rightPanelOpen;
            }
            // The same twelve full-screen panels are excluded here, on the next line and before
            // the hint label below. The toolbar starts 24 px right of the left column.
            if (panel != Panel.Market && panel != Panel.Avatar && panel != Panel.Admin && panel != Panel.Social && panel != Panel.Explore && panel != Panel.ModelBrowser && panel != Panel.ModelStudio && panel != Panel.SceneManager && panel != Panel.Environment && panel != Panel.Lighting && panel != Panel.Cinema && panel != Panel.Gallery) DrawSelectionToolbar(panelWidth + 24);
            // The view cube gets both column widths; IsPointerOverInterface reserves a hit area
            // for it from the same two widths.
            if (panel != Panel.Market && panel != Panel.Avatar && panel != Panel.Admin && panel != Panel.Social && panel != Panel.Explore && panel != Panel.ModelBrowser && panel != Panel.ModelStudio && panel != Panel.SceneManager && panel != Panel.Environment && panel != Panel.Lighting && panel != Panel.Cinema && panel != Panel.Gallery) DrawViewCube(panelWidth, RightWidth);

            // Island-pen helper banner with HUD discipline.
            if (sandbox.IslandPenActive) DrawIslandPenOverlay();
            // Pass 4: lake pen helper banner.
            if (sandbox.WaterPenActive) DrawWaterPenOverlay();
            // Sculpt Terrain tool panel.
            if (sandbox.TerrainBrushActive) DrawTerrainBrushOverlay();

            // Pass 11: right-side color inspector (Build and City modes, when something is selected and Color Studio is open).
            if (rightPanelOpen && (panel == Panel.Build || panel == Panel.City) && sandbox.Selected != null && colorStudioOpen)
                DrawColorInspector();
            // The mesh context menu needs a selected object as well as the open flag.
            if (sandbox.ContextMenuOpen && sandbox.Selected != null) DrawMeshContextMenu();

            // Palette dragging is handled on every call. While a primitive or an uploaded texture
            // is dragged, a hint box follows the pointer 16 px down and to the right.
            HandlePaletteDrag();
            if (draggingPrimitive.HasValue)
                GUI.Box(new Rect(Event.current.mousePosition.x + 16, Event.current.mousePosition.y + 16, 170, 38), $"Drop {draggingPrimitive.Value} in world", selectedButton);
            if (draggingUploadedTexture)
                GUI.Box(new Rect(Event.current.mousePosition.x + 16, Event.current.mousePosition.y + 16, 190, 42), "Drop texture on selected object", selectedButton);

            // Pass 9 bottom status bar with right-side control buttons.
            bool isPlaytestStatus = sandbox.IsPlaytesting && sandbox.Status.StartsWith("PLAYTEST:");
            // The status counts as the playtest tip only while playtesting and only when its text
            // starts with "PLAYTEST:". Once the tip is hidden, the label shows empty text in its
            // place.
            bool suppressHint = isPlaytestStatus && hidePlaytestHint;
            // The "Never show" row appears only for that tip, and only while it is still allowed.
            bool showHintRow = isPlaytestStatus && !hidePlaytestHint;
            if (!hideStatusBar)
            {
                // The bar is IslandOverlayHeight tall and leaves an 8 px gap above the bottom of
                // the screen.
                float barY = Screen.height - IslandOverlayHeight - 8f;
                GUI.Box(new Rect(0, barY, Screen.width, IslandOverlayHeight), GUIContent.none, GUI.skin.box);
                // Reserve space for right-side controls
                int rightReserve = 56 + (showHintRow ? 210 : 0);
                // The label stops short of the right-side controls: it reserves 56 px for the
                // caret alone, or 266 px when the tip toggle is also shown.
                GUI.Label(new Rect(22, barY, Screen.width - rightReserve - 22, IslandOverlayHeight), suppressHint ? "" : sandbox.Status, new GUIStyle(small) { alignment = TextAnchor.MiddleLeft, fontSize = 16, normal = { textColor = new Color(0.08f, 0.22f, 0.40f) } });
                if (showHintRow)
                {
                    // "Never show this tip" toggle — sits just left of the collapse caret
                    bool newHide = GUI.Toggle(new Rect(Screen.width - 256, barY + 11, 210, 22), false, new GUIContent(" Never show this tip"), new GUIStyle(GUI.skin.toggle) { normal = { textColor = new Color(0.08f, 0.22f, 0.40f) }, fontSize = 11 });
                    // The toggle is drawn with false on every call, so it returns true only on the
                    // call where it is clicked. That sets hidePlaytestHint for good and stores it
                    // in PlayerPrefs.
                    if (newHide)
                    {
                        hidePlaytestHint = true;
                        // PlayerPrefs.Save writes the preference to disk now rather than at
                        // application quit.
                        PlayerPrefs.SetInt("HidePlaytestHint", 1);
                        PlayerPrefs.Save();
                    }
                }
                // Bottom-right collapse caret (▼) — hides the whole status bar
                if (GUI.Button(new Rect(Screen.width - 46, barY, 46, IslandOverlayHeight), "▼", new GUIStyle(small) { fontSize = 17, alignment = TextAnchor.MiddleCenter }))
                {
                    // Hiding persists across sessions under HideStatusBar; the ▲ stub in the else
                    // branch is the only way to bring the bar back.
                    hideStatusBar = true;
                    PlayerPrefs.SetInt("HideStatusBar", 1);
                    PlayerPrefs.Save();
                }
            }
            else
            {
                // Status bar hidden — draw a tiny stub at bottom-right with ▲ to bring it back
                float stubY = Screen.height - 20f - 8f;
                // The stub is 20 px tall with the same 8 px bottom gap as the full bar; clicking
                // it shows the bar again and stores 0.
                if (GUI.Button(new Rect(Screen.width - 46, stubY, 46f, 20f), "▲", new GUIStyle(small) { fontSize = 12, alignment = TextAnchor.MiddleCenter }))
                {
                    hideStatusBar = false;
                    PlayerPrefs.SetInt("HideStatusBar", 0);
                    PlayerPrefs.Save();
                }
            }
            // The hint line above the viewport lists the playtest controls while playtesting, and
            // the camera and shortcut keys otherwise.
            if (panel != Panel.Market && panel != Panel.Avatar && panel != Panel.Admin && panel != Panel.Social && panel != Panel.Explore && panel != Panel.ModelBrowser && panel != Panel.ModelStudio && panel != Panel.SceneManager && panel != Panel.Environment && panel != Panel.Lighting && panel != Panel.Cinema && panel != Panel.Gallery)
                GUI.Label(new Rect(panelWidth + 24, 78, 760, 22), sandbox.IsPlaytesting ? "PLAYTEST: WASD move  •  Space jump  •  Reach the green goal!" : "3D: Alt+MMB orbit • MMB pan • Fast wheel zoom • W/E/R tools • F frame • O ortho • Numpad 1/3/7 views • 1 scene stats • 5 color studio • 7 street lamps", small);
            // The toast shows while Time.time is before toastUntil, so pushing toastUntil into the
            // future is what displays it.
            if (Time.time < toastUntil) GUI.Box(new Rect(Screen.width / 2 - 160, 84, 320, 42), toast, selectedButton);

            // Everything from here down draws above the panels and the status bar.
            if (notificationPanel) DrawNotifications();
            // Pass 28 jukebox panel.
            if (jukeboxPanelOpen) DrawJukeboxPanel(RightWidth);
            // The bug reporter, both world prompts and the region overlay are called on every call
            // and decide for themselves whether to draw; the two prompts return early outside
            // playtest.
            DrawBugReporter();
            DrawVehiclePrompt();
            DrawPogoBallPrompt();
            // Region selection overlay.
            DrawRegionSelectionOverlay();
            // The logic HUD text shows centred under the top bar, only during playtest and only
            // when it is non-empty.
            if (sandbox.IsPlaytesting && !string.IsNullOrEmpty(sandbox.LogicHudText))
                GUI.Box(new Rect(Screen.width / 2 - 190, 82, 380, 42), sandbox.LogicHudText, selectedButton);
            // An open logic editor also forces PointerOverUi to true near the top of this method.
            if (logicEditorOpen) DrawGameLogicEditor();
            if (statsOverlayOpen) DrawStatsOverlay();
            // About / Gift Card / Wallet modals.
            if (aboutModalOpen) DrawCreditModal();
            // These modals come after all panels so they draw over them, and
            // IsPointerOverInterface treats any of them as covering the whole screen.
            if (giftCardModalOpen) DrawGiftCardPurchase();
            if (walletModalOpen) DrawCrystalWallet();
            // The tooltip comes last so it draws over the modals, and so GUI.tooltip already holds
            // whatever the controls drawn in this call left hovered.
            DrawTooltip();
        }

        /// <summary>
        /// Builds the IMGUI styles the draws use, and their textures, in code from the current
        /// theme's palette. It runs in OnGUI because GUI.skin is only reachable there, and
        /// rebuilds only when CurrentStyleVersion or the theme changed since the last build. Art
        /// the draws cope without (brand and company logos, sky backdrop, clouds, gift card,
        /// avatar environment) stays null.
        /// </summary>
        private void EnsureStyles()
        {
            // Both the version and the theme must match to skip; raising CurrentStyleVersion
            // forces a rebuild even when the theme is unchanged.
            if (styleVersion == CurrentStyleVersion && styledTheme == CurrentUiTheme) return;
            styleVersion = CurrentStyleVersion;
            styledTheme = CurrentUiTheme;
            // Unity textures are not garbage-collected, so the last build's are destroyed first.
            foreach (Texture2D old in styleTextures) Destroy(old);
            // Clearing after destroying leaves the list holding only the textures Paint adds
            // during this rebuild.
            styleTextures.Clear();
            ImguiPalette p = PaletteFor(CurrentUiTheme);
            // r2 is the radius for the larger title-screen and panel styles. A palette radius of
            // 12 gives 24, and 0 gives square corners at both sizes.
            int r = p.PanelRadius, r2 = r * 2;
            Color clear = new Color(1f, 1f, 1f, 0f), white = Color.white;

            // These three shared textures back most styles. The accent texture uses its own bottom
            // colour as its rim, so its edge blends in.
            panelTexture = Rounded(p.PanelTop, p.PanelBottom, r, p.CardRim);
            cardTexture = Rounded(p.CardTop, p.CardBottom, r, p.CardRim);
            accentTexture = Rounded(p.AccentTop, p.AccentBottom, r, p.AccentBottom);
            // The built-in skin takes the palette too: every panel is a GUI.skin.box and most
            // buttons are plain GUI.Buttons.
            GUISkin skin = GUI.skin;
            // These calls edit the built-in skin in place, so the palette reaches every GUI.Box
            // and GUI.Button that uses the default style.
            Styled(skin.box, panelTexture, p.PanelText, r);
            PaletteButton(skin.button, p, r);
            Styled(skin.textField, cardTexture, p.CardText, r);
            Styled(skin.textArea, cardTexture, p.CardText, r);
            // The chained assignment gives labels and toggles the same panel text colour.
            skin.label.normal.textColor = skin.toggle.normal.textColor = p.PanelText;

            title = new GUIStyle { fontSize = 24, fontStyle = FontStyle.Bold, normal = { textColor = p.TitleText } };
            small = new GUIStyle { fontSize = 13, normal = { textColor = p.CaptionText } };
            helpBody = new GUIStyle { fontSize = 13, wordWrap = true, normal = { textColor = p.PanelText } };
            // Unlike the skin styles, card and the styles after it are new objects on each
            // rebuild, so no setting from a previous theme can linger in them.
            card = Styled(new GUIStyle { padding = new RectOffset(12, 12, 10, 10), wordWrap = true }, cardTexture, p.CardText, r);
            // Highlights, readouts and the toast: white bold text on the accent.
            selectedButton = Styled(new GUIStyle { fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, wordWrap = true }, accentTexture, white, r);

            // Title screen: a glass panel on a soft shadow with a shine across its top, candy
            // buttons, and rimmed fields whose rim turns to the accent while focused.
            candyButton = PaletteButton(new GUIStyle { fontSize = 17, fontStyle = FontStyle.Bold }, p, r2);
            candySecondaryButton = Styled(new GUIStyle { fontSize = 14, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter },
                Rounded(p.CardTop, p.CardBottom, r2, p.CardRim), p.TitleText, r2);
            // The login panel is slightly translucent, with alpha .95 at the top and .92 at the
            // bottom. It sits over a shadow painted from a black gradient with a transparent rim.
            loginPanel = Styled(new GUIStyle(), Rounded(Alpha(p.PanelTop, .95f), Alpha(p.PanelBottom, .92f), r2, p.CardRim), p.PanelText, r2);
            loginPanelShadow = Styled(new GUIStyle(), Rounded(new Color(0f, 0f, 0f, .32f), new Color(0f, 0f, 0f, .2f), r2, clear), clear, r2);
            // The shine texture is also kept in loginShineTexture so it can be drawn on its own.
            loginPanelShine = Styled(new GUIStyle(), loginShineTexture = Rounded(new Color(1f, 1f, 1f, .6f), new Color(1f, 1f, 1f, .05f), r, clear), clear, r);
            loginField = Styled(new GUIStyle { fontSize = 17, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(14, 14, 6, 6) },
                Rounded(p.CardTop, p.CardBottom, r, p.CardRim), p.CardText, r);
            // A focused field gets a flat fill, with the top colour at both ends, and the accent
            // as its rim; that rim is the focus highlight.
            loginField.focused.background = Rounded(p.CardTop, p.CardTop, r, p.AccentTop);
            loginField.focused.textColor = p.CardText;
            loginLabel = new GUIStyle { fontSize = 12, fontStyle = FontStyle.Bold, normal = { textColor = p.CaptionText } };
            // The aura's alpha is (1 - distance)²: 1 at the centre, .25 halfway out, and 0 at the
            // edge and beyond.
            loginAuraTexture = Paint(64, 64, (x, y) => new Color(1f, 1f, 1f, Mathf.Pow(Mathf.Clamp01(1f - Radius(x, y, 64)), 2f)));
            // A 2-pixel-wide column is stretched across the backdrop; y / 63 runs from 0 on the
            // bottom row to 1 on the top row, so the second colour ends up at the top.
            skyGradientTexture = Paint(2, 64, (x, y) => Color.Lerp(new Color(.86f, .95f, 1f), new Color(.36f, .68f, 1f), y / 63f));
            // About card: a grey frame, a blue title bar for its white text, a pale body for the
            // dark text.
            creditFrameTexture = Paint(1, 1, (x, y) => new Color(.35f, .38f, .44f));
            creditTitleBarTexture = Paint(1, 1, (x, y) => new Color(.16f, .42f, .78f));
            creditBodyTexture = Paint(1, 1, (x, y) => new Color(.97f, .97f, .98f));

            // Pie menu: round buttons on a translucent ring, the accent in the middle.
            wheelButton = PaletteButton(new GUIStyle { fontSize = 11, fontStyle = FontStyle.Bold, wordWrap = true }, p, 16);
            wheelCenter = Styled(new GUIStyle { fontSize = 11, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, wordWrap = true },
                Rounded(p.AccentTop, p.AccentBottom, 16, p.CardRim), white, 16);
            Color ring = Alpha(p.PanelTop, .82f);
            // From the outside in: clear beyond .97 of the radius, a rim band down to .93, the
            // translucent ring down to .4, and a clear centre.
            wheelRingTexture = Paint(128, 128, (x, y) => { float d = Radius(x, y, 128); return d > .97f ? clear : d > .93f ? p.CardRim : d > .4f ? ring : clear; });
            // The colour picker reads hue straight from these pixels (HandleColorPickerInput,
            // FindHuePositionOnRenderedWheel), so every pixel carries the hue of its angle at full
            // saturation and value; only the ring from half the radius out is opaque.
            hueWheelTexture = Paint(128, 128, (x, y) =>
            {
                // Atan2 of the pixel centre relative to the texture centre gives an angle in
                // -π..π; dividing by 2π and wrapping with Repeat maps it to a hue in 0..1. A pixel
                // straight right of the centre gets 0, and one straight above, at a higher row,
                // gets .25.
                Color hue = Color.HSVToRGB(Mathf.Repeat(Mathf.Atan2(y + .5f - 64f, x + .5f - 64f) / (2f * Mathf.PI), 1f), 1f, 1f);
                float d = Radius(x, y, 128);
                // Pixels outside the ring keep their hue but get alpha 0, so a read from them
                // still returns the hue of their angle.
                hue.a = d >= .5f && d <= 1f ? 1f : 0f;
                return hue;
            });
            // Picker markers: a white dot in a dark ring, visible on any colour.
            sparkleTexture = Paint(16, 16, (x, y) => { float d = Radius(x, y, 16); return d < .55f ? white : d < .9f ? new Color(.1f, .12f, .2f, .85f) : clear; });
            // The prompts' speech-bubble tail: a downward triangle in the box's bottom colour,
            // full width along its top row.
            vehicleBubbleTailTexture = Paint(26, 15, (x, y) => Mathf.Abs(x + .5f - 13f) <= 13f * (y + 1f) / 15f ? p.PanelBottom : clear);

            // Avatar Creator: a frosted panel and white pills the draws tint with
            // GUI.backgroundColor.
            avatarLightBackdropTexture = Paint(2, 64, (x, y) => Color.Lerp(Color.Lerp(p.PanelBottom, p.AccentTop, .25f), p.PanelTop, y / 63f));
            avatarFrostPanel = Styled(new GUIStyle(), Rounded(Alpha(p.PanelTop, .86f), Alpha(p.PanelBottom, .8f), r2, Alpha(white, .9f)), p.PanelText, r2);
            // The pills are painted white with a white rim so that GUI.backgroundColor alone
            // decides their visible colour.
            avatarPillButtonAccent = Styled(new GUIStyle { fontSize = 13, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter },
                Rounded(white, new Color(.9f, .9f, .92f), 16, white), white, 16);
            // Explore: a glass panel and rail buttons that take the accent when selected, over a
            // backdrop that runs from the accent down to the panel colour.
            exploreBackdropTexture = Paint(2, 64, (x, y) => Color.Lerp(p.PanelBottom, p.AccentBottom, y / 63f));
            exploreGlassPanel = Styled(new GUIStyle(), Rounded(Alpha(p.PanelTop, .9f), Alpha(p.PanelBottom, .85f), r2, p.CardRim), p.PanelText, r2);
            exploreRailButton = Styled(new GUIStyle { fontSize = 12, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter }, cardTexture, p.CardText, r);
            // The copy constructor keeps the rail button's font and alignment; only the background
            // and the text colour change for the selected state.
            exploreRailButtonSelected = Styled(new GUIStyle(exploreRailButton), accentTexture, white, r);
            exploreTextColor = p.PanelText;
            exploreMutedTextColor = p.CaptionText;
        }

        // Sets a style's normal background and text colour, with a nine-slice border wide enough
        // to keep the texture's rounded corners (radius + 2) unstretched.
        private static GUIStyle Styled(GUIStyle style, Texture2D background, Color text, int radius)
        {
            // These fields are written in place on the style passed in, and that same object is
            // returned so calls can be nested.
            style.normal.background = background;
            style.normal.textColor = text;
            // For example, radius 8 gives 10 px borders, so on a 32 px texture the corners stay 10
            // px square and only the middle 12 px stretch.
            style.border = new RectOffset(radius + 2, radius + 2, radius + 2, radius + 2);
            return style;
        }

        // A three-state button in the palette's button colours.
        private GUIStyle PaletteButton(GUIStyle style, ImguiPalette p, int radius)
        {
            // All three states share BtnActiveBottom as their rim; normal takes the BtnInk text
            // colour through Styled.
            Styled(style, Rounded(p.BtnTop, p.BtnBottom, radius, p.BtnActiveBottom), p.BtnInk, radius);
            style.hover.background = Rounded(p.BtnHoverTop, p.BtnHoverBottom, radius, p.BtnActiveBottom);
            style.active.background = Rounded(p.BtnActiveTop, p.BtnActiveBottom, radius, p.BtnActiveBottom);
            // Hover and pressed share one text colour.
            style.hover.textColor = style.active.textColor = p.BtnHoverText;
            style.alignment = TextAnchor.MiddleCenter;
            return style;
        }

        // A vertical gradient in a rounded rectangle whose outermost pixel is the rim colour.
        private Texture2D Rounded(Color top, Color bottom, int radius, Color rim)
        {
            // Textures are square and at least 32 px: radius 8 gives max(32, 20) = 32, and radius
            // 24 gives 52.
            int size = Mathf.Max(32, radius * 2 + 4);
            return Paint(size, size, (x, y) =>
            {
                // How far the pixel lies inside the outline: from the nearest edge, or in a corner
                // square from the corner's circle (negative outside it).
                float dx = Mathf.Max(radius - x - .5f, x + .5f - (size - radius), 0f), dy = Mathf.Max(radius - y - .5f, y + .5f - (size - radius), 0f);
                // For radius 8 on a 32 px texture, pixel (0,0) gives dx = dy = 7.5 and inside = 8
                // - 10.6, below 0, so it is fully transparent. Pixel (0,16), away from the
                // corners, gives inside 1 and becomes rim, while (1,16) gives 2 and takes the
                // gradient.
                float inside = dx > 0f && dy > 0f ? radius - Mathf.Sqrt(dx * dx + dy * dy) : Mathf.Min(Mathf.Min(x, size - 1 - x), Mathf.Min(y, size - 1 - y)) + 1f;
                // The gradient factor y / (size - 1) is 0 on row 0, so the bottom colour is at the
                // bottom of the texture.
                Color color = inside < 1.5f ? rim : Color.Lerp(bottom, top, y / (size - 1f));
                // Multiplying rather than setting alpha keeps translucent palette colours
                // translucent and fades the corner edge wherever inside lies between 0 and 1.
                color.a *= Mathf.Clamp01(inside);
                return color;
            });
        }

        // Every style texture is painted here (row 0 is the bottom, as in Texture2D) and kept in
        // styleTextures for the next rebuild to destroy.
        private Texture2D Paint(int width, int height, Func<int, int, Color> pixel)
        {
            // Clamp wrapping stops stretched edges from sampling the opposite side, and false
            // means the texture has no mipmaps.
            var texture = new Texture2D(width, height, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            var pixels = new Color[width * height];
            // The loop fills row-major with y outermost, matching SetPixels, whose index y * width
            // + x starts at the bottom-left.
            for (int y = 0; y < height; y++) for (int x = 0; x < width; x++) pixels[y * width + x] = pixel(x, y);
            texture.SetPixels(pixels);
            // Apply uploads the filled pixels to the GPU.
            texture.Apply();
            // Adding the texture here is what lets EnsureStyles destroy it on the next rebuild.
            styleTextures.Add(texture);
            return texture;
        }

        // A pixel's distance from the centre of a square texture, as a fraction of its half-width.
        private static float Radius(int x, int y, int size) => new Vector2(x + .5f - size * .5f, y + .5f - size * .5f).magnitude / (size * .5f);
        /// <summary>
        /// The alpha is replaced, not multiplied, and the colour is a copy because Color is a
        /// struct.
        /// </summary>
        private static Color Alpha(Color color, float alpha) { color.a = alpha; return color; }
        /// <summary>
        /// Each channel is one byte of a 24-bit value, with red in bits 16–23, green in 8–15 and
        /// blue in 0–7; alpha stays 1.
        /// </summary>
        private static Color Hex(uint rgb) => new Color((rgb >> 16 & 255) / 255f, (rgb >> 8 & 255) / 255f, (rgb & 255) / 255f);

        // The IMGUI palette of each theme, in ImguiPalette's order: panel top, bottom, text; card
        // top, bottom, rim, text; button top, bottom, hover top, hover bottom, pressed top,
        // pressed bottom, ink, hover text; accent top, bottom; title and caption text; radius.
        private static ImguiPalette PaletteFor(UiTheme theme) => theme switch
        {
            UiTheme.Light => Palette(8, 0xFFFFFF, 0xF1F3F6, 0x202833, 0xFFFFFF, 0xF7F8FA, 0xD0D5DD, 0x202833, 0xF4F6F9, 0xE3E7ED,
                0xFFFFFF, 0xEBEEF2, 0xD5DAE1, 0xC9CFD8, 0x202833, 0x0B5CAD, 0x4C9BFF, 0x2F7DE1, 0x111820, 0x5A6573),
            UiTheme.Dark => Palette(8, 0x2A2F3A, 0x1D2129, 0xE6EAF0, 0x343A47, 0x2A2F3A, 0x4A5263, 0xE6EAF0, 0x3D4556, 0x313846,
                0x4A5468, 0x3C4455, 0x262B35, 0x20242D, 0xE6EAF0, 0xFFFFFF, 0x5B8CFF, 0x3D6FE0, 0xFFFFFF, 0xA9B2C1),
            UiTheme.Wii => Palette(16, 0xFFFFFF, 0xE9F4FB, 0x3A4A5A, 0xFFFFFF, 0xF2F9FD, 0x8FD3F5, 0x3A4A5A, 0xFFFFFF, 0xDDEFF9,
                0xFFFFFF, 0xC9E8F8, 0xB8DDF2, 0xA3D1EC, 0x2B8ACB, 0x1C6FA8, 0x34BEED, 0x1A9FD6, 0x2B3A48, 0x7A8A99),
            UiTheme.Pro => Palette(3, 0x3C3C3C, 0x323232, 0xD2D2D2, 0x454545, 0x3A3A3A, 0x2A2A2A, 0xD2D2D2, 0x585858, 0x4A4A4A,
                0x656565, 0x555555, 0x2F2F2F, 0x2A2A2A, 0xE0E0E0, 0xFFFFFF, 0x3A72B0, 0x2C5D94, 0xEEEEEE, 0x9E9E9E),
            UiTheme.Windows11 => Palette(6, 0xF3F3F3, 0xEDEDED, 0x1B1B1B, 0xFBFBFB, 0xF6F6F6, 0xE0E0E0, 0x1B1B1B, 0xFDFDFD, 0xF5F5F5,
                0xF7F7F7, 0xEFEFEF, 0xEDEDED, 0xE6E6E6, 0x1B1B1B, 0x1B1B1B, 0x0067C0, 0x005BA8, 0x1B1B1B, 0x5F5F5F),
            UiTheme.Windows95 => Palette(0, 0xC0C0C0, 0xC0C0C0, 0x000000, 0xC0C0C0, 0xC0C0C0, 0x808080, 0x000000, 0xC0C0C0, 0xC0C0C0,
                0xD4D0C8, 0xC0C0C0, 0xA0A0A0, 0xA0A0A0, 0x000000, 0x000000, 0x000080, 0x1084D0, 0x000000, 0x404040),
            // Candy, and any stored value that names no theme, as ThemeResourcePath does.
            _ => Palette(12, 0xF7FBFF, 0xDCEBFF, 0x14385F, 0xFFFFFF, 0xEEF5FF, 0x9CC8F0, 0x14385F, 0xFF8FC8, 0xF0589E,
                0xFFA6D6, 0xF66FB0, 0xD9417F, 0xC23570, 0xFFFFFF, 0xFFFFFF, 0x8B6CFF, 0x6A4CE6, 0x0D2A4F, 0x3A5878),
        };

        /// <summary>
        /// c[0] through c[18] are read in the order listed above PaletteFor, so a list shorter than
        /// 19 values throws IndexOutOfRangeException.
        /// </summary>
        private static ImguiPalette Palette(int radius, params uint[] c) => new ImguiPalette(Hex(c[0]), Hex(c[1]), Hex(c[2]), Hex(c[3]),
            Hex(c[4]), Hex(c[5]), Hex(c[6]), Hex(c[7]), Hex(c[8]), Hex(c[9]), Hex(c[10]), Hex(c[11]), Hex(c[12]), Hex(c[13]), Hex(c[14]),
            Hex(c[15]), Hex(c[16]), Hex(c[17]), Hex(c[18]), radius);

        /// <summary>
        /// Shows the enter-vehicle bubble over a nearby drivable vehicle, only during playtest and
        /// only while not already driving.
        /// </summary>
        void DrawVehiclePrompt()
        {
            if (!sandbox.IsPlaytesting || !sandbox.NearDrivableVehicle || sandbox.IsDrivingVehicle) return;

            Camera gameCamera = sandbox.WorldCamera;
            if (gameCamera == null) return;

            // In WorldToScreenPoint, z is the distance in front of the camera.
            Vector3 screenPoint = gameCamera.WorldToScreenPoint(sandbox.VehiclePromptAnchor);
            // z at or below 0 means the anchor is behind the camera, where its x and y would land
            // mirrored on screen.
            if (screenPoint.z <= 0f) return;

            // Screen coordinates count y up from the bottom and GUI coordinates count it down from
            // the top, hence the flip.
            Vector2 baseCenter = new Vector2(screenPoint.x, Screen.height - screenPoint.y);
            // The copies change size and alignment without touching the shared title and small
            // styles.
            GUIStyle promptTitle = new GUIStyle(title)
            {
                fontSize = 15,
                alignment = TextAnchor.MiddleCenter,
                wordWrap = false
            };
            GUIStyle promptHint = new GUIStyle(small)
            {
                fontSize = 12,
                alignment = TextAnchor.MiddleCenter,
                wordWrap = false
            };

            // The box takes the width of the wider of its two lines plus 40 px of padding.
            float promptWidth = Mathf.Max(
                promptTitle.CalcSize(new GUIContent("🚗 Press F to enter")).x,
                promptHint.CalcSize(new GUIContent("WASD to drive")).x) + 40f;

            // Raising the box by 77 (56 of box, 15 of tail, 6 of gap) puts its bottom 21 px above
            // the anchor; the tail then runs from 23 to 8 px above it.
            Rect promptRect = new Rect(
                baseCenter.x - promptWidth * 0.5f,
                baseCenter.y - 56f - 15f - 6f,
                promptWidth,
                56f);
            // The box is kept 6 px inside both screen sides and below the 68 px top bar. The tail
            // is not clamped, so it keeps pointing at the anchor.
            promptRect.x = Mathf.Clamp(promptRect.x, 6f, Screen.width - promptRect.width - 6f);
            promptRect.y = Mathf.Max(promptRect.y, 72f);

            GUI.Box(promptRect, GUIContent.none, GUI.skin.box);
            GUI.Label(new Rect(promptRect.x, promptRect.y + 8f, promptRect.width, 22f), "🚗 Press F to enter", promptTitle);
            GUI.Label(new Rect(promptRect.x, promptRect.y + 30f, promptRect.width, 20f), "WASD to drive", promptHint);

            Rect tailRect = new Rect(
                baseCenter.x - 13f,
                promptRect.yMax - 2f,
                26f,
                15f);
            // The tail starts 2 px inside the box and is drawn after it, so the seam between them
            // is covered.
            GUI.DrawTexture(tailRect, vehicleBubbleTailTexture, ScaleMode.StretchToFill, true);
        }

        /// <summary>
        /// The same bubble for a nearby pogo ball, with its own anchor and text, reusing the
        /// vehicle tail texture.
        /// </summary>
        void DrawPogoBallPrompt()
        {
            if (!sandbox.IsPlaytesting || !sandbox.NearPogoBall || sandbox.IsRidingPogoBall) return;

            Camera gameCamera = sandbox.WorldCamera;
            if (gameCamera == null) return;

            Vector3 screenPoint = gameCamera.WorldToScreenPoint(sandbox.PogoBallPromptAnchor);
            if (screenPoint.z <= 0f) return;

            Vector2 baseCenter = new Vector2(screenPoint.x, Screen.height - screenPoint.y);
            GUIStyle promptTitle = new GUIStyle(title)
            {
                fontSize = 15,
                alignment = TextAnchor.MiddleCenter,
                wordWrap = false
            };
            GUIStyle promptHint = new GUIStyle(small)
            {
                fontSize = 12,
                alignment = TextAnchor.MiddleCenter,
                wordWrap = false
            };

            // Here the hint line is the longer one, so it usually sets the width.
            float promptWidth = Mathf.Max(
                promptTitle.CalcSize(new GUIContent("🟡 Let's jump on the pogo ball!")).x,
                promptHint.CalcSize(new GUIContent("Press F to hop on • Space to bounce • F to hop off")).x) + 40f;

            Rect promptRect = new Rect(
                baseCenter.x - promptWidth * 0.5f,
                baseCenter.y - 56f - 15f - 6f,
                promptWidth,
                56f);
            promptRect.x = Mathf.Clamp(promptRect.x, 6f, Screen.width - promptRect.width - 6f);
            promptRect.y = Mathf.Max(promptRect.y, 72f);

            GUI.Box(promptRect, GUIContent.none, GUI.skin.box);
            GUI.Label(new Rect(promptRect.x, promptRect.y + 8f, promptRect.width, 22f), "🟡 Let's jump on the pogo ball!", promptTitle);
            GUI.Label(new Rect(promptRect.x, promptRect.y + 30f, promptRect.width, 20f), "Press F to hop on • Space to bounce • F to hop off", promptHint);

            Rect tailRect = new Rect(
                baseCenter.x - 13f,
                promptRect.yMax - 2f,
                26f,
                15f);
            GUI.DrawTexture(tailRect, vehicleBubbleTailTexture, ScaleMode.StretchToFill, true);
        }

        void DrawTooltip()
        {
            // Standard IMGUI controls expose their own hovered tooltip content; UI Toolkit elements supply
            // theirs through an anchor element.
            if (!string.IsNullOrEmpty(GUI.tooltip))
            {
                // An IMGUI control's tooltip takes precedence, and the element-anchored tooltip is
                // skipped on that call.
                DrawTooltipBox(new GUIContent(GUI.tooltip), MouseAnchoredTooltipRect);
                return;
            }

            if (string.IsNullOrEmpty(imguiTooltipText) || imguiTooltipAnchor == null) return;
            // Once the anchor element is hidden, both fields are cleared so its tooltip does not
            // come back until they are set again.
            if (imguiTooltipAnchor.resolvedStyle.display == DisplayStyle.None)
            {
                imguiTooltipText = null;
                imguiTooltipAnchor = null;
                return;
            }

            DrawTooltipBox(new GUIContent(imguiTooltipText), ElementAnchoredTooltipRect(imguiTooltipAnchor.worldBound));
        }

        private void DrawTooltipBox(GUIContent content, Func<GUIStyle, Vector2, Rect> layout)
        {
            GUIStyle tooltipStyle = new GUIStyle(card)
            {
                fontSize = 11,
                fontStyle = FontStyle.Bold,
                wordWrap = true
            };
            // The width is the text's natural width, capped at 260 plus the padding; with card's
            // 12 + 12 padding that is 284. Longer text wraps, CalcHeight grows the height to fit,
            // and 6 px are added.
            float tooltipWidth = Mathf.Min(tooltipStyle.CalcSize(content).x, 260f + tooltipStyle.padding.horizontal);
            float tooltipHeight = tooltipStyle.CalcHeight(content, tooltipWidth) + 6f;
            // The layout callback places the box from its size alone, so the mouse and element
            // placements share this drawing code.
            Rect tooltipRect = layout(tooltipStyle, new Vector2(tooltipWidth, tooltipHeight));
            GUI.Box(tooltipRect, content, tooltipStyle);
        }

        private static Rect MouseAnchoredTooltipRect(GUIStyle _, Vector2 size)
        {
            Vector2 mousePosition = Event.current.mousePosition;
            Rect result = new Rect(mousePosition.x + 16f, mousePosition.y + 20f, size.x, size.y);
            // The box goes 16 px right of and 20 px below the pointer, and flips above when it
            // would cross the bottom, provided it then clears the 68 px top bar. With a screen 800
            // tall, the pointer at y 780 and a box 40 tall: 840 is over 794, so the box moves to y
            // 732.
            if (result.y + result.height > Screen.height - 6 && mousePosition.y - size.y - 8f >= 68f) result.y = mousePosition.y - size.y - 8f;
            result.x = Mathf.Min(result.x, Screen.width - result.width - 6f);
            // The final clamp keeps the box between the top bar and 6 px above the screen bottom.
            result.y = Mathf.Clamp(result.y, 68f, Screen.height - result.height - 6f);
            return result;
        }

        private static Func<GUIStyle, Vector2, Rect> ElementAnchoredTooltipRect(Rect anchorBound)
        {
            return (_, size) =>
            {
                // The captured bound places the box 8 px under the element, with the same flip
                // above and the same clamps as the mouse variant.
                Rect result = new Rect(anchorBound.x, anchorBound.yMax + 8f, size.x, size.y);
                if (result.y + result.height > Screen.height - 6 && anchorBound.y - size.y - 8f >= 68f) result.y = anchorBound.y - size.y - 8f;
                result.x = Mathf.Min(result.x, Screen.width - result.width - 6f);
                result.y = Mathf.Clamp(result.y, 68f, Screen.height - result.height - 6f);
                return result;
            };
        }
        /// <summary>
        /// Reports whether a GUI-space point, with y counted from the top, falls on drawn
        /// interface; OnGUI stores the result in PointerOverUi.
        /// </summary>
        bool IsPointerOverInterface(Vector2 point)
        {
            // Modal overlays cover the whole screen.
            if (aboutModalOpen || giftCardModalOpen || walletModalOpen || bugReportOpen) return true;
            // On ModelStudio everything counts as interface unless isolated modelling is active,
            // and then only the left 442 px and the top bar do; a null sandbox counts as
            // interface.
            if (panel == Panel.ModelStudio) return sandbox == null || !sandbox.IsolatedModellingActive || point.x < 442f || point.y < 68f;
            // On Environment the interface is the left 626 px, the top bar and the bottom 52 px.
            if (panel == Panel.Environment) return point.x < 626f || point.y < 68f || point.y > Screen.height - 52f;
            // These panels count as covering the whole screen.
            if (panel == Panel.Market || panel == Panel.Avatar || panel == Panel.Admin || panel == Panel.Social ||
                panel == Panel.Explore || panel == Panel.ModelBrowser || panel == Panel.SceneManager || panel == Panel.Lighting || panel == Panel.Cinema || panel == Panel.Gallery) return true;

            // The column widths repeat OnGUI's formulas, with extra null checks on sandbox.
            bool leftDocked = panel == Panel.Worlds || panel == Panel.Build || panel == Panel.City || panel == Panel.Game;
            float panelWidth = toolPanelOpen && leftDocked ? (panel == Panel.Worlds ? 660 : panel == Panel.Build ? 460 : 440) : NavigationWidth;
            bool rightPanelNeeded = (panel == Panel.Help || panel == Panel.Learning ||
                                     ((panel == Panel.Build || panel == Panel.City) && sandbox != null && sandbox.Selected != null));
            int rightWidth = rightPanelOpen && rightPanelNeeded ? (panel == Panel.Help || panel == Panel.Learning ? 540 : 286) : 0;
            // This covers the left column, the top bar, the bottom strip, the 312×38 strip at the
            // x that OnGUI passes to DrawSelectionToolbar, and the open right column.
            if (point.x < panelWidth || point.y < 68f || point.y > Screen.height - 52 || new Rect(panelWidth + 24, 106, 312, 38).Contains(point) || (rightWidth > 0 && point.x > Screen.width - rightWidth)) return true;
            // The notification list area near the top right, with its height capped at 430.
            if (notificationPanel && new Rect(Screen.width - 390, 64f, 370f, Mathf.Min(430f, Screen.height - 84f)).Contains(point)) return true;
            // At a width of 1920 with no right column, viewCubeX is 1742 and its right edge 1890
            // fits within 1912, so the area counts; when the cube is pushed past the screen edge,
            // the area is ignored.
            float viewCubeX = Mathf.Max(panelWidth + 16f, Screen.width - rightWidth - 148f - 30f);
            if (viewCubeX + 148f <= Screen.width - 8f && new Rect(viewCubeX - 12f, IslandOverlayY, 172f, 214f).Contains(point)) return true;
            // The pen banner is centred horizontally at IslandOverlayY.
            if (sandbox != null && (sandbox.IslandPenActive || sandbox.WaterPenActive) && new Rect((Screen.width - IslandOverlayWidth) * 0.5f, IslandOverlayY, IslandOverlayWidth, IslandOverlayHeight).Contains(point)) return true;
            if (sandbox != null && sandbox.TerrainBrushActive && new Rect((Screen.width - 620) * 0.5f, 104, IslandOverlayWidth, 154f).Contains(point)) return true;
            // The floating Worlds host counts by its UI Toolkit world bound.
            if (worldsPanelFloating && worldsFloatingHost != null && worldsFloatingHost.worldBound.Contains(point)) return true;
            if (sandbox != null && sandbox.ContextMenuOpen)
            {
                Vector2 menuPosition = sandbox.ContextMenuPosition;
                // The menu's centre is held at least 174 px from each edge, and the hit area is
                // 348 wide and 370 tall, starting 174 px above and left of that centre.
                float menuX = Mathf.Clamp(menuPosition.x, 174f, Screen.width - 174f);
                float menuY = Mathf.Clamp(menuPosition.y, 174f, Screen.height - 174f);
                if (new Rect(menuX - 174, menuY - 174f, 348f, 370f).Contains(point)) return true;
            }
            return false;
        }
    }
}
