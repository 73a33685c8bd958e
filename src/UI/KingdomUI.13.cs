/*
 * Draws the Avatar Creator screen with Unity's immediate-mode GUI and edits the look being built,
 * held in avatarDraft. DrawAvatarPanel lays out the frame, the category tabs and the spinnable 3D
 * preview. A card on the right shows one of three things: the chosen category's option rows, the
 * presets and saved looks, or the world's player spawns. The row helpers write straight into
 * avatarDraft fields through refs, return the y where the next row starts so rows stack, and set
 * avatarPreviewDirty; the next DrawAvatarPanel call consumes that flag to rebuild the preview.
 * Edits other than body type also clear useImportedModel, and Save, Place and Use hand the draft
 * to avatarSaves or sandbox.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorreTor.World;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TorreTor.UI
{
    public sealed partial class KingdomUI : MonoBehaviour
    {
        // The Avatar Creator's candy palette: magic violet, gold and pink button tints, and the
        // light text drawn straight over the 3D view (also under the pie menu).
        private static readonly Color AvatarMagic = new Color(0.56f, 0.42f, 1f), AvatarGold = new Color(1f, 0.78f, 0.18f),
            AvatarPrimary = new Color(1f, 0.4f, 0.68f), AvatarTextLight = new Color(0.96f, 0.98f, 1f);

        /// <summary>
        /// Runs on each GUI event: refreshes the preview if needed, draws the chrome and header
        /// buttons, the sidebar, the preview, the options card and the action row, in that order.
        /// Button presses change state that later steps of the same call or the next call read;
        /// Close returns early so nothing below it is drawn or clicked once the window has been
        /// asked to close.
        /// </summary>
        void DrawAvatarPanel()
        {
            if (avatarPreviewDirty)
            {
                // The flag is cleared before the refresh is tried, so a refresh that throws is
                // logged once rather than on every GUI event; any later edit sets the flag again
                // and so retries.
                avatarPreviewDirty = false;
                // The try/catch keeps a failing refresh from stopping the rest of the panel from
                // drawing in this call.
                try { sandbox.RefreshAvatarPreview(avatarDraft); }
                catch (Exception error) { Debug.LogError($"Avatar preview refresh failed — the character may be missing/stale until you change an option to retry: {error}"); }
            }

            // Falls back to the flat backdrop when no environment texture is available.
            if (avatarEnvironmentTexture != null)
                GUI.DrawTexture(new Rect(0f, 68f, Screen.width, Screen.height - 68), avatarEnvironmentTexture, ScaleMode.ScaleAndCrop);
            else
                GUI.DrawTexture(new Rect(0f, 68f, Screen.width, Screen.height - 68), avatarLightBackdropTexture, ScaleMode.StretchToFill);

            // Windowed size is capped at 1500 by 860 and keeps margins of 100 px across and 136 px
            // down; fullscreen keeps only 40 and 136. On a 1920 by 1080 screen the windowed panel
            // is 1500 by 860 at x 210, y 76, just below the 68 px strip the backdrop leaves clear.
            float panelWidth = avatarFullscreen ? Screen.width - 40f : Mathf.Min(1500, Screen.width - 100);
            float panelHeight = avatarFullscreen ? Screen.height - 136f : Mathf.Min(860, Screen.height - 136);
            float panelX = (Screen.width - panelWidth) * 0.5f;
            float panelY = 76f;
            GUI.Box(new Rect(panelX, panelY, panelWidth, panelHeight), GUIContent.none, avatarFrostPanel);
            GUI.Label(new Rect(panelX + 28f, panelY + 14f, 420f, 32f), "AVATAR CREATOR", new GUIStyle(title) { fontSize = 22 });
            GUI.Label(new Rect(panelX + 30f, panelY + 38f, 460f, 20f), "Create your hero. Your adventure.", small);

            // Header buttons are laid out right to left from the close button: each rect's x is
            // its right-hand neighbour's x minus a gap and its own width, so changing one width
            // shifts every button to its left.
            Rect closeRect = new Rect(panelX + panelWidth - 76f, panelY + 10f, 52f, 42f);
            string looksButtonLabel = avatarLooksOpen ? "✕ CLOSE LOOKS" : "★ MY LOOKS";
            Rect looksButtonRect = new Rect(closeRect.x - 12f - 140f, panelY + 14f, 140f, 34f);
            Rect randomizeButtonRect = new Rect(looksButtonRect.x - 10f - 118f, panelY + 14f, 118f, 34f);
            string spawnsButtonLabel = avatarSpawnsOpen ? "✕ CLOSE SPAWNS" : "🧹 SPAWNS";
            Rect spawnsButtonRect = new Rect(randomizeButtonRect.x - 10f - 120f, panelY + 14f, 120f, 34f);
            Rect fullscreenButtonRect = new Rect(spawnsButtonRect.x - 10f - 46f, panelY + 14f, 46f, 34f);

            // Toggling fullscreen only changes the panel size from the next call on; the rest of
            // this call still uses the sizes computed above.
            if (AvatarCandyButton(fullscreenButtonRect, avatarFullscreen ? "⤡" : "⤢", AvatarMagic, avatarPillButtonAccent,
                avatarFullscreen ? "Exit Fullscreen — shrinks the Avatar Creator back down." : "Fullscreen — expands the Avatar Creator to fill the screen."))
                avatarFullscreen = !avatarFullscreen;

            if (AvatarCandyButton(randomizeButtonRect, "⚄ RANDOMIZE", AvatarGold, avatarPillButtonAccent, "Randomize — rolls a completely random look for your hero."))
                RandomizeAvatar();

            // Spawns and My Looks share the options card, so opening either one closes the other;
            // closing one leaves the category options showing.
            if (AvatarCandyButton(spawnsButtonRect, spawnsButtonLabel, new Color(0.55f, 0.4f, 0.78f), avatarPillButtonAccent,
                avatarSpawnsOpen ? "Close Spawns — hides the spawn list." : "Spawns — find and remove Player Spawn markers already in this world."))
            {
                avatarSpawnsOpen = !avatarSpawnsOpen;
                if (avatarSpawnsOpen) avatarLooksOpen = false;
            }

            if (AvatarCandyButton(looksButtonRect, looksButtonLabel, AvatarPrimary, avatarPillButtonAccent,
                avatarLooksOpen ? "Close Looks — hides the saved looks list." : "My Looks — load a preset or a look you've saved before"))
            {
                avatarLooksOpen = !avatarLooksOpen;
                if (avatarLooksOpen) avatarSpawnsOpen = false;
            }

            // After CloseCurrentWindow the method returns at once, so no card, preview or action
            // button is drawn or can be clicked for a window that is closing.
            if (AvatarCandyButton(closeRect, "X", new Color(1f, 0.42f, 0.48f), new GUIStyle(avatarPillButtonAccent) { fontSize = 18 }, "Close — returns to the previous panel."))
            {
                CloseCurrentWindow();
                return;
            }

            // Card area shared by the category sidebar, the preview frame, and the
            // swatch/controls column on the right.
            float rowHeight = avatarFullscreen ? 46f : 64f;
            // Windowed with rowHeight 64 and panelY 76, cardTop is 148, cardBottom is 76 + 860 −
            // 64 − 16 = 856 and cardHeight is 856 − 148 − 12 = 696; the rowHeight band from
            // cardBottom down holds the action row.
            float cardTop = panelY + (avatarFullscreen ? 60f : 72f);
            float cardBottom = panelY + panelHeight - rowHeight - (avatarFullscreen ? 8f : 16f);
            float cardHeight = cardBottom - cardTop - 12f;

            // Category list — clickable tabs; each tab jumps straight to that category.
            float sidebarX = panelX + 22f;
            GUI.Box(new Rect(sidebarX, cardTop, 142f, cardHeight), GUIContent.none, avatarFrostPanel);
            (AvatarCreatorCategory category, string label, Color accent, string tooltip)[] categories = new[]
            {
                (AvatarCreatorCategory.Body, "◍ BODY", new Color(0.29f, 0.56f, 0.85f), "Body — adjust body type, height, build, and skin tone."),
                (AvatarCreatorCategory.Face, "☺ FACE", new Color(0.9f, 0.32f, 0.42f), "Face — adjust head shape, eyes, eyebrows, nose, and mouth."),
                (AvatarCreatorCategory.Hair, "≈ HAIR", new Color(0.95f, 0.68f, 0.24f), "Hair — choose a hairstyle and color."),
                (AvatarCreatorCategory.FacialHair, "~ FACIAL HAIR", new Color(0.55f, 0.4f, 0.78f), "Facial Hair — choose a style and color."),
                (AvatarCreatorCategory.Clothing, "👕 CLOTHING", new Color(0.25f, 0.75f, 0.68f), "Clothing — choose an outfit, trim, and shoes."),
                (AvatarCreatorCategory.Accessories, "◇ ACCESSORIES", new Color(0.95f, 0.58f, 0.24f), "Accessories — glasses, hats, earrings, and necklaces."),
                (AvatarCreatorCategory.Colors, "◆ COLORS", new Color(0.6f, 0.24f, 0.42f), "Colors — every color option in one place.")
            };
            // Spreads the seven tabs over the card but keeps each slot between 36 and 52 px, with
            // the button 6 px shorter than its slot and never over 46 px. For cardHeight 696, (696
            // − 20) / 7 ≈ 96.6 clamps to 52, so each tab is 46 px high.
            float tabSpacing = Mathf.Clamp((cardHeight - 20f) / categories.Length, 36f, 52f);
            float tabHeight = Mathf.Min(46f, tabSpacing - 6f);
            float tabY = cardTop + 10f;
            foreach ((AvatarCreatorCategory category, string label, Color accent, string tooltip) tab in categories)
            {
                Rect tabRect = new Rect(sidebarX + 8f, tabY, 126f, tabHeight);
                // A tab counts as selected only while My Looks is closed, so with that list open
                // no tab carries the ▸ marker.
                bool selected = avatarCategory == tab.category && !avatarLooksOpen;
                bool hovered = tabRect.Contains(Event.current.mousePosition);
                // The pressed look reads the Input System's current mouse, not the IMGUI event;
                // Mouse.current is null when no mouse is present, and the tab then never looks
                // pressed.
                bool pressed = hovered && Mouse.current != null && Mouse.current.leftButton.isPressed;
                // Every tab gets its own candy color tint (BODY blue, FACE rose,
                // HAIR gold, FACIAL HAIR plum, CLOTHING teal, ACCESSORIES orange,
                // COLORS dark pink) — lightened a bit when idle, full color when
                // selected, and brighter still when hovered.
                Color baseTint = Color.Lerp(tab.accent, Color.white, selected ? 0f : 0.3f);
                // Pressed darkens the accent 28% toward black, hover scales each channel by 1.35
                // capped at 1, and otherwise the base tint applies. BODY's accent (0.29, 0.56,
                // 0.85) hovered becomes about (0.39, 0.76, 1.0), its blue clamped down from 1.15.
                Color targetTint = pressed ? Color.Lerp(tab.accent, Color.black, 0.28f)
                    : hovered ? new Color(Mathf.Min(tab.accent.r * 1.35f, 1f), Mathf.Min(tab.accent.g * 1.35f, 1f), Mathf.Min(tab.accent.b * 1.35f, 1f))
                    : baseTint;
                // GUI.backgroundColor is global IMGUI state, so it is saved here and restored
                // after the button; without the restore the last tab's tint would colour every
                // later control.
                Color previousBg = GUI.backgroundColor;
                GUI.backgroundColor = targetTint;
                if (GUI.Button(tabRect, new GUIContent((selected ? "▸ " : "") + tab.label, tab.tooltip), avatarPillButtonAccent))
                {
                    // Choosing a category also closes both lists so its option rows show at once.
                    avatarCategory = tab.category;
                    avatarLooksOpen = false;
                    avatarSpawnsOpen = false;
                }
                GUI.backgroundColor = previousBg;
                tabY += tabSpacing;
            }

            // Preview card (dominant center) + controls & swatches column on the right.
            float availableWidth = panelWidth - 56f - 142f - 32f;
            // The controls column takes 36% of the width left after margins, sidebar and gaps, but
            // never less than 560 px, and the preview gets the rest. Windowed at 1500 px: 1270 is
            // available, 36% of it is 457.2, so options stay 560 wide and the preview is 1270 −
            // 560 − 16 = 694.
            float optionsWidth = Mathf.Max(560f, availableWidth * 0.36f);
            float previewWidth = availableWidth - optionsWidth - 16f;
            float previewX = sidebarX + 142f + 16f;
            Rect preview = new Rect(previewX, cardTop, previewWidth, cardHeight);
            // Drawn before HandleAvatarPreviewDrag reads events, and so are the zoom buttons: a
            // press on them is theirs, not the start of a spin the drag handler consumes.
            GUI.DrawTexture(preview, sandbox.EnsureAvatarPreview(), ScaleMode.ScaleAndCrop, false);
            // A factor below 1 zooms in and one above 1 zooms out, the same direction the wheel
            // handling in HandleAvatarPreviewDrag uses.
            if (AvatarCandyButton(new Rect(preview.x + 8f, preview.y + 8f, 30f, 30f), "+", AvatarMagic, avatarPillButtonAccent,
                "Zoom In — moves the preview camera closer to your hero.")) sandbox.ZoomAvatarPreview(0.85f);
            if (AvatarCandyButton(new Rect(preview.x + 8f, preview.y + 42f, 30f, 30f), "–", AvatarMagic, avatarPillButtonAccent,
                "Zoom Out — moves the preview camera farther from your hero.")) sandbox.ZoomAvatarPreview(1.18f);
            HandleAvatarPreviewDrag(preview);
            ShadowedAvatarLabel(new Rect(previewX + 18f, cardTop + 10f, previewWidth - 36f, 24f), "YOUR HERO — DRAG TO SPIN",
                new GUIStyle(title) { fontSize = 14, alignment = TextAnchor.MiddleCenter, normal = { textColor = Color.white } });
            ShadowedAvatarLabel(new Rect(previewX + 18f, cardTop + cardHeight - 28f, previewWidth - 36f, 22f), "Drag to rotate, scroll or use +/– to zoom.",
                new GUIStyle(small) { alignment = TextAnchor.MiddleCenter, wordWrap = true, normal = { textColor = Color.white } });

            float optionsX = previewX + previewWidth + 16f;
            GUI.Box(new Rect(optionsX, cardTop, optionsWidth, cardHeight), GUIContent.none, avatarFrostPanel);

            // Only one body fills the options card. Looks is tested first, though the header and
            // tab buttons already keep Looks and Spawns from both being open.
            if (avatarLooksOpen)
                DrawAvatarLooksPanel(optionsX, cardTop, optionsWidth, cardHeight);
            else if (avatarSpawnsOpen)
                DrawAvatarSpawnsPanel(optionsX, cardTop, optionsWidth, cardHeight);
            else
                DrawAvatarCategoryOptions(optionsX, cardTop, optionsWidth, cardHeight);

            float actionWidth = optionsWidth;
            float actionX = optionsX;
            float actionY = cardBottom;
            float saveFieldWidth = actionWidth * 0.32f;
            float actionGap = 8f;
            // The action row splits the options width into a name field (32%) and three equal
            // buttons with three 8 px gaps. For 560 px the field is 179.2 and each button (560 −
            // 179.2 − 24) / 3 ≈ 118.9, which with the gaps fills the 560 exactly.
            float buttonWidth = (actionWidth - saveFieldWidth - actionGap - actionGap * 2f) / 3f;
            // The 32 px field is centred in the row: (64 − 32) / 2 = 16 px down when windowed, 7
            // px in fullscreen where rowHeight is 46.
            newLookName = GUI.TextField(new Rect(actionX, actionY + (rowHeight - 32f) / 2f, saveFieldWidth, 32f), newLookName);
            float buttonsStart = actionX + saveFieldWidth + actionGap;

            Color previous = GUI.backgroundColor;
            GUIStyle actionStyle = new GUIStyle(avatarPillButtonAccent) { fontSize = 13 };
            GUI.backgroundColor = AvatarPrimary;
            if (GUI.Button(new Rect(buttonsStart, actionY, buttonWidth, rowHeight), new GUIContent("⇩ SAVE", "Save Avatar — stores this look under the name above so you can load it again later."), actionStyle))
            {
                // A blank or whitespace-only name falls back to "My Look", and other names are
                // trimmed, so "  Knight " is saved and shown in the toast as "Knight".
                string saveName = string.IsNullOrWhiteSpace(newLookName) ? "My Look" : newLookName.Trim();
                avatarSaves.Save(saveName, avatarDraft);
                ShowToast($"Saved \"{saveName}\" to My Looks.");
            }
            GUI.backgroundColor = AvatarGold;
            if (GUI.Button(new Rect(buttonsStart + buttonWidth + actionGap, actionY, buttonWidth, rowHeight), new GUIContent("📍 PLACE", "Place in World — adds your hero as a standing character in the world."), actionStyle))
            {
                sandbox.AddChibiAvatar(avatarDraft.Clone());
                ShowToast("Your hero is ready in the world!");
                // Placing leaves the creator by returning to previousPanel, while SAVE keeps it
                // open for more edits.
                panel = previousPanel;
            }
            GUI.backgroundColor = AvatarPrimary;
            if (GUI.Button(new Rect(buttonsStart + (buttonWidth + actionGap) * 2f, actionY, buttonWidth, rowHeight), new GUIContent("✓ USE", "Use for Play — equips this appearance for Play Mode without placing another avatar in the level."), actionStyle))
            {
                // This only updates the equipped appearance used for Play Mode —
                // it never clones into a second placeable avatar.
                sandbox.SetPlayerAvatar(avatarDraft.Clone());
                ShowToast("Avatar equipped. Press PLAY when you are ready to test the level.");
                panel = previousPanel;
            }
            // Restores the tint saved before the action buttons, so controls drawn after this
            // panel keep their own colour.
            GUI.backgroundColor = previous;
        }

        /// <summary>
        /// Renders only the currently selected category's controls (or, for the
        /// Colors category, every palette control stacked together) into the
        /// options card at the given origin.
        /// </summary>
        void DrawAvatarCategoryOptions(float x, float y, float w, float h)
        {
            // The scroll content is a fixed 2400 px tall for every category, and the vertical bar
            // is always shown (last argument true). Rows use innerWidth w − 70, narrower than the
            // w − 36 view, which leaves room for the bar.
            avatarScroll = GUI.BeginScrollView(new Rect(x + 18f, y + 14f, w - 36f, h - 28f), avatarScroll, new Rect(0, 0, w - 60f, 2400f), false, true);

            float innerWidth = w - 70f;
            // rowY threads through every helper: each one draws at the y it is given and returns
            // where the next row starts, so reordering the calls reorders the rows with no other
            // change.
            float rowY = 0f;
            switch (avatarCategory)
            {
                case AvatarCreatorCategory.Body:
                    rowY = DrawAvatarSectionLabel(rowY, innerWidth, "BODY");
                    // The notice shows only while the premade model is in use; the first edit of
                    // any row other than BODY TYPE clears useImportedModel, and the notice is gone
                    // on the next draw.
                    if (avatarDraft.useImportedModel)
                    {
                        GUI.Box(new Rect(0, rowY, innerWidth, 50f), "Showing the premade Adventurer look — cycle BODY TYPE to switch between Mira and the boy scout. Changing any option below that switches to your own custom body.", card);
                        rowY += 58f;
                    }
                    rowY = DrawAvatarCycleRow(rowY, innerWidth, "BODY TYPE", ref avatarDraft.bodyType, false);
                    // These slider ranges (0.82–1.2 and 0.8–1.25, and 0.6–1.5 for eye size) are
                    // the ones RandomizeAvatar rolls in, so a random look stays inside what the
                    // sliders can show; keep both places in step.
                    rowY = DrawAvatarSliderRow(rowY, innerWidth, "HEIGHT", ref avatarDraft.height, 0.82f, 1.2f);
                    rowY = DrawAvatarSliderRow(rowY, innerWidth, "BUILD", ref avatarDraft.build, 0.8f, 1.25f);
                    rowY = DrawAvatarColorRow(rowY, innerWidth, "SKIN TONE", AvatarColorSlot.Skin);
                    break;
                case AvatarCreatorCategory.Face:
                    rowY = DrawAvatarSectionLabel(rowY, innerWidth, "FACE");
                    rowY = DrawAvatarCycleRow(rowY, innerWidth, "HEAD SHAPE", ref avatarDraft.headShape, true);
                    rowY = DrawAvatarCycleRow(rowY, innerWidth, "EYE SHAPE", ref avatarDraft.eyeShape, true);
                    rowY = DrawAvatarSliderRow(rowY, innerWidth, "EYE SIZE", ref avatarDraft.eyeSize, 0.6f, 1.5f);
                    rowY = DrawAvatarColorRow(rowY, innerWidth, "EYE COLOR", AvatarColorSlot.Eye);
                    rowY = DrawAvatarCycleRow(rowY, innerWidth, "EYEBROWS", ref avatarDraft.eyebrowShape, true);
                    rowY = DrawAvatarColorRow(rowY, innerWidth, "EYEBROW COLOR", AvatarColorSlot.Eyebrow);
                    rowY = DrawAvatarCycleRow(rowY, innerWidth, "NOSE", ref avatarDraft.noseShape, true);
                    rowY = DrawAvatarCycleRow(rowY, innerWidth, "MOUTH", ref avatarDraft.mouthShape, true);
                    break;
                case AvatarCreatorCategory.Hair:
                    rowY = DrawAvatarSectionLabel(rowY, innerWidth, "HAIR");
                    rowY = DrawAvatarCycleRow(rowY, innerWidth, "HAIR STYLE", ref avatarDraft.hairStyle, true);
                    rowY = DrawAvatarColorRow(rowY, innerWidth, "HAIR COLOR", AvatarColorSlot.Hair);
                    break;
                case AvatarCreatorCategory.FacialHair:
                    rowY = DrawAvatarSectionLabel(rowY, innerWidth, "FACIAL HAIR");
                    rowY = DrawAvatarCycleRow(rowY, innerWidth, "STYLE", ref avatarDraft.facialHair, true);
                    rowY = DrawAvatarColorRow(rowY, innerWidth, "COLOR", AvatarColorSlot.FacialHair);
                    break;
                case AvatarCreatorCategory.Clothing:
                    rowY = DrawAvatarSectionLabel(rowY, innerWidth, "OUTFIT");
                    rowY = DrawAvatarCycleRow(rowY, innerWidth, "STYLE", ref avatarDraft.outfit, true);
                    rowY = DrawAvatarColorRow(rowY, innerWidth, "OUTFIT COLOR", AvatarColorSlot.Outfit);
                    rowY = DrawAvatarColorRow(rowY, innerWidth, "TRIM COLOR", AvatarColorSlot.OutfitTrim);
                    rowY = DrawAvatarSectionLabel(rowY, innerWidth, "SHOES");
                    rowY = DrawAvatarCycleRow(rowY, innerWidth, "SHOE STYLE", ref avatarDraft.shoeStyle, true);
                    rowY = DrawAvatarColorRow(rowY, innerWidth, "SHOE COLOR", AvatarColorSlot.Shoes);
                    break;
                case AvatarCreatorCategory.Accessories:
                    rowY = DrawAvatarSectionLabel(rowY, innerWidth, "ACCESSORIES");
                    rowY = DrawAvatarCycleRow(rowY, innerWidth, "GLASSES", ref avatarDraft.glasses, true);
                    rowY = DrawAvatarColorRow(rowY, innerWidth, "GLASSES COLOR", AvatarColorSlot.Glasses);
                    rowY = DrawAvatarCycleRow(rowY, innerWidth, "HAT", ref avatarDraft.hat, true);
                    rowY = DrawAvatarColorRow(rowY, innerWidth, "HAT COLOR", AvatarColorSlot.Hat);
                    rowY = DrawAvatarCycleRow(rowY, innerWidth, "EARRINGS", ref avatarDraft.earrings, true);
                    rowY = DrawAvatarColorRow(rowY, innerWidth, "EARRINGS COLOR", AvatarColorSlot.Earrings);
                    rowY = DrawAvatarCycleRow(rowY, innerWidth, "NECKLACE", ref avatarDraft.necklace, true);
                    rowY = DrawAvatarColorRow(rowY, innerWidth, "NECKLACE COLOR", AvatarColorSlot.Necklace);
                    break;
                // Any category not matched above, Colors among them, lists all twelve colour
                // slots. Each slot's row also appears in its own category, and which row has its
                // sliders open is shared through avatarColorSlot.
                default: // Colors
                    rowY = DrawAvatarSectionLabel(rowY, innerWidth, "ALL COLORS");
                    rowY = DrawAvatarColorRow(rowY, innerWidth, "SKIN TONE", AvatarColorSlot.Skin);
                    rowY = DrawAvatarColorRow(rowY, innerWidth, "EYE COLOR", AvatarColorSlot.Eye);
                    rowY = DrawAvatarColorRow(rowY, innerWidth, "EYEBROW COLOR", AvatarColorSlot.Eyebrow);
                    rowY = DrawAvatarColorRow(rowY, innerWidth, "HAIR COLOR", AvatarColorSlot.Hair);
                    rowY = DrawAvatarColorRow(rowY, innerWidth, "FACIAL HAIR COLOR", AvatarColorSlot.FacialHair);
                    rowY = DrawAvatarColorRow(rowY, innerWidth, "GLASSES COLOR", AvatarColorSlot.Glasses);
                    rowY = DrawAvatarColorRow(rowY, innerWidth, "HAT COLOR", AvatarColorSlot.Hat);
                    rowY = DrawAvatarColorRow(rowY, innerWidth, "OUTFIT COLOR", AvatarColorSlot.Outfit);
                    rowY = DrawAvatarColorRow(rowY, innerWidth, "TRIM COLOR", AvatarColorSlot.OutfitTrim);
                    rowY = DrawAvatarColorRow(rowY, innerWidth, "SHOE COLOR", AvatarColorSlot.Shoes);
                    rowY = DrawAvatarColorRow(rowY, innerWidth, "EARRINGS COLOR", AvatarColorSlot.Earrings);
                    rowY = DrawAvatarColorRow(rowY, innerWidth, "NECKLACE COLOR", AvatarColorSlot.Necklace);
                    break;
            }

            // EndScrollView pairs with the BeginScrollView at the top; this method has no early
            // return, so the pair is always closed.
            GUI.EndScrollView();
        }

        /// <summary>
        /// Drop-in replacement for <see cref="DrawAvatarCategoryOptions"/> that
        /// renders the quick presets and the saved-looks browser into the same
        /// options card region.
        /// </summary>
        void DrawAvatarLooksPanel(float x, float y, float w, float h)
        {
            GUI.Label(new Rect(x + 18f, y + 12f, w - 36f, 22f), "QUICK PRESETS", new GUIStyle(title) { fontSize = 14 });
            // Four preset buttons share the width left after the 18 px margins and three 8 px
            // gaps: (560 − 36 − 24) / 4 = 125 px each for a 560 px card.
            float presetWidth = (w - 36f - 24f) / 4f;

            if (AvatarCandyButton(new Rect(x + 18f, y + 38f, presetWidth, 42f), "✨ ADVENTURER", AvatarGold, avatarPillButtonAccent,
                "Adventurer — applies this ready-made look to your hero."))
                ApplyAvatarPreset("adventurer");
            if (AvatarCandyButton(new Rect(x + 18f + presetWidth + 8f, y + 38f, presetWidth, 42f), "SKY EXPLORER", AvatarMagic, avatarPillButtonAccent,
                "Sky Explorer — applies this ready-made look to your hero."))
                ApplyAvatarPreset("sky");
            if (AvatarCandyButton(new Rect(x + 18f + (presetWidth + 8f) * 2f, y + 38f, presetWidth, 42f), "CANDY HERO", AvatarPrimary, avatarPillButtonAccent,
                "Candy Hero — applies this ready-made look to your hero."))
                ApplyAvatarPreset("candy");
            if (AvatarCandyButton(new Rect(x + 18f + (presetWidth + 8f) * 3f, y + 38f, presetWidth, 42f), "FOREST FRIEND", new Color(0.25f, 0.75f, 0.4f), avatarPillButtonAccent,
                "Forest Friend — applies this ready-made look to your hero."))
                ApplyAvatarPreset("forest");

            GUI.Label(new Rect(x + 18f, y + 94f, w - 36f, 22f), "MY SAVED LOOKS", new GUIStyle(title) { fontSize = 14 });

            // The saved looks are asked of avatarSaves on every call, so a save or delete shows in
            // the list on the next draw.
            List<SavedAvatarLook> saved = avatarSaves.List();
            float listTop = y + 122f;
            // With nothing saved the method returns before BeginScrollView, so no scroll view is
            // left open.
            if (saved.Count == 0)
            {
                GUI.Label(new Rect(x + 18f, listTop + 8f, w - 36f, 40f), "No saved looks yet. Customize a hero, then press Save Avatar below.", new GUIStyle(small) { wordWrap = true });
                return;
            }

            // Each row takes a 66 px slot, a 58 px box plus an 8 px gap, so the content height is
            // saved.Count × 66; three looks need 198 px.
            avatarLooksScroll = GUI.BeginScrollView(new Rect(x + 18f, listTop, w - 36f, h - (listTop - y) - 14f), avatarLooksScroll, new Rect(0, 0, w - 60f, saved.Count * 66f));
            for (int i = 0; i < saved.Count; i++)
            {
                SavedAvatarLook look = saved[i];
                float rowTop = i * 66f;
                // The name box ends at w − 172, leaving room for LOAD at w − 160 and DELETE at w −
                // 82 inside the w − 60 content width.
                GUI.Box(new Rect(0f, rowTop, w - 172f, 58f), look.name, card);
                if (AvatarCandyButton(new Rect(w - 160f, rowTop + 9f, 72f, 40f), "LOAD", new Color(0.25f, 0.75f, 0.4f), avatarPillButtonAccent,
                    $"Load — applies \"{look.name}\" to your hero."))
                {
                    // Serializing look.appearance and overwriting the draft's fields from that
                    // JSON keeps the same avatarDraft object and copies values into it; the saved
                    // entry itself never becomes the draft, so later edits don't reach it.
                    JsonUtility.FromJsonOverwrite(JsonUtility.ToJson(look.appearance), avatarDraft);
                    // Flags the preview for rebuild and closes the list so the category options
                    // come back.
                    avatarPreviewDirty = true;
                    avatarLooksOpen = false;
                    ShowToast($"Loaded \"{look.name}\".");
                }
                if (AvatarCandyButton(new Rect(w - 82f, rowTop + 9f, 64f, 40f), "DELETE", new Color(1f, 0.42f, 0.48f), avatarPillButtonAccent,
                    $"Delete — permanently removes the saved look \"{look.name}\"."))
                    avatarSaves.Delete(look.id);
            }
            GUI.EndScrollView();
        }

        /// <summary>
        /// Swaps the options card for the spawn list — every BuildPiece tagged
        /// PlayerSpawn already placed in this world, with per-spawn Select and
        /// Delete buttons so a stale or buried spawn can be found and removed.
        /// </summary>
        void DrawAvatarSpawnsPanel(float x, float y, float w, float h)
        {
            GUI.Label(new Rect(x + 18f, y + 12f, w - 36f, 22f), "PLAYER SPAWNS IN THIS WORLD", new GUIStyle(title) { fontSize = 14 });
            GUI.Label(new Rect(x + 18f, y + 38f, w - 36f, 36f), "If Playtest keeps using the wrong hero, or an old one is stuck in the ground, find and remove it here — then hit PLACE IN WORLD or PLAY AS AVATAR again below.", new GUIStyle(small) { wordWrap = true });

            // ToList takes a snapshot, so removing a piece inside the loop below does not disturb
            // iteration over this list; null entries are filtered out before Behavior is read.
            var spawns = sandbox.Pieces.Where(p => p != null && p.Behavior == GameBehavior.PlayerSpawn).ToList();
            float listTop = y + 92f;
            if (spawns.Count == 0)
            {
                GUI.Label(new Rect(x + 18f, listTop + 8f, w - 36f, 40f), "No player spawns in this world yet.", new GUIStyle(small) { wordWrap = true });
                return;
            }

            avatarSpawnsScroll = GUI.BeginScrollView(new Rect(x + 18f, listTop, w - 36f, h - (listTop - y) - 14f), avatarSpawnsScroll, new Rect(0, 0, w - 60f, spawns.Count * 66f));
            for (int i = 0; i < spawns.Count; i++)
            {
                BuildPiece spawn = spawns[i];
                float rowTop = i * 66f;
                // Numbers come from the position in this call's list, so after a delete the
                // remaining spawns are renumbered on the next draw; avatar pieces also show their
                // body type, read from spawn.Avatar.
                string label = spawn.IsChibiAvatar
                    ? $"Hero Avatar #{i + 1} ({spawn.Avatar.bodyType})"
                    : $"Player Spawn #{i + 1}";
                GUI.Box(new Rect(0f, rowTop, w - 172f, 58f), label, card);
                if (AvatarCandyButton(new Rect(w - 160f, rowTop + 9f, 72f, 40f), "SELECT", AvatarMagic, avatarPillButtonAccent,
                    $"Select — frames the camera on {label} so you can find it in the world."))
                {
                    sandbox.SelectAndFramePiece(spawn);
                    avatarSpawnsOpen = false;
                    // Return to the previous panel so the selected piece is
                    // immediately visible and usable.
                    panel = previousPanel;
                }
                if (AvatarCandyButton(new Rect(w - 82f, rowTop + 9f, 64f, 40f), "DELETE", new Color(1f, 0.42f, 0.48f), avatarPillButtonAccent,
                    $"Delete — permanently removes {label} from the world."))
                {
                    sandbox.RemoveWorldPiece(spawn);
                    ShowToast($"Removed {label}.");
                }
            }
            GUI.EndScrollView();
        }

        /// <summary>
        /// Candy pill button — controls in the Avatar Creator editor go through
        /// this so each one is tinted with its palette color while sharing the
        /// same style.
        /// </summary>
        bool AvatarCandyButton(Rect rect, string label, Color tint, GUIStyle style, string tooltip)
        {
            // GUI.backgroundColor is saved and restored around the button, so the tint reaches
            // this one control only; the return value is GUI.Button's, true only on the event that
            // completes a click.
            Color previous = GUI.backgroundColor;
            GUI.backgroundColor = tint;
            bool pressed = GUI.Button(rect, new GUIContent(label, tooltip), style);
            GUI.backgroundColor = previous;
            return pressed;
        }

        /// <summary>
        /// Text with a subtle soft drop shadow behind it, so overlay text reads
        /// cleanly over the 3D preview without needing a boxed plate.
        /// </summary>
        static void ShadowedAvatarLabel(Rect rect, string text, GUIStyle style)
        {
            // Copying the caller's style keeps the shadow colour out of the style passed in. The
            // shadow is 55% opaque black, offset 1 px right and 2 px down, and drawn first so the
            // real text lands on top.
            GUIStyle shadow = new GUIStyle(style)
            {
                normal = { textColor = new Color(0f, 0f, 0f, 0.55f) }
            };
            GUI.Label(new Rect(rect.x + 1f, rect.y + 2f, rect.width, rect.height), text, shadow);
            GUI.Label(rect, text, style);
        }

        /// <summary>
        /// A spin must start inside the preview: MouseDown there sets draggingAvatarPreview, and
        /// later MouseDrag events keep rotating even after the pointer leaves the rect. Handled
        /// events are Used so other controls ignore them.
        /// </summary>
        void HandleAvatarPreviewDrag(Rect rect)
        {
            Event current = Event.current;
            if (current.type == EventType.MouseDown && current.button == 0 && rect.Contains(current.mousePosition))
            {
                draggingAvatarPreview = true;
                current.Use();
            }
            else if (current.type == EventType.MouseDrag && draggingAvatarPreview)
            {
                // Only horizontal motion counts, at half a unit per pixel, negated: a 40 px drag
                // to the right passes −20 to RotateAvatarPreview.
                sandbox.RotateAvatarPreview(-current.delta.x * 0.5f);
                current.Use();
            }
            else if (current.type == EventType.MouseUp)
            {
                // A release anywhere ends the drag, and the event is not Used, so other controls
                // still receive it.
                draggingAvatarPreview = false;
            }
            else if (current.type == EventType.ScrollWheel && rect.Contains(current.mousePosition))
            {
                // The wheel delta becomes a factor around 1: a delta.y of 3 gives 1.18 and −3
                // gives 0.82, the same direction as the – and + buttons.
                sandbox.ZoomAvatarPreview(1f + current.delta.y * 0.06f);
                current.Use();
            }
        }

        float DrawAvatarSectionLabel(float y, float w, string text)
        {
            // Leaves 10 px above the 22 px title and returns y + 34 as the next row's start.
            GUI.Label(new Rect(0, y + 10f, w, 22f), text, new GUIStyle(title) { fontSize = 14 });
            return y + 34f;
        }

        float DrawAvatarSliderRow(float y, float w, string label, ref float value, float min, float max)
        {
            GUI.Label(new Rect(0, y, w, 20f), label, small);
            float next = GUI.HorizontalSlider(new Rect(0, y + 24f, w, 18f), value, min, max);
            // The slider is drawn each event with the current value, and only a change over 0.0005
            // counts as an edit, so float noise doesn't mark the preview dirty or drop the premade
            // model on every event.
            if (Mathf.Abs(next - value) > 0.0005f)
            {
                value = next;
                avatarPreviewDirty = true;
                avatarDraft.useImportedModel = false;
            }

            // 20 px label, slider at +24 and 18 high, then spacing: each slider row takes 56 px.
            return y + 56f;
        }

        /// <summary>
        /// Steps through every value of one appearance enum with ◀ / ▶, wrapping at both ends.
        /// switchesToCustomBody is false only for BODY TYPE: cycling it keeps the premade model
        /// (Mira or the boy scout, as the BODY notice says); any other option switches to the
        /// custom body, as the sliders do.
        /// </summary>
        float DrawAvatarCycleRow<T>(float y, float w, string label, ref T value, bool switchesToCustomBody) where T : struct, Enum
        {
            // ◀ and ▶ step through the enum's values in the order Enum.GetValues returns them.
            T[] options = (T[])Enum.GetValues(typeof(T));
            GUI.Label(new Rect(0, y, w, 20f), label, small);
            int step = 0;
            if (AvatarCandyButton(new Rect(0, y + 24f, 44f, 34f), "◀", AvatarMagic, avatarPillButtonAccent, $"{label} — previous option.")) step = -1;
            // Enum names are shown as words, e.g. RoundBob as ROUND BOB.
            GUI.Box(new Rect(52f, y + 24f, w - 104f, 34f), System.Text.RegularExpressions.Regex.Replace(value.ToString(), "(?<=[a-z0-9])(?=[A-Z])", " ").ToUpperInvariant(), card);
            if (AvatarCandyButton(new Rect(w - 44f, y + 24f, 44f, 34f), "▶", AvatarMagic, avatarPillButtonAccent, $"{label} — next option.")) step = 1;
            if (step != 0)
            {
                // Adding Length before the modulo keeps the index non-negative when stepping back:
                // with four options, index 0 and step −1 gives (0 − 1 + 4) % 4 = 3, the last;
                // index 3 and step +1 gives 0.
                value = options[(Array.IndexOf(options, value) + step + options.Length) % options.Length];
                avatarPreviewDirty = true;
                if (switchesToCustomBody) avatarDraft.useImportedModel = false;
            }
            // A 20-high label, the 34-high buttons at 24, then spacing.
            return y + 66f;
        }

        // Skin and hair tones first, then bright colours.
        static readonly Color[] AvatarSwatches =
        {
            new Color(1f, 0.86f, 0.72f), new Color(0.87f, 0.63f, 0.45f), new Color(0.45f, 0.28f, 0.18f), new Color(0.22f, 0.1f, 0.05f),
            new Color(0.95f, 0.8f, 0.45f), new Color(0.08f, 0.08f, 0.1f), Color.white, new Color(0.9f, 0.2f, 0.25f),
            new Color(1f, 0.45f, 0.7f), new Color(0.55f, 0.3f, 0.95f), new Color(0.25f, 0.62f, 1f), new Color(0.25f, 0.75f, 0.4f)
        };

        /// <summary>
        /// The current colour of one slot and a row of swatches. The row last touched
        /// (avatarColorSlot) also opens hue, saturation and brightness sliders for any other colour.
        /// A colour edit switches to the custom body, as the BODY notice says.
        /// </summary>
        float DrawAvatarColorRow(float y, float w, string label, AvatarColorSlot slot)
        {
            // A ref into the draft's own field, so assigning color below writes the edit straight
            // into avatarDraft.
            ref Color color = ref AvatarSlotColor(slot);
            GUI.Label(new Rect(0, y, w, 20f), label, small);
            // chosen starts as the current colour; a swatch press or a slider change replaces it,
            // and the draft is written only if it differs at the end.
            Color previous = GUI.backgroundColor, chosen = color;
            GUI.backgroundColor = color;
            // The button is tinted with the slot's current colour, so it doubles as a preview;
            // pressing it makes this row the one with open sliders, which closes those of any
            // other row.
            if (GUI.Button(new Rect(0, y + 24f, 44f, 30f), new GUIContent(avatarColorSlot == slot ? "▾" : "▸", $"{label} — show the fine color sliders."))) avatarColorSlot = slot;
            // The twelve swatches share the width after the 52 px button: with the 490 px inner
            // width of a 560 px card each step is (490 − 52) / 12 = 36.5 px and each swatch 30.5
            // px wide.
            float swatchStep = (w - 52f) / AvatarSwatches.Length;
            for (int i = 0; i < AvatarSwatches.Length; i++)
            {
                GUI.backgroundColor = AvatarSwatches[i];
                if (GUI.Button(new Rect(52f + i * swatchStep, y + 24f, swatchStep - 6f, 30f), new GUIContent("", $"{label} — use this color.")))
                {
                    chosen = AvatarSwatches[i];
                    avatarColorSlot = slot;
                }
            }
            GUI.backgroundColor = previous;
            float next = y + 62f;
            // The sliders show the colour as hue, saturation and brightness; converting back only
            // when they moved keeps the RGB to HSV round trip from nudging the stored colour.
            if (avatarColorSlot == slot)
            {
                Color.RGBToHSV(color, out float hue, out float saturation, out float brightness);
                string[] names = { "HUE", "SATURATION", "BRIGHTNESS" };
                float[] values = { hue, saturation, brightness };
                for (int i = 0; i < 3; i++)
                {
                    GUI.Label(new Rect(0, next + i * 24f, 96f, 20f), names[i], small);
                    values[i] = GUI.HorizontalSlider(new Rect(104f, next + i * 24f + 4f, w - 104f, 18f), values[i], 0f, 1f);
                }
                // The same tolerance as the slider rows, so float noise is not taken for an edit.
                if (Mathf.Abs(values[0] - hue) + Mathf.Abs(values[1] - saturation) + Mathf.Abs(values[2] - brightness) > 0.0005f)
                    chosen = Color.HSVToRGB(values[0], values[1], values[2]);
                // Three 24 px slider rows plus spacing add 80 px, so a row with open sliders is
                // 142 px tall and a closed one 62.
                next += 80f;
            }
            if (chosen != color)
            {
                // Writes through the ref, then flags the preview and drops the premade model, the
                // same effects the slider and cycle rows have.
                color = chosen;
                avatarPreviewDirty = true;
                avatarDraft.useImportedModel = false;
            }
            return next;
        }

        /// <summary>
        /// The field of avatarDraft that a colour slot edits.
        /// </summary>
        ref Color AvatarSlotColor(AvatarColorSlot slot)
        {
            // Returns a ref so callers can both read and assign the field; any slot not listed,
            // Necklace among them, falls through to necklaceColor.
            switch (slot)
            {
                case AvatarColorSlot.Skin: return ref avatarDraft.skin;
                case AvatarColorSlot.Eye: return ref avatarDraft.eyeColor;
                case AvatarColorSlot.Eyebrow: return ref avatarDraft.eyebrowColor;
                case AvatarColorSlot.Hair: return ref avatarDraft.hairColor;
                case AvatarColorSlot.FacialHair: return ref avatarDraft.facialHairColor;
                case AvatarColorSlot.Glasses: return ref avatarDraft.glassesColor;
                case AvatarColorSlot.Hat: return ref avatarDraft.hatColor;
                case AvatarColorSlot.Outfit: return ref avatarDraft.outfitColor;
                case AvatarColorSlot.OutfitTrim: return ref avatarDraft.outfitTrimColor;
                case AvatarColorSlot.Shoes: return ref avatarDraft.shoeColor;
                case AvatarColorSlot.Earrings: return ref avatarDraft.earringsColor;
                default: return ref avatarDraft.necklaceColor;
            }
        }

        /// <summary>
        /// Rolls every option and colour. Body type stops before Dinosaur, a premade model that
        /// would hide every other roll; skin stays in a light-to-deep skin range, and eyebrows and
        /// facial hair take the hair colour.
        /// </summary>
        void RandomizeAvatar()
        {
            // One roll is shared by hair, eyebrows and facial hair so they match.
            Color hair = RandomAvatarColor();
            // Replaces the draft with a new object instead of editing it, so any field not set
            // here takes AvatarAppearance's defaults. Int Random.Range excludes its max, so
            // bodyType is any value numerically below Dinosaur; skin is a lerp from deep brown
            // (0.36, 0.22, 0.14) to the lightest swatch.
            avatarDraft = new AvatarAppearance
            {
                bodyType = (AvatarBodyType)UnityEngine.Random.Range(0, (int)AvatarBodyType.Dinosaur),
                headShape = RandomOption<AvatarHeadShape>(), eyeShape = RandomOption<AvatarEyeShape>(), eyebrowShape = RandomOption<AvatarEyebrowShape>(),
                noseShape = RandomOption<AvatarNoseShape>(), mouthShape = RandomOption<AvatarMouthShape>(), hairStyle = RandomOption<AvatarHairStyle>(),
                facialHair = RandomOption<AvatarFacialHair>(), glasses = RandomOption<AvatarGlasses>(), hat = RandomOption<AvatarHat>(),
                outfit = RandomOption<AvatarOutfit>(), shoeStyle = RandomOption<AvatarShoeStyle>(), earrings = RandomOption<AvatarEarrings>(), necklace = RandomOption<AvatarNecklace>(),
                height = UnityEngine.Random.Range(0.82f, 1.2f), build = UnityEngine.Random.Range(0.8f, 1.25f), eyeSize = UnityEngine.Random.Range(0.6f, 1.5f),
                skin = Color.Lerp(new Color(0.36f, 0.22f, 0.14f), new Color(1f, 0.86f, 0.72f), UnityEngine.Random.value),
                hairColor = hair, eyebrowColor = hair, facialHairColor = hair, eyeColor = RandomAvatarColor(), glassesColor = RandomAvatarColor(),
                hatColor = RandomAvatarColor(), outfitColor = RandomAvatarColor(), outfitTrimColor = RandomAvatarColor(), shoeColor = RandomAvatarColor(),
                earringsColor = RandomAvatarColor(), necklaceColor = RandomAvatarColor()
            };
            // The next DrawAvatarPanel call sees the flag and refreshes the preview for the new
            // look.
            avatarPreviewDirty = true;
        }

        static T RandomOption<T>() where T : struct, Enum
        {
            T[] options = (T[])Enum.GetValues(typeof(T));
            // Int Random.Range excludes the upper bound, so each index from 0 to Length − 1 is
            // equally likely.
            return options[UnityEngine.Random.Range(0, options.Length)];
        }

        /// <summary>
        /// Any hue, but saturation 0.3–0.9 and brightness 0.25–1, which keeps rolls away from greys
        /// and near-black.
        /// </summary>
        static Color RandomAvatarColor() => Color.HSVToRGB(UnityEngine.Random.value, UnityEngine.Random.Range(0.3f, 0.9f), UnityEngine.Random.Range(0.25f, 1f));

        /// <summary>
        /// The quick presets of My Looks. Each starts from a fresh default look, so nothing of the
        /// previous hero carries over; "adventurer" is the premade Adventurer model (Mira), the
        /// others are custom bodies.
        /// </summary>
        void ApplyAvatarPreset(string id)
        {
            AvatarAppearance look = new AvatarAppearance();
            // An id that matches no case still applies the plain default look.
            switch (id)
            {
                case "adventurer":
                    look.useImportedModel = true;
                    look.bodyType = AvatarBodyType.Feminine;
                    break;
                case "sky":
                    look.hairStyle = AvatarHairStyle.Ponytail; look.hairColor = new Color(0.95f, 0.8f, 0.45f);
                    look.outfit = AvatarOutfit.Jacket; look.outfitColor = new Color(0.35f, 0.7f, 1f); look.outfitTrimColor = Color.white;
                    look.hat = AvatarHat.Cap; look.hatColor = new Color(0.15f, 0.4f, 0.85f);
                    look.glasses = AvatarGlasses.Round; look.shoeStyle = AvatarShoeStyle.Boots;
                    break;
                case "candy":
                    look.hairStyle = AvatarHairStyle.TwinBuns; look.hairColor = new Color(1f, 0.45f, 0.7f); look.eyeShape = AvatarEyeShape.Sparkle;
                    look.outfit = AvatarOutfit.Dress; look.outfitColor = new Color(1f, 0.55f, 0.78f); look.outfitTrimColor = new Color(0.55f, 0.85f, 1f);
                    look.earrings = AvatarEarrings.Hoops; look.necklace = AvatarNecklace.Pendant; look.shoeColor = Color.white;
                    break;
                case "forest":
                    look.hairStyle = AvatarHairStyle.Curly; look.hairColor = new Color(0.35f, 0.2f, 0.08f);
                    look.outfit = AvatarOutfit.Overalls; look.outfitColor = new Color(0.25f, 0.55f, 0.3f); look.outfitTrimColor = new Color(0.6f, 0.45f, 0.25f);
                    look.hat = AvatarHat.Beanie; look.hatColor = new Color(0.2f, 0.45f, 0.25f);
                    look.shoeStyle = AvatarShoeStyle.Boots; look.shoeColor = new Color(0.35f, 0.22f, 0.12f);
                    break;
            }
            // Replacing avatarDraft, rather than overwriting its fields as LOAD does, drops every
            // field of the previous look; the looks list stays open.
            avatarDraft = look;
            avatarPreviewDirty = true;
        }

    }
}
