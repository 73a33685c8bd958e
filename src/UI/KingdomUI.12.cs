/*
 * Draws three IMGUI panels: a Color Studio inspector on the right edge, a radial pie menu around
 * the selected mesh, and a left-hand Game panel for placing play behaviours. The Color Studio
 * works on the HSV fields pickerHue, pickerSaturation and pickerValue. It reseeds them from
 * sandbox.SelectedColor only when the two disagree, and it writes changes from the wheel, the
 * square, the RGB sliders and the swatches back through sandbox.SetSelectedColor. A
 * saturation/value texture is cached and rebuilt only when the hue moves. Every method runs once
 * per GUI event and reads Event.current, so the order of drawing and input handling within a call
 * decides what each event sees.
 */
using TorreTor.Social;
using TorreTor.World;
using UnityEngine;

namespace TorreTor.UI
{
    public sealed partial class KingdomUI : MonoBehaviour
    {
        /// <summary>
        /// Order matters: reseed the HSV fields, draw the wheel and square, handle pointer input,
        /// then build `chosen` from the fields, sliders and swatches. Only after all of that is the
        /// result compared once against the colour read at the start.
        /// </summary>
        private void DrawColorInspector()
        {
            // The 266-wide panel is anchored 20 px from the right edge. On a 1920-wide screen,
            // right = 1634 and the box ends at 1900.
            float right = Screen.width - 286f;
            GUI.Box(new Rect(right, 86f, 266f, Screen.height - 106), GUIContent.none, GUI.skin.box);
            GUI.Label(new Rect(right + 18f, 102f, 200f, 28f), "COLOR STUDIO", title);
            // Clearing the flag only stops the panel from being drawn on later calls. This call
            // still draws everything below.
            if (GUI.Button(new Rect(right + 236f, 100f, 30f, 30f), new GUIContent("✕", "Close Color Studio (hotkey 5).")))
            {
                colorStudioOpen = false;
            }
            GUI.Label(new Rect(right + 18f, 134f, 230f, 34f),
                "Change any selected road, wall, roof, tree, water piece, or shape.", small);

            // Read once and kept as the baseline. The final write-back compares against this
            // value, so idle frames never call SetSelectedColor.
            Color color = sandbox.SelectedColor;
            // Reseed the HSV fields only when the selection changes or its colour was set
            // elsewhere (a swatch, a texture). Converting back from RGB every frame would lose the
            // hue whenever saturation or value hits zero, because a grey has no hue to recover;
            // a grey the fields already give is not reseeded.
            Color seeded = Color.HSVToRGB(pickerHue, pickerSaturation, pickerValue);
            // The colours are compared by summing the absolute RGB differences. A total above
            // 0.001, or a different selected piece id, triggers a reseed.
            if (colorPickerPieceId != sandbox.Selected.Id
                || Mathf.Abs(seeded.r - color.r) + Mathf.Abs(seeded.g - color.g) + Mathf.Abs(seeded.b - color.b) > 0.001f)
            {
                colorPickerPieceId = sandbox.Selected.Id;
                Color.RGBToHSV(color, out pickerHue, out pickerSaturation, out pickerValue);
            }
            Rect wheel = new Rect(right + 18f, 174f, 104f, 104f);
            Rect square = new Rect(right + 140f, 174f, 104f, 104f);
            GUI.DrawTexture(wheel, hueWheelTexture);
            // The square is rebuilt only when the hue has drifted more than 0.002 from the one it
            // was drawn for, or when no texture exists yet. The old texture is destroyed first, so
            // a rebuild does not leave an orphaned Texture2D behind.
            if (Mathf.Abs(renderedPickerHue - pickerHue) > 0.002f || svPickerTexture == null)
            {
                if (svPickerTexture != null)
                {
                    Destroy(svPickerTexture);
                }
                svPickerTexture = SaturationValueSquare(pickerHue);
                renderedPickerHue = pickerHue;
            }
            GUI.DrawTexture(square, svPickerTexture, ScaleMode.StretchToFill, false);
            // Input is handled after the square is drawn but before the markers. The markers and
            // `chosen` therefore reflect a click made during this same event.
            HandleColorPickerInput(wheel, square);
            // The hue marker is placed by searching the rendered wheel texture, not by turning the
            // hue into an angle. This keeps the marker on the spot that actually shows that hue.
            Vector2 huePosition = FindHuePositionOnRenderedWheel(wheel, pickerHue);
            GUI.DrawTexture(new Rect(huePosition.x - 5f, huePosition.y - 5f, 10f, 10f), sparkleTexture);
            // Saturation maps to x and value to inverted y, because GUI y grows downward. For S =
            // 0.5 and V = 0.75 on the 104 px square, the marker sits at square.x + 52, square.y +
            // 26.
            Vector2 squarePosition = new Vector2(square.x + pickerSaturation * square.width,
                square.y + (1f - pickerValue) * square.height);
            GUI.DrawTexture(new Rect(squarePosition.x - 5f, squarePosition.y - 5f, 10f, 10f),
                sparkleTexture);

            // Built from the HSV fields rather than from sandbox.SelectedColor, so it already
            // includes any wheel or square pick from this event.
            Color chosen = Color.HSVToRGB(pickerHue, pickerSaturation, pickerValue);
            Color old = GUI.backgroundColor;
            GUI.backgroundColor = chosen;
            GUI.Box(new Rect(right + 18f, 290f, 70f, 32f), "", card);
            GUI.backgroundColor = old;
            GUI.Label(new Rect(right + 98f, 296f, 145f, 24f),
                "#" + ColorUtility.ToHtmlStringRGB(chosen), small);

            GUI.Label(new Rect(right + 18f, 330f, 28f, 20f), "R", small);
            // Each slider starts at the matching channel of `chosen`. A value that differs
            // afterwards means the user dragged it during this event.
            float red = GUI.HorizontalSlider(new Rect(right + 44f, 336f, 150f, 18f), chosen.r, 0f, 1f);
            GUI.Label(new Rect(right + 204f, 330f, 40f, 20f),
                Mathf.RoundToInt(red * 255f).ToString(), small);
            GUI.Label(new Rect(right + 18f, 356f, 28f, 20f), "G", small);
            float green = GUI.HorizontalSlider(new Rect(right + 44f, 362f, 150f, 18f), chosen.g, 0f, 1f);
            GUI.Label(new Rect(right + 204f, 356f, 40f, 20f),
                Mathf.RoundToInt(green * 255f).ToString(), small);
            GUI.Label(new Rect(right + 18f, 382f, 28f, 20f), "B", small);
            float blue = GUI.HorizontalSlider(new Rect(right + 44f, 388f, 150f, 18f), chosen.b, 0f, 1f);
            GUI.Label(new Rect(right + 204f, 382f, 40f, 20f),
                Mathf.RoundToInt(blue * 255f).ToString(), small);
            // A slider change rebuilds `chosen` from RGB and recomputes the HSV fields, so the
            // wheel marker, the square and its texture follow the sliders on later calls.
            if (Mathf.Abs(red - chosen.r) + Mathf.Abs(green - chosen.g) + Mathf.Abs(blue - chosen.b) > 0.001f)
            {
                chosen = new Color(red, green, blue);
                Color.RGBToHSV(chosen, out pickerHue, out pickerSaturation, out pickerValue);
            }

            // Eight presets, rebuilt on every call. Buttons sit 29 px apart from right + 18, so
            // the last one starts at right + 221 and ends inside the 266-wide panel.
            Color[] swatches =
            {
                new Color(0.95f, 0.22f, 0.3f), new Color(1f, 0.62f, 0.15f),
                new Color(1f, 0.88f, 0.28f), new Color(0.25f, 0.78f, 0.42f),
                new Color(0.15f, 0.68f, 1f), new Color(0.55f, 0.3f, 0.95f),
                Color.white, new Color(0.18f, 0.2f, 0.25f)
            };
            for (int i = 0; i < swatches.Length; i++)
            {
                GUI.backgroundColor = swatches[i];
                if (GUI.Button(new Rect(right + 18f + i * 29, 414f, 24f, 28f),
                    new GUIContent("", "Swatch — applies this preset color to the selected object.")))
                {
                    // A swatch click replaces `chosen` and re-derives the HSV fields the same way
                    // a slider change does.
                    chosen = swatches[i];
                    Color.RGBToHSV(chosen, out pickerHue, out pickerSaturation, out pickerValue);
                }
            }
            GUI.backgroundColor = old;
            // This is the single write-back for slider and swatch edits. It fires only when
            // `chosen` differs from the colour read at the top of the call by more than 0.001
            // summed over RGB.
            if (Mathf.Abs(chosen.r - color.r) + Mathf.Abs(chosen.g - color.g) +
                Mathf.Abs(chosen.b - color.b) > 0.001f)
            {
                sandbox.SetSelectedColor(chosen);
            }

            GUI.Label(new Rect(right + 18f, 452f, 230f, 22f), "SIMPLE TEXTURES", small);
            string[] patterns = { "Brick", "Grass", "Stone", "Wood", "Checker", "Road" };
            for (int i = 0; i < patterns.Length; i++)
            {
                // The six patterns are laid out in three columns: i % 3 picks the column and i / 3
                // the row. For example, i = 4 ("Checker") lands at right + 94, y = 516.
                float x = right + 18f + (i % 3) * 76;
                int y = 474 + (i / 3) * 42;
                if (GUI.Button(new Rect(x, y, 68f, 38f),
                    new GUIContent(patterns[i], patterns[i] + " — applies a tiled " + patterns[i].ToLowerInvariant() + " texture to the selected object.")))
                {
                    // The button label itself is passed on as the texture name.
                    sandbox.ApplyTexture(patterns[i]);
                }
            }

            GUI.Label(new Rect(right + 18f, 556f, 230f, 22f), "UPLOAD YOUR TEXTURE", small);
            // The path is only what the user types here. ChooseTextureFile shows a toast and does
            // not fill this field in.
            uploadedTexturePath = GUI.TextField(
                new Rect(right + 18f, 578f, 154f, 34f), uploadedTexturePath);
            if (GUI.Button(new Rect(right + 180f, 578f, 68f, 34f),
                new GUIContent("Browse", "Browse — opens a file picker to choose a PNG or JPG from your computer.")))
            {
                ChooseTextureFile();
            }

            Rect texturePickup = new Rect(right + 18f, 620f, 230f, 46f);
            // The box label asks for a file while the path is blank, and offers the drag once any
            // non-blank text is present.
            GUI.Box(texturePickup,
                new GUIContent(string.IsNullOrWhiteSpace(uploadedTexturePath)
                    ? "Choose a PNG or JPG" : "⋮⋮  DRAG TEXTURE TO OBJECT",
                    "Drag this onto any object in the world to apply the uploaded texture to it."),
                selectedButton);
            // A left press inside the pickup box starts the texture drag, but only when a
            // non-blank path exists. The event is consumed so the press is not handled again by
            // later GUI code in this event.
            if (!string.IsNullOrWhiteSpace(uploadedTexturePath) &&
                Event.current.type == EventType.MouseDown && Event.current.button == 0 &&
                texturePickup.Contains(Event.current.mousePosition))
            {
                draggingUploadedTexture = true;
                Event.current.Use();
            }

            GUI.Label(new Rect(right + 18f, 668f, 230f, 20f), "PIVOT & COLLISION", small);
            // The pivot and collider buttons act on the current selection through sandbox and do
            // not touch the colour fields above.
            if (GUI.Button(new Rect(right + 18f, 690f, 108f, 28f),
                new GUIContent("PIVOT CENTER", "Pivot Center — moves the object's pivot point to its geometric center.")))
            {
                sandbox.CenterPivot();
            }
            if (GUI.Button(new Rect(right + 136f, 690f, 108f, 28f),
                new GUIContent("PIVOT BOTTOM", "Pivot Bottom — moves the object's pivot point to its base, useful for placing on the ground.")))
            {
                sandbox.BottomPivot();
            }
            if (GUI.Button(new Rect(right + 18f, 724f, 68f, 28f),
                new GUIContent("NO HIT", "No Collider — removes collision so other objects and the avatar pass through.")))
            {
                sandbox.SetSelectedCollider(ObjectColliderMode.None);
            }
            if (GUI.Button(new Rect(right + 96f, 724f, 68f, 28f),
                new GUIContent("BOX", "Box Collider — gives the object simple, cheap box-shaped collision.")))
            {
                sandbox.SetSelectedCollider(ObjectColliderMode.Box);
            }
            if (GUI.Button(new Rect(right + 174f, 724f, 70f, 28f),
                new GUIContent("MESH", "Mesh Collider — gives the object precise collision matching its exact shape.")))
            {
                sandbox.SetSelectedCollider(ObjectColliderMode.Mesh);
            }
        }
        /// <summary>
        /// The centre is clamped to stay at least 174 px from every screen edge. With a ring
        /// half-size of 166, that leaves an 8 px margin. On a 1920×1080 screen, a source of (50,
        /// 900) becomes (174, 906).
        /// </summary>
        private void DrawMeshContextMenu()
        {
            Vector2 source = sandbox.ContextMenuPosition;
            float x = Mathf.Clamp(source.x, 174f, Screen.width - 174);
            float y = Mathf.Clamp(source.y, 174f, Screen.height - 174);
            GUI.DrawTexture(new Rect(x - 166f, y - 166f, 332f, 332f), wheelRingTexture);
            // Every pie action also closes the menu, so one click both chooses and dismisses.
            // IMGUI buttons answer any mouse button, so the right-click that opened the menu is
            // kept from choosing its centre button on release.
            if (Event.current.isMouse && Event.current.button != 0) return;
            // The four axis buttons sit 124 px from the centre. The four diagonal buttons sit
            // 89.28 px from the centre on both axes.
            if (PieButton(x, y - 124f, 70f, "W\nMOVE", "Move (W) — drag the selected object along an axis."))
            { sandbox.Tool = TransformTool.Move; sandbox.CloseContextMenu(); }
            if (PieButton(x + 89.28001f, y - 89.28001f, 70f, "E\nTURN", "Rotate (E) — drag to spin the selected object around an axis."))
            { sandbox.Tool = TransformTool.Rotate; sandbox.CloseContextMenu(); }
            if (PieButton(x + 124f, y, 70f, "R\nSIZE", "Scale (R) — drag to resize the selected object."))
            { sandbox.Tool = TransformTool.Scale; sandbox.CloseContextMenu(); }
            if (PieButton(x + 89.28001f, y + 89.28001f, 70f, "WIDEN", "Widen — flares out the top of the selected mesh."))
            { sandbox.DeformSelectedMesh(MeshEditOperation.WidenTop); sandbox.CloseContextMenu(); }
            if (PieButton(x, y + 124f, 70f, "FLATTEN", "Flatten — squashes the selected mesh down flatter."))
            { sandbox.DeformSelectedMesh(MeshEditOperation.Flatten); sandbox.CloseContextMenu(); }
            if (PieButton(x - 89.28001f, y + 89.28001f, 70f, "TAPER", "Taper — narrows the top of the selected mesh to a point."))
            { sandbox.DeformSelectedMesh(MeshEditOperation.TaperTop); sandbox.CloseContextMenu(); }
            if (PieButton(x - 124f, y, 70f, "TWIST", "Twist — spirals the selected mesh along its height."))
            { sandbox.DeformSelectedMesh(MeshEditOperation.Twist); sandbox.CloseContextMenu(); }
            // Nothing is selected after a delete, and the centre button below names the selection.
            if (PieButton(x - 89.28001f, y - 89.28001f, 70f, "DELETE", "Delete — permanently removes the selected object from the world."))
            { sandbox.DeleteSelected(); sandbox.CloseContextMenu(); return; }
            // The label reads sandbox.Selected.Shape, which is why the delete branch returns
            // before reaching this button.
            if (GUI.Button(new Rect(x - 53f, y - 53f, 106f, 106f),
                new GUIContent("EDIT\n" + sandbox.Selected.Shape.ToString().ToUpperInvariant() + "\n\nF  FRAME", "Frame (F) — centers the camera on the selected object."), wheelCenter))
            { sandbox.FrameSelected(); sandbox.CloseContextMenu(); }
            // Thanks to the short-circuit, the ungroup button is neither drawn nor clickable
            // unless CanUngroupSelected is true. It fits in the gap between the centre button's
            // lower edge (y + 53) and the FLATTEN button (which starts at y + 89).
            if (sandbox.CanUngroupSelected &&
                GUI.Button(new Rect(x - 58f, y + 57f, 116f, 30f),
                    new GUIContent("UNGROUP ASSET", "Ungroup — splits an imported model back into its separate editable pieces."), avatarRailButton))
            { sandbox.UngroupSelected(); sandbox.CloseContextMenu(); }
            // A new centred style is allocated on each call to colour the hint text.
            GUI.Label(new Rect(x - 90f, y + 166f, 180f, 22f), "Choose a tool or press Esc",
                new GUIStyle(small) { alignment = TextAnchor.MiddleCenter, normal = { textColor = AvatarTextLight } });
        }

        /// <summary>
        /// Centres a square button of the given size on the point. For example, centre (500, 300)
        /// with size 70 gives Rect(465, 265, 70, 70).
        /// </summary>
        private bool PieButton(float centerX, float centerY, float size, string label, string tooltip)
        {
            return GUI.Button(new Rect(centerX - size * 0.5f, centerY - size * 0.5f, size, size),
                new GUIContent(label, tooltip), wheelButton);
        }

        // Like ChooseModelFile: no file dialog on every platform, so the toast says where to type.
        private void ChooseTextureFile() =>
            ShowToast("No file picker on this platform: type the PNG or JPG file's full path in the box left of Browse.");

        /// <summary>
        /// Reacts only to left-button presses and drags. Both the wheel and the square write the
        /// new colour to sandbox immediately and consume the event.
        /// </summary>
        private void HandleColorPickerInput(Rect wheelRect, Rect squareRect)
        {
            if ((Event.current.type != EventType.MouseDown && Event.current.type != EventType.MouseDrag)
                || Event.current.button != 0)
            {
                return;
            }
            Vector2 point = Event.current.mousePosition;
            if (wheelRect.Contains(point))
            {
                // The pointer offset is divided by the wheel radius, so 1 is the rim. Points
                // nearer the centre than 0.48 fall in the hole and are ignored. Because this is an
                // else-if, they are not tried against the square either.
                Vector2 normalized = (point - wheelRect.center) / (wheelRect.width * 0.5f);
                if (normalized.magnitude >= 0.48f)
                {
                    // The texture is sampled at the pointer with v flipped, because texture rows
                    // count up from the bottom. Only the hue of that pixel is kept.
                    float huePosition = Mathf.Clamp01((point.x - wheelRect.x) / wheelRect.width);
                    float hueHeight = 1f - Mathf.Clamp01((point.y - wheelRect.y) / wheelRect.height);
                    Color.RGBToHSV(hueWheelTexture.GetPixelBilinear(huePosition, hueHeight),
                        out pickerHue, out _, out _);
                    // Saturation and value are raised to at least 0.8 and 0.85, so picking a hue
                    // while the colour is grey or dark still gives a visible hue. For example, S
                    // 0.3 and V 0.5 become 0.8 and 0.85, while S 0.9 stays 0.9.
                    pickerSaturation = Mathf.Max(0.8f, pickerSaturation);
                    pickerValue = Mathf.Max(0.85f, pickerValue);
                    sandbox.SetSelectedColor(Color.HSVToRGB(pickerHue, pickerSaturation, pickerValue));
                    Event.current.Use();
                }
            }
            else if (squareRect.Contains(point))
            {
                // Horizontal position gives saturation and inverted vertical position gives value,
                // both clamped to 0–1. A point 26 px down a 104 px square gives value 0.75.
                pickerSaturation = Mathf.Clamp01((point.x - squareRect.x) / squareRect.width);
                pickerValue = 1f - Mathf.Clamp01((point.y - squareRect.y) / squareRect.height);
                sandbox.SetSelectedColor(Color.HSVToRGB(pickerHue, pickerSaturation, pickerValue));
                Event.current.Use();
            }
        }

        /// <summary>
        /// Samples 120 points, 3° apart, on a circle at 0.415 of the rect width, and returns the
        /// point whose texture hue is closest to the target. Accuracy is therefore limited to the
        /// 3° spacing.
        /// </summary>
        private Vector2 FindHuePositionOnRenderedWheel(Rect rect, float targetHue)
        {
            Vector2 bestPosition = rect.center;
            float bestDistance = float.MaxValue;
            for (int degree = 0; degree < 360; degree += 3)
            {
                float radians = degree * Mathf.Deg2Rad;
                Vector2 position = rect.center + new Vector2(Mathf.Cos(radians), Mathf.Sin(radians))
                    * rect.width * 0.415f;
                float textureX = (position.x - rect.x) / rect.width;
                float textureY = 1f - (position.y - rect.y) / rect.height;
                Color.RGBToHSV(hueWheelTexture.GetPixelBilinear(textureX, textureY),
                    out float hue, out _, out _);
                // DeltaAngle measures the hue distance around the circle. A target of 0.99
                // (356.4°) against a sampled 0.01 (3.6°) gives 7.2, not 352.8. On a tie the
                // earlier sample wins, because the comparison is strict.
                float distance = Mathf.Abs(Mathf.DeltaAngle(targetHue * 360f, hue * 360f));
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    bestPosition = position;
                }
            }
            return bestPosition;
        }

        /// <summary>
        /// Draws the left Game panel. Each picture card arms draggingBehavior, and the buttons
        /// below it build a starter game, toggle playtest, open the logic editor, or invite
        /// friends.
        /// </summary>
        private void DrawGamePanel()
        {
            GUI.Box(new Rect(88f, 68f, 248f, Screen.height - 68), GUIContent.none, GUI.skin.box);
            GUI.Label(new Rect(106f, 84f, 212f, 30f), "MAKE A GAME", title);
            GUI.Label(new Rect(106f, 116f, 212f, 36f), "Tap a picture. Then tap the world!",
                new GUIStyle(small) { fontSize = 14, fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleCenter });
            if (GUI.Button(new Rect(106f, 156f, 212f, 48f),
                new GUIContent("✨ MAKE ONE FOR ME",
                "Builds a tiny ready-to-play game with a start, stars, an ouch block, and a finish."), selectedButton))
            {
                // Any armed card is cleared, so the press that builds the starter game does not
                // leave a behaviour waiting to be placed.
                draggingBehavior = GameBehavior.None;
                sandbox.CreateEasyStarterGame();
                ShowToast("Your game is ready! Press PLAY!");
            }

            DrawBehaviorCard(new Rect(106f, 214f, 212f, 64f), GameBehavior.PlayerSpawn,
                "🏁  START HERE", "WHEN game starts → HERO appears",
                "Start — tap this, then tap where your hero should begin.");
            DrawBehaviorCard(new Rect(106f, 286f, 212f, 64f), GameBehavior.Collectible,
                "⭐  GET A STAR", "WHEN hero touches → SCORE goes up",
                "Star — tap this, then tap the world to add something fun to collect.");
            DrawBehaviorCard(new Rect(106f, 358f, 212f, 64f), GameBehavior.Hazard,
                "🔥  OUCH!", "WHEN hero touches → GO BACK",
                "Ouch — tap this, then tap the world to add something the hero should avoid.");
            DrawBehaviorCard(new Rect(106f, 430f, 212f, 64f), GameBehavior.Goal,
                "🏆  YOU WIN!", "WHEN hero touches → GAME finishes",
                "Finish — tap this, then tap where the player wins.");
            DrawBehaviorCard(new Rect(106f, 502f, 212f, 64f), GameBehavior.MovingPlatform,
                "↔  MOVE", "WHEN game plays → BLOCK moves",
                "Move — tap this, then tap the world to add a moving platform.");

            // The pickup box echoes the armed card's picture through BehaviorPicture, or prompts
            // for a choice when nothing is armed.
            string pickup = draggingBehavior == GameBehavior.None
                ? "Pick a picture above" : BehaviorPicture(draggingBehavior) + " Ready — tap the world";
            GUI.Box(new Rect(106f, 574f, 212f, 42f), pickup,
                new GUIStyle(card) { alignment = TextAnchor.MiddleCenter,
                    fontStyle = FontStyle.Bold });
            if (GUI.Button(new Rect(106f, 626f, 212f, 48f),
                new GUIContent(sandbox.IsPlaytesting ? "■  STOP" : "▶  PLAY!",
                sandbox.IsPlaytesting ? "Stop — returns to making the game." : "Play — try your game right now."), selectedButton))
            {
                sandbox.TogglePlaytest(null);
            }
            if (GUI.Button(new Rect(106f, 682f, 212f, IslandOverlayHeight),
                new GUIContent("🧩  GAME LOGIC", "Drag timers and projectiles into a visual logic board."),
                selectedButton))
            {
                // Opening the logic editor also disarms any card.
                logicEditorOpen = true;
                draggingBehavior = GameBehavior.None;
            }
            if (GUI.Button(new Rect(106f, 734f, 212f, 40f),
                new GUIContent("☺  PLAY WITH FRIENDS", "Makes this world visible to friends and invites everyone online.")))
            {
                // Visibility is set before the invitations are sent. Only friends whose online
                // flag is set are messaged and counted.
                sandbox.SetVisibility(WorldVisibility.Friends);
                int invited = 0;
                foreach (var friend in social.Friends)
                {
                    if (friend.online)
                    {
                        social.SendDirect(friend,
                            "Come hang out in my world: " + sandbox.CurrentWorldName);
                        invited++;
                    }
                }
                // The plural follows the count: invited = 1 gives "1 online friend", and 0 or 3
                // gives "friends".
                notifications.Add("World invitations sent",
                    $"Invited {invited} online friend{(invited == 1 ? "" : "s")} to {sandbox.CurrentWorldName}.",
                    "INVITE");
                ShowToast($"Invited {invited} friends to hang out!");
                // previousPanel is saved only when leaving some other panel, so it never records
                // Social itself.
                if (panel != Panel.Social) previousPanel = panel;
                panel = Panel.Social;
                socialTab = SocialTab.Friends;
                rightPanelOpen = true;
            }
        }

        /// <summary>
        /// A picture card of the Game panel. A press on it arms the behaviour, as ShapeDragButton
        /// arms a shape: HandlePaletteDrag then places it where the press is released over the
        /// world, or where the world is tapped next ("Tap a picture. Then tap the world!").
        /// </summary>
        private void DrawBehaviorCard(Rect rect, GameBehavior behavior, string title, string rule, string tooltip)
        {
            // The armed card is drawn in the selected style, so it shows what the next tap places.
            GUI.Box(rect, new GUIContent("", tooltip), draggingBehavior == behavior ? selectedButton : card);
            // `this.title` names the style field, since the `title` parameter hides it.
            GUI.Label(new Rect(rect.x + 12f, rect.y + 8f, rect.width - 24f, 26f), title, new GUIStyle(this.title) { fontSize = 16 });
            GUI.Label(new Rect(rect.x + 12f, rect.y + 36f, rect.width - 24f, 22f), rule, small);
            // The press is checked after the card is drawn, and only a left MouseDown inside the
            // rect arms the behaviour.
            if (Event.current.type != EventType.MouseDown || Event.current.button != 0 || !rect.Contains(Event.current.mousePosition)) return;
            draggingBehavior = behavior;
            // Consumed so the world below doesn't also treat this press as a selection.
            Event.current.Use();
        }

        /// <summary>
        /// The picture of a card, shown again beside the pointer and in the pickup box.
        /// </summary>
        private static string BehaviorPicture(GameBehavior behavior) => behavior switch
        {
            GameBehavior.PlayerSpawn => "🏁",
            GameBehavior.Collectible => "⭐",
            GameBehavior.Hazard => "🔥",
            GameBehavior.Goal => "🏆",
            GameBehavior.MovingPlatform => "↔",
            _ => "✦"
        };

        /// <summary>
        /// The Color Studio square for one hue: saturation grows left to right and value bottom to
        /// top. Texture rows count up from the bottom, so the top row on screen is full value, as
        /// HandleColorPickerInput reads it.
        /// </summary>
        private static Texture2D SaturationValueSquare(float hue)
        {
            // Each 64×64 pixel (x, y) gets saturation x/63 and value y/63, so the edges reach
            // exactly 0 and 1. Pixel (63, 0) is full saturation at zero value, which is black.
            // Clamp wrapping stops stretched edge pixels from sampling the opposite side.
            const int size = 64;
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGB24, false) { wrapMode = TextureWrapMode.Clamp };
            Color[] pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                    pixels[y * size + x] = Color.HSVToRGB(hue, x / (size - 1f), y / (size - 1f));
            texture.SetPixels(pixels);
            // Apply uploads the pixels. The returned texture belongs to the caller, which destroys
            // it before building a replacement.
            texture.Apply();
            return texture;
        }
    }
}
