// Stand-in for Unity's Time (UnityEngine): frame and physics clocks advanced by StandInLoop.
namespace UnityEngine
{
    public static partial class Time
    {
        static float frameTime, frameDelta, fixedTimeNow;
        static bool inFixedStep;

        public static float timeScale = 1f;
        public static float fixedDeltaTime = 0.02f;

        // Inside FixedUpdate these read the physics clock, as in Unity.
        public static float time => inFixedStep ? fixedTimeNow : frameTime;
        public static float deltaTime => inFixedStep ? fixedDeltaTime : frameDelta;
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        // The host's frames are the clock, so real time advances with them.
        public static float realtimeSinceStartup { get; private set; }
        public static int frameCount { get; private set; }

        internal static void BeginFrame(float seconds)
        {
            frameCount++;
            unscaledDeltaTime = seconds;
            unscaledTime += seconds;
            realtimeSinceStartup += seconds;
            frameDelta = seconds * timeScale;
            frameTime += frameDelta;
        }

        internal static void BeginFixedStep()
        {
            fixedTimeNow += fixedDeltaTime;
            inFixedStep = true;
        }

        internal static void EndFixedStep() { inFixedStep = false; }

        internal static void Reset()
        {
            frameTime = frameDelta = fixedTimeNow = 0f;
            inFixedStep = false;
            timeScale = 1f;
            fixedDeltaTime = 0.02f;
            unscaledTime = unscaledDeltaTime = realtimeSinceStartup = 0f;
            frameCount = 0;
        }
    }
}
