/*
 * Builds the UI Toolkit top bar and nav rail over the game, keeps them in step with the sandbox
 * and the services each frame, and handles the per-frame keyboard and mouse input. Awake creates
 * the services, Initialize hands over the sandbox, and Update does nothing until both have run and
 * an account is signed in. Update then builds the chrome once (EnsureToolkitChrome) and syncs its
 * labels every frame (RefreshToolkitChrome). Buttons and hotkeys only change shared fields such as
 * panel, previousPanel, the modal flags and the tooltip text and anchor, which other drawing code
 * reads. Update computes the pointer-over-UI flag before calling sandbox.Tick, so clicks on the
 * interface do not also reach the scene.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorreTor.World;
using TorreTor.Economy;
using TorreTor.Social;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.EventSystems;
using UnityEngine.UIElements;

namespace TorreTor.UI
{
    public sealed partial class KingdomUI : MonoBehaviour
    {
        /// <summary>
        /// Set in Update from the mouse position, only when a mouse exists; otherwise it keeps its
        /// last value. Update passes it to sandbox.Tick and uses it to block the digit hotkeys.
        /// </summary>
        public bool PointerOverUi { get; private set; }
        /// <summary>
        /// Read live from the wallet; RefreshToolkitChrome formats it into the crystals label on
        /// every frame.
        /// </summary>
        public int Crystals => wallet.Balance;
        // The active theme: loaded from PlayerPrefs with the toolkit chrome, changed by SetUiTheme.
        // EnsureStyles follows it for the IMGUI palette.
        public UiTheme CurrentUiTheme { get; private set; }
        // Accents of the toolkit nav rail; those the IMGUI rail also has (DrawLeftRail) keep its
        // colours, and Lights and Cinema, which only the toolkit rail offers, get their own.
        private static readonly Color NavWorlds = new Color(0.29f, 0.56f, 0.85f), NavBuild = new Color(0.95f, 0.68f, 0.24f),
            NavLighting = new Color(0.98f, 0.8f, 0.3f), NavCinema = new Color(0.86f, 0.38f, 0.3f), NavCity = new Color(0.95f, 0.58f, 0.24f),
            NavGame = new Color(0.25f, 0.75f, 0.68f), NavAvatar = new Color(0.9f, 0.32f, 0.42f), NavSocial = new Color(0.55f, 0.4f, 0.78f),
            NavStore = new Color(0.6f, 0.24f, 0.42f), NavLearn = new Color(0.32f, 0.72f, 0.46f), NavHelp = new Color(0.4f, 0.55f, 0.72f);

      private void EnsureToolkitChrome()
        {
            // The two flags do different jobs: ready stops a rebuild after success, and attempted
            // stops a retry after failure. RefreshToolkitChrome clears both when toolkitRoot is
            // lost, and that is the only way a later attempt happens.
            if (toolkitChromeReady || toolkitChromeAttempted) return;
            // Attempt once per session, whether it succeeds or not — a half-built
            // UI Toolkit tree (UXML unloaded, PanelSettings missing) must not leave
            // the game on an unstyled overlay; stay on IMGUI instead.
            toolkitChromeAttempted = true;

            // Declared outside the try so the catch can destroy a document that was added before
            // the failure.
            UIDocument createdDocument = null;
            try
            {
                // Resources paths are relative to a Resources folder and have no file extension.
                var visualTreeAsset = Resources.Load<VisualTreeAsset>("UI/Toolkit/Chrome");
                if (visualTreeAsset == null)
                {
                    Debug.LogError("UI Toolkit chrome not loaded — expected a VisualTreeAsset at Resources/UI/Toolkit/Chrome.uxml. Staying on the old IMGUI top bar/nav rail.");
                    return;
                }

                // Creates an event system only when none exists, with the Input System module that
                // matches the Keyboard and Mouse API used in Update.
                if (EventSystem.current == null)
                {
                    var eventSystemObject = new GameObject("EventSystem (UI Toolkit)");
                    eventSystemObject.AddComponent<EventSystem>();
                    eventSystemObject.AddComponent<InputSystemUIInputModule>();
                }

                // A PanelSettings asset created in the Editor and dropped into Resources/UI/Toolkit/
                // is preferred; if it's missing we fall back to one created here.
                var panelSettings = Resources.Load<PanelSettings>("UI/Toolkit/GamePanelSettings");
                if (panelSettings == null)
                {
                    Debug.LogWarning("No PanelSettings asset found at Resources/UI/Toolkit/GamePanelSettings — falling back to one created from script, which has no theme and will misrender built-in controls. See the comment above EnsureToolkitChrome for the one-time Editor step that fixes this properly.");
                    panelSettings = ScriptableObject.CreateInstance<PanelSettings>();
                }
                // Forced on both the loaded and the created settings, so elements keep their pixel
                // sizes at every screen resolution.
                panelSettings.scaleMode = PanelScaleMode.ConstantPixelSize;

                // Reuse a UIDocument already on this object instead of adding a second one. The
                // engine's == is used, not ??, which would take the Editor's stand-in for a
                // missing component as a real one.
                createdDocument = gameObject.GetComponent<UIDocument>();
                if (createdDocument == null) createdDocument = gameObject.AddComponent<UIDocument>();
                createdDocument.panelSettings = panelSettings;
                // Orders this document above other UIDocuments that have a lower sorting order on
                // the same panel.
                createdDocument.sortingOrder = 100f;

                var root = createdDocument.rootVisualElement;

                // Layout.uss is the actual look of the chrome — colors, fonts, spacing, layout.
                var chromeStyle = Resources.Load<StyleSheet>("UI/Toolkit/Layout");
                if (chromeStyle != null) root.styleSheets.Add(chromeStyle);

                // Reads the int that SetUiTheme writes, and falls back to Candy when nothing has
                // been saved.
                CurrentUiTheme = (UiTheme)PlayerPrefs.GetInt("UiTheme", (int)UiTheme.Candy);
                // The loaded sheet is kept in a field so SetUiTheme can later remove exactly this
                // sheet before adding the next one.
                activeThemeStyleSheet = Resources.Load<StyleSheet>(ThemeResourcePath(CurrentUiTheme));
                if (activeThemeStyleSheet != null) root.styleSheets.Add(activeThemeStyleSheet);

                // The tree is cloned after the sheets are attached to root, so the cloned elements
                // are styled from their first layout.
                visualTreeAsset.CloneTree(root);

                var tooltipBox = root.Q<VisualElement>("tooltip-box");
                var tooltipLabel = root.Q<Label>("tooltip-label");
                var navRail = root.Q<VisualElement>("nav-rail");
                // Only these three elements are required. Any other missing element is tolerated,
                // because every later lookup is null-checked.
                if (tooltipBox == null || tooltipLabel == null || navRail == null)
                {
                    Debug.LogError("UI Toolkit chrome loaded but key elements are missing — the UXML likely failed to parse as expected. Staying on the old IMGUI top bar/nav rail.");
                    // Destroys the document, whether it was reused or added above.
                    // toolkitChromeReady stays false and toolkitChromeAttempted stays true, so
                    // Update stays on IMGUI and never retries.
                    Destroy(createdDocument);
                    return;
                }

                // The fields are assigned only after the check above. RefreshToolkitChrome reads a
                // null toolkitRoot as a lost tree.
                toolkitRoot = root;
                this.tooltipBox = tooltipBox;
                this.tooltipLabel = tooltipLabel;

                var brandSlot = toolkitRoot.Q<VisualElement>("brand-slot");
                if (brandSlot != null)
                {
                    if (brandLogo != null) brandSlot.style.backgroundImage = new StyleBackground(brandLogo);
                    brandSlot.pickingMode = PickingMode.Position;
                    RegisterTooltip(brandSlot, "About — TorreTor World credits and version info.");
                    // Each pointer press flips the flag, so the same slot both opens and closes
                    // the About modal.
                    brandSlot.RegisterCallback<PointerDownEvent>(_ => aboutModalOpen = !aboutModalOpen);
                }

               worldNameLabel = toolkitRoot.Q<Label>("world-name-label");
                crystalsLabel = toolkitRoot.Q<Label>("crystals-label");
                var crystalsReadout = toolkitRoot.Q<VisualElement>("crystals-readout");
                if (crystalsReadout != null)
                {
                    RegisterTooltip(crystalsReadout, "Crystal Wallet — view your balance, purchases, transaction numbers, and receipts.");
                    crystalsReadout.RegisterCallback<PointerDownEvent>(_ => walletModalOpen = !walletModalOpen);
                }

                // SetUpIconButton returns null for a missing element, and RefreshToolkitChrome
                // null-checks each stored button. The lambdas read sandbox when clicked, not when
                // registered.
                undoButton = SetUpIconButton("btn-undo", "↶", "Undo (Ctrl+Z) — reverses your last change.", () => sandbox.Undo());
                redoButton = SetUpIconButton("btn-redo", "↷", "Redo (Ctrl+Y) — reapplies a change you just undid.", () => sandbox.Redo());
                // Buttons whose result is not stored have no state to refresh, so they are not
                // kept.
                SetUpIconButton("btn-bug", "🐞 BUG", "Report a bug — describe the problem and optionally attach a screenshot.", () => bugReportOpen = true);
                playModeButton = SetUpIconButton("btn-play-mode", "PLAY", "Play Mode — runs the current level as a player. Press again to return to editing.", () => sandbox.TogglePlaytest());
                SetUpIconButton("btn-publish", "PUBLISH", "Publish — saves this level and makes it visible in the Published Sites area.", PublishCurrentWorld);
                notificationsButton = SetUpIconButton("btn-notifications", "!", "Notifications — invites, purchases, and other alerts land here.", () => notificationPanel = !notificationPanel);
                // previousPanel is saved only when Admin is not already open, so pressing again
                // cannot make Admin its own return target for CloseCurrentWindow.
                adminButton = SetUpIconButton("btn-admin", "A", "Admin — moderation tools, analytics, and account management (visible to admins only).", () => { if (panel != Panel.Admin) previousPanel = panel; panel = Panel.Admin; });
                SetUpIconButton("btn-snapshot", "S", "Gallery — capture, comment on, preview, download, and share screenshots.", OpenGallery);
                musicButton = SetUpIconButton("btn-music", "M", "Music — open the jukebox to play, pause, or change the background track.", () => jukeboxPanelOpen = !jukeboxPanelOpen);
                // The glyph starts from the loaded theme, and SetUiTheme replaces it on each
                // change.
                themeButton = SetUpIconButton("btn-theme", ThemeGlyph(CurrentUiTheme), "Theme — cycles through Candy, Light, Dark, White Glass, Pro, Windows 11, and Windows 95 looks.", CycleUiTheme);
                SetUpIconButton("btn-logout", "→", "Log Out — end this session and return to the login screen.", () =>
                {
                    // analytics is an optional Initialize argument and may be null.
                    analytics?.EndSession();
                    // Playtesting is stopped before the logout, while the account is still
                    // current.
                    if (sandbox.IsPlaytesting) sandbox.TogglePlaytest();
                    accounts.Logout();
                    notificationPanel = false;
                    panel = Panel.Worlds;
                    // Update refreshes nothing while signed out, so the chrome is hidden here
                    // (RefreshToolkitChrome shows it after the next sign-in), and the Worlds list is
                    // rebuilt for whoever signs in next.
                    toolkitRoot.style.display = DisplayStyle.None;
                    worldsListDirty = true;
                });

                // Queried directly instead of through SetUpIconButton, so it keeps its texture
                // background and gets no glyph and no btn-pink class.
                giftCardButton = toolkitRoot.Q<Button>("btn-gift-card");
                if (giftCardButton != null)
                {
                    if (giftCardTexture != null) giftCardButton.style.backgroundImage = new StyleBackground(giftCardTexture);
                    RegisterTooltip(giftCardButton, "Gift Cards — choose $25, $50, $100, or a custom amount.");
                    giftCardButton.clicked += OpenGiftCardPurchase;
                }

                // Each call stores the button in navButtons under its panel. The labels follow the
                // panel they open, not the element name: nav-build opens Panel.Build labelled
                // Shapes, and nav-city opens Panel.ModelBrowser labelled Build.
                RegisterNavButton("nav-worlds", Panel.Worlds, "◫\nWorlds", NavWorlds, "Worlds — create, open, and delete your saved worlds.");
                RegisterNavButton("nav-build", Panel.Build, "◆\nShapes", NavBuild, "Shapes — place primitives, terrain, and materials in your level.");
                // Model Studio, Scene and Environment use inline colours instead of the static Nav
                // fields.
                RegisterNavButton("nav-model-studio", Panel.ModelStudio, "◇\n3D Model", new Color(0.72f, 0.52f, 0.92f), "3D Model — isolate an item, edit it without level clutter, and return it seamlessly.");
                RegisterNavButton("nav-scene", Panel.SceneManager, "≡\nScene", new Color(0.32f, 0.66f, 0.82f), "Scene Manager — list, select, hide, and restore every object in this level.");
                RegisterNavButton("nav-environment", Panel.Environment, "~\nEnvironment", new Color(0.31f, 0.67f, 0.64f), "Environment — add rain, snow, and customizable distance haze.");
                RegisterNavButton("nav-lighting", Panel.Lighting, "*\nLights", NavLighting, "Lights — add sun, point, spot, area-style, and colored cinematic lights.");
                RegisterNavButton("nav-cinema", Panel.Cinema, "C\nCinema", NavCinema, "Cinema — create drone waypoints, preview flybys, and export frames for video editing.");
                RegisterNavButton("nav-city", Panel.ModelBrowser, "▦\nBuild", NavCity, "Build — opens full-screen search for models, effects, AI creation, AI design, and 3D text.");
                RegisterNavButton("nav-game", Panel.Game, "▶\nGame", NavGame, "Game — set object behaviors, playtest your world, and invite friends.");
                RegisterNavButton("nav-avatar", Panel.Avatar, "☺\nAvatar", NavAvatar, "Avatar — customize your character's look and manage spawn points.");
                RegisterNavButton("nav-social", Panel.Social, "●\nSocial", NavSocial, "Social — friends, invites, and other players.");
                RegisterNavButton("nav-store", Panel.Market, "◇\nStore", NavStore, "Store — spend Crystals on new models and cosmetics.");
                RegisterNavButton("nav-learn", Panel.Learning, "🎓\nLearn", NavLearn, "Learning Center — tips on good 3D building and level-design practices.");
                RegisterNavButton("nav-help", Panel.Help, "?\nHelp", NavHelp, "Help — guides and answers for using TorreTor.");

                // Save is not put in navButtons, so RefreshToolkitChrome never marks it selected
                // or dims it.
                var saveButton = toolkitRoot.Q<Button>("nav-save");
                if (saveButton != null)
                {
                    saveButton.text = "✓\nSave";
                    saveButton.AddToClassList("btn-pink");
                    RegisterTooltip(saveButton, "Save — writes your current world to local storage.");
                    // Marks the list dirty, as the new-world buttons do, so the toolkit Worlds list
                    // shows the saved world at once.
                    saveButton.clicked += () => { sandbox.Save(accounts.Current?.displayName, accounts.CurrentIdentity); worldsListDirty = true; };
                }

                // toolkitChromeReady is set last, so a throw anywhere above leaves it false.
                toolkitDocument = createdDocument;
                toolkitChromeReady = true;
                Debug.Log("UI Toolkit chrome ready — top bar and nav rail are now UI Toolkit, not IMGUI.");
            }
            catch (Exception error)
            {
                // Keep the old IMGUI path alive rather than half-built.
                Debug.LogError($"UI Toolkit chrome setup threw and was rolled back — staying on the old IMGUI top bar/nav rail: {error}");
                // The rollback clears every field the try could have set, including the nav
                // dictionary, so the refresh and the IMGUI tooltip code find no references into
                // the dropped tree.
                if (createdDocument != null) Destroy(createdDocument);
                toolkitRoot = null;
                tooltipBox = null;
                tooltipLabel = null;
                imguiTooltipText = null;
                imguiTooltipAnchor = null;
                worldNameLabel = null;
                crystalsLabel = null;
                undoButton = null;
                redoButton = null;
                playModeButton = null;
                notificationsButton = null;
                adminButton = null;
                musicButton = null;
                themeButton = null;
                giftCardButton = null;
                navButtons.Clear();
            }
        }

        // Swaps the active theme stylesheet on the already-built toolkit document.
        public void SetUiTheme(UiTheme theme)
        {
            // Saved at once, so the next EnsureToolkitChrome loads it. This also runs when no
            // toolkit root exists, because CurrentUiTheme drives the IMGUI palette as well.
            CurrentUiTheme = theme;
            PlayerPrefs.SetInt("UiTheme", (int)theme);
            PlayerPrefs.Save();
            if (toolkitRoot != null)
            {
                // The old sheet is removed first so two theme sheets are never attached together.
                if (activeThemeStyleSheet != null) toolkitRoot.styleSheets.Remove(activeThemeStyleSheet);
                activeThemeStyleSheet = Resources.Load<StyleSheet>(ThemeResourcePath(theme));
                if (activeThemeStyleSheet != null) toolkitRoot.styleSheets.Add(activeThemeStyleSheet);
            }
            if (themeButton != null) themeButton.text = ThemeGlyph(theme);
            ShowToast($"Theme: {theme}");
        }

        private void CycleUiTheme()
        {
            var themes = (UiTheme[])Enum.GetValues(typeof(UiTheme));
            // Enum.GetValues orders the themes by their underlying value, and the modulo wraps
            // around. With seven values, index 6 gives (6+1)%7 = 0, the first theme. A value not
            // in the list gives IndexOf -1, which maps to 0.
            var next = themes[(System.Array.IndexOf(themes, CurrentUiTheme) + 1) % themes.Length];
            SetUiTheme(next);
        }

        private Button SetUpIconButton(string name, string glyph, string tooltip, Action onClick)
        {
            var button = toolkitRoot.Q<Button>(name);
            // A missing element is skipped silently. The caller gets null and must check for it.
            if (button == null) return null;
            button.text = glyph;
            button.AddToClassList("btn-pink");
            RegisterTooltip(button, tooltip);
            button.clicked += onClick;
            return button;
        }

        // Shifts a color's saturation and value in HSV space, each clamped to 0..1.
        private static Color EnrichColor(Color c, float saturationBoost, float valueBoost)
        {
            // Example with NavBuild (0.95, 0.68, 0.24): v = 0.95 and s ≈ 0.747. The hover shade
            // becomes s 0.967 and v 1.0 (1.05 clamped). The active shade becomes s 1.0 (1.097
            // clamped) and v 0.89.
            Color.RGBToHSV(c, out var h, out var s, out var v);
            return Color.HSVToRGB(h, Mathf.Clamp01(s + saturationBoost), Mathf.Clamp01(v + valueBoost));
        }

        private void RegisterNavButton(string name, Panel target, string label, Color accent, string tooltip)
        {
            var button = toolkitRoot.Q<Button>(name);
            if (button == null) return;

            button.text = label;
            // Inline backgroundColor (not the class-based rule) so the pointer-state handlers
            // below can set hover/press shades directly without fighting specificity.
            button.style.backgroundColor = accent;
            // The border is the accent at 55% per channel with full alpha. For example, NavWorlds
            // (0.29, 0.56, 0.85) gives about (0.16, 0.31, 0.47).
            button.style.borderTopColor = button.style.borderBottomColor = button.style.borderLeftColor = button.style.borderRightColor = new Color(accent.r * 0.55f, accent.g * 0.55f, accent.b * 0.55f);

            // Both shades are computed once per button and captured by the handlers below.
            var hoverColor = EnrichColor(accent, 0.22f, 0.10f);
            var activeColor = EnrichColor(accent, 0.35f, -0.06f);
            button.RegisterCallback<PointerEnterEvent>(_ => button.style.backgroundColor = hoverColor);
            button.RegisterCallback<PointerLeaveEvent>(_ => button.style.backgroundColor = accent);
            button.RegisterCallback<PointerDownEvent>(_ => button.style.backgroundColor = activeColor);
            // On release the pointer is still over the button, so it returns to the hover shade.
            // Leaving the button restores the base accent.
            button.RegisterCallback<PointerUpEvent>(_ => button.style.backgroundColor = hoverColor);

            RegisterTooltip(button, tooltip);
            button.clicked += () =>
            {
                // Switching away from the Model Studio isolation view reverses it first —
                // otherwise the level would stay hidden.
                if (panel == Panel.ModelStudio && target != Panel.ModelStudio && sandbox.IsolatedModellingActive) sandbox.ExitIsolatedModelling();
                // Opening the full-screen Store, Avatar editor, Social panel or model browser replaces the
                // current work; closing it should restore what the player had before.
                if (target == Panel.Market || target == Panel.Avatar || target == Panel.Social || target == Panel.ModelBrowser)
                {
                    // The guard stops a second press of the same full-screen button from making
                    // that panel its own previous panel.
                    if (panel != target) previousPanel = panel;
                }
                panel = target;
                // Setting these flags only ever opens the side panels. A nav press never closes
                // one.
                if (target == Panel.Worlds || target == Panel.Build || target == Panel.City || target == Panel.Game) toolPanelOpen = true;
                if (target == Panel.Social || target == Panel.Market || target == Panel.Help || target == Panel.Learning) rightPanelOpen = true;
            };
            // The indexer overwrites, so registering the same panel again replaces the entry
            // instead of throwing.
            navButtons[target] = button;
        }

        private void RegisterTooltip(VisualElement element, string text)
        {
            // Standard Unity tooltip as a baseline...
            element.tooltip = text;
            // ...plus the game's own tooltip state, set on pointer enter and cleared on leave.
            element.RegisterCallback<PointerEnterEvent>(_ => ShowToolkitTooltip(element, text));
            element.RegisterCallback<PointerLeaveEvent>(_ => HideToolkitTooltip());
        }

        private void ShowToolkitTooltip(VisualElement anchor, string text)
        {
            // Null or empty text is ignored and leaves the current tooltip state as it is.
            if (string.IsNullOrEmpty(text)) return;
            // These fields are shared with the IMGUI drawing code; the rollback in
            // EnsureToolkitChrome also clears them.
            imguiTooltipText = text;
            imguiTooltipAnchor = anchor;
        }

        private void HideToolkitTooltip()
        {
            imguiTooltipText = null;
            imguiTooltipAnchor = null;
        }

        // Keeps the toolkit chrome's text/enabled states in sync with the sandbox, wallet,
        // notifications and account.
        private void RefreshToolkitChrome()
        {
            // Update calls this only while an account is signed in and a sandbox exists.
            if (!toolkitChromeReady || sandbox == null) return;
            // The toolkit root is gone — rebuild on a later frame instead of queuing into a discarded tree.
            if (toolkitRoot == null) { toolkitChromeReady = false; toolkitChromeAttempted = false; return; }

            // ToUpperInvariant keeps the casing the same under every culture.
            if (worldNameLabel != null) worldNameLabel.text = sandbox.CurrentWorldName.ToUpperInvariant();
            if (crystalsLabel != null) crystalsLabel.text = $"◆ {Crystals} Crystals";
            if (undoButton != null) undoButton.SetEnabled(sandbox.CanUndo);
            if (redoButton != null) redoButton.SetEnabled(sandbox.CanRedo);
            if (playModeButton != null) playModeButton.text = sandbox.IsPlaytesting ? "STOP" : "PLAY";
            if (musicButton != null) musicButton.text = sandbox.JukeboxPlaying ? "M▸" : "M";
            if (notificationsButton != null)
            {
                int unread = notifications.UnreadCount;
                // For example, 3 unread notifications gives "🔔3", and 0 gives the bell alone.
                notificationsButton.text = unread > 0 ? $"🔔{unread}" : "🔔";
            }
            // Comparing with == true treats a null identity as lacking the permission, so the
            // button is hidden.
            if (adminButton != null) adminButton.style.display = accounts.CurrentIdentity?.Can(DomainPermission.Moderate) == true ? DisplayStyle.Flex : DisplayStyle.None;
            foreach (var kv in navButtons)
            {
                bool selected = kv.Key == panel;
                if (selected) kv.Value.AddToClassList("nav-btn-selected");
                else kv.Value.RemoveFromClassList("nav-btn-selected");
                // Unselected buttons are dimmed to 0.82 opacity, on top of the selected class
                // being toggled.
                kv.Value.style.opacity = selected ? 1f : 0.82f;
            }
            // Display is set again every frame. After logout hides the root, the first signed-in
            // frame shows it again unless screenshot mode is on.
            toolkitRoot.style.display = hideUIForScreenshot ? DisplayStyle.None : DisplayStyle.Flex;

        }

        private bool IsOverlayPanel(Panel value)
        {
            // These panels are the ones Escape may close, and CloseCurrentWindow never returns to
            // one of them.
            return value == Panel.Social || value == Panel.Market || value == Panel.Avatar || value == Panel.Admin
                || value == Panel.Explore || value == Panel.ModelBrowser || value == Panel.SceneManager
                || value == Panel.Environment || value == Panel.Lighting || value == Panel.Cinema || value == Panel.Gallery;
        }

        private void CloseCurrentWindow()
        {
            var closing = panel;
            // Example: closing Market with previousPanel Build returns to Build. With
            // previousPanel Social (an overlay), or previousPanel equal to the closing panel, it
            // returns to Worlds.
            panel = previousPanel == closing || IsOverlayPanel(previousPanel) ? Panel.Worlds : previousPanel;
            // Setting previousPanel to the new panel means a second close without a new overlay in
            // between falls through to Worlds.
            previousPanel = panel;
            // One close reopens the right panel and clears every modal flag, so a single Escape
            // dismisses all of them.
            rightPanelOpen = true;
            notificationPanel = false;
            jukeboxPanelOpen = false;
            bugReportOpen = false;
            aboutModalOpen = false;
            giftCardModalOpen = false;
            walletModalOpen = false;
            publishFormOpen = false;
            avatarLooksOpen = false;
            avatarSpawnsOpen = false;
        }

        // The services are made here because their constructors read
        // Application.persistentDataPath, which Unity refuses in field initialisers. AddComponent
        // runs Awake at once, so they exist before the bootstrap calls Initialize.
        private void Awake()
        {
            // Each component instance gets its own set of services.
            accounts = new LocalAccountService();
            social = new LocalSocialService();
            wallet = new CrystalWallet();
            notifications = new NotificationCenter();
            avatarSaves = new AvatarSaveService();
        }

        public void Initialize(SandboxController controller, RelayMultiplayerService multiplayerService = null, AdminAnalyticsService analyticsService = null)
        {
            sandbox = controller;
            multiplayer = multiplayerService;
            analytics = analyticsService;
            // Both preferences are stored as ints, with 1 meaning hidden and 0, the default,
            // meaning shown.
            hidePlaytestHint = PlayerPrefs.GetInt("HidePlaytestHint", 0) == 1;
            hideStatusBar = PlayerPrefs.GetInt("HideStatusBar", 0) == 1;
            // Reads social, which Awake created, so Initialize must come after Awake. With an
            // empty friends list, selectedFriend is left as it was.
            if (social.Friends.Count > 0) selectedFriend = social.Friends[0];
        }

        
private void Update()
{
            // No chrome is built and no input is handled until a sign-in and Initialize have both
            // happened.
            if (accounts.Current == null || sandbox == null) return;

            // EnsureToolkitChrome must come first, because RefreshToolkitChrome returns early
            // until the chrome is ready.
            EnsureToolkitChrome();
            RefreshToolkitChrome();
            RefreshToolkitWorldsPanel();
            RefreshToolkitInfoPanels();

            // Escape acts only while one of these windows is open.
            if (Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame
                && (aboutModalOpen || bugReportOpen || notificationPanel || jukeboxPanelOpen || IsOverlayPanel(panel)))
            {
                CloseCurrentWindow();
            }

            // F5 opens the logic editor - interrupts drag/connect states
            if (Keyboard.current != null && Keyboard.current.f5Key.wasPressedThisFrame && !bugReportBusy)
            {
                logicEditorOpen = true;
                // Clears the behaviour drag, the node being edited and any pending connection, so
                // the editor opens with no half-finished gesture.
                draggingBehavior = GameBehavior.None;
                editingLogicNode = null;
                connectingLogicNodeId = null;
            }

            // Live pointer-over-UI computation.
            if (Mouse.current != null)
            {
                var rawMousePosition = Mouse.current.position.ReadValue();
                // The Input System measures the mouse from the bottom-left and IMGUI from the
                // top-left, so y is flipped. For example, at a height of 1080, a mouse y of 1000
                // becomes a GUI y of 80.
                var guiPosition = new Vector2(rawMousePosition.x, Screen.height - rawMousePosition.y);
                PointerOverUi = IsPointerOverInterface(guiPosition);
            }

            // The digit hotkeys are ignored while the pointer is over the interface.
            if (!PointerOverUi && Keyboard.current != null && Keyboard.current.digit5Key.wasPressedThisFrame) colorStudioOpen = !colorStudioOpen;
            if (!PointerOverUi && Keyboard.current != null && Keyboard.current.digit1Key.wasPressedThisFrame) statsOverlayOpen = !statsOverlayOpen;
            // Tick gets the pointer-over-UI flag from this frame, so clicks on the chrome are not
            // also treated as scene input. A texture or picture-card drag counts as over the UI too,
            // or Tick's drag-the-selection branch would carry the target along under the held button.
            sandbox.Tick(PointerOverUi || draggingUploadedTexture || (draggingBehavior != GameBehavior.None && Mouse.current?.leftButton.isPressed == true));
            if (draggingUploadedTexture && Mouse.current != null && Mouse.current.leftButton.wasReleasedThisFrame)
            {
                // Releasing over the scene applies the texture. Releasing over the interface just
                // ends the drag.
                if (!PointerOverUi) sandbox.ApplyTextureFile(uploadedTexturePath);
                draggingUploadedTexture = false;
            }
            if (draggingPrimitive.HasValue && Mouse.current != null)
            {
                var mousePosition = Mouse.current.position.ReadValue();
                // While the button is held, the drag follows the raw screen position, which is not
                // flipped.
                if (Mouse.current.leftButton.isPressed) sandbox.UpdatePrimitiveDrag(mousePosition);
                else
                {
                    if (PointerOverUi)
                    {
                        sandbox.CancelPrimitiveDrag();
                        // A drop onto the interface cancels the preview and adds the primitive
                        // through sandbox.Add with a null second argument, instead of placing it
                        // at the pointer.
                        sandbox.Add(draggingPrimitive.Value, null);
                    }
                    else sandbox.CommitPrimitiveDrag();
                    // Cleared in both branches, so the next frame starts with no primitive drag.
                    draggingPrimitive = null;
                }
            }
        }

    }
}
