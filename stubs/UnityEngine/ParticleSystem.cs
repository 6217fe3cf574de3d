// Stands in for the Unity engine's UnityEngine.ParticleSystem and its modules and curves. The system
// holds its settings (the module structs read and write them on their system, as in the engine); no
// particle is simulated or drawn. As in the engine, a particle system comes with its renderer.
namespace UnityEngine
{
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        public float startLifetime { get; set; } = 5f;
        public float startRotation { get; set; }
        /// <summary>
        /// Here playbackSpeed is a value of its own, apart from main.simulationSpeed. In the
        /// engine, playbackSpeed reads and writes main.simulationSpeed.
        /// </summary>
        public float playbackSpeed { get; set; } = 1f;
        public int maxParticles { get; set; } = 1000;

        private bool emissionEnabled = true;
        private MinMaxCurve emissionRate = new MinMaxCurve(10f, 10f);
        private float simulationSpeed = 1f;
        private ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
        private float shapeRadius = 1f;
        private MinMaxGradient colorOverLifetimeColor = new MinMaxGradient(Color.white, Color.white);
        private bool sizeSeparateAxes;
        private MinMaxCurve sizeX = new MinMaxCurve(1f, 1f), sizeY = new MinMaxCurve(1f, 1f), sizeZ = new MinMaxCurve(1f, 1f);
        private MinMaxCurve velocityX, velocityY;
        private bool subEmittersEnabled;
        private ParticleSystem subEmitterDeath0;

        public MainModule main { get { return new MainModule(this); } }
        public EmissionModule emission { get { return new EmissionModule(this); } }
        public ShapeModule shape { get { return new ShapeModule(this); } }
        public ColorOverLifetimeModule colorOverLifetime { get { return new ColorOverLifetimeModule(this); } }
        public SizeOverLifetimeModule sizeOverLifetime { get { return new SizeOverLifetimeModule(this); } }
        public VelocityOverLifetimeModule velocityOverLifetime { get { return new VelocityOverLifetimeModule(this); } }
        public SubEmittersModule subEmitters { get { return new SubEmittersModule(this); } }

        /// <summary>
        /// This stub keeps no curve mode, only the two constants. The engine's MinMaxCurve also
        /// records which mode it is in.
        /// </summary>
        public struct MinMaxCurve
        {
            public MinMaxCurve(float min, float max)
            {
                constantMin = min;
                constantMax = max;
            }

            public float constantMin { get; set; }
            public float constantMax { get; set; }
        }

        /// <summary>
        /// The colours and gradient are stored but cannot be read back, unlike the engine's
        /// MinMaxGradient, which exposes them as properties.
        /// </summary>
        public struct MinMaxGradient
        {
            private Color m_ColorMin, m_ColorMax;
            private Gradient m_Gradient;

            public MinMaxGradient(Color min, Color max)
            {
                m_ColorMin = min;
                m_ColorMax = max;
                m_Gradient = null;
            }

            public MinMaxGradient(Gradient gradient)
            {
                m_ColorMin = Color.white;
                m_ColorMax = Color.white;
                m_Gradient = gradient;
            }
        }

        public struct MainModule
        {
            private readonly ParticleSystem m_ParticleSystem;
            internal MainModule(ParticleSystem particleSystem) { m_ParticleSystem = particleSystem; }

            public float simulationSpeed
            {
                get { return m_ParticleSystem.simulationSpeed; }
                set { m_ParticleSystem.simulationSpeed = value; }
            }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem m_ParticleSystem;
            internal EmissionModule(ParticleSystem particleSystem) { m_ParticleSystem = particleSystem; }

            public bool enabled
            {
                get { return m_ParticleSystem.emissionEnabled; }
                set { m_ParticleSystem.emissionEnabled = value; }
            }

            public MinMaxCurve rate
            {
                get { return m_ParticleSystem.emissionRate; }
                set { m_ParticleSystem.emissionRate = value; }
            }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem m_ParticleSystem;
            internal ShapeModule(ParticleSystem particleSystem) { m_ParticleSystem = particleSystem; }

            public ParticleSystemShapeType shapeType
            {
                get { return m_ParticleSystem.shapeType; }
                set { m_ParticleSystem.shapeType = value; }
            }

            public float radius
            {
                get { return m_ParticleSystem.shapeRadius; }
                set { m_ParticleSystem.shapeRadius = value; }
            }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem m_ParticleSystem;
            internal ColorOverLifetimeModule(ParticleSystem particleSystem) { m_ParticleSystem = particleSystem; }

            public MinMaxGradient color
            {
                get { return m_ParticleSystem.colorOverLifetimeColor; }
                set { m_ParticleSystem.colorOverLifetimeColor = value; }
            }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem m_ParticleSystem;
            internal SizeOverLifetimeModule(ParticleSystem particleSystem) { m_ParticleSystem = particleSystem; }

            public bool separateAxes
            {
                get { return m_ParticleSystem.sizeSeparateAxes; }
                set { m_ParticleSystem.sizeSeparateAxes = value; }
            }

            public MinMaxCurve x
            {
                get { return m_ParticleSystem.sizeX; }
                set { m_ParticleSystem.sizeX = value; }
            }

            public MinMaxCurve y
            {
                get { return m_ParticleSystem.sizeY; }
                set { m_ParticleSystem.sizeY = value; }
            }

            public MinMaxCurve z
            {
                get { return m_ParticleSystem.sizeZ; }
                set { m_ParticleSystem.sizeZ = value; }
            }
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly ParticleSystem m_ParticleSystem;
            internal VelocityOverLifetimeModule(ParticleSystem particleSystem) { m_ParticleSystem = particleSystem; }

            public MinMaxCurve x
            {
                get { return m_ParticleSystem.velocityX; }
                set { m_ParticleSystem.velocityX = value; }
            }

            public MinMaxCurve y
            {
                get { return m_ParticleSystem.velocityY; }
                set { m_ParticleSystem.velocityY = value; }
            }
        }

        public struct SubEmittersModule
        {
            private readonly ParticleSystem m_ParticleSystem;
            internal SubEmittersModule(ParticleSystem particleSystem) { m_ParticleSystem = particleSystem; }

            public bool enabled
            {
                get { return m_ParticleSystem.subEmittersEnabled; }
                set { m_ParticleSystem.subEmittersEnabled = value; }
            }

            public ParticleSystem death0
            {
                get { return m_ParticleSystem.subEmitterDeath0; }
                set { m_ParticleSystem.subEmitterDeath0 = value; }
            }
        }
    }
}
