// Stand-in for the weapons mod's weapon manager (MissileFire) and its team (BDTeam).
using System.Collections.Generic;

namespace BDArmory
{
    // A team, one shared instance per name.
    public sealed class BDTeam
    {
        static readonly Dictionary<string, BDTeam> teams = new Dictionary<string, BDTeam>();

        public readonly string Name;

        BDTeam(string name) { Name = name; }

        public static BDTeam Get(string name)
        {
            BDTeam team;
            if (!teams.TryGetValue(name, out team)) teams[name] = team = new BDTeam(name);
            return team;
        }
    }

    // The weapon manager: it carries the vessel's team.
    public class MissileFire : PartModule
    {
        [KSPField(isPersistant = true, guiActive = true, guiName = "Team")]
        public string teamString = "A";

        // Serialised by Unity in the mod's own part: a manager added at run time
        // has it null until it is filled.
        public List<Vessel> allies;

        public BDTeam Team { get; private set; }

        public override void OnStart(StartState state)
        {
            base.OnStart(state);
            Team = BDTeam.Get(teamString);
        }

        public void SetTeam(BDTeam team)
        {
            Team = team;
            teamString = team.Name;
        }
    }
}
