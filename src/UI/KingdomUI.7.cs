/*
 * Draws the kingdom editor's immediate-mode overlays with Unity's legacy GUI and routes each click
 * to the sandbox object. The overlays are a camera view cube, the Island and Water Pen strips, the
 * terrain brush panel, the selection toolbar and the animated region-selection outline. It also
 * draws the title screen's sign-in and sign-up form. Each method runs on every GUI pass, reads its
 * state from sandbox or the auth fields, and changes GUI.color, GUI.backgroundColor, GUI.enabled
 * or GUI.matrix only for a moment, restoring them so later drawing is unaffected. The dashed
 * outlines are built from three static helpers: a rotated 3px texture line, a marching dashed
 * segment and a dashed circle made from those segments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorreTor.World;
using UnityEngine;

namespace TorreTor.UI
{
    public sealed partial class KingdomUI : MonoBehaviour
    {
        /// <summary>
        /// A floating axis-cube widget for jumping between the standard camera views.
        /// Sits in the free area between the left dock and the right inspector; skipped when the viewport is too narrow.
        /// </summary>
        void DrawViewCube(float leftPanelWidth, float rightPanelWidth)
        {
            // The cube sits just left of the right inspector but never closer than 16px to the
            // left dock. For example, with a screen 1000 wide, a left dock of 300 and an inspector
            // of 600, x = max(316, 222) = 316, and 316 + 148 = 464 fits under the 992 limit, so
            // the cube is drawn.
            float size = 148f;
            float x = Mathf.Max(leftPanelWidth + 16f, Screen.width - rightPanelWidth - size - 30f);
            // With a left dock of 900 on a 1000px screen, x would be 916 and its right edge 1064,
            // past 992, so nothing is drawn.
            if (x + size > Screen.width - 8f) return; // a narrow window: drop it rather than hide a control
            float y = 82f;
            // The card is 174 tall so it also holds the HOME/ORTHO row, which ends at y + 164.
            GUI.Box(new Rect(x, y, size, 174f), GUIContent.none, card);
            GUI.Label(new Rect(x + 5, y + 4, size - 10f, 16f), sandbox.CameraViewLabel,
                new GUIStyle(small) { alignment = TextAnchor.MiddleCenter, fontSize = 9, fontStyle = FontStyle.Bold });

            // These styles are rebuilt on every GUI pass. Zero padding lets the short labels fit
            // buttons only 20 to 27px tall.
            var center = new GUIStyle(selectedButton) { fontSize = 9, padding = new RectOffset(0, 0, 0, 0), alignment = TextAnchor.MiddleCenter };
            var edge = new GUIStyle(GUI.skin.button) { fontSize = 8, padding = new RectOffset(0, 0, 0, 0), alignment = TextAnchor.MiddleCenter };
            // Holds the caller's background tint so the three tinted faces do not leak their
            // colour into the remaining buttons.
            Color saved;

            // Plan: looking straight down.
            saved = GUI.backgroundColor;
            // Each face gets a darker blue the further it turns from the top, which gives a
            // lit-cube look. TOP, FRONT and R together form the visible corner of the cube.
            GUI.backgroundColor = new Color(0.72f, 0.88f, 1f);
            if (GUI.Button(new Rect(x + 40f, y + 24f, 68f, 27f), "TOP", center)) sandbox.SetCameraView(CameraViewPreset.Top);

            // Front and right faces.
            GUI.backgroundColor = new Color(0.34f, 0.68f, 0.94f);
            // FRONT sits directly under TOP, at 24 + 27 = 51, so the two faces share an edge.
            if (GUI.Button(new Rect(x + 40f, y + 51f, 68f, 54f), "FRONT", center)) sandbox.SetCameraView(CameraViewPreset.Front);
            GUI.backgroundColor = new Color(0.18f, 0.50f, 0.82f);
            // R and L are 24px strips on each side of FRONT, at 108 = 40 + 68 and at 16 = 40 - 24.
            // They start 8px higher than FRONT, at 43.
            if (GUI.Button(new Rect(x + 108f, y + 43f, 24f, 62f), "R", center)) sandbox.SetCameraView(CameraViewPreset.Right);
            // The tint is restored before L, so L and the bottom row use the default button
            // colour.
            GUI.backgroundColor = saved;
            if (GUI.Button(new Rect(x + 16f, y + 43f, 24f, 62f), "L", edge)) sandbox.SetCameraView(CameraViewPreset.Left);

            // The bottom row starts at 105 = 51 + 54, right under FRONT.
            if (GUI.Button(new Rect(x + 40f, y + 105f, 68f, 20f), "BOTTOM", edge)) sandbox.SetCameraView(CameraViewPreset.Bottom);
            if (GUI.Button(new Rect(x + 16f, y + 105f, 24f, 20f), "↶", edge)) sandbox.SetCameraView(CameraViewPreset.Back);
            // ↷ and HOME both select the Perspective preset.
            if (GUI.Button(new Rect(x + 108f, y + 105f, 24f, 20f), "↷", edge)) sandbox.SetCameraView(CameraViewPreset.Perspective);

            // HOME and ORTHO form a separate row under the cube. Two 62px cells with 8px margins
            // fill 140 of the 148px card.
            var row = new GUIStyle(selectedButton) { fontSize = 9, padding = new RectOffset(0, 0, 0, 0) };
            float rowY = y + 136f;
            float cell = 62f;
            // HOME and ORTHO differ in kind: HOME picks a preset, while ORTHO calls
            // ToggleOrthographic and leaves the current view preset alone.
            if (GUI.Button(new Rect(x + 8f, rowY, cell, 28f), "HOME", row)) sandbox.SetCameraView(CameraViewPreset.Perspective);
            if (GUI.Button(new Rect(x + 8f + cell + 8f, rowY, cell, 28f), "ORTHO", row)) sandbox.ToggleOrthographic();
        }

        /// <summary>
        /// A translucent strip with Undo/Finish/Cancel buttons, centered along the
        /// top of the viewport, shown while the Island Pen is active.
        /// </summary>
        void DrawIslandPenOverlay()
        {
            // The strip is centred horizontally. Its width, top and height come from shared
            // members, so the Water Pen strip lines up with this one.
            float width = IslandOverlayWidth;
            float x = (Screen.width - width) * 0.5f;
            float y = IslandOverlayY;
            float height = IslandOverlayHeight;
            GUI.Box(new Rect(x, y, width, height), GUIContent.none, card);
            int count = sandbox.IslandPenPointCount;
            // The label reads "click to place points" at zero, then uses the count with a plural s
            // except at exactly one point.
            GUI.Label(new Rect(x + 14f, y, 300f, height),
                count == 0 ? "Island Pen — click to place points" : $"Island Pen — {count} point{(count == 1 ? "" : "s")} placed",
                new GUIStyle(small) { alignment = TextAnchor.MiddleLeft });
            // Undo is greyed out until at least one point exists.
            GUI.enabled = count > 0;
            // The three buttons are placed from the strip's right edge, at offsets 306, 206 and
            // 98, so they stay right-aligned whatever width the strip has.
            if (GUI.Button(new Rect(x + width - 306f, y + 6f, LeftPanelShift, height - 12f), new GUIContent("↩ Undo", "Undo — removes the last point placed."))) sandbox.IslandPenUndoPoint();
            // Finish needs at least three points, the fewest that enclose an area.
            GUI.enabled = count >= 3;
            if (GUI.Button(new Rect(x + width - 206f, y + 6f, 100f, height - 12f), new GUIContent("✓ Finish", "Finish — closes the loop and builds the island (Enter)."))) sandbox.FinishIslandPen();
            // GUI.enabled is set back to true before Cancel, so Cancel is always clickable and
            // later GUI code is not left disabled.
            GUI.enabled = true;
            if (GUI.Button(new Rect(x + width - 98f, y + 6f, 90f, height - 12f), new GUIContent("✕ Cancel", "Cancel — stops drawing without creating an island (Esc)."))) sandbox.CancelIslandPen();
        }

        /// <summary>
        /// The same translucent strip as the Island Pen, for the Water Pen: undo the last
        /// shoreline point, finish to close and render the water bounded by the drawn shape,
        /// or cancel without creating anything.
        /// </summary>
        void DrawWaterPenOverlay()
        {
            // Uses the same geometry as the Island Pen strip, so switching pens does not move the
            // controls.
            float width = IslandOverlayWidth;
            float x = (Screen.width - width) * 0.5f;
            float y = IslandOverlayY;
            float height = IslandOverlayHeight;
            GUI.Box(new Rect(x, y, width, height), GUIContent.none, card);
            int count = sandbox.WaterPenPointCount;
            GUI.Label(new Rect(x + 14f, y, 300f, height),
                count == 0 ? "Water Pen — click to place points" : $"Water Pen — {count} point{(count == 1 ? "" : "s")} placed",
                new GUIStyle(small) { alignment = TextAnchor.MiddleLeft });
            // Same enabling rules as the Island Pen: Undo needs one point, Finish needs three, and
            // Cancel is always on.
            GUI.enabled = count > 0;
            if (GUI.Button(new Rect(x + width - 306f, y + 6f, LeftPanelShift, height - 12f), new GUIContent("↩ Undo", "Remove the last shoreline point."))) sandbox.WaterPenUndoPoint();
            GUI.enabled = count >= 3;
            if (GUI.Button(new Rect(x + width - 206f, y + 6f, 100f, height - 12f), new GUIContent("✓ Finish", "Close the shoreline and render the water (Enter)."))) sandbox.FinishWaterPen();
            GUI.enabled = true;
            if (GUI.Button(new Rect(x + width - 98f, y + 6f, 90f, height - 12f), new GUIContent("✕ Cancel", "Stop drawing without creating water (Esc)."))) sandbox.CancelWaterPen();
        }

        /// <summary>Terrain tools are modal so normal object placement and shoreline drawing remain unchanged.</summary>
        void DrawTerrainBrushOverlay()
        {
            // The panel is centred as if it were 620 wide, and the DONE button, which ends at x +
            // 606, is placed against that width.
            float x = (Screen.width - 620) * 0.5f;
            GUI.Box(new Rect(x, 104, IslandOverlayWidth, 154), GUIContent.none, card);
            GUI.Label(new Rect(x + 14, 114, 250, 24), "TERRAIN SCULPT / PAINT", title);
            // modes and labels are parallel arrays matched by index, so an entry added to one must
            // be added at the same place in the other.
            var modes = new[] { TerrainBrushMode.Raise, TerrainBrushMode.Lower, TerrainBrushMode.Smooth, TerrainBrushMode.Flatten, TerrainBrushMode.PaintGrass, TerrainBrushMode.PaintDirt, TerrainBrushMode.PaintRock, TerrainBrushMode.PaintSnow };
            string[] labels = { "Raise", "Lower", "Smooth", "Flatten", "Grass", "Dirt", "Rock", "Snow" };
            for (int i = 0; i < modes.Length; i++)
            {
                // The active brush's button gets a cyan tint. The saved colour is restored right
                // after that button is drawn, so only one button is tinted.
                Color c = GUI.backgroundColor; if (sandbox.TerrainBrush == modes[i]) GUI.backgroundColor = new Color(0.3f, 0.85f, 1f);
                // Buttons sit 73px apart and are 66 wide, leaving 7px gaps. Eight of them span 14
                // to 591 inside the panel.
                if (GUI.Button(new Rect(x + 14 + i * 73, 146, 66, 30), labels[i])) sandbox.SetTerrainBrush(modes[i]); GUI.backgroundColor = c;
            }
            GUI.Label(new Rect(x + 14, 186, 110, 20), $"Size {sandbox.TerrainBrushSize:0.0}", small);
            // The slider writes its value back to sandbox on every pass, keeping brush size
            // between 1 and 12.
            sandbox.TerrainBrushSize = GUI.HorizontalSlider(new Rect(x + LeftPanelShift, 192, 170, 18), sandbox.TerrainBrushSize, 1f, 12f);
            GUI.Label(new Rect(x + 282, 186, 130, 20), $"Strength {sandbox.TerrainBrushStrength:0.0}", small);
            // Brush strength is kept between 0.15 and 4.
            sandbox.TerrainBrushStrength = GUI.HorizontalSlider(new Rect(x + 392, 192, 130, 18), sandbox.TerrainBrushStrength, .15f, 4f);
            GUI.Label(new Rect(x + 14, 222, 480, 22), "Hold left mouse over terrain • Esc closes", small);
            // DONE calls ToggleTerrainBrush, the same entry point that switches the brush mode.
            if (GUI.Button(new Rect(x + 520, 216, 86, 30), "DONE")) sandbox.ToggleTerrainBrush();
        }

        /// <summary>
        /// Pick / rectangle / lasso / circle buttons, laid out in a row starting at the given x.
        /// </summary>
        void DrawSelectionToolbar(float x)
        {
            // tools, icons and tips are parallel arrays matched by index.
            var tools = new[] { RegionSelectionTool.Pointer, RegionSelectionTool.Rectangle, RegionSelectionTool.Lasso, RegionSelectionTool.Circle };
            string[] icons = { "↖", "□", "L", "○" };
            string[] tips = { "Pick — click one object to select it", "Rectangle Select — drag a box around several", "Lasso Select — draw a freeform outline", "Circle Select — drag out a radius" };
            var buttonStyle = new GUIStyle(GUI.skin.button) { fontSize = 20, alignment = TextAnchor.MiddleCenter };
            for (int i = 0; i < tools.Length; i++)
            {
                // The saved background colour is restored at the end of each pass through the
                // loop, so only the active tool's button shows the amber tint.
                Color c = GUI.backgroundColor;
                if (sandbox.SelectionTool == tools[i]) GUI.backgroundColor = new Color(1f, 0.72f, 0.16f);
                // Buttons are 46px wide at a 52px pitch, with a fixed top of 106. Passing tips[i]
                // in the GUIContent is what supplies each button's tooltip.
                if (GUI.Button(new Rect(x + i * 52, 106, 46, 36), new GUIContent(icons[i], tips[i]), buttonStyle)) sandbox.SetRegionSelectionTool(tools[i]);
                GUI.backgroundColor = c;
            }
        }

        /// <summary>
        /// The rectangle/circle/lasso preview, drawn with moving dashed GUI lines so the
        /// selection reads as a live region rather than a frozen outline.
        /// </summary>
        void DrawRegionSelectionOverlay()
        {
            // For example, on a 1080px-tall screen a mouse point at y = 80 becomes GUI y = 1000.
            Vector2 ToGui(Vector2 p) => new(p.x, Screen.height - p.y); // GUI is top-left, Unity's pixel space is bottom-left
            // Nothing is drawn unless a region drag is in progress.
            if (!sandbox.IsRegionSelecting) return;

            // RegionStart and RegionEnd are in screen pixels, so both are flipped into GUI space
            // before drawing.
            Vector2 a = ToGui(sandbox.RegionStart);
            Vector2 b = ToGui(sandbox.RegionEnd);
            Color saved = GUI.color;

            if (sandbox.SelectionTool == RegionSelectionTool.Rectangle)
            {
                // Taking the min and max of each axis makes the rectangle correct whichever way
                // the user drags.
                Rect r = Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
                DrawDashedGuiLine(new Vector2(r.xMin, r.yMin), new Vector2(r.xMax, r.yMin));
                DrawDashedGuiLine(new Vector2(r.xMax, r.yMin), new Vector2(r.xMax, r.yMax));
                DrawDashedGuiLine(new Vector2(r.xMax, r.yMax), new Vector2(r.xMin, r.yMax));
                DrawDashedGuiLine(new Vector2(r.xMin, r.yMax), new Vector2(r.xMin, r.yMin));
            }
            else if (sandbox.SelectionTool == RegionSelectionTool.Circle)
            {
                // The drag start is the centre, and the distance to the current mouse point is the
                // radius.
                DrawDashedCircle(a, Vector2.Distance(a, b));
            }
            else // Lasso — a polyline through every mouse sample so far.
            {
                IReadOnlyList<Vector2> points = sandbox.LassoPoints;
                // Starting at index 1 draws one segment per consecutive pair. Zero or one sample
                // draws nothing, and the outline is not closed back to the first point.
                for (int i = 1; i < points.Count; i++) DrawDashedGuiLine(ToGui(points[i - 1]), ToGui(points[i]));
            }
            // The dashed helpers already restore GUI.color themselves. This is a second guard.
            GUI.color = saved;
        }

        /// <summary>
        /// Dark 7px dashes with a lighter core, repeated every 12px and marching along the segment over time.
        /// </summary>
        static void DrawDashedGuiLine(Vector2 from, Vector2 to)
        {
            Vector2 d = to - from;
            float length = d.magnitude;
            // Segments shorter than 0.1px are skipped, which also keeps dir from dividing by a
            // near-zero length.
            if (length < .1f) return;
            Vector2 dir = d / length;
            // The pattern moves 34px per second and wraps every 12px. Unscaled time keeps it
            // moving while the game is paused.
            float offset = Time.unscaledTime * 34f % 12f;
            Color saved = GUI.color;
            // Starting at -offset lets a dash begin before the segment and be clipped. With offset
            // 5, the first dash covers 0 to 2 and the next 7 to 14.
            for (float s = -offset; s < length; s += 12f)
            {
                float start = Mathf.Max(0f, s);
                float end = Mathf.Min(length, s + 7f);
                // Skips a dash that lies wholly before the start after clipping.
                if (end <= start) continue;
                GUI.color = new Color(0f, 0f, 0f, 0.78f);
                DrawGuiLine(from + dir * start, from + dir * end);
                GUI.color = new Color(1f, 1f, 1f, 0.92f);
                // Both passes are 3px thick. The white core is shortened by up to 1px at each end,
                // so the dark pass shows only as end caps. A 7px dash gets the full 1px inset, and
                // a 2px clipped dash gets 0.4px.
                float inset = Mathf.Min(1f, (end - start) * .2f);
                DrawGuiLine(from + dir * (start + inset), from + dir * (end - inset));
            }
            GUI.color = saved;
        }

        static void DrawDashedCircle(Vector2 center, float radius)
        {
            // A radius under 1px, as at the very start of a drag, draws nothing.
            if (radius < 1f) return;
            // The segment count grows with the radius but is clamped to 24 to 160. For example,
            // radius 100 gives ceil(55) = 55, and radius 20 gives 11, which is raised to 24.
            int segments = Mathf.Clamp(Mathf.CeilToInt(radius * .55f), 24, 160);
            const float twoPi = Mathf.PI * 2f;
            // Only every other chord is drawn, which leaves gaps between arcs. With 55 segments
            // that makes 28 chords, and the last one, from 54 to 55, ends at the starting point.
            for (int i = 0; i < segments; i += 2)
            {
                float t0 = i / (float)segments * twoPi, t1 = (i + 1) / (float)segments * twoPi;
                // Each chord is itself a marching dashed line, so the circle animates like the
                // other shapes.
                DrawDashedGuiLine(center + new Vector2(Mathf.Cos(t0), Mathf.Sin(t0)) * radius,
                                  center + new Vector2(Mathf.Cos(t1), Mathf.Sin(t1)) * radius);
            }
        }

        static void DrawGuiLine(Vector2 from, Vector2 to)
        {
            Vector2 d = to - from;
            float length = d.magnitude;
            // Near-zero lengths are skipped because they have no meaningful angle.
            if (length < .1f) return;
            Matrix4x4 saved = GUI.matrix;
            // The GUI matrix is rotated about from, so a horizontal rect drawn from that point
            // lies along the segment.
            GUIUtility.RotateAroundPivot(Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg, from);
            // The rect is centred vertically on from, 1.5px on each side, which gives a 3px line.
            GUI.DrawTexture(new Rect(from.x, from.y - 1.5f, length, 3f), Texture2D.whiteTexture);
            // The matrix is restored so the rotation does not affect anything drawn afterwards.
            GUI.matrix = saved;
        }

        // ---------------- TITLE & AUTH ----------------
        void DrawTitleScreen()
        {
            // Enter submits the form while one of the auth fields has keyboard focus.
            string focused = GUI.GetNameOfFocusedControl();
            // The auth fields are named with the Auth prefix through SetNextControlName below.
            // Enter in any other control is not treated as submit.
            bool enterPressed = Event.current.type == EventType.KeyDown &&
                                (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter) &&
                                focused.StartsWith("Auth", StringComparison.Ordinal);

            DrawAnimatedTitleSky();

            float cx = Screen.width / 2f;
            // Windows under 900px tall get a smaller logo and panel.
            bool compactSplash = Screen.height < 900f;
            float logoWidth = compactSplash ? 410f : 470f;
            float logoHeight = compactSplash ? 190f : 230f;
            float panelHeight = signUpMode ? 582f : compactSplash ? 420f : 432f;
            // Despite its name, this is the height of the whole column: logo, 2px gap, 30px
            // tagline, 38px spacing, panel and 54px for the footer note.
            float logoY = logoHeight + 2f + 30f + 38f + panelHeight + 54f;
            // Centres that column vertically, but never closer than 6px to the top. For example,
            // at 800px tall when signing in, the column is 734 tall and contentTop = 33.
            float contentTop = Mathf.Max(6f, (Screen.height - logoY) * 0.5f);
            Rect logoRect = new(cx - logoWidth * .5f, contentTop, logoWidth, logoHeight);
            // With no brand logo set, a plain text title is drawn in the same area.
            if (brandLogo != null) DrawIlluminatedLogo(logoRect);
            else GUI.Label(new Rect(cx - 330, contentTop + 72, 660, 52), "TORRETOR WORLD", new GUIStyle(title) { fontSize = 34, alignment = TextAnchor.MiddleCenter });
            float logotypeY = logoRect.yMax + 2f;
            GUI.DrawTexture(new Rect(cx - 218, logotypeY, 436, 30), cardTexture);
            GUI.Label(new Rect(cx - 210, logotypeY, 420, 30), "BUILD A WORLD  •  MAKE A GAME  •  MEET FRIENDS", new GUIStyle(small) { alignment = TextAnchor.MiddleCenter, fontSize = 13 });
            float panelY = logotypeY + (compactSplash ? 38f : 42f);
            // Keeps the panel's bottom at least 28px above the screen's bottom, even if that
            // pushes it up over the tagline.
            panelY = Mathf.Min(panelY, Screen.height - panelHeight - 28f);
            float panelHeightValue = panelHeight;
            // pulse swings between 0 and 1, one cycle about every 3.8 seconds. It brightens a cyan
            // aura, with alpha from 0.48 to 0.70, and a gold aura, with alpha from 0.16 to 0.28,
            // behind the panel.
            float pulse = .5f + .5f * Mathf.Sin(Time.unscaledTime * 1.65f);
            Color savedColor = GUI.color;
            GUI.color = new Color(.16f, .84f, 1f, .48f + pulse * .22f);
            GUI.DrawTexture(new Rect(cx - 252, panelY - IslandOverlayHeight, 504, panelHeightValue + 88), loginAuraTexture);
            GUI.color = new Color(1f, .78f, .18f, .16f + pulse * .12f);
            GUI.DrawTexture(new Rect(cx - 232, panelY - 28, 464, panelHeightValue + 56), loginAuraTexture);
            GUI.color = savedColor;
            // The shadow box is drawn first, offset 9px right and 12px down, so the panel covers
            // most of it.
            GUI.Box(new Rect(cx - 201, panelY + 12, 420, panelHeightValue), GUIContent.none, loginPanelShadow);
            GUI.Box(new Rect(cx - 210, panelY, 420, panelHeightValue), GUIContent.none, loginPanel);
            GUI.Box(new Rect(cx - 192, panelY + 8, 384, 76), GUIContent.none, loginPanelShine);
            GUI.Label(new Rect(cx - 180, panelY + 24, 360, 32), signUpMode ? "CREATE YOUR PLAYER" : "WELCOME BACK", new GUIStyle(title) { alignment = TextAnchor.MiddleCenter, fontSize = 22 });
            float y = panelY + 72;
            // ---- Signed-out view: let the player sign in or create an account before entering.
            // While the modal is open the title controls are disabled: drawn first, they would
            // otherwise take the clicks meant for the modal's controls over them.
            GUI.enabled = !(securitySignupOpen || passwordRecoveryOpen);
            GUI.Label(new Rect(cx - 172, y, 344, 20), "USERNAME", loginLabel); GUI.SetNextControlName("AuthUsername");
            // Each field row takes 72px: a 20px label, then a 40px field at +24. The optional
            // sign-up rows move every later control down.
            authUsername = GUI.TextField(new Rect(cx - 172, y + 24, 344, 40), authUsername, loginField); y += 72;
            if (signUpMode) { GUI.Label(new Rect(cx - 172, y, 344, 20), "DISPLAY NAME", loginLabel); GUI.SetNextControlName("AuthDisplayName"); authDisplayName = GUI.TextField(new Rect(cx - 172, y + 24, 344, 40), authDisplayName, loginField); y += 72; }
            if (signUpMode) { GUI.Label(new Rect(cx - 172, y, 344, 20), "EMAIL (OPTIONAL)", loginLabel); GUI.SetNextControlName("AuthEmail"); authEmail = GUI.TextField(new Rect(cx - 172, y + 24, 344, 40), authEmail, loginField); y += 72; }
            GUI.Label(new Rect(cx - 172, y, 344, 20), "PASSWORD", loginLabel); GUI.SetNextControlName("AuthPassword");
            // The password field is 304 wide, leaving room for the 36px show/hide button at cx +
            // 136.
            authPassword = showPassword ? GUI.TextField(new Rect(cx - 172, y + 24, 304, 40), authPassword, loginField) : GUI.PasswordField(new Rect(cx - 172, y + 24, 304, 40), authPassword, '•', loginField);
            if (GUI.Button(new Rect(cx + 136, y + 24, 36, 40), showPassword ? "🙈" : "👁")) showPassword = !showPassword; y += 72;
            if (signUpMode) { GUI.Label(new Rect(cx - 172, y, 344, 20), "CONFIRM PASSWORD", loginLabel); GUI.SetNextControlName("AuthConfirm"); authConfirm = showConfirmPassword ? GUI.TextField(new Rect(cx - 172, y + 24, 304, 40), authConfirm, loginField) : GUI.PasswordField(new Rect(cx - 172, y + 24, 304, 40), authConfirm, '•', loginField); if (GUI.Button(new Rect(cx + 136, y + 24, 36, 40), showConfirmPassword ? "🙈" : "👁")) showConfirmPassword = !showConfirmPassword; y += 70; }
            // authError is shown above the primary button. Login fills it through its out
            // parameter, and switching modes clears it.
            if (!string.IsNullOrEmpty(authError)) GUI.Label(new Rect(cx - 172, y, 344, 34), authError, new GUIStyle(small) { alignment = TextAnchor.MiddleCenter, wordWrap = true });
            Rect primaryRect = new(cx - 172, y + 38, 344, 46);
            // Enter counts as a click only after the button is drawn, so both paths run the same
            // submit code.
            if (GlossyButton(primaryRect, signUpMode ? "CREATE ACCOUNT" : "ENTER MY KINGDOM", candyButton) || enterPressed)
            {
                // Consuming the key event stops other controls from handling the same Enter.
                if (enterPressed) Event.current.Use();
                bool ok = false;
                if (signUpMode)
                {
                    // In sign-up mode the button only opens the security modal. ok stays false, so
                    // the welcome steps below run here only after a successful login.
                    securitySignupOpen = true;
                }
                else
                {
                    ok = accounts.Login(authUsername, authPassword, out authError);
                }
                if (ok)
                {
                    // The order matters: the wallet and analytics session are keyed by the
                    // username that has just signed in.
                    wallet.LoadForUser(accounts.Current.username);
                    // analytics is optional, so the null-conditional calls are skipped when it is
                    // not set.
                    if (signUpMode) analytics?.RecordSignup(accounts.Current.username);
                    analytics?.StartSession(accounts.Current.username);
                    notifications.Add("Welcome!", "Signed in as " + accounts.Current.displayName + ".", "ACCOUNT");
                    // Counts only unread admin messages, and the extra notice is added only when
                    // there is at least one.
                    int unreadAdminMessages = social.GetAdminMessages(accounts.Current.username).Count(message => !message.read);
                    if (unreadAdminMessages > 0) notifications.Add("Message from an administrator", $"You have {unreadAdminMessages} unread admin message{(unreadAdminMessages == 1 ? "" : "s")}. Open Social → Messages to read.", "ADMIN");
                    // Both password fields are cleared after a successful sign-in.
                    authPassword = authConfirm = "";
                }
            }
            if (GlossyButton(new Rect(cx - 172, y + 104, 344, 38), signUpMode ? "I ALREADY HAVE AN ACCOUNT" : "CREATE A NEW ACCOUNT", candySecondaryButton))
            {
                // Flipping the mode also clears the error, so a message from one form does not
                // show on the other.
                signUpMode = !signUpMode; authError = "";
            }
            // Password recovery is offered only in sign-in mode.
            if (!signUpMode && GlossyButton(new Rect(cx - 172, y + 148, 344, 30), "FORGOT PASSWORD?", candySecondaryButton))
            {
                // The recovery form starts from the typed username, with its questions marked not
                // loaded and its message empty.
                passwordRecoveryOpen = true; recoveryQuestionsLoaded = false; recoveryUsername = authUsername; recoveryMessage = "";
            }
            // This note sits 14px below the panel, inside the 54px the column height keeps free
            // for it.
            GUI.Label(new Rect(cx - 320, panelY + panelHeightValue + 14, 640, 40), "Prototype login: try Builder / play123. Accounts are stored only while the game is running.", new GUIStyle(small) { alignment = TextAnchor.MiddleCenter, wordWrap = true });
            GUI.enabled = true;
            // The modal is drawn last, after GUI.enabled is back on, so it appears above the title
            // form and its controls can be clicked.
            if (securitySignupOpen || passwordRecoveryOpen) DrawPasswordSecurityModal();
        }
    }
}
