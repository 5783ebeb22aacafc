/*
 * Routes a ping made while dead or spectating through a living, networked PointPinger, chosen by
 * CompatLogic.TryResolvePingCarrier: without a carrier the ping is dropped, the pinger itself pings
 * as the game does, and another pinger sends the ping through its own PhotonView instead.
 */
using System.Reflection;
using HarmonyLib;

namespace RahFreeGhostCompat.Patches
{
    // 死亡或观战时，借用存活且联网的 PointPinger 发送标点。
    [HarmonyPatch(typeof(PointPinger), "DoPing")]
    internal static class PingCarrierPatch
    {
        private static readonly MethodInfo DoPing = AccessTools.Method(typeof(PointPinger), "DoPing");

        /// <summary>
        /// The carrier's own DoPing passes through this prefix again, where it is its own carrier.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(PointPinger __instance)
        {
            if (__instance.character == null || !CompatLogic.IsDeadOrSpectating(__instance.character.data)) return true;
            PointPinger carrier;
            if (!CompatLogic.TryResolvePingCarrier(__instance, out carrier)) return false;
            if (carrier == __instance) return true;
            DoPing.Invoke(carrier, null);
            return false;
        }
    }
}
