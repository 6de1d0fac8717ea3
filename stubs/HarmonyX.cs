// Stand-in for HarmonyX, the Harmony that BepInEx ships, which no registry serves. It declares the
// HarmonyX members the plugin and the tests call and hands the patching on to the real Lib.Harmony
// package, referenced under the alias LibHarmony.
extern alias LibHarmony;

using System;
using System.Reflection;
using Lib = LibHarmony::HarmonyLib;

namespace HarmonyLib
{
    [AttributeUsage(AttributeTargets.Class)]
    public class HarmonyPatch : Attribute
    {
        public Type declaringType;
        public string methodName;

        public HarmonyPatch(Type declaringType, string methodName)
        {
            this.declaringType = declaringType;
            this.methodName = methodName;
        }
    }

    public class Harmony
    {
        private readonly Lib.Harmony harmony;

        public Harmony(string id)
        {
            harmony = new Lib.Harmony(id);
        }

        /// <summary>
        /// Patches the method the class's [HarmonyPatch] names with the class's Prefix and Postfix.
        /// </summary>
        public static Harmony CreateAndPatchAll(Type type, string harmonyInstanceId = null)
        {
            Harmony instance = new Harmony(harmonyInstanceId ?? $"harmony-auto-{Guid.NewGuid()}");
            HarmonyPatch target = type.GetCustomAttribute<HarmonyPatch>();
            MethodInfo original = Lib.AccessTools.Method(target.declaringType, target.methodName);
            if (original == null) throw new MissingMethodException(target.declaringType.FullName, target.methodName);
            MethodInfo prefix = Lib.AccessTools.Method(type, "Prefix");
            MethodInfo postfix = Lib.AccessTools.Method(type, "Postfix");
            instance.harmony.Patch(original, prefix == null ? null : new Lib.HarmonyMethod(prefix), postfix == null ? null : new Lib.HarmonyMethod(postfix));
            return instance;
        }

        /// <summary>
        /// Removes the patches of the given owner, or every patch when harmonyID is null.
        /// </summary>
        public void UnpatchAll(string harmonyID = null)
        {
            harmony.UnpatchAll(harmonyID);
        }
    }

    public class Traverse
    {
        private readonly Lib.Traverse traverse;

        private Traverse(Lib.Traverse traverse)
        {
            this.traverse = traverse;
        }

        public static Traverse Create(object root) => new Traverse(Lib.Traverse.Create(root));

        public Traverse Field(string name) => new Traverse(traverse.Field(name));

        public T GetValue<T>() => traverse.GetValue<T>();
    }
}
