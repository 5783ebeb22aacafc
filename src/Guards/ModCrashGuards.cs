/*
 * Safety patches for known crashes of optional third-party mods. Each crash site is resolved by
 * name, since the mods are never referenced, and gets a Harmony finalizer through the plugin's own
 * Harmony instance, so OnDestroy's UnpatchSelf removes it too. The finalizer swallows the site's
 * exception, logs it once per site and lets the game go on. A site whose mod is not installed is
 * skipped, and with the switch off nothing is patched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace RahFreeGhostCompat.Guards
{
    // 已知会闪退的第三方模组的安全补丁；模组没装时跳过。
    internal static class ModCrashGuards
    {
        // 已知崩溃点：标签、类型名、方法名。
        private static readonly (string Label, string TypeName, string MethodName)[] Sites =
        {
            ("PeakTextChatCN ScrollRect", "PeakTextChatCN.ChatWindow", "LateUpdate"),
            ("CompassUI Camera.main", "CompassUI.CompassHud", "Update"),
        };

        /// <summary>
        /// Each site's state as Describe reports it, and the guarded methods with their labels.
        /// </summary>
        private static readonly Dictionary<string, string> States = new Dictionary<string, string>();
        private static readonly Dictionary<MethodBase, string> Guarded = new Dictionary<MethodBase, string>();
        private static readonly HashSet<string> Logged = new HashSet<string>();

        internal static void Install(Harmony harmony, bool enabled)
        {
            States.Clear();
            Guarded.Clear();
            Logged.Clear();
            var finalizer = new HarmonyMethod(AccessTools.Method(typeof(ModCrashGuards), nameof(Finalizer)));
            foreach (var site in Sites)
            {
                if (!enabled)
                {
                    States[site.Label] = "off";
                    continue;
                }
                var method = AccessTools.Method(AccessTools.TypeByName(site.TypeName), site.MethodName);
                if (method == null)
                {
                    States[site.Label] = "not installed";
                    continue;
                }
                harmony.Patch(method, finalizer: finalizer);
                Guarded[method] = site.Label;
                States[site.Label] = "guarded";
            }
        }

        internal static string Describe()
        {
            return string.Join(", ", Sites.Select(site => site.Label + "=" +
                (States.TryGetValue(site.Label, out var state) ? state : "off")));
        }

        /// <summary>
        /// Returning null swallows the exception; each site's first one is logged.
        /// </summary>
        private static Exception Finalizer(Exception __exception, MethodBase __originalMethod)
        {
            if (__exception == null) return null;
            Guarded.TryGetValue(__originalMethod, out var label);
            if (Logged.Add(label ?? __originalMethod.Name))
                Plugin.Log.LogWarning($"[diag] crash guard caught {label}: {__exception.Message}");
            return null;
        }
    }
}
