/*
 * Mod entry point that RimWorld builds at load time: it keeps itself in the static instance field,
 * applies every Harmony patch in this assembly, and logs that patching is done.
 */
using HarmonyLib;
using Verse;

namespace RememberedWanderers
{
    public class RememberedWanderersMod : Mod
    {
        public static RememberedWanderersMod instance;

        public RememberedWanderersMod(ModContentPack content) : base(content)
        {
            instance = this;
            var harmony = new Harmony("YourName.RememberedWanderers");
            harmony.PatchAll();
            Log.Message("[RememberedWanderers] 모드 로드 완료 - Harmony 패치 적용됨");
        }
    }
}
