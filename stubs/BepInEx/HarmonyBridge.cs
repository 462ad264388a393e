// Stand-in for HarmonyX's Harmony.PatchAll(Type) (only Lib.Harmony is served here): patches one class through Lib.Harmony.
using System;

namespace HarmonyLib
{
    public static partial class HarmonyBridge
    {
        /// <summary>Applies every patch in the class: class-level targets, method-level targets (several per class,
        /// each with its own [HarmonyPatch] and [HarmonyPrefix]/[HarmonyPostfix]/[HarmonyTranspiler]/[HarmonyFinalizer]
        /// or a Prefix/Postfix/... name), both merged, TargetMethod(s) and Prepare. A missing target throws.</summary>
        public static void PatchAll(this Harmony harmony, Type type)
        {
            if (harmony == null) throw new ArgumentNullException(nameof(harmony));
            if (type == null) throw new ArgumentNullException(nameof(type));
            // Lib.Harmony 2.4's class processor already handles unannotated classes whose methods carry their
            // own targets, and merges class-level with method-level attributes.
            harmony.CreateClassProcessor(type).Patch();
        }
    }
}
