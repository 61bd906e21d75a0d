// The host that plays the game's part for Project Eeloo: its start, `Host [--mods BDArmory,Waterfall,Clouds] [script.txt]`.
using System;
using System.Collections.Generic;
using System.IO;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var mods = new List<string>();
            string script = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--mods" && i + 1 < args.Length) mods.AddRange(args[++i].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
                else script = args[i];
            }
            if (script != null && !File.Exists(script))
            {
                Console.Error.WriteLine("no script " + script);
                return 1;
            }
            var host = new EelooHost(mods);
            using (TextReader input = script != null ? File.OpenText(script) : Console.In)
            {
                string line;
                while ((line = input.ReadLine()) != null) host.Execute(line);
            }
            return 0;
        }
    }
}
