/*
 * Places ready-made city assets and theme packs on the ground under the camera focus, and builds
 * the scene objects for effect and animal model pieces. AddCityAsset and AddThemePack each take
 * one undo record, raise suppressHistory while their parts are made, and tag every part with one
 * fresh group id. Inline shapes go through MakePart, while model assets go through small helpers
 * that hand a BuildPieceData to AddResourceModelPiece or Add. CreateEffectPropPiece and
 * CreateAnimalPiece turn a piece's data into a GameObject under pieceRoot carrying a BuildPiece,
 * add it to Pieces and can select it. Every effect piece shares one cached half-size marker mesh.
 */
using System;
using System.Linq;
using UnityEngine;

namespace TorreTor.World
{
    public sealed partial class SandboxController : MonoBehaviour
    {
        public void AddCityAsset(CityAsset asset)
        {
            // The undo record is taken once, before any part exists, and suppressHistory then
            // stays true for every part of the placement; the finally block below lowers it again
            // even if a builder throws.
            RecordUndo();
            suppressHistory = true;
            Vector3 origin = GroundedOrigin(cameraFocus);
            // One group id shared by every part of this placement so they can be selected and
            // moved together. The inline cases below get it through this local Add.
            string groupId = Guid.NewGuid().ToString("N");
            // Positions given to Add are absolute: each case adds origin itself. This differs from
            // Part in AddThemePack, which adds origin for the caller.
            BuildPiece Add(BuildShape shape, Vector3 position, Vector3 scale, Color color, Vector3? rotation = null) => MakePart(shape, position, scale, color, rotation, groupId);
            // The count before building lets the status line at the end report only when at least
            // one piece was really added.
            int before = Pieces.Count;
            try
            {
                switch (asset)
                {
                // The slab is 6 long on X; the loop puts yellow dashes at x = -2, 0 and 2, three
                // in all, just above the slab top.
                case CityAsset.Road: Add(BuildShape.Cube, origin + Vector3.up * 0.08f, new Vector3(6,.15f,2), new Color(.28f,.29f,.31f)); for (float x=-2;x<=2;x+=2) Add(BuildShape.Cube, origin + new Vector3(x,.17f,0), new Vector3(1.1f,.035f,.09f), new Color(1,.86f,.2f)); break;
                case CityAsset.RoadCurve:
                    // Six 15° steps trace a 75° arc of radius 5 whose centre lies 5 behind origin.
                    // At i = 0 the segment sits at origin; at i = 5 (a = 75°) it sits at about
                    // (4.83, 0.08, -3.71). Each slab and its centre dash are yawed by a so they
                    // follow the curve.
                    for (int i=0;i<6;i++) { float a=i*15f; float r=a*Mathf.Deg2Rad; Vector3 at=origin+new Vector3(Mathf.Sin(r)*5,.08f,Mathf.Cos(r)*5-5); Add(BuildShape.Cube,at,new Vector3(1.25f,.15f,2),new Color(.28f,.29f,.31f),new Vector3(0,a,0)); Add(BuildShape.Cube,at+Vector3.up*.09f,new Vector3(.72f,.035f,.09f),new Color(1,.86f,.2f),new Vector3(0,a,0)); }
                    break;
                case CityAsset.RoadIntersection:
                    // Two crossing slabs form a plus shape; the second is 0.005 higher so the
                    // overlapping tops are not coplanar.
                    Add(BuildShape.Cube, origin + Vector3.up * .08f,new Vector3(7,.15f,2),new Color(.28f,.29f,.31f));
                    Add(BuildShape.Cube, origin + Vector3.up * .085f,new Vector3(2,.15f,7),new Color(.28f,.29f,.31f));
                    // i takes -2, 0 and 2, giving three white marks along each arm; at i = 0 the
                    // two marks cross at the centre.
                    for (int i=-2;i<=2;i+=2) { Add(BuildShape.Cube,origin+new Vector3(i,.17f,0),new Vector3(.7f,.035f,.08f),Color.white); Add(BuildShape.Cube,origin+new Vector3(0,.17f,i),new Vector3(.08f,.035f,.7f),Color.white); }
                    break;
                // Model-based assets go to helpers that receive groupId explicitly, because they
                // do not use the local Add.
                case CityAsset.House: AddCottagePiece(origin, groupId); break;
                case CityAsset.Tower: AddEnglishTowerPiece(origin, groupId); break;
                case CityAsset.Pier: AddPierPiece(origin, groupId); break;
                case CityAsset.Horse: AddHorsePiece(origin, groupId); break;
                case CityAsset.PogoBall: AddPogoBallPiece(origin, groupId); break;
                case CityAsset.Shop: Add(BuildShape.Cube, origin + Vector3.up, new Vector3(4,2,3), new Color(1,.45f,.68f)); Add(BuildShape.Cube, origin + new Vector3(0,2.2f,-1.55f), new Vector3(4.5f,.35f,1), new Color(1,.85f,.2f)); break;
                case CityAsset.Tree: Add(BuildShape.Cylinder, origin + Vector3.up, new Vector3(.45f,1,.45f), new Color(.45f,.25f,.12f)); Add(BuildShape.Sphere, origin + Vector3.up * 2.6f, new Vector3(2,2,2), new Color(.2f,.75f,.35f)); break;
                case CityAsset.Park: Add(BuildShape.Cube, origin + Vector3.up * .08f, new Vector3(6,.15f,6), new Color(.3f,.8f,.4f)); Add(BuildShape.Cube, origin+new Vector3(0,.45f,0), new Vector3(2.5f,.5f,.6f), new Color(.55f,.3f,.15f)); break;
                case CityAsset.Water:
                    // The ocean begins as a white 7 × 0.08 × 7 cube piece whose mesh and material
                    // are replaced below.
                    BuildPiece ocean = Add(BuildShape.Cube, origin + Vector3.up * 0.04f, new Vector3(7f, 0.08f, 7f), Color.white);
                    Mesh oceanMesh = CreateOceanGridMesh(32, 1f);
                    // The mesh bounds are set by hand to a 1 × 30 × 1 box around the mesh origin,
                    // which the piece's scale then stretches, rather than using bounds computed
                    // from the grid's vertices.
                    oceanMesh.bounds = new Bounds(Vector3.zero, new Vector3(1f, 30f, 1f));
                    ocean.GetComponent<MeshFilter>().sharedMesh = oceanMesh;
                    // The material is assigned per renderer, so each placed ocean gets its own
                    // instance.
                    ocean.GetComponent<Renderer>().material = BuildWaterMaterial(8f, WaterPreset.Tropical);
                    break;
                case CityAsset.Waterfall: AddWaterfallPiece(origin, groupId, true); break;
                case CityAsset.CartoonWaterfall: AddCartoonWaterfallPiece(origin, groupId, true); break;
                case CityAsset.PixelWaterfall: AddAdditionalWaterfallPiece(origin, groupId, true, CityAsset.PixelWaterfall); break;
                case CityAsset.TieredWaterfall: AddAdditionalWaterfallPiece(origin, groupId, true, CityAsset.TieredWaterfall); break;
                case CityAsset.FantasyWaterfall: AddAdditionalWaterfallPiece(origin, groupId, true, CityAsset.FantasyWaterfall); break;
                case CityAsset.JungleWaterfall: AddAdditionalWaterfallPiece(origin, groupId, true, CityAsset.JungleWaterfall); break;
                case CityAsset.StreetLight: AddStreetLampPiece(origin, groupId); break;
                case CityAsset.StopSign: AddStopSignPiece(origin, groupId); break;
                case CityAsset.DirectionSign: Add(BuildShape.Cylinder, origin + Vector3.up * 1.3f, new Vector3(.1f,1.3f,.1f), new Color(.3f,.32f,.35f)); Add(BuildShape.Cube, origin+new Vector3(.35f,2.4f,0), new Vector3(1.2f,.38f,.12f), new Color(.15f,.5f,.95f)); Add(BuildShape.Cube, origin+new Vector3(-.35f,1.8f,0), new Vector3(1.2f,.38f,.12f), new Color(.25f,.75f,.35f)); break;
                case CityAsset.RailroadStraight:
                    // Ties start at z = -2.5 and step by 0.65: -2.5, -1.85 … 2.05. The next value,
                    // 2.7, passes the limit, so eight ties lie under two 6-long rails at x =
                    // ±0.78.
                    for(float z=-2.5f;z<=2.5f;z+=.65f) Add(BuildShape.Cube,origin+new Vector3(0,.12f,z),new Vector3(2.4f,.12f,.18f),new Color(.45f,.24f,.1f));
                    Add(BuildShape.Cube,origin+new Vector3(-.78f,.24f,0),new Vector3(.12f,.12f,6f),new Color(.42f,.45f,.48f));
                    Add(BuildShape.Cube,origin+new Vector3(.78f,.24f,0),new Vector3(.12f,.12f,6f),new Color(.42f,.45f,.48f));
                    break;
                case CityAsset.RailroadCrossing:
                    // side takes -1 and 1, so four rails are laid: two along Z and two along X,
                    // each 0.78 from the centre.
                    for(int side=-1;side<=1;side+=2){
                        Add(BuildShape.Cube,origin+new Vector3(side*.78f,.24f,0),new Vector3(.12f,.12f,6f),new Color(.42f,.45f,.48f));
                        Add(BuildShape.Cube,origin+new Vector3(0,.24f,side*.78f),new Vector3(6f,.12f,.12f),new Color(.42f,.45f,.48f));
                    }
                    // a runs -2.5, -1.8 … 2.4, eight values, and each value lays one tie for each
                    // track. That gives 16 ties overlapping at the centre.
                    for(float a=-2.5f;a<=2.5f;a+=.7f){Add(BuildShape.Cube,origin+new Vector3(0,.12f,a),new Vector3(2.4f,.12f,.16f),new Color(.45f,.24f,.1f));Add(BuildShape.Cube,origin+new Vector3(a,.12f,0),new Vector3(.16f,.12f,2.4f),new Color(.45f,.24f,.1f));}
                    break;
                case CityAsset.PineTree: AddPineTreePiece(origin, groupId); break;
                case CityAsset.CartoonTree: AddCartoonTreePiece(origin, groupId); break;
                case CityAsset.CartoonTree2: AddCartoonTree2Piece(origin, groupId); break;
                case CityAsset.PalmTree: AddPalmTreePiece(origin, groupId); break;
                case CityAsset.Crate: AddCratePiece(origin, groupId); break;
                case CityAsset.RoadsterCar: AddRoadsterCarPiece(origin, groupId); break;
                case CityAsset.GrassPatch: AddStylizedGrassPiece(origin, groupId, true); break;
                case CityAsset.Hill: AddHillPiece(origin, groupId); break;
                case CityAsset.FlowerPatch:
                    Color[] flowerColors = { new Color(1,.4f,.55f), new Color(1,.85f,.25f), new Color(.95f,.95f,.98f), new Color(.68f,.4f,.95f) };
                    // Five flowers each get a random offset within ±0.8 on X and Z, a thin stem
                    // and a head. The int overload of Random.Range excludes its upper bound, so
                    // the colour index stays within 0–3.
                    for(int i=0;i<5;i++){Vector3 o=new Vector3(UnityEngine.Random.Range(-.8f,.8f),0,UnityEngine.Random.Range(-.8f,.8f));Add(BuildShape.Cylinder,origin+o+Vector3.up*.13f,new Vector3(.02f,.13f,.02f),new Color(.2f,.5f,.24f));Add(BuildShape.Sphere,origin+o+Vector3.up*.28f,Vector3.one*.14f,flowerColors[UnityEngine.Random.Range(0,flowerColors.Length)]);}break;
                }
            }
            finally
            {
                // Reset in finally so a throwing builder does not leave history suppressed for
                // later edits.
                suppressHistory = false;
            }
            // If nothing was added, for example when a model helper added no piece, Status keeps
            // whatever it held before.
            if (Pieces.Count > before) Status = string.Format("Added {0}. Select any part and use W / E / R to customize it.", asset);
        }

        /// <summary>
        /// Places a store theme pack ("amusement", "halloween", "christmas") on the ground at the
        /// camera focus, built and undone as one grouped asset like AddCityAsset's. Any other id
        /// places nothing and answers false.
        /// </summary>
        public bool AddThemePack(string packId)
        {
            // The id must match one of these three lowercase strings exactly. Any other value,
            // null included, returns before an undo record is taken.
            if (packId != "amusement" && packId != "halloween" && packId != "christmas") return false;
            RecordUndo();
            suppressHistory = true;
            Vector3 origin = GroundedOrigin(cameraFocus);
            string groupId = Guid.NewGuid().ToString("N");
            int before = Pieces.Count;
            // Part offsets every position by origin, so pack layouts below are written relative to
            // the placement point and move with it as one unit.
            void Part(BuildShape shape, Vector3 position, Vector3 scale, Color color, Vector3? rotation = null) => MakePart(shape, origin + position, scale, color, rotation, groupId);
            // Shared palette for cabins, booths, lights and gifts; indexes use k % candy.Length
            // where the count can pass five.
            Color[] candy = { new Color(1,.45f,.7f), new Color(.4f,.9f,.75f), new Color(1,.85f,.25f), new Color(.9f,.2f,.25f), new Color(.35f,.6f,1) };
            try
            {
                switch (packId)
                {
                case "amusement":
                    // A midway path with lamp posts; the Ferris wheel turns in the plane beside it
                    // on the left, the coaster's hump and three booths stand on the right.
                    Part(BuildShape.Cube, new Vector3(0,.05f,0), new Vector3(3,.1f,16), new Color(.86f,.78f,.6f));
                    // z takes -6, -2, 2 and 6: four lamp posts along the left edge of the 16-long
                    // path, each topped by a glowing sphere.
                    for (int z=-6;z<=6;z+=4) { Part(BuildShape.Cylinder, new Vector3(-1.8f,1,z), new Vector3(.1f,1,.1f), new Color(.2f,.2f,.25f)); Part(BuildShape.Sphere, new Vector3(-1.8f,2.1f,z), Vector3.one*.35f, new Color(1,.9f,.55f)); }
                    Part(BuildShape.Cylinder, new Vector3(-5,2,0), new Vector3(.35f,2,.35f), new Color(.75f,.78f,.85f));
                    // a takes 0, 45, 90 and 135. Four 6-long bars rotated about X through the hub
                    // at height 4 form eight spokes of a wheel in the YZ plane.
                    for (int a=0;a<180;a+=45) Part(BuildShape.Cube, new Vector3(-5,4,0), new Vector3(.12f,6,.12f), Color.white, new Vector3(a,0,0));
                    // Eight cabins sit 45° apart on a radius-3 circle around the hub. For example,
                    // k = 0 lands at height 7 and k = 2 at height 4, z = 3. Colours cycle through
                    // candy by k % 5.
                    for (int k=0;k<8;k++) { float r=k*Mathf.PI/4; Part(BuildShape.Cube, new Vector3(-5,4+Mathf.Cos(r)*3,Mathf.Sin(r)*3), new Vector3(.7f,.6f,.7f), candy[k%candy.Length]); }
                    // The track follows half a sine wave, 3 high, each segment tilted to its slope
                    // and held up by a post.
                    for (int i=0;i<=10;i++) { float t=i/10f, y=.8f+Mathf.Sin(t*Mathf.PI)*3; Part(BuildShape.Cube, new Vector3(5,y,-6+t*12), new Vector3(1.2f,.15f,1.4f), new Color(.9f,.2f,.25f), new Vector3(-Mathf.Atan2(Mathf.Cos(t*Mathf.PI)*Mathf.PI,4)*Mathf.Rad2Deg,0,0)); Part(BuildShape.Cylinder, new Vector3(5,y*.5f,-6+t*12), new Vector3(.15f,y*.5f,.15f), new Color(.85f,.85f,.9f)); }
                    // i from -1 to 1 places booths at z = -5, 0 and 5, with candy[i + 1] picking
                    // the first three palette colours. Each booth gets a white roof slab.
                    for (int i=-1;i<=1;i++) { Part(BuildShape.Cube, new Vector3(2.6f,.7f,i*5), Vector3.one*1.4f, candy[i+1]); Part(BuildShape.Cube, new Vector3(2.6f,1.55f,i*5), new Vector3(1.7f,.3f,1.7f), Color.white); }
                    break;
                case "halloween":
                    // The haunted house has a diamond roof, half sunk into its body, and lit windows;
                    // pumpkins line the front and friendly ghosts float before them.
                    Part(BuildShape.Cube, new Vector3(0,1.5f,3), new Vector3(4,3,3), new Color(.32f,.26f,.4f));
                    // Rotating a 2.9 cube by 45° about Z turns its cross-section into a diamond
                    // whose centre sits on the body's top face at height 3.
                    Part(BuildShape.Cube, new Vector3(0,3,3), new Vector3(2.9f,2.9f,3.2f), new Color(.16f,.12f,.2f), new Vector3(0,0,45));
                    Part(BuildShape.Cube, new Vector3(0,.8f,1.45f), new Vector3(.9f,1.6f,.12f), new Color(.3f,.18f,.1f));
                    // s = ±1 places one lit window at each side of the door, on the front face at
                    // z = 1.45.
                    for (int s=-1;s<=1;s+=2) Part(BuildShape.Cube, new Vector3(s*1.2f,2,1.45f), new Vector3(.6f,.6f,.1f), new Color(1,.85f,.3f));
                    // Five pumpkins 1.5 apart run from x = -3 to x = 3 along z = -1, each with a
                    // short green stem on top.
                    for (int i=0;i<5;i++) { Part(BuildShape.Sphere, new Vector3(-3+i*1.5f,.3f,-1), new Vector3(.8f,.6f,.8f), new Color(1,.5f,.08f)); Part(BuildShape.Cylinder, new Vector3(-3+i*1.5f,.7f,-1), new Vector3(.1f,.12f,.1f), new Color(.25f,.5f,.2f)); }
                    // Ghosts stand at x = -2.5, 0 and 2.5; i % 2 * 0.4 lifts the middle one by
                    // 0.4. Two black eye spheres sit ±0.15 to either side, 0.4 in front of the
                    // body.
                    for (int i=0;i<3;i++) { Part(BuildShape.Capsule, new Vector3(-2.5f+i*2.5f,1.8f+i%2*.4f,-3.5f), new Vector3(.8f,1,.8f), new Color(.95f,.97f,1)); for (int s=-1;s<=1;s+=2) Part(BuildShape.Sphere, new Vector3(-2.5f+i*2.5f+s*.15f,2.2f+i%2*.4f,-3.9f), Vector3.one*.12f, Color.black); }
                    break;
                case "christmas":
                    // A snowy plaza: the tree of shrinking tiers with a star and a spiral of lights,
                    // gifts in front of it and a snow friend on each side.
                    Part(BuildShape.Cube, new Vector3(0,.05f,0), new Vector3(12,.1f,10), new Color(.93f,.96f,1));
                    Part(BuildShape.Cylinder, new Vector3(0,.6f,1), new Vector3(.4f,.5f,.4f), new Color(.45f,.25f,.12f));
                    // Four tiers shrink by 0.7 each, to widths 3, 2.3, 1.6 and 0.9, and rise by
                    // 0.9, from height 1.3 to 4.0.
                    for (int i=0;i<4;i++) Part(BuildShape.Cylinder, new Vector3(0,1.3f+i*.9f,1), new Vector3(3-i*.7f,.45f,3-i*.7f), new Color(.12f,.5f,.22f));
                    Part(BuildShape.Sphere, new Vector3(0,4.5f,1), Vector3.one*.5f, new Color(1,.85f,.2f));
                    // Each light turns 1.9 radians further round the trunk and 0.35 higher. Its
                    // radius falls by 0.12, from 1.45 to 0.61, so the lights spiral inward up the
                    // narrowing tree.
                    for (int k=0;k<8;k++) { float r=k*1.9f; Part(BuildShape.Sphere, new Vector3(Mathf.Sin(r)*(1.45f-k*.12f),1.4f+k*.35f,1+Mathf.Cos(r)*(1.45f-k*.12f)), Vector3.one*.2f, candy[k%candy.Length]); }
                    // Four gifts 1.3 apart take candy[0]–candy[3]. A white slab slightly wider and
                    // taller than each box but only 0.12 deep crosses it as a ribbon.
                    for (int i=0;i<4;i++) { Part(BuildShape.Cube, new Vector3(-2+i*1.3f,.4f,-1), Vector3.one*.6f, candy[i]); Part(BuildShape.Cube, new Vector3(-2+i*1.3f,.41f,-1), new Vector3(.62f,.62f,.12f), Color.white); }
                    // For each side s = ±1 at x = ±4, three white spheres of size 1, 0.75 and 0.5
                    // stack into a body. An orange cylinder rotated 90° about X points the nose
                    // toward -Z.
                    for (int s=-1;s<=1;s+=2) { Part(BuildShape.Sphere, new Vector3(s*4,.5f,-2), Vector3.one, Color.white); Part(BuildShape.Sphere, new Vector3(s*4,1.3f,-2), Vector3.one*.75f, Color.white); Part(BuildShape.Sphere, new Vector3(s*4,1.9f,-2), Vector3.one*.5f, Color.white); Part(BuildShape.Cylinder, new Vector3(s*4,1.9f,-2.3f), new Vector3(.06f,.15f,.06f), new Color(1,.5f,.1f), new Vector3(90,0,0)); }
                    break;
                }
            }
            finally
            {
                suppressHistory = false;
            }
            // Unlike AddCityAsset, the status is always set here, and it reports how many pieces
            // were actually added.
            Status = $"Placed the {packId} theme pack ({Pieces.Count - before} pieces). Select any part and use W / E / R to customize it.";
            return true;
        }
        /// <summary>
        /// The scale is drawn per placement: 3.2 × 0.8 = 2.56 up to 3.2 × 1.25 = 4.0, so repeated
        /// trees differ in size. They also get a random yaw.
        /// </summary>
        BuildPiece AddCartoonTreePiece(Vector3 position, string groupId)
        {
            float scale = 3.2f * UnityEngine.Random.Range(0.8f, 1.25f);
            return AddResourceModelPiece(
                CartoonTreeResourcePath, position, groupId, scale,
                randomizeYaw: true, autoOrient: true);
        }
        /// <summary>
        /// Same size range and random yaw as AddCartoonTreePiece, but loaded from a second tree
        /// model path.
        /// </summary>
        BuildPiece AddCartoonTree2Piece(Vector3 position, string groupId)
        {
            float scale = 3.2f * UnityEngine.Random.Range(0.8f, 1.25f);
            return AddResourceModelPiece(
                CartoonTree2ResourcePath, position, groupId, scale,
                randomizeYaw: true, autoOrient: true);
        }

        /// <summary>
        /// Scale spans 3.4 × 0.85 ≈ 2.89 to 3.4 × 1.2 = 4.08, with a random yaw.
        /// </summary>
        BuildPiece AddPineTreePiece(Vector3 position, string groupId)
        {
            float scale = 3.4f * UnityEngine.Random.Range(0.85f, 1.2f);
            return AddResourceModelPiece(
                PineTreeResourcePath, position, groupId, scale,
                randomizeYaw: true, autoOrient: true);
        }

        /// <summary>
        /// Scale spans 4.0 × 0.85 = 3.4 to 4.0 × 1.2 = 4.8, with a random yaw.
        /// </summary>
        BuildPiece AddPalmTreePiece(Vector3 position, string groupId)
        {
            float scale = 4.0f * UnityEngine.Random.Range(0.85f, 1.2f);
            return AddResourceModelPiece(
                PalmTreeResourcePath, position, groupId, scale,
                randomizeYaw: true, autoOrient: true);
        }

        /// <summary>
        /// Fixed scale 1.1 with a random yaw, so stacked crates look less uniform.
        /// </summary>
        BuildPiece AddCratePiece(Vector3 position, string groupId)
        {
            return AddResourceModelPiece(
                CrateResourcePath, position, groupId, 1.1f,
                randomizeYaw: true, autoOrient: true);
        }

        /// <summary>
        /// Fixed scale and heading with no auto-orient. The definition id travels with the piece so
        /// it can be recognised as the roadster vehicle.
        /// </summary>
        BuildPiece AddRoadsterCarPiece(Vector3 position, string groupId)
        {
            return AddResourceModelPiece(
                RoadsterCarResourcePath, position, groupId, 1.6f,
                randomizeYaw: false, autoOrient: false,
                definitionId: "vehicle.roadster_car");
        }

        /// <summary>
        /// Fixed scale 3.2 and no random yaw, so each lamp faces the same way on every placement.
        /// </summary>
        BuildPiece AddStreetLampPiece(Vector3 position, string groupId)
        {
            return AddResourceModelPiece(
                StreetLampResourcePath, position, groupId, 3.2f,
                randomizeYaw: false, autoOrient: true);
        }

        /// <summary>
        /// Fixed scale 3.15 and no random yaw, like the street lamp.
        /// </summary>
        BuildPiece AddStopSignPiece(Vector3 position, string groupId)
        {
            return AddResourceModelPiece(
                StopSignResourcePath, position, groupId, 3.15f,
                randomizeYaw: false, autoOrient: true);
        }

        /// <summary>
        /// Fixed scale 4.4, auto-oriented, no random yaw.
        /// </summary>
        BuildPiece AddCottagePiece(Vector3 position, string groupId)
        {
            return AddResourceModelPiece(
                CottageResourcePath, position, groupId, 4.4f,
                randomizeYaw: false, autoOrient: true);
        }

        /// <summary>
        /// Fixed scale 8.5, the largest of the fixed model scales here.
        /// </summary>
        BuildPiece AddEnglishTowerPiece(Vector3 position, string groupId)
        {
            return AddResourceModelPiece(
                EnglishTowerResourcePath, position, groupId, 8.5f,
                randomizeYaw: false, autoOrient: true);
        }

        /// <summary>
        /// Unlike the resource-model helpers, this builds the piece data directly at unit scale and
        /// zero rotation. It then passes the data to Add with a null second argument and true.
        /// </summary>
        BuildPiece AddPierPiece(Vector3 position, string groupId)
        {
            var data = new BuildPieceData
            {
                shape = BuildShape.CustomModel,
                position = position,
                scale = Vector3.one,
                rotation = Vector3.zero,
                modelSourcePath = PierResourcePath,
                groupId = groupId
            };
            return Add(BuildShape.CustomModel, null, data, true);
        }

        BuildPiece AddHorsePiece(Vector3 position, string groupId)
        {
            // Only the yaw is random, drawn anywhere from 0 to 360 degrees; pitch and roll stay
            // zero.
            var data = new BuildPieceData
            {
                shape = BuildShape.CustomModel,
                position = position,
                rotation = new Vector3(0, UnityEngine.Random.Range(0, 360f), 0),
                scale = Vector3.one,
                modelSourcePath = HorseResourcePath,
                groupId = groupId
            };
            return Add(BuildShape.CustomModel, null, data, true);
        }

        BuildPiece AddPogoBallPiece(Vector3 position, string groupId)
        {
            // The definition id marks this piece as the rideable pogo ball; otherwise it matches
            // the pier's unit-scale, unrotated data.
            var data = new BuildPieceData
            {
                shape = BuildShape.CustomModel,
                position = position,
                rotation = Vector3.zero,
                scale = Vector3.one,
                modelSourcePath = PogoBallResourcePath,
                groupId = groupId,
                definitionId = "rideable.pogo_ball"
            };
            return Add(BuildShape.CustomModel, null, data, true);
        }

        /// <summary>
        /// Places a bundled effect prefab (path "EffectResource:&lt;asset path&gt;") as a custom-model piece.
        /// </summary>
        public BuildPiece AddEffectPropPiece(string resourcePath, Vector3 position, string groupId)
        {
            // The resource path is stored unchanged as modelSourcePath, so callers must include
            // the effect prefix that CreateEffectPropPiece later strips.
            var data = new BuildPieceData
            {
                shape = BuildShape.CustomModel,
                position = position,
                rotation = Vector3.zero,
                scale = Vector3.one,
                modelSourcePath = resourcePath,
                groupId = groupId
            };
            return Add(BuildShape.CustomModel, null, data, true);
        }

        /// <summary>
        /// Shared lazy cache so every Effect marker in the city reuses one mesh:
        /// Unity's cube primitive scaled to half size.
        /// </summary>
        static Mesh EffectMarkerMesh()
        {
            // Later calls reuse the first mesh built, so every marker shares it; editing it
            // changes them all.
            if (cachedEffectMarkerMesh != null) return cachedEffectMarkerMesh;
            // The temporary primitive exists only to supply Unity's built-in cube geometry, whose
            // vertices span ±0.5.
            GameObject box = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Mesh source = box.GetComponent<MeshFilter>().sharedMesh;
            Vector3[] half = source.vertices;
            // Halving gives vertices at ±0.25, a 0.5-unit cube. The halved array belongs to the
            // new mesh, so the source primitive's mesh is left as it was.
            for (int i = 0; i < half.Length; i++) half[i] *= 0.5f;
            var mesh = new Mesh
            {
                name = "Effect Marker",
                vertices = half,
                triangles = source.triangles,
                normals = source.normals,
                uv = source.uv
            };
            // Bounds are recalculated because the vertices changed after the source mesh's bounds
            // were computed.
            mesh.RecalculateBounds();
            // The mesh was copied into a new object, so destroying the helper cube does not take
            // the cached mesh with it.
            Destroy(box);
            cachedEffectMarkerMesh = mesh;
            return cachedEffectMarkerMesh;
        }

        BuildPiece CreateEffectPropPiece(BuildPieceData data, bool select = true)
        {
            // Precondition: modelSourcePath starts with EffectResourcePrefix. Only the remainder
            // is used as the path under Resources.
            string assetPath = data.modelSourcePath.Substring(EffectResourcePrefix.Length);
            GameObject effectPrefab = Resources.Load<GameObject>(assetPath);
            // A missing prefab returns null with a status message, and nothing is created.
            if (effectPrefab == null)
            {
                Status = $"Effect not found at Resources/{assetPath}.";
                return null;
            }
            // The outer object carries the piece's transform at unit scale, while the prefab sits
            // beneath it at identity. This keeps the piece's position and rotation apart from the
            // effect's own transform.
            var piece = new GameObject(effectPrefab.name);
            piece.transform.SetParent(pieceRoot);
            piece.transform.position = data.position;
            piece.transform.eulerAngles = data.rotation;
            piece.transform.localScale = Vector3.one;
            GameObject effectVisual = Instantiate(effectPrefab, piece.transform, false);
            effectVisual.transform.localPosition = Vector3.zero;
            effectVisual.transform.localRotation = Quaternion.identity;
            effectVisual.transform.localScale = Vector3.one;
            // Translucent proxy = design-mode placement marker around the effect.
            MeshRenderer proxyRenderer = piece.AddComponent<MeshRenderer>();
            // All effect pieces share the cached half-size cube.
            piece.AddComponent<MeshFilter>().sharedMesh = EffectMarkerMesh();
            proxyRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // If the URP Unlit shader cannot be found, Sprites/Default is used instead. The
            // colour's 0.4 alpha makes the marker see-through.
            Material proxyMaterial = new Material(
                Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Sprites/Default"))
            {
                name = "Effect Marker Material",
                color = new Color(0.35f, 0.75f, 1f, 0.4f)
            };
            // Only a shader exposing _Surface gets switched to transparent surface mode without
            // depth writes and moved to the transparent queue.
            if (proxyMaterial.HasProperty("_Surface"))
            {
                proxyMaterial.SetFloat("_Surface", 1f);
                proxyMaterial.SetFloat("_ZWrite", 0f);
                proxyMaterial.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                proxyMaterial.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
            }
            proxyRenderer.material = proxyMaterial;
            BoxCollider collider = piece.AddComponent<BoxCollider>();
            collider.center = Vector3.zero;
            // The 0.6 box is a little larger than the 0.5 marker mesh, so clicks that land on the
            // marker's faces hit the collider.
            collider.size = new Vector3(0.6f, 0.6f, 0.6f);
            BuildPiece buildPiece = piece.AddComponent<BuildPiece>();
            buildPiece.Initialize(
                BuildShape.CustomModel,
                data.id,
                data.behavior,
                data.textureId,
                data.modelSourcePath,
                data.meshEdits,
                data.colliderMode,
                data.definitionId);
            // The piece is grouped, registered in Pieces and optionally selected only after
            // Initialize, so it is complete before selection sees it.
            buildPiece.SetGroup(data.groupId);
            Pieces.Add(buildPiece);
            if (select) Select(buildPiece);
            Status = $"Added {effectPrefab.name.Replace('_', ' ')}. Move it into place with W.";
            return buildPiece;
        }

        BuildPiece CreateAnimalPiece(BuildPieceData data, bool select = true)
        {
            // Same prefix rule as the effect path: the data's modelSourcePath must start with
            // AnimalResourcePrefix.
            string assetPath = data.modelSourcePath.Substring(AnimalResourcePrefix.Length);
            GameObject animalPrefab = Resources.Load<GameObject>(assetPath);
            if (animalPrefab == null)
            {
                Status = $"Animal not found at Resources/{assetPath}.";
                return null;
            }
            // Instantiate the prefab directly so the animation on the character
            // root keeps its bone targets.
            GameObject animalRig = Instantiate(animalPrefab);
            animalRig.name = animalPrefab.name + " Rig";
            // The prefab's own root scale is read now, before reparenting, so the fit factor below
            // multiplies it rather than replacing it.
            Vector3 sourceRigScale = animalRig.transform.localScale;

            Renderer[] parts = animalRig.GetComponentsInChildren<Renderer>();
            // First only active renderers are gathered. If there are none, inactive ones are
            // included, and the loop below then enables them.
            if (parts.Length == 0) parts = animalRig.GetComponentsInChildren<Renderer>(true);
            // A prefab with no renderers at all is destroyed again and reported, and null is
            // returned.
            if (parts.Length == 0)
            {
                Destroy(animalRig);
                Status = $"'{animalPrefab.name}' has no renderable geometry.";
                return null;
            }
            // Keep skinned renderers updating when off screen so the walk cycle never freezes.
            foreach (Renderer part in parts)
            {
                part.enabled = true;
                part.gameObject.SetActive(true);
                if (part is SkinnedMeshRenderer skinned) skinned.updateWhenOffscreen = true;
            }
            // b becomes the union of every part's world bounds; the first part seeds it so the
            // default empty bounds at the world origin are not included.
            Bounds b = default;
            bool any = false;
            foreach (Renderer part in parts)
            {
                Bounds pb = RendererWorldBounds(part);
                if (!any) { b = pb; any = true; } else { b.Encapsulate(pb); }
            }
            // The placement scale fits the model to a fixed height.
            float fit = Mathf.Clamp(4.5f / Mathf.Max(0.0001f, b.size.y), 0.05f, 50f);
            var root = new GameObject(animalPrefab.name);
            root.transform.SetParent(pieceRoot);
            root.transform.position = data.position;
            root.transform.eulerAngles = data.rotation;
            animalRig.transform.SetParent(root.transform, false);
            animalRig.transform.localScale = sourceRigScale * fit;
            // The offset uses the bounds measured before reparenting, scaled by fit. It centres
            // the model over the root on X and Z and puts its lowest point at the root's height,
            // so it stands on the ground.
            animalRig.transform.localPosition = new Vector3(
                -b.center.x * fit, -b.min.y * fit, -b.center.z * fit);
            // Strip the prefab's colliders so the box collider handles selection and placement picks.
            foreach (Collider c in animalRig.GetComponentsInChildren<Collider>()) Destroy(c);

            // Rebuild the materials on the lit shader, keeping the texture.
            Shader litShader = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");
            Texture2D horseTexture = Resources.Load<Texture2D>(HorseTexturePath);
            Texture2D horseNormal = Resources.Load<Texture2D>(
                "Models/Animals/Horse001/Meshy_AI_Midnight_Charger_quadruped_texture_0_normal");
            // Each material slot gets a new lit material. It takes its texture from the original
            // material, or from the horse texture if the original has none, and the horse normal
            // map when the shader has a _BumpMap slot.
            foreach (Renderer part in parts)
            {
                Material[] originals = part.sharedMaterials;
                var fixedMaterials = new Material[originals.Length];
                for (int m = 0; m < originals.Length; m++)
                {
                    Material original = originals[m];
                    var material = new Material(litShader)
                    {
                        name = (original != null ? original.name : animalPrefab.name) + " (URP)"
                    };
                    Texture source = original != null ? original.mainTexture : null;
                    if (source == null) source = horseTexture;
                    if (source != null)
                    {
                        material.mainTexture = source;
                        if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", source);
                    }
                    if (horseNormal != null && material.HasProperty("_BumpMap"))
                    {
                        material.SetTexture("_BumpMap", horseNormal);
                        material.EnableKeyword("_NORMALMAP");
                    }
                    // The bump strength is lowered only for the model whose path equals
                    // TrexResourcePath.
                    if (data.modelSourcePath == TrexResourcePath && material.HasProperty("_BumpScale"))
                        material.SetFloat("_BumpScale", 0.58f);
                    if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", 0.25f);
                    if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0f);
                    fixedMaterials[m] = material;
                }
                // Assigning to materials gives this renderer the new array; the prefab's shared
                // materials stay untouched.
                part.materials = fixedMaterials;
            }

            // Walk cycle: loop the clip on the rig's Animation component; a failure
            // is logged so the model still places.
            try
            {
                // Any clips under the path are loaded and the first is used. The rig uses the
                // legacy Animation component, adding one if the prefab lacks it.
                AnimationClip walk = Resources.LoadAll<AnimationClip>(
                    HorseWalkAnimationPath).FirstOrDefault();
                if (walk != null)
                {
                    walk.wrapMode = WrapMode.Loop;
                    Animation animation = animalRig.GetComponent<Animation>();
                    if (animation == null) animation = animalRig.AddComponent<Animation>();
                    animation.AddClip(walk, "Walk");
                    animation.wrapMode = WrapMode.Loop;
                    animation.clip = walk;
                    animation.Play("Walk");
                }
                else
                {
                    Debug.LogWarning(
                        $"Animal: no AnimationClip found at Resources path " +
                        $"\"{HorseWalkAnimationPath}\" — check the on-disk path/casing, and " +
                        $"that the FBX's Animation Type is set to Legacy.");
                }
            }
            catch (Exception exception)
            {
                Debug.LogError(
                    $"Animal: walk animation setup failed on '{animalRig.name}' — " +
                    $"continuing without it: {exception}");
            }

            BoxCollider collider = root.AddComponent<BoxCollider>();
            // The collider lives on the root in root space. Because the rig's lowest point was
            // moved to height 0, a box of the scaled size centred at half its height spans from
            // the ground to the top. For example, with b.size.y = 1.5 and fit = 3, the box is 4.5
            // high and centred at 2.25.
            collider.center = new Vector3(0, b.size.y * fit * 0.5f, 0);
            collider.size = b.size * fit;
            BuildPiece piece = root.AddComponent<BuildPiece>();
            piece.Initialize(
                BuildShape.CustomModel,
                data.id,
                data.behavior,
                data.textureId,
                data.modelSourcePath,
                data.meshEdits,
                data.colliderMode,
                data.definitionId);
            // Registration matches CreateEffectPropPiece: group, add to Pieces, then select only
            // when requested.
            piece.SetGroup(data.groupId);
            Pieces.Add(piece);
            if (select) Select(piece);
            Status = $"Added {animalPrefab.name.Replace('_', ' ')}. Move it into place with W.";
            return piece;
        }
    }
}
