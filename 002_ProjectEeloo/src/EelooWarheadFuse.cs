/*
 * Accumulates age each Update and fires at the safety time, or earlier on ground contact once
 * armed.
 */
namespace ProjectEeloo
{
    public sealed class EelooWarheadFuse
    {
        public EelooWarheadFuse() {}
        public double Age { get; private set; }
        public bool Update(double dt, double heightAboveGround)
        {
            Age += dt;
            return Age >= EelooConstants.WarheadSafetySeconds - 1e-6
                || (Age >= EelooConstants.WarheadArmSeconds && heightAboveGround <= 0);
        }
    }
}
