// Stand-in for the game's ProtoCrewMember: a kerbal's name, roster status, seat, death and respawn.
using System;

public class ProtoCrewMember
{
    public enum RosterStatus
    {
        Available,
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

    // The dead kerbal counts as missing and returns after the period.
    public void StartRespawnPeriod(double respawnTime = -1)
    {
        rosterStatus = RosterStatus.Missing;
        UTaR = Planetarium.GetUniversalTime() + Math.Max(0d, respawnTime);
    }
}
