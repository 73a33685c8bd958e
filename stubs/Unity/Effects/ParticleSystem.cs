// Stand-in for Unity's engine: ParticleSystem, its modules and value types (settings kept; no particles are simulated or drawn).
namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1 }
    public enum ParticleSystemShapeType { Cone = 4, Box = 5 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1 }

    /// <summary>How a particle system would draw: kept as settings.</summary>
    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
        public float sortingFudge { get; set; }
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        // Unity hands out module structs that write through to the system; here each module is one
        // object the system holds, so `var main = ps.main; main.loop = true;` works the same way.
        public MainModule main { get; private set; } = new MainModule();
        public EmissionModule emission { get; private set; } = new EmissionModule();
        public ShapeModule shape { get; private set; } = new ShapeModule();
        public NoiseModule noise { get; private set; } = new NoiseModule();
        public VelocityOverLifetimeModule velocityOverLifetime { get; private set; } = new VelocityOverLifetimeModule();
        public SizeOverLifetimeModule sizeOverLifetime { get; private set; } = new SizeOverLifetimeModule();
        public ColorOverLifetimeModule colorOverLifetime { get; private set; } = new ColorOverLifetimeModule();
        public RotationOverLifetimeModule rotationOverLifetime { get; private set; } = new RotationOverLifetimeModule();

        /// <summary>No particles are simulated here.</summary>
        public void Play() { }

        internal override Component CloneComponent()
        {
            var copy = (ParticleSystem)base.CloneComponent();
            copy.main = (MainModule)main.Copy();
            copy.emission = (EmissionModule)emission.Copy();
            copy.shape = (ShapeModule)shape.Copy();
            copy.noise = (NoiseModule)noise.Copy();
            copy.velocityOverLifetime = (VelocityOverLifetimeModule)velocityOverLifetime.Copy();
            copy.sizeOverLifetime = (SizeOverLifetimeModule)sizeOverLifetime.Copy();
            copy.colorOverLifetime = (ColorOverLifetimeModule)colorOverLifetime.Copy();
            copy.rotationOverLifetime = (RotationOverLifetimeModule)rotationOverLifetime.Copy();
            return copy;
        }

        // Defaults below are those of a new particle system in Unity.
        public abstract class Module
        {
            public bool enabled;
            /// <summary>
            /// MemberwiseClone makes a shallow copy, so a clone's MinMaxCurve and MinMaxGradient
            /// values still point at the same AnimationCurve or Gradient objects as the original,
            /// unlike Unity, where Instantiate gives the clone its own curves and gradients.
            /// </summary>
            internal Module Copy() => (Module)MemberwiseClone();
        }

        public sealed class MainModule : Module
        {
            public bool loop = true, playOnAwake = true;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startRotation, gravityModifier;
            public MinMaxGradient startColor = Color.white;
            public ParticleSystemSimulationSpace simulationSpace;
            public int maxParticles = 1000;
        }

        public sealed class EmissionModule : Module
        {
            public EmissionModule() { enabled = true; }
            public MinMaxCurve rateOverTime = 10f;
        }

        public sealed class ShapeModule : Module
        {
            public ShapeModule() { enabled = true; }
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public Vector3 scale = Vector3.one, rotation;
            public float angle = 25f;
        }

        public sealed class NoiseModule : Module
        {
            public MinMaxCurve strength = 1f, scrollSpeed;
            public float frequency = .5f;
            public bool damping = true;
            public int octaveCount = 1;
        }

        public sealed class VelocityOverLifetimeModule : Module
        {
            public ParticleSystemSimulationSpace space;
            public MinMaxCurve x, y, z;
        }

        public sealed class SizeOverLifetimeModule : Module { public MinMaxCurve size = 1f; }
        public sealed class ColorOverLifetimeModule : Module { public MinMaxGradient color = Color.white; }
        public sealed class RotationOverLifetimeModule : Module { public MinMaxCurve z; }

        /// <summary>A value that is a constant, a random pick between two constants, or a curve times a multiplier.</summary>
        public struct MinMaxCurve
        {
            /// <summary>
            /// There is no mode field, unlike Unity's MinMaxCurve, which records whether it is a
            /// constant, two constants or a curve; here only which fields are filled tells them
            /// apart.
            /// </summary>
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) : this(constant, constant) { }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curveMultiplier = 0f; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constantMin = constantMax = 0f; curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        /// <summary>A colour that is one constant or a gradient.</summary>
        public struct MinMaxGradient
        {
            /// <summary>
            /// There is no mode field here either, unlike Unity; a null gradient is the only sign
            /// of the constant form.
            /// </summary>
            public Color color;
            public Gradient gradient;
            public MinMaxGradient(Color color) { this.color = color; gradient = null; }
            public MinMaxGradient(Gradient gradient) { color = Color.white; this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }
    }
}
