/*
 * Draws two immediate-mode side panels for the sandbox. The environment panel covers sky,
 * skyboxes, ocean, weather and haze, and the city panel holds grids of placeable assets, effects,
 * ground growth and water tools. A helper starts drag-placement of a primitive shape, and another
 * publishes the current world. Every control reads sandbox state to pick its label or highlight
 * color, and clicks go straight to a sandbox method. Only the scroll positions and panel choice
 * are stored here. GUI calls only work while Unity processes GUI events, and each BeginScrollView
 * is paired with an EndScrollView.
 */
using UnityEngine;
using TorreTor.World;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using TorreTor.Social;
namespace TorreTor.UI {
    public sealed partial class KingdomUI : MonoBehaviour {
        /// <summary>
        /// Sections are stacked with a running y cursor. Each block adds its own height to y, so
        /// inserting or resizing a section shifts everything after it.
        /// </summary>
        void DrawEnvironmentPanel() {
            var left=NavigationWidth; var top=68f; var environment=sandbox.Environment;
            GUI.Box(new Rect(left,top,470,Screen.height-top),GUIContent.none,GUI.skin.box);
            GUI.Label(new Rect(left+22,top+14,290,30),"ENVIRONMENT",title);
            // This returns before BeginScrollView, so no scroll view is left open. Setting panel
            // hands drawing over to the model browser.
            if(GUI.Button(new Rect(left+470-150,top+12,130,32),"BACK TO SEARCH")){panel=Panel.ModelBrowser;return;}
            // The content rect is a fixed 1450 px tall. IMGUI keeps no state, so the scroll offset
            // must be stored in environmentScroll between calls.
            environmentScroll=GUI.BeginScrollView(new Rect(left+12,top+52,446,Screen.height-top-62),environmentScroll,new Rect(0,0,422,1450));
            float w=404f;float y=4f;
            GUI.Label(new Rect(10,y,w,22),"SKY & LIGHTING",small);y+=28;
            // Three-way label chosen from the current mode: Off offers a day sky, Day offers
            // night, and any other mode offers hiding it.
            string skyLabel=sandbox.Sky==SkyMode.Off?"ADD DAY SKY":sandbox.Sky==SkyMode.Day?"SWITCH TO NIGHT SKY":"HIDE SKY";
            if(GUI.Button(new Rect(10,y,w,40),skyLabel))sandbox.ToggleSkyDome();y+=50;
            GUI.Label(new Rect(10,y,w,22),"SKYBOX PRESETS",small);y+=26;
            if(GUI.Button(new Rect(10,y,w,34),"FLAT SKY / NO SKYBOX"))sandbox.ClearSkybox();y+=42;
            var skyboxes=SandboxController.SkyboxCatalog;
            for(int i=0;i<skyboxes.Length;i++) {
                // Two-column grid: i%2 picks the column, offset by w/2+4 = 206 px, and i/2 picks a
                // 42 px row. For example, i=3 lands at x=216 on the second row.
                var skybox=skyboxes[i];float x=10+(i%2)*(w*0.5f+4);
                // The previous background color is saved and restored after each button, so the
                // highlight tint does not spill onto later controls.
                var oldColor=GUI.backgroundColor;
                if(sandbox.CurrentSkyboxName==skybox.Name)GUI.backgroundColor=new Color(1f,0.78f,0.18f);
                if(GUI.Button(new Rect(x,y+(i/2)*42,w*0.5f-4,36),skybox.Name))sandbox.SetSkybox(skybox);
                GUI.backgroundColor=oldColor;
            }
            // Moves y past the grid: the row count is rounded up for an odd final entry. For
            // example, 7 entries give 4 rows, so y grows by 4*42+14 = 182.
            y+=Mathf.CeilToInt(skyboxes.Length/2f)*42+14;
            GUI.Label(new Rect(10,y,w,22),"OCEAN & WATER",small);y+=28;
            if(GUI.Button(new Rect(10,y,w,40),sandbox.OceanEnabled?"HIDE OCEAN":"ADD OCEAN"))sandbox.ToggleOcean();
            y+=50;
            // waterPresets and waterNames are parallel arrays indexed by the same i, so they must
            // keep the same length and order.
            var waterPresets=new[]{SandboxController.WaterPreset.Ocean,SandboxController.WaterPreset.Tropical,SandboxController.WaterPreset.Lagoon,SandboxController.WaterPreset.Murky,SandboxController.WaterPreset.Moonlit,SandboxController.WaterPreset.OpenSea,SandboxController.WaterPreset.RoughSea};
            var waterNames=new[]{"Ocean","Tropical","Lagoon","Murky","Moonlit","Open Sea","Rough Sea"};
            for(int i=0;i<waterPresets.Length;i++) {
                float x=10+(i%2)*(w*0.5f+4);
                var oldColor=GUI.backgroundColor;
                // A preset is highlighted only while the ocean is on, so a stored preset does not
                // look active when no ocean is shown.
                if(sandbox.OceanEnabled&&sandbox.CurrentWaterPreset==waterPresets[i])GUI.backgroundColor=new Color(0.30f,0.80f,1f);
                if(GUI.Button(new Rect(x,y+(i/2)*42,w*0.5f-4,36),waterNames[i]))sandbox.SetWaterPreset(waterPresets[i]);
                GUI.backgroundColor=oldColor;
            }
            // With the 7 presets this is 4 rows, so y advances 4*42+8 = 176 before the reflection
            // button.
            y+=Mathf.CeilToInt(waterPresets.Length/2f)*42+8;
            // Passing the negated current value makes the button flip the reflection setting.
            if(GUI.Button(new Rect(10,y,w,36),sandbox.OceanReflectsSky?"SKY REFLECTION: ON":"SKY REFLECTION: OFF"))sandbox.SetOceanSkyReflection(!sandbox.OceanReflectsSky);
            y+=52;
            GUI.Label(new Rect(10,y,w,22),"WEATHER",small);y+=28;
            // weatherModes and weatherNames are parallel and must stay aligned by index.
            var weatherModes=new[]{WeatherMode.Clear,WeatherMode.Snow,WeatherMode.LightRain,WeatherMode.HeavyRain};
            var weatherNames=new[]{"CLEAR","SNOW FLAKES","LIGHT RAIN","HEAVY RAIN"};
            for(int i=0;i<weatherModes.Length;i++) {
                float x=10+(i%2)*(w*0.5f+4);
                var oldColor=GUI.backgroundColor;
                if(environment.weather==weatherModes[i])GUI.backgroundColor=new Color(0.32f,0.78f,0.72f);
                if(GUI.Button(new Rect(x,y+(i/2)*42,w*0.5f-4,36),weatherNames[i]))sandbox.SetWeather(weatherModes[i]);
                GUI.backgroundColor=oldColor;
            }
            // The advance is a fixed 100 rather than computed: four modes fill two 42 px rows (84)
            // plus a 16 px gap. A fifth mode would add a row that overlaps the haze card.
            y+=100f;

            // The haze card is 278 px tall, and its controls sit at fixed offsets from the card's
            // top y.
            GUI.Box(new Rect(10,y,w,278),GUIContent.none,card);
            GUI.Label(new Rect(24,y+14,w-28,22),"DISTANCE HAZE",small);
            // The toggle's vertical offset comes from IslandOverlayHeight, so changing that value
            // moves the toggle. SetHaze runs only when the returned value differs, not on every
            // GUI pass.
            bool nextHaze=GUI.Toggle(new Rect(24,y+IslandOverlayHeight,w-28,24),environment.hazeEnabled," Enable atmospheric haze");
            if(nextHaze!=environment.hazeEnabled)sandbox.SetHaze(nextHaze);
            GUI.Label(new Rect(24,y+80,110,20),"Haze strength",small);
            // The slider is clamped to 0.002–0.05. The 0.0001 threshold keeps tiny float
            // differences from calling SetHazeDensity on every pass.
            float nextDensity=GUI.HorizontalSlider(new Rect(138,y+84,w-166,20),environment.hazeDensity,0.002f,0.05f);
            if(Mathf.Abs(nextDensity-environment.hazeDensity)>0.0001f)sandbox.SetHazeDensity(nextDensity);
            // Color is a struct, so this is a local copy. The R, G and B sliders edit it, alpha is
            // left as is, and one SetHazeColor call covers changes to any channel.
            var nextHaze_Color=environment.hazeColor;
            GUI.Label(new Rect(24,y+116,22,20),"R",small);nextHaze_Color.r=GUI.HorizontalSlider(new Rect(50,y+120,w-78,18),nextHaze_Color.r,0,1);
            GUI.Label(new Rect(24,y+148,22,20),"G",small);nextHaze_Color.g=GUI.HorizontalSlider(new Rect(50,y+152,w-78,18),nextHaze_Color.g,0,1);
            GUI.Label(new Rect(24,y+180,22,20),"B",small);nextHaze_Color.b=GUI.HorizontalSlider(new Rect(50,y+184,w-78,18),nextHaze_Color.b,0,1);
            if(nextHaze_Color!=environment.hazeColor)sandbox.SetHazeColor(nextHaze_Color);
            // This closes the scroll view opened above. The back-button path returned before
            // opening it.
            GUI.EndScrollView();
        }
        /// <summary>
        /// The ?. passes a null display name when no account is current. The toast is shown after
        /// Publish returns, without checking any result.
        /// </summary>
        void PublishCurrentWorld() {
            sandbox.Publish(accounts.Current?.displayName,sandbox.CurrentWorldDescription,sandbox.CurrentWorldCategory,accounts.CurrentIdentity);
            ShowToast("Published! This level is now in Published Sites.");
        }
        /// <summary>
        /// Drawn as a Box rather than a Button, so it reacts to the mouse press itself instead of a
        /// click release. That press is what starts a drag.
        /// </summary>
        void ShapeDragButton(Rect rect,string label,BuildShape shape,string tooltip) {
            GUI.Box(rect,new GUIContent(label,tooltip),selectedButton);
            var current=Event.current;
            // Only a left-button MouseDown inside this rect starts a drag. Every other event is
            // ignored.
            if(current.type!=EventType.MouseDown||current.button!=0||!rect.Contains(current.mousePosition))return;
            draggingPrimitive=shape;
            sandbox.BeginPrimitiveDrag(shape);
            // Consuming the event stops other controls from also handling the same press.
            current.Use();
        }
        /// <summary>
        /// Uses absolute coordinates from x=88. Inside the scroll view, every section above the
        /// skyboxes sits at a hard-coded y.
        /// </summary>
        void DrawCityPanel() {
            GUI.Box(new Rect(88,68,260,Screen.height-68),GUIContent.none,GUI.skin.box);
            GUI.Label(new Rect(106,88,224,30),"BUILD TOOLS",title);GUI.Label(new Rect(106,122,224,38),"Drop in ready-made pieces, then reshape and repaint every part.",small);
            // One button both starts and finishes the spline road, and its label follows
            // RoadSpineActive.
            if(GUI.Button(new Rect(106,162,224,38),new GUIContent(sandbox.RoadSpineActive?"FINISH SPLINE ROAD":"DRAW SPLINE ROAD","Spline Road — place two points for a straight span or several control points for a smooth continuous curve."))) {
                sandbox.ToggleRoadSpine();
            }
            // previousPanel is saved before switching, so the browser can tell where it was opened
            // from.
            if(GUI.Button(new Rect(106,208,224,34),new GUIContent("SEARCH 3D ASSETS","Find models by name, category, publisher, or related everyday keywords."))) { previousPanel=panel; panel=Panel.ModelBrowser; }
            // The content height of 1944 is fixed, while the water and pen rows below are placed
            // from the skybox count: with the 16 skyboxes the pen button ends at 1934, so a
            // longer catalog needs a taller content rect.
            cityScroll=GUI.BeginScrollView(new Rect(98,250,242,Screen.height-270),cityScroll,new Rect(0,0,222,1944));
            // assets, names and tips are parallel arrays of 22 entries each. The grid uses 54 px
            // rows, so 11 rows put the last button at y 548–594, just above the NATURE label at
            // 608.
            CityAsset[] assets={CityAsset.RoadIntersection,CityAsset.StopSign,CityAsset.DirectionSign,CityAsset.RailroadStraight,CityAsset.RailroadCrossing,CityAsset.House,CityAsset.Tower,CityAsset.Shop,CityAsset.Tree,CityAsset.Park,CityAsset.Water,CityAsset.Waterfall,CityAsset.CartoonWaterfall,CityAsset.PixelWaterfall,CityAsset.TieredWaterfall,CityAsset.FantasyWaterfall,CityAsset.JungleWaterfall,CityAsset.StreetLight,CityAsset.Crate,CityAsset.RoadsterCar,CityAsset.Pier,CityAsset.PogoBall};
            string[] names={"+ Intersection","⬢ Stop Sign","➜ Direction","║ Rail Track","╬ Rail Cross","⌂ House","▥ Tower","▣ Shop","♣ Tree","❀ Park","≈ Water","🌊 Waterfall","💧 Toon Falls","▦ Pixel Falls","≋ Tiered Falls","✦ Fantasy Falls","☁ Jungle Falls","☀ Lamp","📦 Crate","🚗 Car","⚓ Pier","🟡 Pogo Ball"};
            string[] tips={"Intersection — places a 4-way road intersection.","Stop Sign — places a stop sign next to a road.","Direction Sign — places a signpost you can label.","Rail Track — places a straight section of railroad track.","Rail Crossing — places a road/rail crossing section.","House — places a house building.","Tower — places a tall stone castle tower.","Shop — places a shop building.","Tree — places a basic tree.","Park — places a small park piece.","Water — places a square animated water tile.","Waterfall — realistic curved water with spray and mist.","Cartoon Waterfall — turquoise cellular foam.","Pixel Falls — stepped geometry and crisp pixel-flow highlights.","Tiered Falls — water crosses two ledges before reaching the ground.","Fantasy Falls — a broad saturated cliff waterfall.","Jungle Falls — a tall narrow flow with dense rolling mist.","Street Lamp — places a street light.","Wooden Crate — places a bouncy crate.","Roadster Car — places a drivable car.","Pier — places a wooden dock.","Pogo Ball — places a rideable pogo ball."};
            // Two columns at x=8 and x=116, with 104 px wide buttons and a 4 px gap.
            for(int i=0;i<assets.Length;i++) {int x=8+(i%2)*108,y=8+(i/2)*54;if(GUI.Button(new Rect(x,y,104,46),new GUIContent(names[i],tips[i])))sandbox.AddCityAsset(assets[i]);}
            // This heading and the later section headings are fixed positions. Adding grid entries
            // above would overlap them instead of pushing them down.
            GUI.Label(new Rect(8,608,212,22),"🌿 NATURE",small);
            CityAsset[] nature={CityAsset.PineTree,CityAsset.CartoonTree,CityAsset.CartoonTree2,CityAsset.PalmTree,CityAsset.GrassPatch,CityAsset.FlowerPatch,CityAsset.Hill,CityAsset.Horse};
            string[] natureNames={"🌲 Pine Tree","🌳 Cartoon Tree","🌳 Oak Tree","🌴 Palm Tree","🌱 Grass Patch","🌼 Flowers","⛰ Hill","🐴 Horse"};
            string[] natureTips={"Pine Tree — places a pine tree.","Cartoon Tree — places a stylized cartoon tree.","Oak Tree — places a stylized oak tree.","Palm Tree — places a palm tree.","Grass Patch — places a patch of walkable stylized grass.","Flowers — places a patch of flowers.","Hill — places a small terrain hill.","Horse — places a walking horse."};
            // The eight nature items fill 4 rows from 634, so the last row ends at 796+46 = 842,
            // before the effects label at 856.
            for(int i=0;i<nature.Length;i++) {int x=8+(i%2)*108,y=634+(i/2)*54;if(GUI.Button(new Rect(x,y,104,46),new GUIContent(natureNames[i],natureTips[i])))sandbox.AddCityAsset(nature[i]);}
            GUI.Label(new Rect(8,856,212,22),"ANIMATED EFFECTS",small);
            // Both effect buttons take their height from IslandOverlayHeight. The next heading at
            // 944 assumes that height fits in the gap.
            if(GUI.Button(new Rect(8,882,104,IslandOverlayHeight),new GUIContent("☁ Smoke","Smoke — adds an animated smoke particle effect.")))sandbox.AddParticleEffect(GameBehavior.SmokeEffect);
            if(GUI.Button(new Rect(116,882,104,IslandOverlayHeight),new GUIContent("♨ Fire","Fire — adds an animated fire particle effect.")))sandbox.AddParticleEffect(GameBehavior.FireEffect);
            GUI.Label(new Rect(8,944,212,22),"GROW YOUR WORLD",small);
            // The :0 format shows the ground size without decimals.
            GUI.Box(new Rect(8,970,212,50),$"Ground size  {sandbox.WorldWidth:0} × {sandbox.WorldDepth:0}",card);
            if(GUI.Button(new Rect(8,1030,212,40),new GUIContent("+ EXPAND GROUND 20m","Expand Ground — grows the world's ground plane by 20 meters."))) sandbox.ExpandWorld();
            string sky=sandbox.Sky==SkyMode.Off?"☀ ADD SKYDOME + SUN":sandbox.Sky==SkyMode.Day?"🌙 SWITCH TO NIGHT SKY":"☁ HIDE SKYDOME";
            string skyTip=sandbox.Sky==SkyMode.Off?"Add Sky — adds a skydome with a sun and daytime lighting.":sandbox.Sky==SkyMode.Day?"Switch to Night — swaps the skydome to a nighttime look.":"Hide Sky — removes the skydome.";
            if(GUI.Button(new Rect(8,1080,212,40),new GUIContent(sky,skyTip))) sandbox.ToggleSkyDome();
            string ocean=sandbox.OceanEnabled?"🌊 HIDE OCEAN":"🌊 ADD OCEAN";
            string oceanTip=sandbox.OceanEnabled?"Hide Ocean — removes the ocean. Pick a WATER STYLE below any time to bring it back with that look.":"Add Ocean — adds an animated ocean at the world's edge. Pick a look under WATER STYLE below.";
            if(GUI.Button(new Rect(8,1130,212,40),new GUIContent(ocean,oceanTip))) sandbox.ToggleOcean();
            GUI.Label(new Rect(8,1180,212,22),"🌌 SKYBOXES",small);
            // A null skybox name means no skybox is active, so the flat-sky button gets the same
            // gold highlight as a selected skybox.
            bool flatSkySelected=sandbox.CurrentSkyboxName==null;
            var flatSkyOldColor=GUI.backgroundColor;
            if(flatSkySelected) GUI.backgroundColor=new Color(1f,0.78f,0.18f);
            if(GUI.Button(new Rect(8,1206,212,34),new GUIContent("🌤 Flat Sky (No Skybox)","Removes any skybox and goes back to the plain Sky Dome / flat color above."))) sandbox.ClearSkybox();
            GUI.backgroundColor=flatSkyOldColor;
            var skyboxCatalog=SandboxController.SkyboxCatalog;
            for(int i=0;i<skyboxCatalog.Length;i++) {
                var sb=skyboxCatalog[i];
                // Skybox grid rows are 46 px apart, starting at 1248 below the flat-sky button.
                int x=8+(i%2)*108,y=1248+(i/2)*46;
                var oldColor=GUI.backgroundColor;
                if(sandbox.CurrentSkyboxName==sb.Name) GUI.backgroundColor=new Color(1f,0.78f,0.18f);
                if(GUI.Button(new Rect(x,y,104,40),new GUIContent(sb.Name,sb.Name+" — sets this as the sky. Real photographic sky, replaces the Sky Dome above while active."))) sandbox.SetSkybox(sb);
                GUI.backgroundColor=oldColor;
            }
            int skyboxRows=Mathf.CeilToInt(skyboxCatalog.Length/2f);
            // The water section starts 16 px below the last skybox row.
            int waterY=1248+skyboxRows*46+16;
            GUI.Label(new Rect(8,waterY,212,22),"🌊 WATER STYLE",small);
            var waterPresets=new[]{SandboxController.WaterPreset.Ocean,SandboxController.WaterPreset.Tropical,SandboxController.WaterPreset.Lagoon,SandboxController.WaterPreset.Murky,SandboxController.WaterPreset.Moonlit,SandboxController.WaterPreset.OpenSea,SandboxController.WaterPreset.RoughSea};
            var waterNames=new[]{"Ocean","Tropical","Lagoon","Murky","Moonlit","Open Sea","Rough Sea"};
            var waterTips=new[]{"Ocean — a deep, cool-blue everyday ocean look.","Tropical — bright, clear turquoise lagoon water.","Lagoon — calm emerald-green jungle-pool water.","Murky — a dull, low-visibility swamp or pond.","Moonlit — deep indigo water lit like nighttime.","Open Sea — stronger natural swells, choppy crests, whitecaps, and dense sun glitter.","Rough Sea — fast tall waves with heavy moving foam, broken whitecaps, and darker deep water."};
            for(int i=0;i<waterPresets.Length;i++) {
                var preset=waterPresets[i];
                // The water grid starts 26 px below its heading and uses the same 46 px rows as
                // the skyboxes.
                int x=8+(i%2)*108,y=waterY+26+(i/2)*46;
                var oldColor=GUI.backgroundColor;
                if(sandbox.OceanEnabled&&sandbox.CurrentWaterPreset==preset) GUI.backgroundColor=new Color(1f,0.78f,0.18f);
                if(GUI.Button(new Rect(x,y,104,40),new GUIContent(waterNames[i],waterTips[i]))) sandbox.SetWaterPreset(preset);
                GUI.backgroundColor=oldColor;
            }
            int waterRows=Mathf.CeilToInt(waterPresets.Length/2f);
            // The 7 presets make 4 rows, so the reflection button sits at waterY+26+184+6 =
            // waterY+216.
            int skyReflectionY=waterY+26+waterRows*46+6;
            var skyReflectionOld=GUI.backgroundColor;
            if(sandbox.OceanReflectsSky) GUI.backgroundColor=new Color(.35f,.76f,1f);
            if(GUI.Button(new Rect(8,skyReflectionY,212,38),new GUIContent(sandbox.OceanReflectsSky?"☁ SKY REFLECTION: ON":"☁ SKY REFLECTION: OFF","Reflect the active procedural sky or selected skybox across the ocean surface."))) sandbox.SetOceanSkyReflection(!sandbox.OceanReflectsSky);
            GUI.backgroundColor=skyReflectionOld;
            // The 38 px reflection button plus a 6 px gap places the pen button 44 px lower.
            int penY=skyReflectionY+44;
            if(GUI.Button(new Rect(8,penY,212,42),new GUIContent(sandbox.WaterPenActive?"✕ CANCEL WATER PEN":"✏ DRAW ORGANIC WATER",sandbox.WaterPenActive?"Cancel the current shoreline without creating water.":"Water Pen — draw any curved shoreline from above; closing the path renders animated water in exactly that shape."))) {
                // The same button either cancels an active pen or starts a new one, matching the
                // label chosen from WaterPenActive.
                if(sandbox.WaterPenActive) sandbox.CancelWaterPen(); else sandbox.StartWaterPen();
            }
            // This closes the city scroll view. Nothing in this method returns early, so it always
            // runs.
            GUI.EndScrollView();
        }
    }
}
