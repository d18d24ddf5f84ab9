// The stand-in for Unity, not Unity: renderers and particle systems hold their settings; nothing is drawn or simulated.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum SpriteDrawMode { Simple }
    public enum SpriteTileMode { Continuous }
    public enum SpriteMaskInteraction { None }
    public enum SpriteSortPoint { Center }

    public class Renderer : Component
    {
        /// <summary>Sorting layer names by id; "Default" is 0 and a new name gets the next id.</summary>
        private static readonly List<string> sortingLayers = new List<string> { "Default" };

        [SerializeField] private bool m_Enabled = true;
        [SerializeField] private int m_SortingLayerID;
        [SerializeField] private int m_SortingOrder;
        [SerializeField] private Material m_Material;
        [NonSerialized] private bool m_OwnsMaterial;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public int sortingLayerID { get => m_SortingLayerID; set => m_SortingLayerID = value; }
        public int sortingOrder { get => m_SortingOrder; set => m_SortingOrder = value; }

        public string sortingLayerName
        {
            get => m_SortingLayerID >= 0 && m_SortingLayerID < sortingLayers.Count ? sortingLayers[m_SortingLayerID] : "Default";
            set
            {
                int id = sortingLayers.IndexOf(value ?? "Default");
                // Unlike Unity, whose sorting layers come from the project settings, an unknown
                // name is added here to one list that every renderer shares. Its position in that
                // list becomes the id, so ids depend on the order in which names are first set.
                if (id < 0) { id = sortingLayers.Count; sortingLayers.Add(value); }
                m_SortingLayerID = id;
            }
        }

        public Material sharedMaterial
        {
            get => m_Material;
            set { m_Material = value; m_OwnsMaterial = false; }
        }

        /// <summary>As in Unity, the first read copies the shared material into one this renderer owns.</summary>
        public Material material
        {
            get
            {
                if (m_Material != null && !m_OwnsMaterial)
                {
                    m_Material = new Material(m_Material) { name = m_Material.name + " (Instance)" };
                    m_OwnsMaterial = true;
                }
                return m_Material;
            }
            set { m_Material = value; m_OwnsMaterial = true; }
        }
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        public SpriteDrawMode drawMode { get; set; }
        public Vector2 size { get; set; }
        public SpriteTileMode tileMode { get; set; }
        public float adaptiveModeThreshold { get; set; } = 0.5f;
        public SpriteMaskInteraction maskInteraction { get; set; }
        public SpriteSortPoint spriteSortPoint { get; set; }
    }

    public class LineRenderer : Renderer
    {
        [SerializeField] private Vector3[] m_Positions = new Vector3[2];
        [SerializeField] private Gradient m_Gradient = new Gradient();

        public bool useWorldSpace { get; set; } = true;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public int numCapVertices { get; set; }

        /// <summary>startColor/endColor are the two ends of colorGradient, as in Unity.</summary>
        public Gradient colorGradient
        {
            get => m_Gradient;
            set => m_Gradient = value ?? new Gradient();
        }

        public Color startColor { get => m_Gradient.Evaluate(0f); set => SetEnds(value, endColor); }
        public Color endColor { get => m_Gradient.Evaluate(1f); set => SetEnds(startColor, value); }

        private void SetEnds(Color start, Color end)
        {
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(start, 0f), new GradientColorKey(end, 1f) },
                new[] { new GradientAlphaKey(start.a, 0f), new GradientAlphaKey(end.a, 1f) });
            m_Gradient = g;
        }

        public int positionCount
        {
            get => m_Positions.Length;
            set => Array.Resize(ref m_Positions, Math.Max(0, value));
        }

        public void SetPosition(int index, Vector3 position) => m_Positions[index] = position;
    }

    public enum ParticleSystemShapeType { Cone = 2, Box, Circle }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemScalingMode { Hierarchy, Local }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemRenderMode { Billboard, None = 5 }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
    }

    /// <summary>Keeps the settings the modules write; Play/Stop do nothing (no particles).</summary>
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        [Serializable]
        public struct MinMaxCurve
        {
            public float constantMin;
            public float constantMax;

            /// <summary>
            /// Only the two constants are kept. Unlike Unity's MinMaxCurve, there is no mode and no
            /// curve, so a single constant fills both min and max.
            /// </summary>
            public MinMaxCurve(float constant) { constantMin = constant; constantMax = constant; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        [Serializable]
        public struct MinMaxGradient
        {
            public Color color;
            public Gradient gradient;

            public MinMaxGradient(Color color) { this.color = color; gradient = null; }
            /// <summary>
            /// Unlike Unity's MinMaxGradient, there is no mode: a value built from a gradient still
            /// reports white as its color, and a reader cannot tell which of the two is meant.
            /// </summary>
            public MinMaxGradient(Gradient gradient) { color = Color.white; this.gradient = gradient; }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        [Serializable]
        internal class Settings
        {
            public bool loop = true, playOnAwake = true;
            public float duration = 5f;
            public int maxParticles = 1000;
            public MinMaxCurve gravityModifier = 0f, startLifetime = 5f, startSize = 1f, startSpeed = 5f;
            public MinMaxGradient startColor = Color.white;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            public ParticleSystemSimulationSpace simulationSpace = ParticleSystemSimulationSpace.Local;

            public MinMaxCurve rateOverTime = 10f;

            public bool shapeEnabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public Vector3 shapeScale = Vector3.one;
            public float randomDirectionAmount;

            public bool noiseEnabled;

            public bool colorOverLifetimeEnabled;
            public MinMaxGradient colorOverLifetime = Color.white;

            public bool sizeOverLifetimeEnabled;

            public bool velocityEnabled;
            public MinMaxCurve velocityX, velocityY, velocityZ;
            public ParticleSystemSimulationSpace velocitySpace = ParticleSystemSimulationSpace.Local;
        }

        [SerializeField] private Settings m_Settings = new Settings();

        public MainModule main => new MainModule(m_Settings);
        public EmissionModule emission => new EmissionModule(m_Settings);
        public ShapeModule shape => new ShapeModule(m_Settings);
        public NoiseModule noise => new NoiseModule(m_Settings);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(m_Settings);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(m_Settings);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(m_Settings);

        public void Play(bool withChildren = true) { }
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting) { }
        public void Clear(bool withChildren = true) { }

        public struct MainModule
        {
            private readonly Settings s;
            internal MainModule(Settings s) { this.s = s; }
            public bool loop { get => s.loop; set => s.loop = value; }
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            public float duration { get => s.duration; set => s.duration = value; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }
            public MinMaxCurve gravityModifier { get => s.gravityModifier; set => s.gravityModifier = value; }
            public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
            public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value; }
            public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value; }
            public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value; }
            public ParticleSystemScalingMode scalingMode { get => s.scalingMode; set => s.scalingMode = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace; set => s.simulationSpace = value; }
        }

        public struct EmissionModule
        {
            private readonly Settings s;
            internal EmissionModule(Settings s) { this.s = s; }
            public MinMaxCurve rateOverTime { get => s.rateOverTime; set => s.rateOverTime = value; }
        }

        public struct ShapeModule
        {
            private readonly Settings s;
            internal ShapeModule(Settings s) { this.s = s; }
            public bool enabled { get => s.shapeEnabled; set => s.shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => s.shapeType; set => s.shapeType = value; }
            public Vector3 scale { get => s.shapeScale; set => s.shapeScale = value; }
            public float randomDirectionAmount { get => s.randomDirectionAmount; set => s.randomDirectionAmount = value; }
        }

        public struct NoiseModule
        {
            private readonly Settings s;
            internal NoiseModule(Settings s) { this.s = s; }
            public bool enabled { get => s.noiseEnabled; set => s.noiseEnabled = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly Settings s;
            internal ColorOverLifetimeModule(Settings s) { this.s = s; }
            public bool enabled { get => s.colorOverLifetimeEnabled; set => s.colorOverLifetimeEnabled = value; }
            public MinMaxGradient color { get => s.colorOverLifetime; set => s.colorOverLifetime = value; }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly Settings s;
            internal SizeOverLifetimeModule(Settings s) { this.s = s; }
            public bool enabled { get => s.sizeOverLifetimeEnabled; set => s.sizeOverLifetimeEnabled = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly Settings s;
            internal VelocityOverLifetimeModule(Settings s) { this.s = s; }
            public bool enabled { get => s.velocityEnabled; set => s.velocityEnabled = value; }
            public MinMaxCurve x { get => s.velocityX; set => s.velocityX = value; }
            public MinMaxCurve y { get => s.velocityY; set => s.velocityY = value; }
            public MinMaxCurve z { get => s.velocityZ; set => s.velocityZ = value; }
            public ParticleSystemSimulationSpace space { get => s.velocitySpace; set => s.velocitySpace = value; }
        }
    }
}
