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
        private enum Panel { Worlds, Build, Game, Social, Avatar, Market, Admin, Explore, ModelBrowser, ModelStudio, SceneManager, Environment, Lighting, Cinema, Gallery, Help, Learning, City }

        private void OnGUI()
        {
            // Screenshot capture skips every IMGUI element, including the tooltip, which is
            // otherwise drawn last.
            if (hideUIForScreenshot)
            {
                // No backdrop, toast, modal, bubble, or tooltip chrome in capture.
                return;
            }

            EnsureStyles();
            // With no signed-in account, only the title screen is drawn, so nothing below may
            // assume a current account.
            if (accounts.Current == null) { DrawTitleScreen(); return; }
            sandbox.SetAvatarPreviewActive(panel == Panel.Avatar);
            // The right column is needed only for Help and Learning, or for Build and City while
            // something is selected. IsPointerOverInterface repeats this test and the widths
            // below, so change both together.
            bool rightPanelNeeded = (panel == Panel.Help || panel == Panel.Learning ||
                                    ((panel == Panel.Build || panel == Panel.City) && sandbox.Selected != null));
            // Help and Learning use a wide 540 px column and the selection inspector uses 286 px.
            // A closed or unneeded column is 0 wide, which turns off every right-edge offset that
            // uses it.
            int RightWidth = rightPanelOpen && rightPanelNeeded ? (panel == Panel.Help || panel == Panel.Learning ? 540 : 286) : 0;
            bool hasLeftPanel = panel == Panel.Worlds || panel == Panel.Build || panel == Panel.City || panel == Panel.Game;
            // Only Worlds, Build, City and Game dock a left panel, at 660, 460 or 440 px.
            // Otherwise just the NavigationWidth rail is reserved, and later layout starts from
            // this width.
            float panelWidth = toolPanelOpen && hasLeftPanel ? (panel == Panel.Worlds ? 660 : panel == Panel.Build ? 460 : 440) : NavigationWidth;
            // Pass 18 Runtime Input Contract: expose the current authoring/admin/library interface region so
            // world-edit/live/IDE camera writers yield while a click, wheel gesture, or keyboard field is in
            // progress.
            PointerOverUi = logicEditorOpen || IsPointerOverInterface(Event.current.mousePosition);

            if (!toolkitChromeReady)
            {
                // Pass 9 taskbar convention: top bar with logo/title on left and system-menu actions
                // on right, bottom bar with status/playtest hint, right-side controls.
                GUI.Box(new Rect(0, 0, Screen.width, 68), GUIContent.none, GUI.skin.box);

                // Brand logo at the left of the top bar; clicking it opens the credits modal.
                if (brandLogo != null)
                {
                    Rect logoRect = new Rect(10, 1, 154, 66);
                    // The button uses GUIStyle.none and has no text. It only gives the logo its
                    // click area and tooltip, and the texture is drawn over it afterward.
                    if (GUI.Button(logoRect, new GUIContent("", "About — TorreTor World credits and version info."), GUIStyle.none))
                        aboutModalOpen = !aboutModalOpen;
                    GUI.DrawTexture(logoRect, brandLogo, ScaleMode.ScaleToFit, true);
                }

                GUI.Label(new Rect(174, 14, 340, 24), sandbox.CurrentWorldName.ToUpperInvariant(), new GUIStyle(title) { fontSize = 17 });
                GUI.Label(new Rect(176, 39, 300, 18), "CREATOR MODE  •  SAVED LOCALLY", small);

                // Top-right system-menu cluster: Crystal Wallet badge, notification bell, then ⚙ (admin-only) / 📷 / 🎶 / 🚪.
                if (GUI.Button(new Rect(Screen.width - 178, 15, 154, 38),
                    new GUIContent(string.Format("◆  {0} Crystals", Crystals), "Crystal Wallet — view balance, purchases, transaction numbers, and receipts."),
                    card))
                    walletModalOpen = !walletModalOpen;
                // A new style is built every frame, so font changes here affect only these square
                // top-bar buttons.
                var SmallBtn = new GUIStyle(GUI.skin.button) { fontSize = 18, alignment = TextAnchor.MiddleCenter };
                if (GUI.Button(new Rect(Screen.width - 278, 15, 46, 38),
                    new GUIContent(notifications.UnreadCount > 0 ? "🔔" + notifications.UnreadCount : "🔔",
                        "Notifications — invites, purchases, and other alerts land here."), SmallBtn))
                    notificationPanel = !notificationPanel;
                // The button is drawn only when the identity can moderate. The && short-circuits,
                // so non-moderators never get the control or its click.
                if ((accounts.CurrentIdentity?.Can(DomainPermission.Moderate)) == true &&
                    GUI.Button(new Rect(Screen.width - 336, 15, 46, 38),
                        new GUIContent("⚙", "Admin — moderation tools, analytics, and account management (visible to admins only)."), SmallBtn))
                {
                    // previousPanel is kept when Admin is already open, so clicking again does not
                    // overwrite the way back with Admin itself.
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
                    // The analytics session is ended and any playtest is stopped before logout,
                    // while the account they belong to is still current.
                    analytics?.EndSession();
                    if (sandbox.IsPlaytesting) sandbox.TogglePlaytest(null);
                    accounts.Logout();
                    notificationPanel = false;
                    // After the next login the user starts on Worlds, with the notification panel
                    // closed.
                    panel = Panel.Worlds;
                }
                float giftCardX = Screen.width - 616f;
                if (GUI.Button(new Rect(giftCardX, 15, 108, 38),
                    new GUIContent("GIFT CARD", "Gift Cards — choose $25, $50, $100, or a custom amount.")))
                    OpenGiftCardPurchase();

                // The undo/redo pair stays between x = 360 and x = 520 and otherwise follows the
                // right cluster. For example, a 1920 px screen gives min(520, 1270) = 520, and a
                // 900 px screen gives 250, which is raised to 360.
                float metricsX = Mathf.Max(360f, Mathf.Min(520f, Screen.width - 650));
                // GUI.enabled greys out a button whose history is empty. It is reset to true
                // afterward, or every later control would inherit the disabled state.
                GUI.enabled = sandbox.CanUndo;
                    if (GUI.Button(new Rect(metricsX, 15, 46, 38), new GUIContent("↶", "Undo (Ctrl+Z) — reverses your last change."), SmallBtn)) sandbox.Undo();
                GUI.enabled = sandbox.CanRedo;
                    if (GUI.Button(new Rect(metricsX + 54, 15, 46, 38), new GUIContent("↷", "Redo (Ctrl+Y) — reapplies a change you just undid."), SmallBtn)) sandbox.Redo();
                GUI.enabled = true;

                DrawLeftRail();
            }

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
                // The left tool panels are drawn under a horizontal LeftPanelShift translation.
                // The previous matrix is restored after them so later chrome is not shifted.
                var toolTransform = GUI.matrix;
                GUI.matrix = Matrix4x4.Translate(new Vector3(LeftPanelShift, 0, 0)) * toolTransform;

                // When worldsPanelReady is true, the Worlds panel is drawn elsewhere, so IMGUI
                // skips it.
                if (panel == Panel.Worlds) { if (!worldsPanelReady) DrawWorldsPanel(); }
                else if (panel == Panel.Build) DrawBuildPanel();
                else if (panel == Panel.City) DrawCityPanel();
                else DrawGamePanel();

                GUI.matrix = toolTransform;
            }
            // The collapse caret sits across the panel's right edge, 14 px to each side of
            // panelWidth.
            if (hasLeftPanel && GUI.Button(new Rect(panelWidth - 14, 82, 28, 38), toolPanelOpen ? "‹" : "›")) toolPanelOpen = !toolPanelOpen;

            if (rightPanelNeeded)
            {
                // The caret sits 14 px inside the open column, or 30 px in from the screen edge
                // when the column is collapsed, so it stays reachable either way.
                if (GUI.Button(new Rect(Screen.width - RightWidth - (rightPanelOpen ? 14 : 30), 82, 30, 38), rightPanelOpen ? "›" : "‹")) rightPanelOpen = !rightPanelOpen;
            }
            // The selection toolbar and view cube appear only on the viewport-style panels. Any
            // new full-screen panel must be added to both exclusion lists.
            if (panel != Panel.Market && panel != Panel.Avatar && panel != Panel.Admin && panel != Panel.Social && panel != Panel.Explore && panel != Panel.ModelBrowser && panel != Panel.ModelStudio && panel != Panel.SceneManager && panel != Panel.Environment && panel != Panel.Lighting && panel != Panel.Cinema && panel != Panel.Gallery) DrawSelectionToolbar(panelWidth + 24);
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
            if (sandbox.ContextMenuOpen && sandbox.Selected != null) DrawMeshContextMenu();

            HandlePaletteDrag();
            if (draggingPrimitive.HasValue)
                GUI.Box(new Rect(Event.current.mousePosition.x + 16, Event.current.mousePosition.y + 16, 170, 38), $"Drop {draggingPrimitive.Value} in world", selectedButton);
            if (draggingUploadedTexture)
                GUI.Box(new Rect(Event.current.mousePosition.x + 16, Event.current.mousePosition.y + 16, 190, 42), "Drop texture on selected object", selectedButton);

            // Pass 9 bottom status bar with right-side control buttons.
            bool isPlaytestStatus = sandbox.IsPlaytesting && sandbox.Status.StartsWith("PLAYTEST:");
            // When a playtest status is showing and the tip is dismissed, the status text is
            // blanked rather than shown.
            bool suppressHint = isPlaytestStatus && hidePlaytestHint;
            bool showHintRow = isPlaytestStatus && !hidePlaytestHint;
            if (!hideStatusBar)
            {
                // The bar sits 8 px above the bottom edge and is IslandOverlayHeight tall.
                float barY = Screen.height - IslandOverlayHeight - 8f;
                GUI.Box(new Rect(0, barY, Screen.width, IslandOverlayHeight), GUIContent.none, GUI.skin.box);
                // Reserve space for right-side controls
                int rightReserve = 56 + (showHintRow ? 210 : 0);
                GUI.Label(new Rect(22, barY, Screen.width - rightReserve - 22, IslandOverlayHeight), suppressHint ? "" : sandbox.Status, new GUIStyle(small) { alignment = TextAnchor.MiddleLeft, fontSize = 16, normal = { textColor = new Color(0.08f, 0.22f, 0.40f) } });
                if (showHintRow)
                {
                    // "Never show this tip" toggle — sits just left of the collapse caret
                    bool newHide = GUI.Toggle(new Rect(Screen.width - 256, barY + 11, 210, 22), false, new GUIContent(" Never show this tip"), new GUIStyle(GUI.skin.toggle) { normal = { textColor = new Color(0.08f, 0.22f, 0.40f) }, fontSize = 11 });
                    // The toggle is always drawn unchecked, so true means it was clicked in this
                    // frame. The choice is saved in PlayerPrefs so it lasts across sessions.
                    if (newHide)
                    {
                        hidePlaytestHint = true;
                        PlayerPrefs.SetInt("HidePlaytestHint", 1);
                        PlayerPrefs.Save();
                    }
                }
                // Bottom-right collapse caret (▼) — hides the whole status bar
                if (GUI.Button(new Rect(Screen.width - 46, barY, 46, IslandOverlayHeight), "▼", new GUIStyle(small) { fontSize = 17, alignment = TextAnchor.MiddleCenter }))
                {
                    // Saved immediately, so a collapsed bar stays collapsed on the next launch.
                    hideStatusBar = true;
                    PlayerPrefs.SetInt("HideStatusBar", 1);
                    PlayerPrefs.Save();
                }
            }
            else
            {
                // Status bar hidden — draw a tiny stub at bottom-right with ▲ to bring it back
                float stubY = Screen.height - 20f - 8f;
                // The stub uses the same right edge as the ▼ caret, so the control stays in the
                // same corner.
                if (GUI.Button(new Rect(Screen.width - 46, stubY, 46f, 20f), "▲", new GUIStyle(small) { fontSize = 12, alignment = TextAnchor.MiddleCenter }))
                {
                    hideStatusBar = false;
                    PlayerPrefs.SetInt("HideStatusBar", 0);
                    PlayerPrefs.Save();
                }
            }
            if (panel != Panel.Market && panel != Panel.Avatar && panel != Panel.Admin && panel != Panel.Social && panel != Panel.Explore && panel != Panel.ModelBrowser)
                GUI.Label(new Rect(panelWidth + 24, 78, 760, 22), sandbox.IsPlaytesting ? "PLAYTEST: WASD move  •  Space jump  •  Reach the green goal!" : "3D: Alt+MMB orbit • MMB pan • Fast wheel zoom • W/E/R tools • F frame • O ortho • Numpad 1/3/7 views • 1 scene stats • 5 color studio • 7 street lamps", small);
            // The toast is centred, 320 px wide, and shown until the toastUntil time passes.
            if (Time.time < toastUntil) GUI.Box(new Rect(Screen.width / 2 - 160, 84, 320, 42), toast, selectedButton);

            if (notificationPanel) DrawNotifications();
            // Pass 28 jukebox panel.
            if (jukeboxPanelOpen) DrawJukeboxPanel(RightWidth);
            // The bug reporter and the enter prompts decide for themselves whether to show.
            DrawBugReporter();
            DrawVehiclePrompt();
            DrawPogoBallPrompt();
            // Region selection overlay.
            DrawRegionSelectionOverlay();
            // Logic HUD text appears only during a playtest and only when there is text.
            if (sandbox.IsPlaytesting && !string.IsNullOrEmpty(sandbox.LogicHudText))
                GUI.Box(new Rect(Screen.width / 2 - 190, 82, 380, 42), sandbox.LogicHudText, selectedButton);
            if (logicEditorOpen) DrawGameLogicEditor();
            if (statsOverlayOpen) DrawStatsOverlay();
            // About / Gift Card / Wallet modals.
            if (aboutModalOpen) DrawCreditModal();
            if (giftCardModalOpen) DrawGiftCardPurchase();
            if (walletModalOpen) DrawCrystalWallet();
            // The tooltip is drawn last so it lies above every modal.
            DrawTooltip();
        }

        void DrawVehiclePrompt()
        {
            // The enter prompt appears only during a playtest, when near a drivable vehicle and
            // not already driving.
            if (!sandbox.IsPlaytesting || !sandbox.NearDrivableVehicle || sandbox.IsDrivingVehicle) return;

            Camera gameCamera = sandbox.WorldCamera;
            if (gameCamera == null) return;

            Vector3 screenPoint = gameCamera.WorldToScreenPoint(sandbox.VehiclePromptAnchor);
            // z <= 0 means the anchor is behind the camera. Projecting it would mirror the bubble
            // onto the screen, so nothing is drawn.
            if (screenPoint.z <= 0f) return;

            // WorldToScreenPoint measures y from the bottom of the screen and IMGUI from the top,
            // so y is flipped.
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

            // The box is as wide as the longer of its two lines, plus 20 px of margin on each
            // side.
            float promptWidth = Mathf.Max(
                promptTitle.CalcSize(new GUIContent("🚗 Press F to enter")).x,
                promptHint.CalcSize(new GUIContent("WASD to drive")).x) + 40f;

            // The bubble bottom sits 21 px above the anchor: the 56 px box, a 15 px tail and a 6
            // px gap. An anchor at y = 400 puts the box top at 323.
            Rect promptRect = new Rect(
                baseCenter.x - promptWidth * 0.5f,
                baseCenter.y - 56f - 15f - 6f,
                promptWidth,
                56f);
            // The box is kept 6 px inside the screen sides. The tail still follows the true anchor
            // x.
            promptRect.x = Mathf.Clamp(promptRect.x, 6f, Screen.width - promptRect.width - 6f);
            // The prompt is kept below the 68 px top bar.
            promptRect.y = Mathf.Max(promptRect.y, 72f);

            GUI.Box(promptRect, GUIContent.none, GUI.skin.box);
            GUI.Label(new Rect(promptRect.x, promptRect.y + 8f, promptRect.width, 22f), "🚗 Press F to enter", promptTitle);
            GUI.Label(new Rect(promptRect.x, promptRect.y + 30f, promptRect.width, 20f), "WASD to drive", promptHint);

            Rect tailRect = new Rect(
                baseCenter.x - 13f,
                promptRect.yMax - 2f,
                26f,
                15f);
            GUI.DrawTexture(tailRect, vehicleBubbleTailTexture, ScaleMode.StretchToFill, true);
        }

        void DrawPogoBallPrompt()
        {
            if (!sandbox.IsPlaytesting || !sandbox.NearPogoBall || sandbox.IsRidingPogoBall) return;

            Camera gameCamera = sandbox.WorldCamera;
            if (gameCamera == null) return;

            Vector3 screenPoint = gameCamera.WorldToScreenPoint(sandbox.PogoBallPromptAnchor);
            // Same behind-the-camera rule as the vehicle prompt.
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

            float promptWidth = Mathf.Max(
                promptTitle.CalcSize(new GUIContent("🟡 Let's jump on the pogo ball!")).x,
                promptHint.CalcSize(new GUIContent("Press F to hop on • Space to bounce • F to hop off")).x) + 40f;

            // Uses the same 56 + 15 + 6 geometry as the vehicle prompt. The two should be kept
            // matching.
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
                // An IMGUI control's tooltip takes priority over a UI Toolkit anchor tooltip.
                DrawTooltipBox(new GUIContent(GUI.tooltip), MouseAnchoredTooltipRect);
                return;
            }

            if (string.IsNullOrEmpty(imguiTooltipText) || imguiTooltipAnchor == null) return;
            // A hidden anchor clears the stored tooltip so it cannot linger after its element
            // disappears.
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
            // Short text keeps its natural width and long text wraps at 260 px of content. For
            // example, with 8 px padding on each side the box is at most 276 px wide.
            float tooltipWidth = Mathf.Min(tooltipStyle.CalcSize(content).x, 260f + tooltipStyle.padding.horizontal);
            // 6 px of extra height is added below the wrapped text.
            float tooltipHeight = tooltipStyle.CalcHeight(content, tooltipWidth) + 6f;
            Rect tooltipRect = layout(tooltipStyle, new Vector2(tooltipWidth, tooltipHeight));
            GUI.Box(tooltipRect, content, tooltipStyle);
        }

        private static Rect MouseAnchoredTooltipRect(GUIStyle _, Vector2 size)
        {
            Vector2 mousePosition = Event.current.mousePosition;
            Rect result = new Rect(mousePosition.x + 16f, mousePosition.y + 20f, size.x, size.y);
            // The tooltip flips above the pointer only when it would overflow the bottom edge and
            // there is room above the 68 px top bar. Otherwise the clamp below pins it.
            if (result.y + result.height > Screen.height - 6 && mousePosition.y - size.y - 8f >= 68f) result.y = mousePosition.y - size.y - 8f;
            result.x = Mathf.Min(result.x, Screen.width - result.width - 6f);
            // If the screen is shorter than the tooltip plus 74 px, the Clamp maximum falls below
            // 68, so the tooltip is pinned to that maximum.
            result.y = Mathf.Clamp(result.y, 68f, Screen.height - result.height - 6f);
            return result;
        }

        private static Func<GUIStyle, Vector2, Rect> ElementAnchoredTooltipRect(Rect anchorBound)
        {
            return (_, size) =>
            {
                // Placed 8 px below the element, with the same flip-and-clamp rules as the pointer
                // tooltip.
                Rect result = new Rect(anchorBound.x, anchorBound.yMax + 8f, size.x, size.y);
                if (result.y + result.height > Screen.height - 6 && anchorBound.y - size.y - 8f >= 68f) result.y = anchorBound.y - size.y - 8f;
                result.x = Mathf.Min(result.x, Screen.width - result.width - 6f);
                result.y = Mathf.Clamp(result.y, 68f, Screen.height - result.height - 6f);
                return result;
            };
        }
        bool IsPointerOverInterface(Vector2 point)
        {
            // Modal overlays cover the whole screen.
            if (aboutModalOpen || giftCardModalOpen || walletModalOpen) return true;
            // In Model Studio the whole screen counts as interface, except the viewport right of
            // 442 px and below the top bar during isolated modelling.
            if (panel == Panel.ModelStudio) return sandbox == null || !sandbox.IsolatedModellingActive || point.x < 442f || point.y < 68f;
            if (panel == Panel.Environment) return point.x < 626f || point.y < 68f || point.y > Screen.height - 52f;
            if (panel == Panel.Market || panel == Panel.Avatar || panel == Panel.Admin || panel == Panel.Social ||
                panel == Panel.Explore || panel == Panel.ModelBrowser || panel == Panel.SceneManager || panel == Panel.Lighting || panel == Panel.Cinema || panel == Panel.Gallery) return true;

            // This repeats OnGUI's width math. The hit areas drift from what is drawn if only one
            // copy changes.
            bool leftDocked = panel == Panel.Worlds || panel == Panel.Build || panel == Panel.City || panel == Panel.Game;
            float panelWidth = toolPanelOpen && leftDocked ? (panel == Panel.Worlds ? 660 : panel == Panel.Build ? 460 : 440) : NavigationWidth;
            bool rightPanelNeeded = (panel == Panel.Help || panel == Panel.Learning ||
                                     ((panel == Panel.Build || panel == Panel.City) && sandbox != null && sandbox.Selected != null));
            int rightWidth = rightPanelOpen && rightPanelNeeded ? (panel == Panel.Help || panel == Panel.Learning ? 540 : 286) : 0;
            // The 312 by 38 rect at panelWidth + 24, y 106 is the selection toolbar's hit area.
            if (point.x < panelWidth || point.y < 68f || point.y > Screen.height - 52 || new Rect(panelWidth + 24, 106, 312, 38).Contains(point) || (rightWidth > 0 && point.x > Screen.width - rightWidth)) return true;
            if (notificationPanel && new Rect(Screen.width - 390, 64f, 370f, Mathf.Min(430f, Screen.height - 84f)).Contains(point)) return true;
            // The view cube is tested only when it fits inside the screen's right edge.
            float viewCubeX = Mathf.Max(panelWidth + 16f, Screen.width - rightWidth - 148f - 30f);
            if (viewCubeX + 148f <= Screen.width - 8f && new Rect(viewCubeX - 12f, IslandOverlayY, 172f, 214f).Contains(point)) return true;
            if (sandbox != null && (sandbox.IslandPenActive || sandbox.WaterPenActive) && new Rect((Screen.width - IslandOverlayWidth) * 0.5f, IslandOverlayY, IslandOverlayWidth, IslandOverlayHeight).Contains(point)) return true;
            if (sandbox != null && sandbox.TerrainBrushActive && new Rect((Screen.width - 620) * 0.5f, 104, IslandOverlayWidth, 154f).Contains(point)) return true;
            if (worldsPanelFloating && worldsFloatingHost != null && worldsFloatingHost.worldBound.Contains(point)) return true;
            if (sandbox != null && sandbox.ContextMenuOpen)
            {
                Vector2 menuPosition = sandbox.ContextMenuPosition;
                // The 348 by 370 menu area is kept on screen by clamping its centre 174 px in from
                // each edge. For example, a right-click at x = 50 is treated as x = 174.
                float menuX = Mathf.Clamp(menuPosition.x, 174f, Screen.width - 174f);
                float menuY = Mathf.Clamp(menuPosition.y, 174f, Screen.height - 174f);
                if (new Rect(menuX - 174, menuY - 174f, 348f, 370f).Contains(point)) return true;
            }
            return false;
        }
    }
}
