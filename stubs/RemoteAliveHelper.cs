/*
 * Stand-in for the RemoteAliveHelper mod (RAH), which can't be had here: a small working
 * replacement holding only the members that the plugin, the other stand-ins and the example call.
 * While IsManualSpectating is on, a living player's camera spectates: a prefix on the game's
 * MainCameraMovement.LateUpdate calls Spectate() instead.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace RemoteAliveHelper
{
    [BepInPlugin("com.github.LengSword.RemoteAliveHelper", "RemoteAliveHelper", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        private Harmony _harmony;

        public static bool IsManualSpectating { get; set; }

        private void Awake()
        {
            PluginConfig.ShowGhostConfig = Config.Bind("General", "Show Ghost", true,
                "Spawn a ghost where a spectating player looks from.");
            _harmony = new Harmony("com.github.LengSword.RemoteAliveHelper");
            _harmony.Patch(AccessTools.Method(typeof(MainCameraMovement), "LateUpdate"),
                prefix: new HarmonyMethod(typeof(Plugin), nameof(LateUpdatePrefix)));
        }

        private void OnDestroy() { _harmony.UnpatchSelf(); }

        private static bool LateUpdatePrefix(MainCameraMovement __instance)
        {
            if (!IsManualSpectating) return true;
            __instance.Spectate();
            return false;
        }
    }

    public static class PluginConfig
    {
        public static ConfigEntry<bool> ShowGhostConfig { get; set; }
    }
}
