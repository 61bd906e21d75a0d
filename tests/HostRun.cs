// Plays a player's commands through the host in-process and keeps the lines it prints.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Host;

namespace ProjectEeloo.Tests
{
    internal sealed class HostRun : IDisposable
    {
        readonly TextWriter saved = Console.Out;
        readonly StringWriter captured = new StringWriter();
        int mark;

        public readonly EelooHost Host;

        public HostRun(params string[] mods)
        {
            Console.SetOut(captured);
            // The mod asks once per game start whether the weapons mod is installed; each host is a new start.
            typeof(EelooBlast).Assembly.GetType("ProjectEeloo.EelooBda")
                .GetField("installed", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            // And once whether a usable cloud painter is there.
            typeof(ProjectEelooClouds.EelooTrueVolumetrics).GetField("checkedOnce", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            // And once for the plume mod's distortion shader.
            typeof(EelooBlast).Assembly.GetType("ProjectEeloo.EelooShockWave").GetField("lookedForDistortion", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            Host = new EelooHost(mods);
        }

        // Every line printed since the host started.
        public string[] All => Lines(0);

        // Runs the commands and returns the lines they printed.
        public string[] Do(params string[] commands)
        {
            mark = captured.GetStringBuilder().Length;
            foreach (string command in commands) Host.Execute(command);
            return Lines(mark);
        }

        string[] Lines(int from)
        {
            return captured.GetStringBuilder().ToString(from, captured.GetStringBuilder().Length - from)
                .Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0).ToArray();
        }

        // The editor craft of the jobs: the missile with its launcher under it.
        public static readonly string[] Craft = { "scene editor", "add projectPlutoSLAM", "add projectPlutoLaunchPad under projectPlutoSLAM" };

        public void Dispose() => Console.SetOut(saved);
    }
}
