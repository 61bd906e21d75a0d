// Stand-in for Unity's GUI, Event and Screen (UnityEngine): OnGUI drawing is recorded, not shown.
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Screen
    {
        public static int width { get; } = 1920;
        public static int height { get; } = 1080;
    }

    public enum EventType
    {
        Repaint = 7
    }

    public partial class Event
    {
        public EventType type;

        // Set by the frame loop while OnGUI runs.
        public static Event current { get; set; }
    }

    public static partial class GUI
    {
        public static Color color = Color.white;
        public static int depth;

        // One textured rectangle drawn in the last frame's OnGUI: its tint and depth.
        public sealed class Drawing
        {
            public Color color;
            public int depth;
        }

        // What OnGUI drew in the last frame.
        public static readonly List<Drawing> Drawn = new List<Drawing>();

        internal static void BeginFrame() { Drawn.Clear(); }

        public static void DrawTexture(Rect position, Texture image)
        {
            Drawn.Add(new Drawing { color = color, depth = depth });
        }
    }
}
