// Stand-in for Unity's Object (UnityEngine): names, "a destroyed object equals null", Destroy, Instantiate and object lookup.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public partial class Object
    {
        string m_Name = "";
        // Set once the object is really destroyed; from then on it compares equal to null.
        internal bool m_Destroyed;
        internal bool m_DestroyPending;

        public string name
        {
            get { return this is Component c && !ReferenceEquals(c.m_GameObject, null) ? c.m_GameObject.m_Name : m_Name; }
            set
            {
                if (this is Component c && !ReferenceEquals(c.m_GameObject, null)) c.m_GameObject.m_Name = value;
                else m_Name = value ?? "";
            }
        }

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_Destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other)
        {
            if (other == null) return m_Destroyed;
            Object o = other as Object;
            return !ReferenceEquals(o, null) && this == o;
        }

        public override int GetHashCode() => base.GetHashCode();

        public override string ToString() => name + " (" + GetType().FullName + ")";

        // Destroyed at the end of the frame, after the frame's last messages, as Unity does.
        public static void Destroy(Object obj)
        {
            if (IsNull(obj) || obj.m_DestroyPending) return;
            obj.m_DestroyPending = true;
            StandInLoop.pendingDestroy.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj)) return;
            StandInLoop.DestroyNow(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            // A child object marks its root here with no message, unlike Unity, which logs a
            // warning that DontDestroyOnLoad works only for root objects.
            if (!IsNull(go)) go.transform.root.gameObject.m_DontDestroyOnLoad = true;
        }

        // Components of type T on active objects, in creation order.
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in StandInLoop.objects)
            {
                if (!go.activeInHierarchy) continue;
                if (go is T g) found.Add(g);
                foreach (Component c in go.m_Components)
                    if (c is T t) found.Add(t);
            }
            return found.ToArray();
        }

        internal Object ShallowCopy()
        {
            Object copy = (Object)MemberwiseClone();
            copy.m_Destroyed = false;
            copy.m_DestroyPending = false;
            return copy;
        }

        // An asset (mesh, material, texture) copies itself; the copy owns its own data.
        internal virtual Object Duplicate() => ShallowCopy();

        public static T Instantiate<T>(T original) where T : Object
        {
            if (original is GameObject || original is Component)
            {
                Transform source = original is GameObject g ? g.transform : ((Component)(Object)original).transform;
                return Clone(original, source.position, source.rotation);
            }
            Object copy = original.Duplicate();
            copy.name = original.name + "(Clone)";
            return (T)copy;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            if (!(original is GameObject) && !(original is Component))
                return Instantiate(original);
            return Clone(original, position, rotation);
        }

        // Copies the whole hierarchy of original: each game object and each component is copied
        // field by field, and references to objects inside the hierarchy are pointed at the copies.
        static T Clone<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject rootSource = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>(ReferenceComparer.Instance);
            var copies = new List<Component>();
            GameObject root = CloneTree(rootSource, null, map, copies);
            root.name = rootSource.name + "(Clone)";
            foreach (Component c in copies) Remap(c, map);
            Vector3 scale = rootSource.transform.lossyScale;
            root.transform.localScale = scale;
            root.transform.SetPositionAndRotation(position, rotation);
            foreach (Component c in copies)
                if (c is MonoBehaviour b) b.Refresh();
            return (T)map[original];
        }

        static GameObject CloneTree(GameObject source, Transform parent, Dictionary<Object, Object> map, List<Component> copies)
        {
            GameObject copy = (GameObject)source.ShallowCopy();
            copy.m_Components = new List<Component>();
            copy.m_DontDestroyOnLoad = false;
            map[source] = copy;
            StandInLoop.objects.Add(copy);
            foreach (Component c in source.m_Components)
            {
                // MemberwiseClone copies every field of the component, private and non-serialized
                // ones included, unlike Unity, which copies only serialized fields and leaves the
                // others at their initial values.
                Component cc = (Component)c.ShallowCopy();
                cc.m_GameObject = copy;
                cc.ResetCopy();
                map[c] = cc;
                copy.m_Components.Add(cc);
                copies.Add(cc);
                if (cc is MonoBehaviour b) StandInLoop.behaviours.Add(b);
            }
            Transform t = copy.transform;
            t.m_Parent = parent;
            if (parent != null) parent.m_Children.Add(t);
            foreach (Transform child in source.transform.m_Children)
                CloneTree(child.gameObject, t, map, copies);
            return copy;
        }

        static void Remap(Component c, Dictionary<Object, Object> map)
        {
            for (Type type = c.GetType(); type != null && type != typeof(Object); type = type.BaseType)
            {
                foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly && f.DeclaringType.Assembly == typeof(Object).Assembly) continue;
                    if (f.DeclaringType == typeof(Component) || f.DeclaringType == typeof(Transform)) continue;
                    object value = f.GetValue(c);
                    if (value is Object o)
                    {
                        if (map.TryGetValue(o, out Object mapped)) f.SetValue(c, mapped);
                    }
                    else if (value is Array array && typeof(Object).IsAssignableFrom(array.GetType().GetElementType()))
                    {
                        Array copy = (Array)array.Clone();
                        for (int i = 0; i < copy.Length; i++)
                            if (copy.GetValue(i) is Object e && map.TryGetValue(e, out Object me)) copy.SetValue(me, i);
                        f.SetValue(c, copy);
                    }
                    else if (value is IList list && value.GetType().IsGenericType
                             && value.GetType().GetGenericTypeDefinition() == typeof(List<>)
                             && typeof(Object).IsAssignableFrom(value.GetType().GetGenericArguments()[0]))
                    {
                        IList copy = (IList)Activator.CreateInstance(value.GetType());
                        foreach (object e in list)
                            copy.Add(e is Object eo && map.TryGetValue(eo, out Object me) ? me : e);
                        f.SetValue(c, copy);
                    }
                }
            }
        }

        sealed class ReferenceComparer : IEqualityComparer<Object>
        {
            internal static readonly ReferenceComparer Instance = new ReferenceComparer();
            public bool Equals(Object a, Object b) => ReferenceEquals(a, b);
            public int GetHashCode(Object o) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
        }
    }
}
