/*
 * Builds the reactor and ramjet status strings for the part's GUI, and holds the group keys and
 * titles its fields are shown under. Numbers use the invariant culture, so the decimal separator
 * does not change with the player's locale.
 */
using System;
using System.Globalization;

namespace ProjectEeloo
{
    // The part's own lines in the editor and flight GUI.
    public static class EelooReadout
    {
        public const string Group = "plutoReactor";
        public const string GroupTitle = "Reactor and engine";

        public const string WarheadGroup = "plutoWarheads";
        public const string WarheadGroupTitle = "Warheads";

        public const string AutopilotGroup = "plutoAutopilot";
        public const string AutopilotGroupTitle = "Autopilot";
        public const string StockGroup = "plutoStock";
        public const string StockGroupTitle = "Stock part settings";

        // The readout is rebuilt four times a second.
        public const double RefreshSeconds = 0.25;

        public static string Reactor(string state, bool powered, double powerMW,
                                     double coreTempC)
        {
            // An unpowered core still shows power and temperature while above 25 °C, so cooling
            // stays visible; once cold it shows only the state.
            return powered || coreTempC > 25.0
                ? String.Format(CultureInfo.InvariantCulture, "{0}, {1:0} MW, {2:0} °C",
                                state, powerMW, coreTempC)
                : state;
        }

        public static string Ramjet(bool powered, double thrustKN, double exhaustTempC,
                                    double airflow, bool inletStarted)
        {
            // An unstarted inlet overrides the rest of the line, even when powered.
            if (!inletStarted) return "INLET UNSTARTED: slow down";
            // airflow is a 0..1 fraction, multiplied by 100 to show a percentage.
            return powered
                ? String.Format(CultureInfo.InvariantCulture,
                                "{0:0} kN, exhaust {1:0} °C, cooling air {2:0}%",
                                thrustKN, exhaustTempC, airflow * 100.0)
                : "Off";
        }
    }
}
