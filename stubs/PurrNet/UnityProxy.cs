// Replacement for PurrNet's UnityProxy: the engine's Destroy and Instantiate.
using UnityEngine;

namespace PurrNet
{
    /// <summary>
    /// Calls Unity's Object.Destroy and Object.Instantiate directly with the same arguments.
    /// </summary>
    public static class UnityProxy
    {
        public static void Destroy(Object obj) => Object.Destroy(obj);
        public static void Destroy(Object obj, float t) => Object.Destroy(obj, t);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Object.Instantiate(original, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => Object.Instantiate(original, position, rotation, parent);
    }
}
