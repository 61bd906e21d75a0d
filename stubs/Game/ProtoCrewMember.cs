// Stand-in for the game's ProtoCrewMember: a kerbal's name, roster status, seat, death and respawn.
using System;

public class ProtoCrewMember
{
    public enum RosterStatus
    {
        Assigned,
        Dead,
        Missing
    }

    public string name;
    public RosterStatus rosterStatus = RosterStatus.Assigned;
    public InternalSeat seat;
    // The universal time at which a missing kerbal is back; NaN when none is due.
    public double UTaR = double.NaN;

    public ProtoCrewMember(string name)
    {
        this.name = name;
    }

    public void Die()
    {
        rosterStatus = RosterStatus.Dead;
    }

    // The game's own respawn period, taken when none is given: two hours.
    public const double GameRespawnSeconds = 7200d;

    // The dead kerbal counts as missing and returns after the period (a negative one: the game's own).
    public void StartRespawnPeriod(double respawnTime = -1)
    {
        rosterStatus = RosterStatus.Missing;
        UTaR = Planetarium.GetUniversalTime() + (respawnTime < 0d ? GameRespawnSeconds : respawnTime);
    }
}
