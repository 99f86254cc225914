// Stand-in for the Unity engine: only the members the plugin calls.
using System;

namespace UnityEngine
{
    public class MonoBehaviour
    {
    }

    public static class Mathf
    {
        public static float Min(float a, float b)
        {
            return Math.Min(a, b);
        }

        public static float Floor(float f)
        {
            return (float)Math.Floor(f);
        }

        public static float Abs(float f)
        {
            return Math.Abs(f);
        }
    }
}
