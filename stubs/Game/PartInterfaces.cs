// Stand-in for the game's part interfaces (mass modifiers, stage separators, multiple drag cubes) and the particle emitter type.
using UnityEngine;

public enum ModifierChangeWhen
{
    FIXED
}

public enum ModifierStagingSituation
{
    CURRENT
}

// A module that changes its part's mass; Part.UpdateMass adds what each returns.
public interface IPartMassModifier
{
    float GetModuleMass(float defaultMass, ModifierStagingSituation sit);
    ModifierChangeWhen GetModuleMassChangeWhen();
}

// A module that splits the craft when staged.
public interface IStageSeparator
{
    int GetStageIndex(int fallback);
}

// A module whose part has several drag shapes, one per named pose.
public interface IMultipleDragCube
{
    string[] GetDragCubeNames();
    void AssumeDragCubePosition(string name);
    bool UsesProceduralDragCubes();
    bool IsMultipleCubesActive { get; }
}

// The game's own particle emitter component, found on models.
public class KSPParticleEmitter : MonoBehaviour
{
}
