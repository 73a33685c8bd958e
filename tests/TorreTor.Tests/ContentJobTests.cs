/*
 * Exercises the content tools through the screen after signing in: the road and city kit, ground
 * expansion, undo and copy of placed models, sky, ocean and weather, creator lights, cinema camera
 * points with preview and frame export, and the model browser. Clicks go either by control text or
 * to a world point projected into screen pixels. Results are read back from SandboxController,
 * from the scene and from files under the test's temporary folders. Before some clicks the pointer
 * is moved and scrolled, because the scroll applies to whatever lies under the pointer and the
 * lower buttons of a panel must first come into view.
 */
using System;
using System.IO;
using System.Linq;
using TorreTor.World;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace TorreTor.Tests
{
    /// <summary>City kit, environment, lights, cinema and the model browser, driven through the screen.</summary>
    public class ContentJobTests : GameTest
    {
        /// <summary>
        /// Signs in with the default account before each test; the cinema test boots again at a
        /// smaller size and signs in a second time.
        /// </summary>
        public ContentJobTests() => SignIn();

        /// <summary>Clicks a world point where the player's pixels show it (top-left origin).</summary>
        void ClickWorld(Vector3 world)
        {
            // At projects the point through the sandbox's world camera and flips y, so the click
            // lands on whatever is drawn over that point.
            Vector2 p = At(world);
            Player.ClickAt(p.x, p.y);
        }

        /// <summary>
        /// Shown matches by contained text and gives null when nothing matches, so a missing
        /// control makes this throw instead of returning false.
        /// </summary>
        static bool Enabled(string text) => Shown(text).Enabled;

        /// <summary>
        /// Unlike Shows, this needs a control whose whole text equals the name, so a longer label
        /// that merely contains it does not count.
        /// </summary>
        static bool Lists(string name) => Display.Controls().Any(c => c.Text == name);

        [Fact]
        public void CityKitPlacesAssetsEffectsRoadsLampsAndGrowsTheGround()
        {
            Click("Build — opens");
            Click("OPEN TOOL");
            // OPEN TOOL starts road drawing: each world click adds a point and Return finishes the
            // road. Here two points make one span, and the road adds two pieces.
            Assert.True(Sandbox.RoadSpineActive);
            int before = Sandbox.Pieces.Count;
            ClickWorld(new Vector3(-6, 0, -8));
            ClickWorld(new Vector3(6, 0, -8));
            Player.Key("return");
            Assert.Equal("Curved road finished with 1 span.", Sandbox.Status);
            Assert.Equal(before + 2, Sandbox.Pieces.Count);
            // The road lies where it was drawn, between the two points.
            Vector3 middle = Sandbox.Pieces[before].GetComponent<Renderer>().bounds.center;
            Assert.Equal((0f, -8f), (Mathf.Round(middle.x), Mathf.Round(middle.z)));

            Click("+ Intersection");
            // Every piece after the road's two came from the intersection; there must be more than
            // two of them, all sharing one group id.
            var crossing = Sandbox.Pieces.Skip(before + 2).ToList();
            Assert.True(crossing.Count > 2);
            Assert.Single(crossing.Select(p => p.GroupId).Distinct());
            Click("Pine Tree —");
            Assert.Equal("Added PineTree. Select any part and use W / E / R to customize it.", Sandbox.Status);
            Click("☀ Lamp");
            Player.Run("mouse 1200 700");
            Player.Key("7");
            // With one lamp placed, key 7 turns the lamps on and reports the count, and the lamp's
            // "Lamp Glow" light becomes enabled.
            Assert.Equal("Street lamps on (1).", Sandbox.Status);
            Assert.True(Sandbox.Pieces.Last().transform.Find("Lamp Glow").GetComponent<Light>().enabled);

            Player.Run("mouse 250 700");
            // Scrolls the panel under the pointer so that the Smoke and Expand Ground buttons can
            // be reached.
            Player.Run("scroll -8");
            Click("☁ Smoke");
            Assert.Equal(GameBehavior.SmokeEffect, Sandbox.Pieces.Last().Behavior);
            Assert.NotNull(Sandbox.Pieces.Last().transform.Find("Smoke Effect").GetComponent<ParticleSystem>());
            Click("+ EXPAND GROUND");
            // After + EXPAND GROUND the ground reads 50 × 50. Clicking the "Expand right" arrow at
            // its world position then grows the width by 20, from 50 to 70.
            Assert.Equal((50f, 50f), (Sandbox.WorldWidth, Sandbox.WorldDepth));
            ClickWorld(GameObject.Find("Expand right").transform.position);
            Assert.Equal("Expanded the right edge by 20m. Ground is now 70 × 50.", Sandbox.Status);
            Assert.Empty(Errors());
        }

        [Fact]
        public void GroundStopsAt250AndLampsNeedALamp()
        {
            Click("Build — opens");
            Click("OPEN TOOL");
            // Escape leaves the road tool without drawing anything, so no lamp exists when 7 is
            // pressed.
            Player.Key("escape");
            Player.Run("mouse 1200 700");
            Player.Key("7");
            Assert.Equal("No street lamps in this world yet.", Sandbox.Status);
            Player.Run("mouse 250 700");
            Player.Run("scroll -8");
            // Twelve presses run into the limit: both sides stop at 250, and the right-edge arrow
            // is taken away.
            for (int i = 0; i < 12; i++) Click("+ EXPAND GROUND");
            Assert.Equal((250f, 250f), (Sandbox.WorldWidth, Sandbox.WorldDepth));
            Assert.Null(GameObject.Find("Expand right"));
            // Once the edge can grow again its arrow comes back.
            Player.Run("mouse 1200 700");
            Player.Key("ctrl+z");
            // After two undos the width is 230, under the limit again, and the arrow can be found
            // once more.
            Player.Key("ctrl+z");
            Assert.Equal(230f, Sandbox.WorldWidth);
            Assert.NotNull(GameObject.Find("Expand right"));
        }

        [Fact]
        public void PlacedModelsKeepTheirPlaceThroughUndoAndCopy()
        {
            Click("Build — opens");
            Click("adds Street Lamp");
            // The lamp's position is recorded so the test can check that undoing the crate added
            // after it leaves the lamp in place.
            BuildPiece lamp = Sandbox.Pieces.Last();
            Vector3 at = lamp.transform.position;
            Click("Build — opens");
            Click("adds Wooden Crate");
            Player.Run("mouse 1200 700");
            Player.Key("ctrl+z");
            lamp = Assert.Single(Sandbox.Pieces);
            Assert.Equal(at, lamp.transform.position);
            // Clicking the lamp's drawn centre selects it, so copy and paste act on it. The pasted
            // copy lands 1 m further along both x and z from the original.
            ClickWorld(lamp.GetComponent<Renderer>().bounds.center);
            Player.Key("ctrl+c");
            Player.Key("ctrl+v");
            Assert.Equal(at + new Vector3(1, 0, 1), Sandbox.Pieces.Last().transform.position);
        }

        [Fact]
        public void EnvironmentSkySkyboxOceanWeatherAndHaze()
        {
            Click("Environment —");
            Click("ADD DAY SKY");
            Assert.Equal(SkyMode.Day, Sandbox.Sky);
            Assert.NotNull(GameObject.Find("Sky Sun"));
            Click("SWITCH TO NIGHT SKY");
            Assert.Equal(SkyMode.Night, Sandbox.Sky);
            // The night sky has no sun object, and HIDE SKY removes the dome as well.
            Assert.Null(GameObject.Find("Sky Sun"));
            Click("HIDE SKY");
            Assert.Equal(SkyMode.Off, Sandbox.Sky);
            Assert.Null(GameObject.Find("Sky Dome"));
            Click("Casual Day");
            // A named skybox sets RenderSettings.skybox, and FLAT SKY clears the current skybox
            // name.
            Assert.Equal(("Casual Day", true), (Sandbox.CurrentSkyboxName, RenderSettings.skybox != null));
            Click("FLAT SKY");
            Assert.Null(Sandbox.CurrentSkyboxName);

            Click("ADD OCEAN");
            Assert.True(GameObject.Find("Ocean").activeSelf);
            Click("HIDE OCEAN");
            // GameObject.Find returns only active objects, so null here means the ocean is hidden;
            // it need not be gone.
            Assert.Null(GameObject.Find("Ocean"));
            // A water style brings the hidden ocean back with that look.
            Click("Moonlit");
            Assert.Equal((true, SandboxController.WaterPreset.Moonlit), (GameObject.Find("Ocean").activeSelf, Sandbox.CurrentWaterPreset));
            Click("SKY REFLECTION: ON");
            // The reflection button shows the current state, so clicking "ON" turns sky reflection
            // off.
            Assert.False(Sandbox.OceanReflectsSky);

            Click("SNOW FLAKES");
            Assert.Equal(WeatherMode.Snow, Sandbox.Environment.weather);
            Assert.NotNull(GameObject.Find("Environment Weather — Snow").GetComponent<ParticleSystem>());
            Click("HEAVY RAIN");
            // A frame runs between switching the weather and the check, which gives the old snow
            // emitter time to be removed.
            Player.Frames(1);
            Assert.Null(GameObject.Find("Environment Weather — Snow"));
            Assert.NotNull(GameObject.Find("Environment Weather — HeavyRain"));

            Player.Run("mouse 400 700");
            Player.Run("scroll -10");
            Click("Enable atmospheric haze");
            // Turning haze on sets both the saved environment flag and the render fog.
            Assert.True(Sandbox.Environment.hazeEnabled && RenderSettings.fog);
            Assert.Empty(Errors());
        }

        [Fact]
        public void LightsAddEachKind()
        {
            Click("Lights —");
            // All ADD LIGHT buttons are collected before any is clicked and are then clicked in
            // list order, so the status reports the last one, the neon light.
            foreach (ShownControl add in Display.Controls().Where(c => c.Text == "ADD LIGHT").ToList()) Player.Click(add);
            Assert.Equal("Neon light added near the camera focus.", Sandbox.Status);
            var lights = GameObject.Find("Creator Lights").GetComponentsInChildren<Light>().Select(l => (l.name, l.type)).ToArray();
            // The lights are read in child order under "Creator Lights"; the softbox is a spot
            // light and the neon light is a point light.
            Assert.Equal(new[] { ("Creator Sun Light", LightType.Directional), ("Creator Point Light", LightType.Point), ("Creator Spot Light", LightType.Spot), ("Creator Softbox Light", LightType.Spot), ("Creator Neon Light", LightType.Point) }, lights);
        }

        [Fact]
        public void CinemaPointsGoToPreviewAndExportFrames()
        {
            string videos = Path.Combine(Root, "videos");
            Directory.CreateDirectory(videos);
            // The export writes under the folder this variable names, here inside the temporary
            // root; the finally block clears the variable again.
            Environment.SetEnvironmentVariable("XDG_VIDEOS_DIR", videos);
            try
            {
                // A smaller screen keeps the frame export quick: every frame is a screen-sized PNG.
                Engine.Boot(typeof(TorreTorBootstrap).Assembly, Application.persistentDataPath, 1280, 720);
                Player.Frames(1);
                SignIn();
                Click("Cinema —");
                // With no camera points, PREVIEW FLYBY starts disabled.
                Assert.False(Enabled("PREVIEW FLYBY"));
                Click("ADD CAMERA POINT");
                Vector3 first = Sandbox.WorldCamera.transform.position;
                Player.Key("escape");
                Player.Run("mouse 960 600");
                Player.Run("scroll 5");
                Click("Cinema —");
                Click("ADD CAMERA POINT");
                Click("ADD CAMERA POINT");
                Assert.True(Shows("3 POINTS"));
                // UNDO POINT drops the last of three points. Two points are enough for a flyby, so
                // the preview becomes enabled.
                Click("UNDO POINT");
                Assert.True(Shows("2 POINTS") && Enabled("PREVIEW FLYBY"));

                Vector3 editor = Sandbox.WorldCamera.transform.position;
                // The GO TO clicked here puts the camera back at the position recorded for the
                // first point.
                Click("GO TO");
                Assert.Equal(first, Sandbox.WorldCamera.transform.position);
                Click("PREVIEW FLYBY");
                // The Cinema panel is hidden while the preview runs, and 200 frames give the flyby
                // time to finish.
                Assert.False(Shows("CINEMA"));
                Player.Frames(200);
                Assert.True(Shows("Flyby preview complete."));
                // The flyby hands the camera back to the editor's own view.
                Assert.Equal(editor, Sandbox.WorldCamera.transform.position);

                TypeInto("DURATION", "2");
                Click("EXPORT FRAMES");
                Player.Frames(50);
                // A 2-second export gives 48 frames, which is 24 a second. They are numbered from
                // frame_00000, so the highest name is frame_00047.
                Assert.True(Shows("Exported 48 frames"));
                // Each export goes into its own subfolder under TorreTor/Cinematics in the videos
                // folder, and Single requires that exactly one exists.
                string[] frames = Directory.GetFiles(Directory.GetDirectories(Path.Combine(videos, "TorreTor", "Cinematics")).Single());
                Assert.Equal(48, frames.Length);
                Assert.Equal("frame_00047.png", Path.GetFileName(frames.Max()));
                Click("CLEAR");
                Assert.True(Shows("0 POINTS"));
                Assert.Empty(Errors());

                // An export that cannot write (a file stands where its folder goes) still gives
                // the camera and the buttons back.
                Click("ADD CAMERA POINT");
                Click("ADD CAMERA POINT");
                Directory.Delete(Path.Combine(videos, "TorreTor"), true);
                File.WriteAllText(Path.Combine(videos, "TorreTor"), "");
                Click("EXPORT FRAMES");
                Player.Frames(5);
                Assert.True(Enabled("EXPORT FRAMES") && Enabled("ADD CAMERA POINT"));
                // CinematicCameraOverride being false shows that the failed export released the
                // camera.
                Assert.False(Sandbox.CinematicCameraOverride);
            }
            finally { Environment.SetEnvironmentVariable("XDG_VIDEOS_DIR", null); }
        }

        [Fact]
        public void CinemaNeedsTwoPointsAndADurationFrom2To30()
        {
            Click("Cinema —");
            Click("ADD CAMERA POINT");
            Click("ADD CAMERA POINT");
            Assert.True(Enabled("EXPORT FRAMES"));
            // 1.5 is under 2, 31 is over 30 and "soon" is not a number; each one disables export
            // and shows the same hint.
            foreach (string duration in new[] { "1.5", "31", "soon" })
            {
                TypeInto("DURATION", duration);
                Assert.False(Enabled("EXPORT FRAMES"));
                Assert.True(Shows("Add at least two camera points and enter a duration from 2 to 30 seconds."));
            }
            TypeInto("DURATION", "30");
            Assert.True(Enabled("PREVIEW FLYBY"));
            Click("UNDO POINT");
            // 30 is accepted, yet once UNDO POINT leaves a single point the preview is disabled
            // again.
            Assert.False(Enabled("PREVIEW FLYBY"));
        }

        [Fact]
        public void ModelBrowserSearchesImportsAndCreates()
        {
            Click("Build — opens");
            // Search narrows the list: "dino" keeps T-Rex Dinosaur and drops Pine Tree. Clearing
            // the field brings the full list back before a category is chosen.
            TypeInto("SEARCH 3D ASSETS", "dino");
            Assert.True(Lists("T-Rex Dinosaur"));
            Assert.False(Lists("Pine Tree"));
            TypeInto("SEARCH 3D ASSETS", "");
            Click("💦 Effects");
            Assert.True(Lists("Water Splash A"));
            Assert.False(Lists("Pine Tree"));
            Click("adds Water Splash A");
            Assert.Equal("Added Water Splash A from the Model Browser. Select it and use W / E / R to customize it.", Sandbox.Status);
            // The effect is placed as one piece with a single child.
            Assert.Equal(1, Sandbox.Pieces.Last().transform.childCount);

            Click("Build — opens");
            Click("🌊 Water");
            Click("adds Waterfall to");
            Assert.Equal("Added Waterfall. Select any part and use W / E / R to customize it.", Sandbox.Status);
            // The waterfall brings particle systems among its children.
            Assert.NotEmpty(Sandbox.Pieces.Last().GetComponentsInChildren<ParticleSystem>());

            Click("Build — opens");
            Click("3D TEXT");
            // TypeInto finds the first control whose text contains "3D TEXT" and types into the
            // next text field drawn after it.
            TypeInto("3D TEXT", "HELLO");
            Click("ADD 3D TEXT TO LEVEL");
            Assert.Equal("HELLO", Sandbox.Pieces.Last().GetComponentInChildren<TMPro.TextMeshPro>().text);
            // The face is read from the camera's side, its depth copies behind it.
            Vector3 eye = Sandbox.WorldCamera.transform.position;
            Transform text = Sandbox.Pieces.Last().transform;
            Assert.True(Vector3.Distance(eye, text.Find("Text Face").position) < Vector3.Distance(eye, text.Find("Text Depth 1").position));

            Click("Build — opens");
            Click("CK 3D AI");
            int before = Sandbox.Pieces.Count;
            TypeInto("WHAT DO YOU WANT TO CREATE?", "red robot");
            Click("GENERATE EDITABLE 3D CREATION");
            // The number of new pieces is taken from the piece list, and it must match the number
            // given in the status text.
            int made = Sandbox.Pieces.Count - before;
            Assert.True(made > 0);
            Assert.True(Shows($"Created {made} editable pieces"));
            // Each generation also leaves one JSON record in the AIGenerations folder under the
            // data path.
            Assert.Single(Directory.GetFiles(DataPath("TorreTor", "AIGenerations"), "CKAI-*.json"));
            Assert.Empty(Errors());
        }

        [Fact]
        public void ModelBrowserRefusals()
        {
            Click("Build — opens");
            TypeInto("SEARCH 3D ASSETS", "zzz");
            Assert.True(Shows("No models match"));
            Click("3D TEXT");
            // Both add buttons start disabled while their text fields are empty.
            Assert.False(Enabled("ADD 3D TEXT TO LEVEL"));
            Click("CK 3D AI");
            Assert.False(Enabled("GENERATE EDITABLE 3D CREATION"));
            int before = Sandbox.Pieces.Count;
            TypeInto("WHAT DO YOU WANT TO CREATE?", "laser gun");
            Click("GENERATE EDITABLE 3D CREATION");
            // A refused prompt gets a message and adds no pieces.
            Assert.True(Shows("That request cannot be generated by the TorreTor safety rules."));
            TypeInto("WHAT DO YOU WANT TO CREATE?", "tree");
            TypeInto("SMART RETOPOLOGY TARGET", "20");
            Click("GENERATE EDITABLE 3D CREATION");
            // 20 is below the 50 to 50,000 range, so even an allowed prompt generates nothing, and
            // the piece count stays the same across both tries.
            Assert.True(Shows("Enter a polygon target from 50 to 50,000."));
            Assert.Equal(before, Sandbox.Pieces.Count);
        }
    }
}
