/*
 * Decides whether the BDA reporting part should be attached, and picks the team string it gets.
 */
namespace ProjectEeloo
{
    // When the BDA reporting part should go on the warhead, and which team
    // to give it.
    public static class EelooBdaLink
    {
        public static bool ShouldAttach(bool bdaInstalled, bool boostersLit, bool boostersGone,
                                        bool vesselHasManager, bool alreadyTried)
        {
            return bdaInstalled && (boostersLit || boostersGone) && !vesselHasManager && !alreadyTried;
        }

        public static string Remember(string chosen, string carrier)
        {
            // A non-blank carrier value wins and is trimmed; otherwise the chosen value is
            // returned untrimmed.
            return string.IsNullOrWhiteSpace(carrier) ? chosen : carrier.Trim();
        }

        public static string Team(string chosen, string configured)
        {
            if (!string.IsNullOrWhiteSpace(chosen)) return chosen.Trim();
            // A blank chosen value falls back to the configured one, and "B" is used when both are
            // blank or null.
            return !string.IsNullOrWhiteSpace(configured) ? configured.Trim() : "B";
        }
    }
}
