/*
 * Holds the decision and input helpers that the Harmony patches call. CanStartGhostSession stands
 * in for FreeGhost's own session check: it combines the local-mode and enabled settings, read by
 * reflection, with either the death state or RAH manual spectating. The Fill methods overwrite the
 * CharacterInput that FreeGhost reads with raw key states, and TryResolvePingCarrier picks a
 * living, networked PointPinger to carry pings. All spectating checks go through RahBridge, so a
 * RAH member that cannot be found reads as not spectating.
 */
using System.Reflection;
using FreeGhost;
using UnityEngine;

namespace RahFreeGhostCompat
{
    /// <summary>
    /// Shared conditions and input helpers used by the patches.
    /// </summary>
    internal static class CompatLogic
    {
        // 读取 FreeGhost 的 capabilities.LocalMode 与 config.Enabled；读不到时按开启处理。
        private static readonly FieldInfo CapabilitiesField = typeof(FreeGhostController)
            .GetField("_capabilities", BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly FieldInfo ConfigField = typeof(FreeGhostController)
            .GetField("_config", BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly PropertyInfo LocalModeProperty = typeof(PatchCapabilities)
            .GetProperty("LocalMode");
        private static readonly PropertyInfo EnabledProperty = typeof(ModConfig)
            .GetProperty("Enabled");

        /// <summary>
        /// Takes the controller first because the transpiler swaps the instance call for this
        /// static one, and the stack already holds the controller and then the character. For
        /// example, alive and spectating with both settings on gives true, while dead but not fully
        /// passed out gives false even while spectating.
        /// </summary>
        internal static bool CanStartGhostSession(FreeGhostController controller, Character local)
        {
            var localMode = ReadLocalMode(controller);
            var enabled = ReadEnabled(controller);
            if (!localMode || !enabled || local == null || local.data == null) return false;

            // When dead, keep the native death path (fully passed out with a ghost).
            // Otherwise require an active RAH spectating session.
            if (local.data.dead) return local.data.fullyPassedOut && local.Ghost != null;
            return RahBridge.IsManualSpectating;
        }

        /// <summary>
        /// Does nothing unless manual spectating reads true. While it does, every call replaces
        /// what FreeGhost would have read with the live key states from RawInput.
        /// </summary>
        internal static void FillMovementInput(CharacterInput input)
        {
            if (input == null || !RahBridge.IsManualSpectating) return;
            input.movementInput = RawInput.Movement;
            input.jumpIsPressed = RawInput.JumpPressed;
            input.crouchIsPressed = RawInput.CrouchPressed;
            input.sprintIsPressed = RawInput.SprintPressed;
        }

        /// <summary>
        /// The toggle flags come from WasPressedThisFrame, so they are true only on the frame of
        /// the press.
        /// </summary>
        internal static void FillToggleInput(CharacterInput input)
        {
            if (input == null || !RahBridge.IsManualSpectating) return;
            input.sprintToggleWasPressed = RawInput.SprintTogglePressed;
            input.crouchToggleWasPressed = RawInput.CrouchTogglePressed;
        }

        /// <summary>
        /// A missing capabilities object, or an exception, counts as local mode on. A capabilities
        /// object whose LocalMode is missing or not a boolean counts as off.
        /// </summary>
        private static bool ReadLocalMode(FreeGhostController controller)
        {
            try
            {
                var capabilities = CapabilitiesField?.GetValue(controller);
                if (capabilities == null) return true;
                var value = LocalModeProperty?.GetValue(capabilities);
                return value is bool localMode && localMode;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// A missing config or entry, or an exception, counts as enabled. Only a readable Value
        /// that is not true disables.
        /// </summary>
        private static bool ReadEnabled(FreeGhostController controller)
        {
            try
            {
                var config = ConfigField?.GetValue(controller);
                if (config == null) return true;
                var enabled = EnabledProperty?.GetValue(config);
                if (enabled == null) return true;
                var value = enabled.GetType().GetProperty("Value")?.GetValue(enabled);
                return value is bool isEnabled && isEnabled;
            }
            catch
            {
                return true;
            }
        }

        // 存活手动观战时优先借用被观战的存活角色的 PointPinger；自己活着时用自己的；
        // 死亡时借用被观战的存活角色的。
        internal static bool TryResolvePingCarrier(PointPinger source, out PointPinger carrier)
        {
            carrier = null;
            if (source == null || source.character == null || source.character.data == null) return false;

            // First case: an alive local player who is spectating someone else alive borrows that
            // player's pinger. If that pinger is unusable, the code falls through to the next case
            // and uses the player's own pinger.
            if (RahBridge.IsManualSpectating && !source.character.data.dead
                && source.character == Character.localCharacter)
            {
                var watched = MainCameraMovement.specCharacter;
                if (watched != null && watched != source.character
                    && watched.data != null && !watched.data.dead)
                {
                    var watchedPinger = watched.GetComponent<PointPinger>();
                    if (IsLivingCarrier(watchedPinger))
                    {
                        carrier = watchedPinger;
                        return true;
                    }
                }
            }

            // Second case: any living source uses itself, and the result still depends on it
            // having a valid view.
            if (!source.character.data.dead)
            {
                carrier = source;
                return IsLivingCarrier(source);
            }

            // Third case: a dead source borrows the pinger of the spectated living character. It
            // fails when nobody is watched, when the watched character is the source itself, or
            // when the watched character is dead.
            var spectated = MainCameraMovement.specCharacter;
            if (spectated == null || spectated == source.character
                || spectated.data == null || spectated.data.dead) return false;

            var pinger = spectated.GetComponent<PointPinger>();
            if (!IsLivingCarrier(pinger)) return false;
            carrier = pinger;
            return true;
        }

        /// <summary>
        /// A carrier must belong to a living character and have a PhotonView with a positive
        /// ViewID.
        /// </summary>
        private static bool IsLivingCarrier(PointPinger pinger)
        {
            if (pinger == null || pinger.character == null || pinger.character.data == null
                || pinger.character.data.dead) return false;
            var view = pinger.GetComponent<Photon.Pun.PhotonView>();
            return view != null && view.ViewID > 0;
        }

        // 同时覆盖死亡观战与存活手动观战。
        internal static bool IsDeadOrSpectating(CharacterData data)
        {
            if (data == null) return false;
            return data.dead || RahBridge.IsManualSpectating;
        }
    }
}
