// Stand-in for Jotunn's Entities and Extensions namespaces, which 004 names in using directives
// only: one small type each, so the namespaces exist.
namespace Jotunn.Entities
{
    /// <summary>A status effect registered through Jotunn.</summary>
    public partial class CustomStatusEffect
    {
        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference)
        {
            StatusEffect = statusEffect;
            FixReference = fixReference;
        }

        public StatusEffect StatusEffect { get; }
        public bool FixReference { get; set; }
    }
}

namespace Jotunn.Extensions
{
    public static partial class ObjectExtension
    {
        /// <summary>Unity's "destroyed equals null" as a real null.</summary>
        public static T OrNull<T>(this T obj) where T : UnityEngine.Object => obj ? obj : null;
    }
}
