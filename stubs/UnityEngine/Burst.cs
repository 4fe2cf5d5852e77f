// Stand-in for Unity's Burst compiler attribute (what 003 uses): a marker only; the code runs as
// plain managed code.
using System;

namespace Unity.Burst
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Struct)]
    public sealed class BurstCompileAttribute : Attribute { }
}
