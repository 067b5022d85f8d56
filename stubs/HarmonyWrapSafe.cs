// Stand-in for the HarmonyWrapSafe attribute that the loader's own Harmony build adds. NuGet's
// Lib.Harmony, which does the patching here, does not know it and so does not wrap the patch in a
// try/catch.
using System;

namespace HarmonyLib
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class HarmonyWrapSafe : Attribute
    {
    }
}
