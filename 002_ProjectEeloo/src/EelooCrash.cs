/*
 * A crash detonates only for an unpacked part with crash damage on, not yet detonated or caught in
 * a blast.
 */
namespace ProjectEeloo
{
    public static class EelooCrash
    {
        public static bool Detonates(bool packed, bool noCrashDamage, bool alreadyDetonated,
                                     bool caughtInBlast)
        {
            return !packed && !noCrashDamage && !alreadyDetonated && !caughtInBlast;
        }
    }
}
