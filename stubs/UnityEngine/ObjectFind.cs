// Stand-in for the Unity 2022 object search (Object.FindObjectsByType and its sort mode), the
// DefaultExecutionOrder attribute, and Vector3 as IFormattable (003 formats positions as {v:F0}).
using System;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }

    public partial class Object
    {
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            T[] found = FindObjectsOfType<T>();
            if (sortMode == FindObjectsSortMode.InstanceID) Array.Sort(found, (a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
            return found;
        }
    }

    /// <summary>Where a MonoBehaviour's messages run relative to others (lower first).</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed partial class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    public partial struct Vector3 : IFormattable
    {
        public string ToString(string format, IFormatProvider formatProvider) => format == null ? ToString() : ToString(format);
    }
}
