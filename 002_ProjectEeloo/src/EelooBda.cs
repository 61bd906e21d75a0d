using System;
using System.Reflection;
using UnityEngine;

namespace ProjectEeloo
{
    // BDArmory's weapon manager and team, as much of them as the mod uses.
    // Everything is reached by name and reflection, so nothing here needs
    // BDArmory to be installed.

    internal static class EelooBda
    {
        /// <summary>
        /// The module name looked up in a part's module list and used when adding the module.
        /// </summary>
        private const string ManagerName = "MissileFire";

        // Found once and kept: BDArmory is not installed or removed during a
        // game session.
        private static bool? installed;

        /// <summary>
        /// Set on first read by scanning loaded assembly names for "BDArmory".
        /// </summary>
        internal static bool Installed
        {
            get
            {
                if (!installed.HasValue)
                {
                    installed = false;
                    foreach (AssemblyLoader.LoadedAssembly assembly in AssemblyLoader.loadedAssemblies)
                        if (assembly.name == "BDArmory") installed = true;
                }
                return installed.Value;
            }
        }

        // The BDArmory weapon manager carried on a ship; found by name, so
        // there is no need for a reference to BDArmory.
        internal static PartModule ManagerOn(Vessel vessel)
        {
            if (vessel == null) return null;
            // Returns the first part carrying the manager, or null if there is no vessel or no
            // such part.
            foreach (Part part in vessel.parts)
                if (part != null && part.Modules.Contains(ManagerName))
                    return part.Modules[ManagerName];
            return null;
        }

        // A BDArmory weapon manager added to a part in flight.
        internal static PartModule Attach(Part part)
        {
            try
            {
                ConfigNode node = new ConfigNode("MODULE");
                node.AddValue("name", ManagerName);
                PartModule module = part.AddModule(node, true);
                if (module == null)
                {
                    Debug.Log("[ProjectPluto] BDArmory is installed but its weapon manager could not be added.");
                    return null;
                }
                // Fields the config does not set would be left null where
                // BDArmory expects them filled.
                EelooSerializedFields.FillEmpty(module, typeof(PartModule));
                // The part is already in flight, so the start calls it would have had are made
                // here, in their usual order.
                module.OnStart(PartModule.StartState.Flying);
                module.OnStartFinished(PartModule.StartState.Flying);
                // Lets other code see the new module on the vessel.
                GameEvents.onVesselWasModified.Fire(part.vessel);
                Debug.Log("[ProjectPluto] BDArmory weapon manager added to the missile.");
                return module;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[ProjectPluto] Could not add BDArmory's weapon manager: " + e.Message);
                return null;
            }
        }

        internal static bool SetTeam(PartModule manager, string name)
        {
            try
            {
                Type managerType = manager.GetType();
                // The property type is taken as the team type. This needs a static Get(string) on
                // that type and SetTeam taking it on the manager. If either is missing, nothing
                // changes and false is returned.
                PropertyInfo teamProp = managerType.GetProperty("Team");
                Type teamType = teamProp == null ? null : teamProp.PropertyType;
                MethodInfo getTeam = teamType == null ? null : teamType.GetMethod(
                    "Get", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string) }, null);
                MethodInfo setTeam = teamType == null ? null : managerType.GetMethod("SetTeam", new[] { teamType });
                if (getTeam == null || setTeam == null)
                {
                    Debug.LogWarning("[ProjectPluto] This BDArmory version has no team methods the mod knows: set the missile's team with its weapon manager's Team button.");
                    return false;
                }
                object team = getTeam.Invoke(null, new object[] { name });
                setTeam.Invoke(manager, new object[] { team });
                Debug.Log("[ProjectPluto] The missile is on BDArmory team " + name + ".");
                return true;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[ProjectPluto] Could not set the missile's BDArmory team: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Reads the team's public Name field. Null on any failure or when there is no team.
        /// </summary>
        internal static string TeamOf(PartModule manager)
        {
            try
            {
                PropertyInfo teamProp = manager.GetType().GetProperty("Team");
                object team = teamProp == null ? null : teamProp.GetValue(manager, null);
                if (team == null) return null;
                FieldInfo nameField = team.GetType().GetField("Name");
                return nameField == null ? null : nameField.GetValue(team) as string;
            }
            catch (Exception) { return null; }
        }
    }
}
