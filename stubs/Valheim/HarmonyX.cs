// Stand-in for the one HarmonyX call that Lib.Harmony lacks: PatchAll(Type) patches the one annotated class.
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
