/*
 * Declares a five-step reactor state and a three-way target change result.
 */
namespace ProjectEeloo
{
    public enum EelooReactorState
    {
        Cold,
        Warming,
        Running,
        Scrammed,
        Breached
    }

    public enum EelooTargetChange
    {
        Same,
        Changed,
        Lost
    }
}
