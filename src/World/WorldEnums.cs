/*
 * Fixed option sets for worlds, build and terrain tools, avatars and game rules. No enum here sets
 * explicit values. Each member's number is therefore its position from zero, and the first member
 * is what an unset field holds.
 */
namespace TorreTor.World
{
    public enum AiTopologyMode { Quads, Triangles }
    public enum AvatarBodyType { Feminine, Masculine, Androgynous, Dinosaur }
    public enum AvatarEarrings { None, Studs, Hoops, Dangly }
    public enum AvatarEyeShape { Round, Sleepy, Sharp, Wide, Happy, Sparkle }
    public enum AvatarEyebrowShape { None, Straight, Angled, Curved, Thick }
    public enum AvatarFacialHair { None, Mustache, Goatee, FullBeard, Stubble }
    public enum AvatarGlasses { None, Round, Square, Sunglasses }
    public enum AvatarHairStyle { Bald, Buzz, ShortCrop, RoundBob, Spikes, TwinBuns, Ponytail, Mohawk, Afro, LongStraight, Curly, Braids, Undercut, Pigtails }
    public enum AvatarHat { None, Cap, Beanie, TopHat, Crown }
    public enum AvatarHeadShape { Round, Oval, Chubby }
    public enum AvatarMouthShape { Smile, Neutral, Open, Smirk, Grin }
    public enum AvatarNecklace { None, Chain, Pendant, Bling }
    public enum AvatarNoseShape { Button, Small, None }
    public enum AvatarOutfit { Shirt, Hoodie, Jacket, Dress, Overalls, Tank, Cape }
    public enum AvatarShoeStyle { Sneakers, Boots, Sandals, Heels, Barefoot }
    public enum BuildShape { Cube, Sphere, Cylinder, Capsule, CustomModel }
    public enum CameraViewPreset { Perspective, Top, Bottom, Front, Back, Left, Right }
    /// <summary>
    /// Members are numbered by position, so inserting one shifts every later value. Anything stored
    /// as a number would then read as a different asset.
    /// </summary>
    public enum CityAsset
    {
        Road, RoadCurve, RoadIntersection, House, Tower, Shop, Tree, Park, Water, Waterfall,
        CartoonWaterfall, PixelWaterfall, TieredWaterfall, FantasyWaterfall, JungleWaterfall,
        StreetLight, StopSign, DirectionSign, RailroadStraight, RailroadCrossing,
        PineTree, CartoonTree, CartoonTree2, PalmTree, Crate, GrassPatch, FlowerPatch, Hill,
        RoadsterCar, Pier, Horse, PogoBall
    }
    public enum CreatorLightKind { Sun, Point, Spot, Softbox, Neon }
    /// <summary>
    /// None is 0, the value an unset behavior field holds.
    /// </summary>
    public enum GameBehavior { None, PlayerSpawn, Collectible, Hazard, Goal, MovingPlatform, SmokeEffect, FireEffect, Vehicle, Rideable }
    public enum GameLogicKind { Timer, Projectile }
    public enum GroundStyle { Grass, Blank, Cobblestone }
    public enum MeshEditOperation { TaperTop, WidenTop, Twist, Flatten }
    public enum MeshSelectionMode { Vertex, Edge, Face }
    public enum ModelCategory { Architecture, Nature, Grass, Signs, Environment, Hills, Mountains, Props, Vehicles, Effects, Roads, Water, Tools }
    public enum ObjectColliderMode { Default, None, Box, Mesh }
    /// <summary>
    /// Off is 0, so an unset ocean field reads as Off.
    /// </summary>
    public enum OceanMode { Off, Ocean }
    public enum RegionSelectionTool { Pointer, Rectangle, Lasso, Circle }
    /// <summary>
    /// None is 0, so default(RuleAction) is None.
    /// </summary>
    public enum RuleAction { None, Collect, Respawn, CompleteGoal, EnterVehicle, MountRideable, Patrol }
    /// <summary>
    /// Off is 0, so an unset sky field reads as Off.
    /// </summary>
    public enum SkyMode { Off, Day, Night }
    public enum TerrainBrushMode { Raise, Lower, Smooth, Flatten, PaintGrass, PaintDirt, PaintRock, PaintSnow }
    public enum TerrainPreset { ZeldaGrass, RollingHills, Mountains }
    public enum TransformTool { Move, Rotate, Scale }
    public enum WeatherMode { Clear, Snow, LightRain, HeavyRain }
    public enum WorldTemplate { FirstPersonShooter, Rpg, Platformer2D, Arcade, Farm, City, Racecar, Fighting }
    /// <summary>
    /// Private is 0, so an unset visibility reads as Private.
    /// </summary>
    public enum WorldVisibility { Private, Friends, Public }
}
