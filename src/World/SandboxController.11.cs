/*
 * Handles the world lifecycle on the sandbox controller: opening a saved world, deleting one,
 * opening the first listed world, starting blank or ground-styled worlds, building ready-made
 * template worlds, and restyling the ground plot. OpenWorld and NewWorld both start from Clear().
 * They then reset world identity, metadata, ground style, size, environment, logic nodes and
 * undo/redo history. CreateWorldTemplate runs NewWorld first, then one builder with
 * suppressHistory set, then clears history so the template's own pieces can't be undone. The
 * builders place pieces through MakePart and CreateGameBehaviorAt and may append GameLogicNode
 * entries to LogicNodes or change the camera fields. ApplyGroundLook reads groundStyle, WorldWidth
 * and WorldDepth to texture the ground plot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorreTor.Social;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using Random = UnityEngine.Random;

namespace TorreTor.World
{
    public sealed partial class SandboxController : MonoBehaviour
    {
        /// <summary>
        /// Replaces whatever is open with the saved world: clears the scene, copies identity,
        /// metadata, ground, size and environment from the loaded data, rebuilds logic nodes and
        /// pieces, then restores the saved camera view.
        /// </summary>
        public void OpenWorld(string id)
        {
            Clear();
            WorldData data = saves.Load(id);
            CurrentWorldId = data.id;
            CurrentWorldName = data.worldName;
            // A null description becomes an empty string, and a null or blank category falls back
            // to "Other", the same category NewWorld gives a new world.
            CurrentWorldDescription = data.description ?? "";
            CurrentWorldCategory = string.IsNullOrWhiteSpace(data.category) ? "Other" : data.category;
            Visibility = data.visibility;
            GroundCenter = data.groundCenter;
            groundStyle = data.groundStyle;
            SetWorldDimensions(SavedWidth(data), SavedDepth(data));
            ApplyEnvironmentSettings(data.environment);
            // A world saved before game logic existed simply has no nodes — loads empty.
            LogicNodes.Clear();
            if (data.logicNodes != null)
            {
                // Null entries in the saved list are filtered out before cloning, so LogicNodes
                // never receives a null from the save.
                LogicNodes.AddRange(data.logicNodes
                    .Where(node => node != null)
                    // Clone so a second open of the same world genuinely starts fresh.
                    .Select(node => node.Clone()));
            }
            // Pieces are added without history, then undo and redo are cleared, so a freshly
            // opened world has nothing to undo.
            // The finally block turns history back on even if adding a piece throws.
            suppressHistory = true; // opening a world isn't an undoable edit
            try { foreach (BuildPieceData piece in data.pieces) Add(piece.shape, null, piece, false); }
            finally { suppressHistory = false; }
            undoHistory.Clear();
            redoHistory.Clear();
            Select(null);
            // The quick-play marker is the first piece that is both a player spawn and a chibi
            // avatar; if no piece matches, FirstOrDefault leaves it null.
            quickPlayMarker = Pieces.FirstOrDefault(p =>
                p != null && p.Behavior == GameBehavior.PlayerSpawn && p.IsChibiAvatar);
            // All four camera values are restored before the single UpdateCamera call, so the view
            // is applied once with the complete saved state.
            cameraFocus = data.cameraFocus;
            yaw = data.cameraYaw;
            pitch = data.cameraPitch;
            distance = data.cameraDistance;
            UpdateCamera();
            Status = $"Opened {CurrentWorldName} — {Pieces.Count} pieces.";
        }

        /// <summary>
        /// Returns false for a blank id or when saves.Delete refuses; the refusal status names
        /// ownership as the reason. Returns true on success.
        /// </summary>
        public bool DeleteWorld(string id, ApplicationIdentity identity = null)
        {
            if (string.IsNullOrWhiteSpace(id)) return false;
            // The name is read before the delete so the status message can still name the world
            // afterwards.
            string name = saves.Load(id).worldName;
            if (!saves.Delete(id, identity))
            {
                Status = "You can only delete a world you own.";
                return false;
            }
            // If the deleted world is the one currently open, a fresh "My First World" replaces
            // it, so CurrentWorldId no longer holds the deleted id.
            bool wasOpen = id == CurrentWorldId;
            if (wasOpen) NewWorld("My First World");
            Status = wasOpen
                ? $"Deleted \"{name}\" and started a fresh world."
                : $"Deleted \"{name}\".";
            return true;
        }

        /// <summary>
        /// Opens whichever world ListWorlds returns first. With no saved worlds it only sets the
        /// status and leaves the current world untouched.
        /// </summary>
        public void Load()
        {
            List<WorldData> worlds = ListWorlds();
            if (worlds.Count == 0) { Status = "No saved worlds yet."; return; }
            OpenWorld(worlds[0].id);
        }

        /// <summary>
        /// Maps the flag to a ground style: true gives Grass, false gives Blank.
        /// </summary>
        public void NewWorld(string worldName, bool startWithGrass = false)
        {
            NewWorld(worldName, startWithGrass ? GroundStyle.Grass : GroundStyle.Blank);
        }

        /// <summary>
        /// Starts an empty world with a new id from Guid "N" format, which is 32 hex digits with no
        /// hyphens. The name is trimmed, and a blank name becomes "Untitled World". The world is
        /// private, centred at the origin, 30 by 30, with default environment settings.
        /// </summary>
        public void NewWorld(string worldName, GroundStyle style)
        {
            Clear();
            CurrentWorldId = Guid.NewGuid().ToString("N");
            CurrentWorldName = string.IsNullOrWhiteSpace(worldName) ? "Untitled World" : worldName.Trim();
            CurrentWorldDescription = "";
            CurrentWorldCategory = "Other";
            Visibility = WorldVisibility.Private;
            GroundCenter = Vector3.zero;
            ApplyEnvironmentSettings(new()); // defaults
            groundStyle = style;
            // The grid shows only on Blank ground; Grass and Cobblestone hide it.
            gridVisible = style == GroundStyle.Blank;
            SetWorldDimensions(30, 30);
            undoHistory.Clear();
            redoHistory.Clear();
            LogicNodes.Clear();
            if (style == GroundStyle.Grass) ScatterStarterGrass();
            // Any style other than Grass or Cobblestone, including Blank, gets the plain creation
            // message.
            Status = style switch
            {
                GroundStyle.Grass => $"Created {CurrentWorldName} with a starter lawn. Start building!",
                GroundStyle.Cobblestone => $"Created {CurrentWorldName} with a cobblestone ground. Start building!",
                _ => $"Created {CurrentWorldName}. Start building!"
            };
        }

        // Builds a complete, ready-to-play world from a creator template. City,
        // farm, racing and fighting themes use cobblestone ground; the rest use grass.
        public void CreateWorldTemplate(WorldTemplate template, string worldName)
        {
            GroundStyle style = template == WorldTemplate.City
                || template == WorldTemplate.Farm
                || template == WorldTemplate.Racecar
                || template == WorldTemplate.Fighting
                ? GroundStyle.Cobblestone
                : GroundStyle.Grass;
            // A blank name falls back to the template's display name rather than NewWorld's
            // "Untitled World". For example, Rpg with "  " is named "RPG Adventure".
            NewWorld(string.IsNullOrWhiteSpace(worldName) ? TemplateName(template) : worldName, style);
            // History is suppressed while the builder runs and is turned back on in the finally
            // block even if a builder throws.
            suppressHistory = true;
            try
            {
                // A template value with no case builds nothing, leaving only the empty ground from
                // NewWorld; TemplateName then reports it as "Starter World".
                switch (template)
                {
                    case WorldTemplate.FirstPersonShooter:
                        BuildFpsTemplate();
                        break;
                    case WorldTemplate.Rpg:
                        BuildRpgTemplate();
                        break;
                    case WorldTemplate.Platformer2D:
                        BuildPlatformerTemplate();
                        break;
                    case WorldTemplate.Arcade:
                        BuildArcadeTemplate();
                        break;
                    case WorldTemplate.Farm:
                        BuildFarmTemplate();
                        break;
                    case WorldTemplate.City:
                        BuildCityTemplate();
                        break;
                    case WorldTemplate.Racecar:
                        BuildRacecarTemplate();
                        break;
                    case WorldTemplate.Fighting:
                        BuildFightingTemplate();
                        break;
                }
            }
            finally { suppressHistory = false; }
            // Clearing both stacks afterwards means the finished template is the starting point,
            // with nothing to undo.
            undoHistory.Clear();
            redoHistory.Clear();
            // Only the focus is reset here. Yaw, pitch and distance keep their previous values
            // unless the builder set them, as the platformer builder does.
            cameraFocus = Vector3.zero;
            UpdateCamera();
            Status = $"{TemplateName(template)} template ready — move anything, add picture rules, then press Play!";
        }

        /// <summary>
        /// Display names for the eight listed templates; any other value yields "Starter World".
        /// </summary>
        private static string TemplateName(WorldTemplate template) => template switch
        {
            WorldTemplate.FirstPersonShooter => "First Person Shooter",
            WorldTemplate.Rpg => "RPG Adventure",
            WorldTemplate.Platformer2D => "2D Platformer",
            WorldTemplate.Arcade => "Arcade Challenge",
            WorldTemplate.Farm => "Farm World",
            WorldTemplate.City => "City World",
            WorldTemplate.Racecar => "Racecar Rally",
            WorldTemplate.Fighting => "Fighting Arena",
            _ => "Starter World",
        };

        // ───── templates ─────────────────────────────────────────────

        // A complete first-person game: an enclosed arena with cover, a spawn,
        // collectible beacons, spike hazards and a goal to reach.
        private void BuildFpsTemplate()
        {
            Color wall = new Color(0.18f, 0.22f, 0.30f);
            Color cover = new Color(0.25f, 0.38f, 0.52f);
            // Arena perimeter walls.
            MakePart(BuildShape.Cube, new Vector3(0, 1, -12), new Vector3(14, 2, 0.4f), wall);
            MakePart(BuildShape.Cube, new Vector3(0, 1, 12), new Vector3(14, 2, 0.4f), wall);
            MakePart(BuildShape.Cube, new Vector3(-14, 1, 0), new Vector3(0.4f, 2, 12), wall);
            MakePart(BuildShape.Cube, new Vector3(14, 1, 0), new Vector3(0.4f, 2, 12), wall);
            // Cover crates to duck behind.
            foreach (Vector3 pos in new[] { new Vector3(-6, 0.75f, -3), new Vector3(0, 0.75f, 3), new Vector3(6, 0.75f, -2), new Vector3(-2, 0.75f, 8) })
            {
                MakePart(BuildShape.Cube, pos, new Vector3(1.8f, 0.75f, 1.2f), cover);
            }
            // Gameplay pieces.
            CreateGameBehaviorAt(GameBehavior.PlayerSpawn, new Vector3(0, 0.6f, -9));
            foreach (Vector3 pos in new[] { new Vector3(-8, 0.6f, 0), new Vector3(8, 0.6f, 2), new Vector3(0, 0.6f, 8) })
            {
                CreateGameBehaviorAt(GameBehavior.Collectible, pos);
            }
            foreach (Vector3 pos in new[] { new Vector3(-4, 0.6f, 5), new Vector3(5, 0.6f, 6) })
            {
                CreateGameBehaviorAt(GameBehavior.Hazard, pos);
            }
            CreateGameBehaviorAt(GameBehavior.Goal, new Vector3(0, 0.6f, 10));
            // Picture rule: a projectile.
            LogicNodes.Add(new GameLogicNode { id = Guid.NewGuid().ToString("N"), kind = GameLogicKind.Projectile, canvasPosition = new Vector2(80, 80), projectileSpeed = 22f, projectileDelay = 0.28f, projectileSize = 0.22f });
        }

        // An adventure template: a spawn, monsters to avoid, keys to collect and a door to reach.
        private void BuildRpgTemplate()
        {
            Color stoneWall = new Color(0.42f, 0.45f, 0.50f);
            Color door = new Color(0.38f, 0.20f, 0.08f);
            // A walled stone path from the start (south) to the castle goal (north).
            for (int side = -8; side <= 8; side += 4)
            {
                MakePart(BuildShape.Cube, new Vector3(-5, 0.7f, side), new Vector3(0.7f, 0.7f, 0.7f), stoneWall);
                MakePart(BuildShape.Cube, new Vector3(5, 0.7f, side), new Vector3(0.7f, 0.7f, 0.7f), stoneWall);
            }
            // A gate at the goal.
            MakePart(BuildShape.Cube, new Vector3(0, 1.5f, 10), new Vector3(5, 1.5f, 0.5f), stoneWall);
            MakePart(BuildShape.Cube, new Vector3(-4, 3.4f, 10), new Vector3(1, 3.4f, 1), stoneWall);
            MakePart(BuildShape.Cube, new Vector3(4, 3.4f, 10), new Vector3(1, 3.4f, 1), stoneWall);
            MakePart(BuildShape.Cube, new Vector3(0, 0.5f, 2), new Vector3(1, 0.5f, 0.7f), door);
            CreateGameBehaviorAt(GameBehavior.PlayerSpawn, new Vector3(0, 0.6f, -10));
            foreach (Vector3 pos in new[] { new Vector3(-3, 0.6f, -4), new Vector3(3, 0.6f, 1), new Vector3(0, 0.6f, 6) })
            {
                CreateGameBehaviorAt(GameBehavior.Collectible, pos);
            }
            CreateGameBehaviorAt(GameBehavior.Hazard, new Vector3(0, 0.6f, -1));
            CreateGameBehaviorAt(GameBehavior.Goal, new Vector3(0, 0.6f, 9));
        }

        // 2D platformer: classic hop-between-ledges with a moving platform and picture rules.
        private void BuildPlatformerTemplate()
        {
            Color platform = new Color(0.28f, 0.58f, 0.92f);
            // A rising staircase of ledges (player roams in X/Z, jumps in Y).
            Vector3[] ledges =
            {
                new Vector3(-10, 0.5f, 0), new Vector3(-6, 1.5f, 0), new Vector3(-2, 2.7f, 0), new Vector3(2, 1.6f, 0),
                new Vector3(6, 3.0f, 0), new Vector3(10, 4.2f, 0),
            };
            foreach (Vector3 l in ledges)
            {
                // Each ledge is one cube placed at its entry in the ledges array. The ledges climb
                // from height 0.5 to 4.2, with one dip at x = 2.
                MakePart(BuildShape.Cube, l, new Vector3(2, 0.35f, 2), platform);
            }
            // Low backdrop wall for depth.
            MakePart(BuildShape.Cube, new Vector3(0, 2, -2.4f), new Vector3(14, 2, 0.25f), new Color(0.12f, 0.2f, 0.38f));
            // The spawn floats 0.8 above the first ledge so the player starts standing on it.
            CreateGameBehaviorAt(GameBehavior.PlayerSpawn, ledges[0] + Vector3.up * 0.8f);
            // k runs from 1 to Length - 2, so the four middle ledges get collectibles. With six
            // ledges that is k = 1 to 4; the first ledge holds the spawn and the last holds the
            // goal.
            for (int k = 1; k < ledges.Length - 1; k++)
            {
                CreateGameBehaviorAt(GameBehavior.Collectible, ledges[k] + Vector3.up * 1.1f);
            }
            // A patrol platform between two ledges.
            var movingPiece = CreateGameBehaviorAt(GameBehavior.MovingPlatform, new Vector3(8, 3.6f, 0));
            movingPiece.transform.localScale = new Vector3(1.5f, 0.3f, 2);
            CreateGameBehaviorAt(GameBehavior.Goal, ledges[^1] + Vector3.up * 1.1f);
            // A count-up timer picture rule.
            LogicNodes.Add(new GameLogicNode { id = Guid.NewGuid().ToString("N"), kind = GameLogicKind.Timer, canvasPosition = new Vector2(80, 80), timerCountsDown = false });
            // A side-on view: yaw 0, pitch 12, distance 28. These values survive because
            // CreateWorldTemplate resets only cameraFocus before UpdateCamera.
            yaw = 0;
            pitch = 12;
            distance = 28;
        }

        // Arcade: a zigzag of blocks to dash through, spikes, collectibles.
        private void BuildArcadeTemplate()
        {
            Color[] colors = { new Color(1, 0.25f, 0.4f), new Color(0.2f, 0.75f, 1), new Color(1, 0.75f, 0.12f) };
            // Seven blocks alternate between x = -3 (even i) and x = 3 (odd i). They step forward
            // 2.3 each time, from z = -7 up to z = 6.8 at i = 6, and colours cycle through the
            // three entries.
            for (int i = 0; i < 7; i++)
            {
                MakePart(BuildShape.Cube, new Vector3(i % 2 == 0 ? -3f : 3f, 0.6f, -7f + i * 2.3f), new Vector3(1.2f, 0.6f, 1.2f), colors[i % 3]);
            }
            CreateGameBehaviorAt(GameBehavior.PlayerSpawn, new Vector3(0, 0.6f, -10));
            // Six collectibles run down the centre line at z = -6, -3.4, -0.8, 1.8, 4.4 and 7.
            for (int i = 0; i < 6; i++)
            {
                CreateGameBehaviorAt(GameBehavior.Collectible, new Vector3(0, 0.6f, -6 + i * 2.6f));
            }
            CreateGameBehaviorAt(GameBehavior.Hazard, new Vector3(-3, 0.6f, 5));
            CreateGameBehaviorAt(GameBehavior.Hazard, new Vector3(3, 0.6f, 7));
            CreateGameBehaviorAt(GameBehavior.Goal, new Vector3(0, 0.6f, 10));
        }

        // Farm: rows of crops, a barn-like landmark, a fence and a goal.
        private void BuildFarmTemplate()
        {
            Color soil = new Color(0.34f, 0.17f, 0.07f), crop = new Color(0.35f, 0.72f, 0.18f);
            // x takes the values -7, -5, -3, -1, 1 and 3, giving six soil rows centred at z = 1.
            // Each row gets seven crop spheres at z = -5 to 7 in steps of 2, so 42 crops in all.
            for (int x = -7; x <= 3; x += 2)
            {
                MakePart(BuildShape.Cube, new Vector3(x, 0.12f, 1), new Vector3(0.65f, 0.12f, 7), soil);
                for (int z = -5; z <= 7; z += 2) MakePart(BuildShape.Sphere, new Vector3(x, 0.45f, z), Vector3.one * 0.3f, crop);
            }
            // The barn body and its roof slab share the same x and z. The roof alone passes an
            // extra (0, 0, 25) vector.
            MakePart(BuildShape.Cube, new Vector3(8, 2.5f, 4), new Vector3(3, 2.5f, 3), new Color(0.72f, 0.12f, 0.12f));
            MakePart(BuildShape.Cube, new Vector3(8, 5.2f, 4), new Vector3(3.2f, 0.25f, 3.2f), new Color(0.2f, 0.12f, 0.08f), new Vector3(0, 0, 25));
            // z runs from -9 to 9 in steps of 3, placing seven white fence posts on each side at x
            // = ±10: fourteen in total.
            for (int z = -9; z <= 9; z += 3) { MakePart(BuildShape.Cube, new Vector3(-10, .7f, z), new Vector3(.15f, .7f, 1.3f), Color.white); MakePart(BuildShape.Cube, new Vector3(10, .7f, z), new Vector3(.15f, .7f, 1.3f), Color.white); }
            CreateGameBehaviorAt(GameBehavior.PlayerSpawn, new Vector3(0, .6f, -9));
            foreach (Vector3 p in new[] { new Vector3(-7, .6f, -3), new Vector3(-3, .6f, 1), new Vector3(1, .6f, 5) }) CreateGameBehaviorAt(GameBehavior.Collectible, p);
            CreateGameBehaviorAt(GameBehavior.Goal, new Vector3(8, .6f, 8));
        }

        // City grid of crossing roads, buildings on lots and a green goal plot.
        private void BuildCityTemplate()
        {
            Color asphalt = new Color(.12f, .13f, .16f), lot = new Color(.55f, .57f, .6f);
            // The two road slabs cross at the origin. The second sits 0.01 higher, so their top
            // faces are not at the same height where they overlap.
            MakePart(BuildShape.Cube, new Vector3(0, .08f, 0), new Vector3(4, .08f, 15), asphalt);
            MakePart(BuildShape.Cube, new Vector3(0, .09f, 0), new Vector3(15, .08f, 4), asphalt);
            // Six buildings stand at x = ±7 and z = -8, 0 and 8, each on a grey lot. Red rises
            // with distance from centre: 0.3 at z = 0 and 0.5 at z = ±8.
            foreach (float x in new[] { -7f, 7f }) foreach (float z in new[] { -8f, 0f, 8f })
            {
                MakePart(BuildShape.Cube, new Vector3(x, 2.5f, z), new Vector3(2.4f, 2.5f, 2.5f), new Color(.3f + Mathf.Abs(z) / 40, .45f, .65f));
                MakePart(BuildShape.Cube, new Vector3(x, .18f, z), new Vector3(3, .18f, 3), lot);
            }
            // The green plot at z = 10 marks the goal at z = 11. The single hazard sits on the
            // road at z = 1, just past the crossing.
            MakePart(BuildShape.Cube, new Vector3(0, .15f, 10), new Vector3(3, .15f, 2), new Color(.2f, .62f, .28f));
            CreateGameBehaviorAt(GameBehavior.PlayerSpawn, new Vector3(0, .6f, -11));
            foreach (Vector3 p in new[] { new Vector3(-3, .6f, -4), new Vector3(3, .6f, 2), new Vector3(-3, .6f, 7) }) CreateGameBehaviorAt(GameBehavior.Collectible, p);
            CreateGameBehaviorAt(GameBehavior.Hazard, new Vector3(0, .6f, 1));
            CreateGameBehaviorAt(GameBehavior.Goal, new Vector3(0, .6f, 11));
        }

        // A driveable oval track: barriers, a checkered start line, a roadster,
        // a spawn and checkpoints.
        private void BuildRacecarTemplate()
        {
            Color track = new Color(.10f, .11f, .14f), barrier = new Color(.92f, .18f, .16f), cone = Color.white;
            // Oval-ish track corners and outer walls.
            MakePart(BuildShape.Cube, new Vector3(0, .08f, -10), new Vector3(12, .08f, 3), track);
            MakePart(BuildShape.Cube, new Vector3(0, .08f, 10), new Vector3(12, .08f, 3), track);
            MakePart(BuildShape.Cube, new Vector3(-10, .08f, 0), new Vector3(3, .08f, 8), track);
            MakePart(BuildShape.Cube, new Vector3(10, .08f, 0), new Vector3(3, .08f, 8), track);
            // x runs from -12 to 12 in steps of 3, giving nine barriers at each end (z = ±13). The
            // next loop's z values -8, -5, -2, 1, 4 and 7 give six barriers on each side (x =
            // ±13).
            for (int x=-12; x<=12; x+=3) { MakePart(BuildShape.Cube,new Vector3(x,.45f,-13),new Vector3(1.2f,.45f,.25f),barrier); MakePart(BuildShape.Cube,new Vector3(x,.45f,13),new Vector3(1.2f,.45f,.25f),barrier); }
            for (int z=-8; z<=8; z+=3) { MakePart(BuildShape.Cube,new Vector3(-13,.45f,z),new Vector3(.25f,.45f,1.2f),barrier); MakePart(BuildShape.Cube,new Vector3(13,.45f,z),new Vector3(.25f,.45f,1.2f),barrier); }
            // A 5 by 2 checker of tiles sits at z = -10.4 and -9.6. A tile is white when x + row
            // is even; for x = -1 and row 0 the C# remainder is -1, not 0, so that tile is black.
            for (int x=-2; x<=2; x++) for (int row=0; row<2; row++) MakePart(BuildShape.Cube,new Vector3(x*.8f,.13f,-10+(row-.5f)*.8f),new Vector3(.38f,.04f,.38f),((x+row)%2==0)?cone:Color.black);
            // The roadster gets a fresh id and is turned 90° about Y only if it was created.
            BuildPiece hatchback = AddRoadsterCarPiece(new Vector3(0f, 0f, -9f), Guid.NewGuid().ToString("N"));
            if (hatchback != null) hatchback.transform.eulerAngles = new Vector3(0f, 90f, 0f);
            // The spawn sits beside the car. Three collectibles act as checkpoints around the
            // loop, and the goal at x = 3 is just past the start line.
            CreateGameBehaviorAt(GameBehavior.PlayerSpawn, new Vector3(-3, .6f, -9));
            foreach (Vector3 p in new[] { new Vector3(10, .6f, -7), new Vector3(9, .6f, 10), new Vector3(-10, .6f, 8) }) CreateGameBehaviorAt(GameBehavior.Collectible, p);
            CreateGameBehaviorAt(GameBehavior.Goal, new Vector3(3, .6f, -10));
            LogicNodes.Add(new GameLogicNode { id = Guid.NewGuid().ToString("N"), kind = GameLogicKind.Timer, canvasPosition = new Vector2(80, 80), timerCountsDown = false });
        }
        // Fighting: square arena, graffiti-like accents, two fighter pads and a champion ring.
        private void BuildFightingTemplate()
        {
            // Fighting arena: a raised floor slab ringed by rails, with a blue pad on the spawn
            // side and a red pad on the goal side.
            Color floor = new Color(.18f, .22f, .30f), neon = new Color(.85f, .12f, .18f), blue = new Color(.16f, .48f, 1f), red = new Color(1f, .2f, .24f);
            MakePart(BuildShape.Cube, new Vector3(0, .35f, 0), new Vector3(9, .35f, 7), floor);
            // Rails run at heights 1 and 1.8 on all four sides, so eight rails in total, with a
            // white post at each corner (±9, ±7).
            foreach (float h in new[] { 1f, 1.8f })
            {
                MakePart(BuildShape.Cube, new Vector3(0, h, -7), new Vector3(9, .08f, .08f), neon);
                MakePart(BuildShape.Cube, new Vector3(0, h, 7), new Vector3(9, .08f, .08f), neon);
                MakePart(BuildShape.Cube, new Vector3(-9, h, 0), new Vector3(.08f, .08f, 7), neon);
                MakePart(BuildShape.Cube, new Vector3(9, h, 0), new Vector3(.08f, .08f, 7), neon);
            }
            foreach (Vector3 p in new[] { new Vector3(-9, 1.5f, -7), new Vector3(-9, 1.5f, 7), new Vector3(9, 1.5f, -7), new Vector3(9, 1.5f, 7) })
                MakePart(BuildShape.Cylinder, p, new Vector3(.35f, 1.5f, .35f), Color.white);
            MakePart(BuildShape.Cube, new Vector3(-6, .48f, 0), new Vector3(2.2f, .12f, 2.2f), blue);
            MakePart(BuildShape.Cube, new Vector3(6, .48f, 0), new Vector3(2.2f, .12f, 2.2f), red);
            CreateGameBehaviorAt(GameBehavior.PlayerSpawn, new Vector3(-6, 1.1f, 0));
            foreach (Vector3 p in new[] { new Vector3(0, 1.1f, -3), new Vector3(0, 1.1f, 3) }) CreateGameBehaviorAt(GameBehavior.Collectible, p);
            // Two hazards at x = ±2 stand between the spawn pad at x = -6 and the goal pad at x =
            // 6.
            foreach (Vector3 p in new[] { new Vector3(-2, 1.1f, 0), new Vector3(2, 1.1f, 0) }) CreateGameBehaviorAt(GameBehavior.Hazard, p);
            CreateGameBehaviorAt(GameBehavior.Goal, new Vector3(6, 1.1f, 0));
            // Unlike the other timer rules, this one counts down from 180 seconds.
            LogicNodes.Add(new GameLogicNode { id = Guid.NewGuid().ToString("N"), kind = GameLogicKind.Timer, canvasPosition = new Vector2(80, 80), timerCountsDown = true, timerSeconds = 180f });
        }
        
        #region Ground surface

        private bool groundIsGrass => groundStyle == GroundStyle.Grass;

        // Restyles the single ground plot: a seamless lawn for grass, cobblestone
        // textures for cobblestone, and a plain colour otherwise.
        private void ApplyGroundLook()
        {
            GameObject plot = GameObject.Find("Blank Build Plot");
            Renderer plotRenderer = plot != null ? plot.GetComponent<Renderer>() : null;
            if (plotRenderer == null) return;
            // Always a material instance, never the shared asset.
            Material groundMaterial = plotRenderer.material;
            groundMaterial.color = groundStyle == GroundStyle.Grass
                ? GrassGroundColor
                : groundStyle == GroundStyle.Cobblestone ? Color.white : DefaultGroundColor;
            if (groundIsGrass)
            {
                // If the grass texture fails to load, the plot keeps only the grass colour. The
                // texture is set both as mainTexture and as _BaseMap, because different shaders
                // read different properties.
                Texture2D grassTexture =
                    Resources.Load<Texture2D>("Textures/Environment/Grass/SeamlessGrass");
                if (grassTexture != null)
                {
                    groundMaterial.mainTexture = grassTexture;
                    if (groundMaterial.HasProperty("_BaseMap"))
                        groundMaterial.SetTexture("_BaseMap", grassTexture);
                    // Tiling is one repeat per four units of world size, so a 30 by 30 world gets
                    // 7.5 repeats each way.
                    groundMaterial.mainTextureScale = new Vector2(WorldWidth / 4f, WorldDepth / 4f);
                }
                // Clearing the normal map and disabling its keyword stops a cobblestone normal map
                // from an earlier style remaining on the material.
                if (groundMaterial.HasProperty("_BumpMap")) groundMaterial.SetTexture("_BumpMap", null);
                groundMaterial.DisableKeyword("_NORMALMAP");
            }
            else if (groundStyle == GroundStyle.Cobblestone)
            {
                // The diffuse and normal textures are assigned even if loading returned null. The
                // normal-map keyword is enabled only when the normal texture actually loaded.
                Texture2D cobblestoneTexture = Resources.Load<Texture2D>("Textures/Ground/CobbleStone/Cobblestone_Diffuse");
                Texture2D cobblestoneNormal = Resources.Load<Texture2D>("Textures/Ground/CobbleStone/Cobblestone_Normal");
                groundMaterial.mainTexture = cobblestoneTexture;
                if (groundMaterial.HasProperty("_BaseMap")) groundMaterial.SetTexture("_BaseMap", cobblestoneTexture);
                if (groundMaterial.HasProperty("_BumpMap")) groundMaterial.SetTexture("_BumpMap", cobblestoneNormal);
                if (cobblestoneNormal != null) groundMaterial.EnableKeyword("_NORMALMAP");
                groundMaterial.mainTextureScale = new Vector2(WorldWidth / 4f, WorldDepth / 4f);
            }
            else
            {
                // The plain style removes every texture and the normal map, leaving only
                // DefaultGroundColor.
                groundMaterial.mainTexture = null;
                if (groundMaterial.HasProperty("_BaseMap")) groundMaterial.SetTexture("_BaseMap", null);
                if (groundMaterial.HasProperty("_BumpMap")) groundMaterial.SetTexture("_BumpMap", null);
                groundMaterial.DisableKeyword("_NORMALMAP");
            }
        }
        #endregion
    }
}
