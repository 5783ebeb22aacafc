/*
 * Exposes the FreeGhost plugin's controller, its private free-mode flag and its vanilla-sync
 * setting to the rest of the mod. Each accessor returns null or false when the plugin instance,
 * the field or the setting cannot be read.
 */
using System.Reflection;
using FreeGhost;

namespace RahFreeGhostCompat
{
    /// <summary>
    /// Access to FreeGhost runtime state.
    /// </summary>
    internal static class FreeGhostBridge
    {
        // FreeGhostController 的私有实例字段，表示自由飞是否开启。
        private static readonly FieldInfo FreeModeField = typeof(FreeGhostController)
            .GetField("_freeModeActive", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// True as soon as the plugin instance exists, even though the controller itself may still
        /// be null.
        /// </summary>
        internal static bool IsAvailable => FreeGhost.Plugin.Instance != null;

        internal static FreeGhostController Controller => FreeGhost.Plugin.Instance?.Controller;

        /// <summary>
        /// Reads the private field on every call, so the value follows the current controller
        /// state. A missing field gives null and therefore false.
        /// </summary>
        internal static bool IsFreeFlightActive
        {
            get
            {
                var controller = Controller;
                if (controller == null) return false;
                try
                {
                    var value = FreeModeField?.GetValue(controller);
                    return value is bool active && active;
                }
                catch
                {
                    return false;
                }
            }
        }

        // FreeGhost 自身的"同步到原版客户端"设置，读不到时视为关闭。
        internal static bool SyncToVanillaClients
        {
            get
            {
                try
                {
                    // Any null link in this chain, or an exception, gives false, and
                    // AliveSyncPatch then skips encoding.
                    return FreeGhost.Plugin.Instance?.Settings?.SyncToVanillaClients?.Value ?? false;
                }
                catch
                {
                    return false;
                }
            }
        }
    }
}
