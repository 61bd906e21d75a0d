// Stand-in for Unity's ParticleSystem (UnityEngine): no particles; its main module keeps its settings.
namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }

    public sealed partial class ParticleSystem : Component
    {
        ParticleSystemSimulationSpace simulationSpace = ParticleSystemSimulationSpace.Local;

        public MainModule main => new MainModule(this);

        // Like Unity's, a handle that reads and writes the system it came from.
        public partial struct MainModule
        {
            readonly ParticleSystem system;

            internal MainModule(ParticleSystem system) { this.system = system; }

            public ParticleSystemSimulationSpace simulationSpace
            {
                get { return system.simulationSpace; }
                set { system.simulationSpace = value; }
            }
        }
    }
}
