using System;
using System.Collections.Generic;
using System.Reflection;

namespace ProjectEeloo
{
    /// <summary>
    /// An instance that Unity's serialiser never filled keeps its
    /// serialised List and one-dimensional array fields null. This fills
    /// each such null field with an empty one, as the serialiser would.
    /// </summary>
    public static class EelooSerializedFields
    {
        /// <param name="target">The instance to fill.</param>
        /// <param name="stopAt">The type to stop at, not looked in; normally MonoBehaviour.</param>
        /// <returns>How many fields were filled.</returns>
        public static int FillEmpty(object target, Type stopAt)
        {
            int filled = 0;
            // The walk runs from the instance's own type up through its bases. stopAt itself is
            // not looked in, and if it is not a base the walk goes on up to object. A null target
            // throws here.
            for (Type t = target.GetType(); t != null && t != stopAt; t = t.BaseType)
            {
                // DeclaredOnly lists each level's own fields, so each field is met once as the
                // loop climbs, base-class privates included.
                foreach (FieldInfo field in t.GetFields(
                    BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    // Fields that already hold a value are left as they are; only nulls are
                    // filled.
                    if (!Saved(field) || field.GetValue(target) != null)
                    {
                        continue;
                    }
                    Type ft = field.FieldType;
                    // Multidimensional arrays and every other type are left null and not counted.
                    if (ft.IsArray && ft.GetArrayRank() == 1)
                    {
                        field.SetValue(target, Array.CreateInstance(ft.GetElementType(), 0));
                    }
                    else if (ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>))
                    {
                        field.SetValue(target, Activator.CreateInstance(ft));
                    }
                    else
                    {
                        continue;
                    }
                    filled++;
                }
            }
            return filled;
        }

        /// <summary>
        /// Unity serialises public fields and [SerializeField] privates
        /// and skips [System.NonSerialized] fields, so those are what is
        /// checked here.
        /// </summary>
        static bool Saved(FieldInfo field)
        {
            if (field.IsNotSerialized)
            {
                return false;
            }
            if (field.IsPublic)
            {
                return true;
            }
            foreach (Attribute a in field.GetCustomAttributes(false))
            {
                // The attribute is matched by name, so this file needs no UnityEngine reference.
                if (a.GetType().Name == "SerializeField")
                {
                    return true;
                }
            }
            return false;
        }
    }
}
