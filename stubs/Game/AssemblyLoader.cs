// Stand-in for the game's AssemblyLoader: the plug-in assemblies the game has loaded.
using System.Collections.Generic;
using System.Reflection;

public static class AssemblyLoader
{
    public class LoadedAssembly
    {
        public Assembly assembly;
        public string name;
    }

    public static readonly List<LoadedAssembly> loadedAssemblies = new List<LoadedAssembly>();

    // The host adds each plug-in it loads; an assembly already in the list is not added twice.
    public static LoadedAssembly Add(Assembly assembly)
    {
        LoadedAssembly known = loadedAssemblies.Find(a => a.assembly == assembly);
        if (known != null) return known;
        LoadedAssembly loaded = new LoadedAssembly { assembly = assembly, name = assembly.GetName().Name };
        loadedAssemblies.Add(loaded);
        return loaded;
    }
}
