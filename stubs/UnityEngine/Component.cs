// Stand-in for Unity's Component and Behaviour (UnityEngine): what is attached to a GameObject.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Component : Object
    {
        internal GameObject m_GameObject;

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject.transform;

        /// <summary>
        /// A tag that is not defined simply compares unequal in this stub, whereas Unity reports an
        /// error for an undefined tag.
        /// </summary>
        public bool CompareTag(string tag) => m_GameObject.tag == tag;

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => m_GameObject.GetComponentsInChildren(includeInactive, result);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>();

        // Clears what a copy made by Instantiate must not share with its original.
        internal virtual void ResetCopy() { }
    }

    public partial class Behaviour : Component
    {
        bool m_Enabled = true;

        public bool enabled
        {
            get { return m_Enabled; }
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (this is MonoBehaviour b) b.Refresh();
            }
        }
    }
}
