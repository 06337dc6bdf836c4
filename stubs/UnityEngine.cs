// Stand-in for UnityEngine, which no registry serves here: only Time.frameCount, which the host
// (the example or a test) advances as Unity does once a frame.
namespace UnityEngine
{
    public static class Time
    {
        public static int frameCount { get; set; }
    }
}
