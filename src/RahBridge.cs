/*
 * Reads and resets the RAH plugin's static spectating state and its show-ghost config through
 * reflection. Type and member lookups run once in the static initializers, and any of them may
 * come back null, in which case every accessor falls back to false instead of throwing.
 * IsManualSpectating reads through the property getter, which the RahGate postfix also wraps,
 * while ForceDisable writes the underlying field directly.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace RahFreeGhostCompat
{
    /// <summary>
    /// Reflective bridge to RemoteAliveHelper's static spectating state and config.
    /// </summary>
    internal static class RahBridge
    {
        private static readonly Type PluginType = AccessTools.TypeByName("RemoteAliveHelper.Plugin");
        private static readonly PropertyInfo SpectatingProperty = PluginType?.GetProperty("IsManualSpectating",
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);

        // 优先取显式字段，找不到时退回自动属性的后备字段。
        private static readonly FieldInfo SpectatingField = PluginType?.GetField("isManualSpectating",
                BindingFlags.NonPublic | BindingFlags.Static)
            ?? PluginType?.GetField("<IsManualSpectating>k__BackingField",
                BindingFlags.NonPublic | BindingFlags.Static);
        private static readonly PropertyInfo ShowGhostProperty = AccessTools.TypeByName("RemoteAliveHelper.PluginConfig")?
            .GetProperty("ShowGhostConfig", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);

        /// <summary>
        /// Only the property is checked here; the field used by ForceDisable may still be missing.
        /// </summary>
        internal static bool IsAvailable => SpectatingProperty != null;

        /// <summary>
        /// ShowGhostConfig is read as an object whose Value property is looked up by name. Anything
        /// other than a boolean true, including a missing property or an exception, gives false.
        /// </summary>
        internal static bool ShowGhostEnabled
        {
            get
            {
                try
                {
                    var config = ShowGhostProperty?.GetValue(null);
                    if (config == null) return false;
                    var value = config.GetType().GetProperty("Value")?.GetValue(config);
                    return value is bool enabled && enabled;
                }
                catch
                {
                    return false;
                }
            }
        }

        internal static bool IsManualSpectating
        {
            get
            {
                try
                {
                    // Invoking the getter runs its Harmony postfix, so callers receive the value
                    // after RahSpectatingGetterPatch has clamped it.
                    var value = SpectatingProperty?.GetValue(null);
                    return value is bool spectating && spectating;
                }
                catch
                {
                    return false;
                }
            }
        }

        // 直接把 RAH 的静态观战字段复位为 false。
        internal static void ForceDisable()
        {
            // Does nothing when neither field name was found, and exceptions from SetValue are
            // swallowed.
            try { SpectatingField?.SetValue(null, false); }
            catch { }
        }
    }
}
