// Stand-in for Unity's Input (UnityEngine): mouse state that the host sets between frames.
namespace UnityEngine
{
    public static partial class Input
    {
        static readonly bool[] held = new bool[3];
        static readonly int[] downFrame = { -1, -1, -1 };
        static readonly int[] upFrame = { -1, -1, -1 };

        // Screen pixels, origin at the bottom left.
        public static Vector3 mousePosition { get; set; }

        // The host moves the mouse and presses or releases a button; the Down/Up edge shows in the next frame.
        public static void SetMouse(int button, bool down, Vector3 position)
        {
            mousePosition = position;
            if (held[button] == down) return;
            held[button] = down;
            if (down) downFrame[button] = Time.frameCount + 1;
            else upFrame[button] = Time.frameCount + 1;
        }

        public static bool GetMouseButton(int button) => held[button];
        public static bool GetMouseButtonDown(int button) => downFrame[button] == Time.frameCount;
        public static bool GetMouseButtonUp(int button) => upFrame[button] == Time.frameCount;

        internal static void Reset()
        {
            for (int i = 0; i < held.Length; i++)
            {
                held[i] = false;
                downFrame[i] = upFrame[i] = -1;
            }
            mousePosition = Vector3.zero;
        }
    }
}
