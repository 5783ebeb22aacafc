/*
 * Harmony patches that let FreeGhost's flight run for a living player in RAH manual spectating.
 * The RAH getter postfix limits spectating to a living local character, and every other patch
 * reads that value through RahBridge. That one gate decides whether FreeGhost's Update and
 * lifecycle tick are skipped, whether the session check passes, and whether raw keys are written
 * into CharacterInput. It also decides whether a ghost is spawned when spectating oneself and
 * whether the free position is encoded into outgoing sync data.
 */
using System.Collections.Generic;
using FreeGhost;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace RahFreeGhostCompat.Patches
{
    // 本地角色不存在或已死亡时，RAH 的手动观战视为关闭，并复位其静态字段。
    [HarmonyPatch(typeof(RemoteAliveHelper.Plugin), nameof(RemoteAliveHelper.Plugin.IsManualSpectating), MethodType.Getter)]
    internal static class RahSpectatingGetterPatch
    {
        /// <summary>
        /// Only ever turns true into false. When the local character is missing or dead, it also
        /// writes false into RAH's own field so the stored state matches the returned value.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(ref bool __result)
        {
            if (!__result) return;
            var local = Character.localCharacter;
            if (local == null || local.data == null || local.data.dead)
            {
                __result = false;
                RahBridge.ForceDisable();
            }
        }
    }

    // 把 AfterVanillaSpectate 里对 CanStartGhostSession 的调用换成 CompatLogic 的版本。
    [HarmonyPatch(typeof(FreeGhostController), "AfterVanillaSpectate")]
    internal static class AfterVanillaSpectateTranspiler
    {
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // Swaps every call to the instance CanStartGhostSession for the static CompatLogic
            // one, which takes the controller and character already on the stack as its two
            // parameters. Labels and exception blocks move to the new call so that branches into
            // the call site still land on it. If either method cannot be found, the IL passes
            // through unchanged.
            var original = AccessTools.Method(typeof(FreeGhostController), "CanStartGhostSession");
            var replacement = AccessTools.Method(typeof(CompatLogic), nameof(CompatLogic.CanStartGhostSession));
            foreach (var instruction in instructions)
            {
                if (original != null && replacement != null && instruction.Calls(original))
                {
                    var replacementCall = new CodeInstruction(System.Reflection.Emit.OpCodes.Call, replacement);
                    replacementCall.MoveLabelsFrom(instruction);
                    replacementCall.MoveBlocksFrom(instruction);
                    yield return replacementCall;
                }
                else
                {
                    yield return instruction;
                }
            }
        }
    }

    // RAH 手动观战且角色存活时，允许开始幽灵会话。
    [HarmonyPatch(typeof(FreeGhostController), "CanStartGhostSession")]
    internal static class CanStartGhostSessionPatch
    {
        /// <summary>
        /// Only widens a false result to true, never revoking a true one, and only for a living
        /// character argument.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(Character __0, ref bool __result)
        {
            if (__result) return;
            if (!RahBridge.IsManualSpectating) return;
            var local = __0;
            if (local == null || local.data == null || local.data.dead) return;
            __result = true;
        }
    }

    // 手动观战期间跳过 FreeGhost 插件的 Update。
    [HarmonyPatch(typeof(FreeGhost.Plugin), "Update")]
    internal static class FreeGhostUpdatePatch
    {
        /// <summary>
        /// Returning false skips the original Update for as long as manual spectating reads true.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix() => !RahBridge.IsManualSpectating;
    }

    // 手动观战期间跳过 FreeGhost 的生命周期更新。
    [HarmonyPatch(typeof(FreeGhostController), "TickLifecycle")]
    internal static class TickLifecyclePatch
    {
        /// <summary>
        /// Returning false skips the lifecycle tick on every frame that manual spectating reads
        /// true; once it ends, the original runs again.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix() => !RahBridge.IsManualSpectating;
    }

    // 在 ApplyMovement 开头插入 CompatLogic.FillMovementInput，用原始按键填充输入。
    [HarmonyPatch(typeof(FreeGhostController), "ApplyMovement")]
    internal static class ApplyMovementTranspiler
    {
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // Prepends a load of argument index 1 and a call to FillMovementInput, so the fill
            // runs before any original instruction. If the helper is missing, the IL is returned
            // as it was.
            var helper = AccessTools.Method(typeof(CompatLogic), nameof(CompatLogic.FillMovementInput));
            if (helper == null) return instructions;
            var result = new List<CodeInstruction>(instructions);
            result.InsertRange(0, new[]
            {
                new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_1),
                new CodeInstruction(System.Reflection.Emit.OpCodes.Call, helper),
            });
            return result;
        }
    }

    // 手动观战存活时，在 ApplyMovement 之前用原始按键填充输入。
    [HarmonyPatch(typeof(FreeGhostController), "ApplyMovement")]
    internal static class ApplyMovementPatch
    {
        /// <summary>
        /// Fills the CharacterInput passed as the method's second parameter before the original
        /// body runs.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(CharacterInput __1)
        {
            CompatLogic.FillMovementInput(__1);
        }
    }

    // 在 HandleToggleInputs 开头插入 CompatLogic.FillToggleInput。
    [HarmonyPatch(typeof(FreeGhostController), "HandleToggleInputs")]
    internal static class HandleToggleInputsTranspiler
    {
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // Prepends a load of argument index 0 and a call to FillToggleInput ahead of the
            // original body. If the helper is missing, the IL is left unchanged.
            var helper = AccessTools.Method(typeof(CompatLogic), nameof(CompatLogic.FillToggleInput));
            if (helper == null) return instructions;
            var result = new List<CodeInstruction>(instructions);
            result.InsertRange(0, new[]
            {
                new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0),
                new CodeInstruction(System.Reflection.Emit.OpCodes.Call, helper),
            });
            return result;
        }
    }

    /// <summary>
    /// While spectating, writes the raw toggle presses into the CharacterInput passed as the first
    /// parameter; a null input is skipped.
    /// </summary>
    [HarmonyPatch(typeof(FreeGhostController), "HandleToggleInputs")]
    internal static class HandleToggleInputsPatch
    {
        [HarmonyPrefix]
        private static void Prefix(CharacterInput __0)
        {
            if (!RahBridge.IsManualSpectating || __0 == null) return;
            __0.sprintToggleWasPressed = RawInput.SprintTogglePressed;
            __0.crouchToggleWasPressed = RawInput.CrouchTogglePressed;
        }
    }

    // 幽灵为空时跳过 ApplyGhostTransform。
    [HarmonyPatch(typeof(FreeGhostController), "ApplyGhostTransform")]
    internal static class ApplyGhostTransformPatch
    {
        /// <summary>
        /// Returning false for a null ghost skips the original, so nothing is transformed until a
        /// ghost exists.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(PlayerGhost __0) => __0 != null;
    }

    // 存活时手动观战自己，原版不会为自己生成幽灵；RAH 开启显示幽灵时在这里补生成一个。
    [HarmonyPatch(typeof(MainCameraMovement), nameof(MainCameraMovement.Spectate))]
    internal static class SelfSpectateGhostPatch
    {
        /// <summary>
        /// Runs after the vanilla Spectate. It spawns only when spectating alive with the camera on
        /// the local character itself, no ghost yet, and RAH's show-ghost option on; the Ghost
        /// check limits this to one spawn per ghost.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Low)]
        private static void Postfix()
        {
            if (!RahBridge.IsManualSpectating) return;
            var local = Character.localCharacter;
            if (local == null || local.data == null || local.data.dead) return;
            if (local.Ghost != null) return;
            if (MainCameraMovement.specCharacter != local) return;
            if (!RahBridge.ShowGhostEnabled) return;
            try
            {
                // The ghost is network-instantiated and then initialized through a buffered RPC to
                // all clients, so players who join later also receive the init, with the local
                // view passed as both view arguments. Any failure is logged and swallowed.
                var obj = PhotonNetwork.Instantiate("PlayerGhost", UnityEngine.Vector3.zero,
                    UnityEngine.Quaternion.identity, 0);
                obj.GetComponent<PlayerGhost>().m_view.RPC("RPCA_InitGhost", RpcTarget.AllBuffered,
                    local.refs.view, local.refs.view);
                Plugin.Log.LogInfo("[diag] self-spectate ghost spawned.");
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"[diag] self-spectate ghost spawn failed: {e.Message}");
            }
        }
    }

    // 存活手动观战 + 自由飞时，把自由飞位置编码进本机角色的同步数据，让其他客户端可见。
    [HarmonyPatch(typeof(CharacterSyncer), nameof(CharacterSyncer.GetDataToWrite))]
    internal static class AliveSyncPatch
    {
        /// <summary>
        /// Runs after the vanilla syncer has built the frame and changes only the local character's
        /// own syncer. Every check must pass: free flight active, spectating, alive, ghost present
        /// and FreeGhost's vanilla-sync setting on.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Low)]
        private static void Postfix(CharacterSyncer __instance, ref CharacterSyncData __result)
        {
            if (!FreeGhostBridge.IsFreeFlightActive) return;
            if (!RahBridge.IsManualSpectating) return;
            var localAlive = Character.localCharacter;
            if (localAlive == null || localAlive.data == null || localAlive.data.dead) return;
            if (localAlive.Ghost == null) return;
            if (__instance.GetComponent<Character>() != localAlive) return;
            if (!FreeGhostBridge.SyncToVanillaClients) return;

            // The AliveSync switch only decides whether the data are rewritten; with it off, the
            // encoding is still computed and stored but other clients receive vanilla values. A
            // false return is ignored, and the data stay as built.
            AliveSyncEncoder.TryRewrite(localAlive, ref __result, Plugin.AliveSync.Value);
        }
    }
}
