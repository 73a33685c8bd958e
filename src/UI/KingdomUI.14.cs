/*
 * Draws two IMGUI panels from the same MonoBehaviour: the game logic board, which edits the
 * sandbox's logic nodes, and the social plaza with its tabs. It also handles the release of a
 * behaviour dragged from the palette. On the logic board, DrawGameLogicEditor lays out the
 * palette, grid and details areas, then hands each block to DrawLogicNode and the selection to
 * DrawLogicProperties. All three share draggingLogicKind, draggingLogicNodeId,
 * connectingLogicNodeId and editingLogicNode, and they change the world only through sandbox
 * calls. The palette, then the blocks, then the empty grid each get a chance to use a mouse press,
 * so that drawing order decides which one wins.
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
        /// The logic board opened by 🧩 GAME LOGIC and F5: the block palette, the grid with its
        /// wires and blocks, and the details of the selected block. IMGUI gives a press to the
        /// first control drawn under it, and the chrome is drawn earlier in the frame, so the
        /// board sits right of the 440 px Game panel, below the selection toolbar, left of the
        /// view cube and above the status bar.
        /// </summary>
        private void DrawGameLogicEditor()
        {
            // The width never drops below 900. On a 1920 px screen it is 1920 − 656 = 1264, so x =
            // 1920 − 200 − 1264 = 456, just right of the 440 px panel with 200 px kept on the
            // right. Below 1556 px wide the width stays at 900 and x falls under 456.
            float width = Mathf.Max(900f, Screen.width - 656f);
            // The window starts at y 150 and ends 64 px above the bottom of the screen, leaving
            // room for the status bar.
            Rect window = new Rect(Screen.width - 200f - width, 150f, width, Screen.height - 214f);
            Color muted = new Color(0.62f, 0.68f, 0.74f);
            // The larger dark rect is drawn first, so a 2 px border shows around the panel fill
            // drawn over it.
            DrawLogicFill(new Rect(window.x - 2, window.y - 2, window.width + 4, window.height + 4), new Color(0.02f, 0.025f, 0.035f));
            DrawLogicFill(window, new Color(0.075f, 0.085f, 0.1f));
            GUI.Label(new Rect(window.x + 16, window.y + 8, 400, 28), "🧩  GAME LOGIC", LogicText(18, Color.white, FontStyle.Bold));
            GUI.Label(new Rect(window.x + 16, window.y + 34, window.width - 160, 20), "Drag a block onto the grid. Press OUT, then IN, to wire two blocks together.", LogicText(12, muted));
            // CLOSE clears every armed drag and wire, so reopening never resumes a half-made
            // gesture. The selection in editingLogicNode is kept. The return skips the rest of the
            // board for this frame.
            if (GUI.Button(new Rect(window.xMax - 120, window.y + 12, 104, 36), new GUIContent("✕  CLOSE", "Close the logic board — your blocks stay in the world.")))
            {
                logicEditorOpen = false;
                draggingLogicKind = null;
                draggingLogicNodeId = null;
                connectingLogicNodeId = null;
                return;
            }
            // The three columns plus four 12 px gaps and the 168 and 276 px side panels add up to
            // 492, so the canvas takes window.width − 492. At 1264 that is 772 px.
            Rect palette = new Rect(window.x + 12, window.y + 60, 168, window.height - 72);
            Rect canvas = new Rect(palette.xMax + 12, palette.y, window.width - 492, palette.height);
            Rect details = new Rect(canvas.xMax + 12, palette.y, 276, palette.height);

            DrawLogicFill(palette, new Color(0.105f, 0.115f, 0.135f));
            GUI.Label(new Rect(palette.x + 12, palette.y + 10, 144, 22), "BLOCKS", LogicText(14, Color.white, FontStyle.Bold));
            (GameLogicKind kind, string label, string tooltip, Color color)[] blocks =
            {
                (GameLogicKind.Timer, "T   TIMER", "Timer — drag onto the grid. It counts down from the time you choose, or up from zero, while the game plays.", new Color(0.72f, 0.38f, 0.035f)),
                (GameLogicKind.Projectile, "●   PROJECTILE", "Projectile — drag onto the grid. During play the hero shoots a ball at each click.", new Color(0.055f, 0.36f, 0.65f))
            };
            // LogicText builds a fresh style on every call, so changing the alignment here affects
            // only the palette tiles.
            GUIStyle tileText = LogicText(13, Color.white, FontStyle.Bold);
            tileText.alignment = TextAnchor.MiddleCenter;
            for (int i = 0; i < blocks.Length; i++)
            {
                // Tiles are stacked 76 px apart. The second tile ends at palette.y + 182, just
                // above the hint label at +200.
                Rect tile = new Rect(palette.x + 12, palette.y + 42 + i * 76, 144, 64);
                DrawLogicFill(tile, blocks[i].color);
                GUI.Box(tile, new GUIContent(blocks[i].label, blocks[i].tooltip), tileText);
                // A press arms the kind; the block is added where the press is released over the
                // grid, or where the grid is tapped next.
                if (Event.current.type == EventType.MouseDown && Event.current.button == 0 && tile.Contains(Event.current.mousePosition))
                {
                    // Arming a kind drops any wire waiting for its IN end, so the two gestures
                    // never overlap.
                    draggingLogicKind = blocks[i].kind;
                    connectingLogicNodeId = null;
                    // Using the press keeps the grid and the blocks drawn later from also reacting
                    // to it.
                    Event.current.Use();
                }
            }
            GUI.Label(new Rect(palette.x + 12, palette.y + 200, 144, 90), "Tap a block on the grid to change it. Drag it to move it.", LogicText(11, muted));

            // This check runs after the palette loop, so a release over a tile is seen here while
            // the kind is still armed.
            if (draggingLogicKind.HasValue && Event.current.type == EventType.MouseUp)
            {
                if (canvas.Contains(Event.current.mousePosition))
                {
                    // Centred under the pointer and held inside the bounds DrawLogicNode draws in.
                    // A press that started on a block has its drag ended here, as this release is
                    // used up before the block sees it.
                    Vector2 at = Event.current.mousePosition - canvas.position - new Vector2(95, 54);
                    // AddLogicNode's result is cloned into the selection, so the new block opens
                    // in DETAILS at once. Edits then go to the copy until APPLY.
                    editingLogicNode = sandbox.AddLogicNode(draggingLogicKind.Value,
                        new Vector2(Mathf.Clamp(at.x, 8, canvas.width - 198), Mathf.Clamp(at.y, 34, canvas.height - 120))).Clone();
                    draggingLogicKind = null;
                    draggingLogicNodeId = null;
                    Event.current.Use();
                }
                // A release back over the palette keeps the kind armed, for tap-then-tap.
                else if (!palette.Contains(Event.current.mousePosition)) draggingLogicKind = null;
            }

            DrawLogicGrid(canvas);
            GUI.Label(new Rect(canvas.x + 10, canvas.y + 6, canvas.width - 20, 22), sandbox.LogicNodes.Count == 0
                ? "Drag TIMER or PROJECTILE here." : "OUT then IN makes a wire; doing it again removes it.", LogicText(12, muted));
            // Port centres as DrawLogicNode places them: the block clamped inside the canvas, its
            // ports 54 px down its left (IN) and right (OUT) edges.
            Vector2 Port(GameLogicNode node, float side) => new Vector2(canvas.x + Mathf.Clamp(node.canvasPosition.x, 8, canvas.width - 198) + side,
                canvas.y + Mathf.Clamp(node.canvasPosition.y, 34, canvas.height - 120) + 54);
            // Each block holds at most one outgoing wire, nextNodeId, drawn from its OUT port (x +
            // 190) to the matching block's IN port (x + 0). An id with no matching block draws
            // nothing.
            foreach (GameLogicNode node in sandbox.LogicNodes)
            {
                GameLogicNode next = sandbox.LogicNodes.FirstOrDefault(item => item.id == node.nextNodeId);
                if (next != null) DrawLogicWire(Port(node, 190), Port(next, 0), new Color(1f, 0.72f, 0.2f));
            }
            // While a wire is armed, a faint wire follows the pointer from the source's OUT port.
            GameLogicNode source = sandbox.LogicNodes.FirstOrDefault(item => item.id == connectingLogicNodeId);
            if (source != null) DrawLogicWire(Port(source, 190), Event.current.mousePosition, new Color(1f, 0.35f, 0.25f, 0.7f));
            // Blocks are drawn after the wires, so they cover the wire ends. Each block may use
            // the current press before the empty-grid check below.
            foreach (GameLogicNode node in sandbox.LogicNodes) DrawLogicNode(canvas, node);
            // A press no block took lands on empty grid and drops a half-made wire.
            if (Event.current.type == EventType.MouseDown && canvas.Contains(Event.current.mousePosition)) connectingLogicNodeId = null;

            // The details edit a clone taken when the block was pressed. Its place and wire are
            // copied from the live block each pass, so APPLY after a drag or a new wire does not
            // put them back; a block gone from the world (REMOVE, undo) clears the selection.
            GameLogicNode live = editingLogicNode == null ? null : sandbox.LogicNodes.FirstOrDefault(item => item.id == editingLogicNode.id);
            if (live == null) editingLogicNode = null;
            else { editingLogicNode.canvasPosition = live.canvasPosition; editingLogicNode.nextNodeId = live.nextNodeId; }
            DrawLogicFill(details, new Color(0.105f, 0.115f, 0.135f));
            // DETAILS is given the clone, not the live node, so slider changes do not reach the
            // world until APPLY.
            DrawLogicProperties(details, editingLogicNode);

            // The floating label is drawn last so it sits on top, 12 px down and right of the
            // pointer, for as long as a kind is armed.
            if (draggingLogicKind.HasValue)
                GUI.Box(new Rect(Event.current.mousePosition.x + 12, Event.current.mousePosition.y + 12, 170, 36),
                    (draggingLogicKind == GameLogicKind.Timer ? "T   TIMER" : "●   PROJECTILE") + "  → grid", selectedButton);
        }

        private void DrawLogicNode(Rect canvas, GameLogicNode node)
        {
            // This clamp must match the one in Port and the drop code. If it differs, wires and
            // dropped blocks no longer line up with the drawn block.
            Vector2 position = new Vector2(canvas.x + Mathf.Clamp(node.canvasPosition.x, 8, canvas.width - 198),
                canvas.y + Mathf.Clamp(node.canvasPosition.y, 34, canvas.height - 120));
            Rect block = new Rect(position.x, position.y, 190, 108);
            Rect header = new Rect(block.x, block.y, block.width, 30);
            // The live block is compared to the selection by id, because the selection is a clone
            // and never the same object.
            bool isSelected = editingLogicNode != null && editingLogicNode.id == node.id;

            // The selected block gets a gold frame in place of the dark one.
            DrawLogicFill(new Rect(block.x - 2, block.y - 2, block.width + 4, block.height + 4),
                isSelected ? new Color(1f, 0.72f, 0.2f) : new Color(0.02f, 0.025f, 0.035f));
            DrawLogicFill(block, new Color(0.105f, 0.115f, 0.135f, 1));
            DrawLogicFill(header, node.kind == GameLogicKind.Timer ? new Color(0.72f, 0.38f, 0.035f)
                : new Color(0.055f, 0.36f, 0.65f));
            GUI.Label(new Rect(block.x + 10, block.y + 3, 165, 24),
                node.kind == GameLogicKind.Timer ? "T   TIMER" : "●   PROJECTILE",
                LogicText(13, Color.white, FontStyle.Bold));

            // Timers show their start seconds rounded to whole numbers, or the count-up text.
            // Projectiles show speed rounded to a whole number and delay to two decimals.
            string description = node.kind == GameLogicKind.Timer
                ? node.timerCountsDown ? $"Countdown:  {node.timerSeconds:0} seconds" : "Count up from zero"
                : $"Speed: {node.projectileSpeed:0}\nEvery {node.projectileDelay:0.00} seconds";
            GUI.Label(new Rect(block.x + 12, block.y + 40, 166, 54), description,
                LogicText(12, new Color(0.82f, 0.85f, 0.9f)));

            // The ports are 14 px squares centred on the block edges (x − 7). Their middle is at y
            // + 54, which is the +54 used by Port.
            Rect input = new Rect(block.x - 7, block.y + 47, 14, 14);
            Rect output = new Rect(block.xMax - 7, block.y + 47, 14, 14);
            DrawLogicFill(input, new Color(0.2f, 0.75f, 1));
            DrawLogicFill(output, new Color(1f, 0.35f, 0.25f));
            GUI.Label(new Rect(block.x + 8, block.y + 85, 45, 18), "IN", LogicText(10, new Color(0.55f, 0.65f, 0.75f)));
            GUI.Label(new Rect(block.xMax - 38, block.y + 85, 32, 18), "OUT", LogicText(10, new Color(0.55f, 0.65f, 0.75f)));

            // OUT is tested before IN and the body, and each test returns after using the press.
            // Otherwise the same press would also select and start dragging the block under the
            // port.
            if (Event.current.type == EventType.MouseDown && output.Contains(Event.current.mousePosition))
            {
                connectingLogicNodeId = node.id;
                Event.current.Use();
                return;
            }
            // A press on IN does anything only while a wire is armed. Without one, the part of the
            // port inside the block falls through to the body test and selects the block.
            if (Event.current.type == EventType.MouseDown && input.Contains(Event.current.mousePosition)
                && !string.IsNullOrEmpty(connectingLogicNodeId))
            {
                sandbox.ConnectLogicNodes(connectingLogicNodeId, node.id);
                connectingLogicNodeId = null;
                Event.current.Use();
                return;
            }

            // A press on the body selects a fresh clone and records where inside the block it was
            // grabbed. Any unapplied edits on the previous selection are dropped.
            if (Event.current.type == EventType.MouseDown && block.Contains(Event.current.mousePosition))
            {
                editingLogicNode = node.Clone();
                draggingLogicNodeId = node.id;
                logicDragOffset = Event.current.mousePosition - block.position;
                Event.current.Use();
            }
            // During a drag the new place is pointer − canvas origin − grab offset. With canvas.x
            // 636, the pointer at x 800 and an offset of 20, x becomes 144. It is clamped to the
            // same range as drawing, and MoveLogicNode moves the live node on each drag event.
            if (draggingLogicNodeId == node.id && Event.current.type == EventType.MouseDrag)
            {
                Vector2 movedPosition = Event.current.mousePosition - canvas.position - logicDragOffset;
                sandbox.MoveLogicNode(node.id, new Vector2(Mathf.Clamp(movedPosition.x, 8, canvas.width - 198), Mathf.Clamp(movedPosition.y, 34, canvas.height - 120)));
                Event.current.Use();
            }
            // The drag ends on release. A release over the grid while a palette kind is armed has
            // already been used by the drop code.
            if (draggingLogicNodeId == node.id && Event.current.type == EventType.MouseUp)
            {
                draggingLogicNodeId = null;
                Event.current.Use();
            }
        }

        /// <summary>
        /// The node passed in is the clone, so these controls write straight into it. The block on
        /// the grid keeps showing the live values until APPLY.
        /// </summary>
        private void DrawLogicProperties(Rect rect, GameLogicNode node)
        {
            GUI.Label(new Rect(rect.x + 16, rect.y + 14, 244, 24), "DETAILS", LogicText(14, Color.white, FontStyle.Bold));
            if (node == null)
            {
                GUI.Label(new Rect(rect.x + 20, rect.y + 58, 232, 80),
                    "Select a block on the grid to see its easy settings here.", LogicText(13, new Color(0.62f, 0.68f, 0.74f)));
                return;
            }

            GUI.Label(new Rect(rect.x + 18, rect.y + 50, 238, 30),
                node.kind == GameLogicKind.Timer ? "T  TIMER SETTINGS" : "●  PROJECTILE SETTINGS",
                LogicText(15, Color.white, FontStyle.Bold));
            if (node.kind == GameLogicKind.Timer)
            {
                GUI.Label(new Rect(rect.x + 18, rect.y + 94, 220, 22), "Which way should time go?", LogicText(12, new Color(0.7f, 0.75f, 0.8f)));
                // DOWN and UP act as a pair of radio buttons, and the check mark shows the current
                // direction.
                if (GUI.Button(new Rect(rect.x + 18, rect.y + 122, 112, 38), node.timerCountsDown ? "✓ DOWN" : "DOWN")) node.timerCountsDown = true;
                if (GUI.Button(new Rect(rect.x + 142, rect.y + 122, 112, 38), !node.timerCountsDown ? "✓ UP" : "UP")) node.timerCountsDown = false;
                GUI.Label(new Rect(rect.x + 18, rect.y + 178, 236, 24), node.timerCountsDown ? $"START AT  {node.timerSeconds:0} SECONDS" : "START AT ZERO",
                    LogicText(13, Color.white, FontStyle.Bold));
                // With UP chosen, the seconds controls are drawn greyed out and ignore input.
                // Turning GUI.enabled back on at the end keeps REMOVE and APPLY usable.
                GUI.enabled = node.timerCountsDown;
                // −10 stops at 5, the slider covers 5 to 300, and +10 stops at 3600.
                if (GUI.Button(new Rect(rect.x + 18, rect.y + 212, 64, 38), "− 10")) node.timerSeconds = Mathf.Max(5, node.timerSeconds - 10);
                node.timerSeconds = GUI.HorizontalSlider(new Rect(rect.x + 90, rect.y + 224, 92, 22), node.timerSeconds, 5, 300);
                if (GUI.Button(new Rect(rect.x + 190, rect.y + 212, 64, 38), "+ 10")) node.timerSeconds = Mathf.Min(3600, node.timerSeconds + 10);
                GUI.enabled = true;
            }
            else
            {
                GUI.Label(new Rect(rect.x + 18, rect.y + 96, 230, 22), $"SPEED   {node.projectileSpeed:0}", LogicText(12, Color.white, FontStyle.Bold));
                // Speed runs from 2 to 50, delay from 0.1 to 2 seconds, and size from 0.08 to 1.2.
                node.projectileSpeed = GUI.HorizontalSlider(new Rect(rect.x + 18, rect.y + 126, 236, 20), node.projectileSpeed, 2f, 50f);
                GUI.Label(new Rect(rect.x + 18, rect.y + 164, 230, 22), $"FIRE EVERY   {node.projectileDelay:0.00}s", LogicText(12, Color.white, FontStyle.Bold));
                node.projectileDelay = GUI.HorizontalSlider(new Rect(rect.x + 18, rect.y + 194, 236, 20), node.projectileDelay, 0.1f, 2f);
                GUI.Label(new Rect(rect.x + 18, rect.y + 232, 230, 22), $"SIZE   {node.projectileSize:0.00}", LogicText(12, Color.white, FontStyle.Bold));
                node.projectileSize = GUI.HorizontalSlider(new Rect(rect.x + 18, rect.y + 262, 236, 20), node.projectileSize, 0.08f, 1.2f);
            }

            GUI.Label(new Rect(rect.x + 18, rect.yMax - 154, 238, 50), "Changes are saved when you press APPLY.", LogicText(11, new Color(0.6f, 0.66f, 0.72f)));
            // REMOVE acts on the world at once, without waiting for APPLY. It clears the selection
            // and any armed wire, and returns so APPLY is not drawn for a node that no longer
            // exists.
            if (GUI.Button(new Rect(rect.x + 18, rect.yMax - 96, 108, 38), "REMOVE"))
            {
                sandbox.RemoveLogicNode(node.id);
                editingLogicNode = null;
                connectingLogicNodeId = null;
                return;
            }
            if (GUI.Button(new Rect(rect.x + 138, rect.yMax - 96, 116, 38), "✓  APPLY"))
            {
                // After the clone is handed to UpdateLogicNode, a new clone is taken, so later
                // edits again go to a separate copy.
                sandbox.UpdateLogicNode(node);
                editingLogicNode = node.Clone();
            }
        }

        private static GUIStyle LogicText(int size, Color color, FontStyle style = FontStyle.Normal)
        {
            // Each call copies the skin's label style and turns on word wrap, so long hints wrap
            // inside their rects.
            return new GUIStyle(GUI.skin.label) { fontSize = size, fontStyle = style, wordWrap = true, normal = { textColor = color } };
        }

        private static void DrawLogicFill(Rect rect, Color color)
        {
            // GUI.color tints the white texture into a solid fill. It is restored afterwards so
            // controls drawn later are not tinted.
            Color old = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = old;
        }

        private static void DrawLogicGrid(Rect canvas)
        {
            DrawLogicFill(canvas, new Color(0.045f, 0.052f, 0.063f));
            // Faint lines are drawn every 24 px, then brighter lines every 96 px (every fourth
            // line) over them.
            for (float x = canvas.x; x < canvas.xMax; x += 24)
                DrawLogicFill(new Rect(x, canvas.y, 1, canvas.height), new Color(0.11f, 0.12f, 0.14f, 0.5f));
            for (float y = canvas.y; y < canvas.yMax; y += 24)
                DrawLogicFill(new Rect(canvas.x, y, canvas.width, 1), new Color(0.11f, 0.12f, 0.14f, 0.5f));
            for (float x = canvas.x; x < canvas.xMax; x += 96)
                DrawLogicFill(new Rect(x, canvas.y, 1, canvas.height), new Color(0.17f, 0.18f, 0.21f, 0.55f));
            for (float y = canvas.y; y < canvas.yMax; y += 96)
                DrawLogicFill(new Rect(canvas.x, y, canvas.width, 1), new Color(0.17f, 0.18f, 0.21f, 0.55f));
        }

        private static void DrawLogicWire(Vector2 start, Vector2 end, Color color)
        {
            // The control points sit a distance bend to the right of the start and to the left of
            // the end, giving an S curve out of OUT and into IN. bend is at least 55 px, otherwise
            // 45% of the horizontal gap: a 400 px gap gives 180.
            float bend = Mathf.Max(55, Mathf.Abs(end.x - start.x) * 0.45f);
            Vector2 previous = start;
            // The cubic Bézier is sampled at 22 steps, and each pair of neighbouring points is
            // joined by a straight 3 px segment.
            for (int i = 1; i <= 22; i++)
            {
                float t = i / 22f, inverse = 1 - t;
                Vector2 point = inverse * inverse * inverse * start + 3 * inverse * inverse * t * (start + Vector2.right * bend)
                    + 3 * inverse * t * t * (end - Vector2.right * bend) + t * t * t * end;
                DrawLogicLine(previous, point, color, 3);
                previous = point;
            }
        }

        private static void DrawLogicLine(Vector2 a, Vector2 b, Color color, float width)
        {
            // RotateAroundPivot changes GUI.matrix. Saving and restoring the matrix and colour
            // keeps the rotation and tint from leaking into later drawing.
            Matrix4x4 matrix = GUI.matrix;
            Color old = GUI.color;
            Vector2 d = b - a;
            GUI.color = color;
            GUIUtility.RotateAroundPivot(Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg, a);
            // A flat rect as long as the segment and centred on its start line is rotated about
            // point a, so it lies along a → b.
            GUI.DrawTexture(new Rect(a.x, a.y - width * 0.5f, d.magnitude, width), Texture2D.whiteTexture);
            GUI.matrix = matrix;
            GUI.color = old;
        }

        private void HandlePaletteDrag()
        {
            // GameBehavior.None means nothing is being dragged, so there is nothing to preview or
            // place.
            if (draggingBehavior == GameBehavior.None) return;
            // The preview appears only past x 336. Placement needs x > 428 and y > 68. A release
            // anywhere else leaves the behaviour armed for a later tap.
            if (Event.current.mousePosition.x > 336)
                GUI.Box(new Rect(Event.current.mousePosition.x + 12, Event.current.mousePosition.y + 12, 180, 36),
                    BehaviorPicture(draggingBehavior) + " TAP HERE", selectedButton);
            if (Event.current.type == EventType.MouseUp && Event.current.mousePosition.x > 428 && Event.current.mousePosition.y > 68)
            {
                // The raw screen pointer is passed, and PlaceGameBehavior works out where that
                // lands. The behaviour is then disarmed and the release used.
                sandbox.PlaceGameBehavior(draggingBehavior, Event.current.mousePosition);
                draggingBehavior = GameBehavior.None;
                Event.current.Use();
            }
        }

        private void DrawSocialPanel()
        {
            Color previousColor = GUI.color;
            // A translucent blue box covers everything below the 68 px top bar before the opaque
            // panel is drawn.
            GUI.color = new Color(.05f, .1f, .2f, .72f);
            GUI.Box(new Rect(0, 68, Screen.width, Screen.height - 68), GUIContent.none, GUI.skin.box);
            GUI.color = previousColor;
            // The panel is at most 1200 px wide with at least 80 px on each side, and is centred.
            // On a 1920 px screen left is 360.
            int width = Mathf.Min(1200, Screen.width - 160);
            float left = (Screen.width - width) / 2f;
            GUI.Box(new Rect(left, 68, width, Screen.height - 68), GUIContent.none, GUI.skin.box);
            GUI.Label(new Rect(left + 20, 86, 480, 30), "SOCIAL PLAZA", title);
            // Closing goes through CloseCurrentWindow, which the tooltip says returns to the
            // previous panel. The return stops drawing the tabs.
            if (GUI.Button(new Rect(left + width - 76, 86, 52, 42), new GUIContent("×", "Close — returns to the previous panel.")))
            {
                CloseCurrentWindow();
                return;
            }
            if (GUI.Button(new Rect(left + 20, 124, 112, 36), new GUIContent("FIND FRIENDS", "Find Friends — search for other players and send friend requests.")))
                socialTab = SocialTab.Friends;
            if (GUI.Button(new Rect(left + 140, 124, 112, 36), new GUIContent("MESSAGES", "Messages — read and send direct messages with your friends.")))
                socialTab = SocialTab.DirectMessages;
            if (GUI.Button(new Rect(left + 260, 124, 112, 36), new GUIContent("FORUMS", "Forums — browse and post in the community forums.")))
                socialTab = SocialTab.Forums;
            if (GUI.Button(new Rect(left + 380, 124, 120, 36), new GUIContent("LIVE CHAT", "Live Chat — public community chat and world visibility settings.")))
                socialTab = SocialTab.Community;
            if (GUI.Button(new Rect(left + 20, 164, 234, 36), new GUIContent("PLAY TOGETHER", "Play Together — host or join a live multiplayer build session.")))
                socialTab = SocialTab.Multiplayer;
            if (GUI.Button(new Rect(left + 266, 164, 234, 36), new GUIContent("FEEDBACK & SUPPORT", "Feedback & Support — send a bug report or suggestion to the team.")))
                socialTab = SocialTab.Feedback;
            if (GUI.Button(new Rect(left + 506, 164, 140, 36), new GUIContent("📊 POLLS", "Polls — vote on what the team should build next.")))
                socialTab = SocialTab.Polls;
            // Only one tab is drawn per frame. Feedback is the fallback for any value not tested
            // above.
            if (socialTab == SocialTab.Friends) { DrawFriendFinder(left); return; }
            if (socialTab == SocialTab.DirectMessages) { DrawDirectMessages(left); return; }
            if (socialTab == SocialTab.Forums) { DrawForums(left, width); return; }
            if (socialTab == SocialTab.Community) { DrawCommunity(left); return; }
            if (socialTab == SocialTab.Multiplayer) { DrawMultiplayer(left); return; }
            if (socialTab == SocialTab.Polls) { DrawPolls(left, width); return; }
            DrawFeedback(left);
        }
        private void DrawFriendFinder(float left)
        {
            GUI.Label(new Rect(left + 20, 214, 390, 22), "SAMPLE PLAYER DIRECTORY", small);
            // The directory is searched again on every pass with the current text, so results
            // follow each keystroke.
            friendSearch = GUI.TextField(new Rect(left + 20, 240, 390, 38), friendSearch);
            var matches = social.Search(friendSearch);
            float listTop = 290;
            // Each row is 66 px high with a 10 px gap. Content height is count × 76, never less
            // than 300.
            socialScroll = GUI.BeginScrollView(new Rect(left + 20, listTop, 390, Screen.height - listTop - 20), socialScroll,
                new Rect(0, 0, 366, Mathf.Max(300, matches.Count * 76)));
            for (int i = 0; i < matches.Count; i++)
            {
                float friendRowY = i * 76;
                var player = matches[i];
                GUI.Box(new Rect(0, friendRowY, 366, 66), (player.online ? "●" : "○") + " " + player.displayName + "\n    " + player.status, card);
                // GUI.Button comes first in the condition, so the button is always drawn and takes
                // its click. A row with a pending request then sends nothing.
                if (GUI.Button(new Rect(276, friendRowY + 16, 80, 34), new GUIContent(player.requestPending ? "SENT" : "+ FRIEND",
                    player.requestPending ? "Friend request already sent — waiting for a response." : $"Add Friend — sends a friend request to {player.displayName}.")) && !player.requestPending)
                {
                    social.RequestFriend(player);
                    notifications.Add("Friend request sent", "Waiting for " + player.displayName + " to respond.", "FRIEND");
                    ShowToast("Friend request sent to " + player.displayName);
                }
            }
            GUI.EndScrollView();
        }
        private void DrawDirectMessages(float left)
        {
            GUI.Label(new Rect(left + 20, 214, 116, 22), "FRIENDS", small);
            float friendY = 240;
            // With no signed-in account the list is empty, which hides both the ADMIN button and
            // the admin view.
            var adminMessages = accounts.Current == null ? new List<Social.AdminDirectMessage>()
                : social.GetAdminMessages(accounts.Current.username);
            if (adminMessages.Count > 0)
            {
                // The unread count is added to the button label only when it is above zero.
                int unread = adminMessages.Count(message => !message.read);
                if (GUI.Button(new Rect(left + 20, friendY, 116, 50), new GUIContent("ADMIN" + (unread > 0 ? $" ({unread})" : ""), "Read direct messages sent by a platform administrator.")))
                {
                    // Clearing selectedFriend is what brings up the admin view below, as it shows
                    // whenever no friend is chosen.
                    selectedFriend = null;
                    social.MarkAdminMessagesRead(accounts.Current.username);
                }
                // The ADMIN button takes 56 px, pushing the friend buttons down.
                friendY += 56;
            }
            foreach (var friend in social.Friends)
            {
                if (GUI.Button(new Rect(left + 20, friendY, 116, 42), new GUIContent(friend.displayName, "Open your conversation with " + friend.displayName + ".")))
                    selectedFriend = friend;
                friendY += 48;
            }
            if (selectedFriend == null && adminMessages.Count > 0)
            {
                GUI.Label(new Rect(left + 150, 214, 260, 22), "ADMIN MESSAGES", small);
                // Messages are marked read on every pass this view is drawn, not only when ADMIN
                // is pressed.
                social.MarkAdminMessagesRead(accounts.Current.username);
                chatScroll = GUI.BeginScrollView(new Rect(left + 150, 240, 260, Screen.height - 300), chatScroll,
                    new Rect(0, 0, 236, Mathf.Max(220, adminMessages.Count * 72)));
                for (int i = 0; i < adminMessages.Count; i++)
                {
                    var message = adminMessages[i];
                    // A new word-wrapping copy of card is built for each row, so long admin texts
                    // wrap inside the 232 px box.
                    GUI.Box(new Rect(0, i * 72, 232, 64), message.sender + " • " + AdminDateTime(message.createdAt)
                        + "\n" + message.text, new GUIStyle(card) { wordWrap = true });
                }
                GUI.EndScrollView();
                GUI.Label(new Rect(left + 150, Screen.height - 92, 260, 30), "Administrator messages are read-only.", small);
                return;
            }
            // Without admin messages or a chosen friend, the right-hand side stays empty.
            if (selectedFriend == null) return;
            GUI.Label(new Rect(left + 150, 214, 260, 22), "DM • " + selectedFriend.displayName, small);
            var messages = social.GetDirectMessages(selectedFriend);
            chatScroll = GUI.BeginScrollView(new Rect(left + 150, 240, 260, Screen.height - 350), chatScroll,
                new Rect(0, 0, 236, Mathf.Max(220, messages.Count * 54)));
            for (int i = 0; i < messages.Count; i++)
                GUI.Box(new Rect(0, i * 54, 232, 46), messages[i].sender + ": " + messages[i].text, card);
            GUI.EndScrollView();
            // Enter is read before the text field is drawn, while the event is still the KeyDown.
            // It only sends when the text is not blank. The SEND button has no such check.
            bool pressedEnter = Event.current.type == EventType.KeyDown && (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter) && !string.IsNullOrWhiteSpace(directText);
            directText = GUI.TextField(new Rect(left + 150, Screen.height - 98, 174, 38), directText);
            if (GUI.Button(new Rect(left + 332, Screen.height - 98, 78, 38), new GUIContent("SEND", "Send — posts your message to this friend.")) || pressedEnter)
            {
                social.SendDirect(selectedFriend, directText);
                directText = "";
                // Using the Enter key event stops later controls from acting on it. A press of
                // SEND is used by the button itself.
                if (pressedEnter) Event.current.Use();
            }
            if (selectedFriend.online && GUI.Button(new Rect(left + 20, Screen.height - 98, 116, 38), new GUIContent("INVITE HERE", "Invite Here — sends this friend a live invite to join your current world.")))
            {
                // sent is true only when a multiplayer session exists and SendInvite reports
                // success. The notice and toast then pick between the delivered and not-delivered
                // texts.
                bool sent = multiplayer != null && multiplayer.SendInvite(sandbox.CurrentWorldName);
                notifications.Add(sent ? "Live invite sent" : "Invite saved locally", sent ? $"Sent {sandbox.CurrentWorldName} to the connected session." : "Start or join a Play Together session to deliver invitations to another device.", "INVITE");
                ShowToast(sent ? "Live world invite delivered!" : "Connect in Play Together to send it live.");
            }
        }
    }
}
