// Stand-in for Unity's player loop (UnityEngine): the host drives frames and scene loads through this class.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static partial class StandInLoop
    {
        // The real (unscaled) length of one frame.
        public const float FrameSeconds = 0.02f;

        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<Object> pendingDestroy = new List<Object>();
        static float fixedBacklog;

        // The live game objects, in creation order.
        public static GameObject[] LiveObjects() => objects.ToArray();

        // One frame: physics steps, Update, LateUpdate, cameras, OnGUI, end of frame, then destruction.
        public static void RunFrame()
        {
            // Every frame lasts exactly FrameSeconds, unlike a Unity player, where the frame
            // length follows the time the frame really took.
            Time.BeginFrame(FrameSeconds);
            fixedBacklog += Time.deltaTime;
            while (Time.fixedDeltaTime > 0f && fixedBacklog >= Time.fixedDeltaTime * 0.9999f)
            {
                fixedBacklog -= Time.fixedDeltaTime;
                Time.BeginFixedStep();
                RunStarts();
                SendAll("FixedUpdate");
                Time.EndFixedStep();
            }
            if (fixedBacklog < 0f) fixedBacklog = 0f;

            RunStarts();
            SendAll("Update");
            ResumeCoroutines();
            SendAll("LateUpdate");
            AudioSource.Advance(Time.unscaledDeltaTime);

            foreach (Camera cam in Camera.allCameras)
            {
                Guard(() => Camera.onPreCull?.Invoke(cam), "Camera.onPreCull");
                Guard(() => Camera.onPostRender?.Invoke(cam), "Camera.onPostRender");
            }

            GUI.BeginFrame();
            // Each behaviour gets OnGUI once per frame with a Repaint event only, unlike Unity,
            // which also calls it for Layout and input events.
            Event.current = new Event { type = EventType.Repaint };
            SendAll("OnGUI");
            Event.current = null;

            DestroyPending();
        }

        // A scene change: every object not kept by DontDestroyOnLoad is destroyed.
        public static void LoadScene()
        {
            // The scene change takes effect at once here, unlike Unity's SceneManager.LoadScene,
            // which completes in the next frame.
            foreach (GameObject go in objects.ToArray())
                if (go.transform.m_Parent == null && !go.m_DontDestroyOnLoad && !go.m_Destroyed)
                    DestroyNow(go);
            DestroyPending();
        }

        // Forgets everything: every object is destroyed and time, input and callbacks start again.
        public static void Reset()
        {
            foreach (GameObject go in objects.ToArray())
                if (go.transform.m_Parent == null && !go.m_Destroyed) DestroyNow(go);
            DestroyPending();
            objects.Clear();
            behaviours.Clear();
            coroutines.Clear();
            fixedBacklog = 0f;
            Time.Reset();
            Input.Reset();
            Camera.onPreCull = null;
            Camera.onPostRender = null;
            RenderTexture.active = null;
            Event.current = null;
            GUI.Drawn.Clear();
            AudioSource.played.Clear();
            Random.InitState(0);
        }

        static void RunStarts()
        {
            foreach (MonoBehaviour b in behaviours.ToArray())
            {
                if (!b.m_On || b.m_Started || b.m_Destroyed) continue;
                b.m_Started = true;
                Send(b, "Start");
            }
        }

        static void SendAll(string message)
        {
            foreach (MonoBehaviour b in behaviours.ToArray())
                if (b.m_On && b.m_Started && !b.m_Destroyed) Send(b, message);
        }

        internal static void Send(MonoBehaviour b, string message)
        {
            MethodInfo m = Messages.Find(b.GetType(), message);
            if (m == null) return;
            try
            {
                m.Invoke(b, null);
            }
            catch (TargetInvocationException e)
            {
                Report(e.InnerException ?? e, b, message);
            }
        }

        // Unity logs an exception thrown by a script and goes on with the frame.
        internal static void Report(Exception e, Object source, string where)
        {
            string at = e.StackTrace == null ? "" : " at " + e.StackTrace.Split('\n')[0].Trim();
            Console.Out.WriteLine("[exception] " + e.GetType().Name + ": " + e.Message + " (" + source?.GetType().Name + "." + where + ")" + at);
        }

        static void Guard(Action action, string where)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Report(e, null, where);
            }
        }

        // Each coroutine goes on after Update, unless it ran already in this frame.
        static void ResumeCoroutines()
        {
            foreach (Coroutine co in coroutines.ToArray())
                if (!co.Done && co.steppedFrame < Time.frameCount) co.Step();
        }

        // Sends the activation messages to every behaviour under t after its active state changed.
        internal static void RefreshTree(Transform t)
        {
            foreach (Component c in t.gameObject.m_Components.ToArray())
                if (c is MonoBehaviour b) b.Refresh();
            foreach (Transform child in t.m_Children.ToArray()) RefreshTree(child);
        }

        static void DestroyPending()
        {
            while (pendingDestroy.Count > 0)
            {
                Object[] batch = pendingDestroy.ToArray();
                pendingDestroy.Clear();
                foreach (Object o in batch)
                    if (!o.m_Destroyed) DestroyNow(o);
            }
        }

        internal static void DestroyNow(Object o)
        {
            if (o is GameObject go)
            {
                var all = new List<GameObject>();
                Gather(go.transform, all);
                // Every behaviour is switched off before any is destroyed.
                foreach (GameObject g in all)
                    foreach (Component c in g.m_Components.ToArray())
                        if (c is MonoBehaviour b && b.m_On)
                        {
                            b.m_On = false;
                            Send(b, "OnDisable");
                        }
                foreach (GameObject g in all)
                    foreach (Component c in g.m_Components.ToArray())
                        DestroyComponent(c);
                Transform t = go.transform;
                if (t.m_Parent != null) t.m_Parent.m_Children.Remove(t);
                t.m_Parent = null;
                foreach (GameObject g in all)
                {
                    g.m_Destroyed = true;
                    objects.Remove(g);
                }
            }
            else if (o is Transform)
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
            else if (o is Component c)
            {
                if (c is MonoBehaviour b && b.m_On)
                {
                    b.m_On = false;
                    Send(b, "OnDisable");
                }
                DestroyComponent(c);
                c.m_GameObject.m_Components.Remove(c);
            }
            else
                o.m_Destroyed = true;
        }

        static void Gather(Transform t, List<GameObject> all)
        {
            all.Add(t.gameObject);
            foreach (Transform child in t.m_Children) Gather(child, all);
        }

        static void DestroyComponent(Component c)
        {
            if (c.m_Destroyed) return;
            if (c is MonoBehaviour b)
            {
                b.StopAllCoroutines();
                if (b.m_Awoken) Send(b, "OnDestroy");
                behaviours.Remove(b);
            }
            c.m_Destroyed = true;
        }
    }
}
