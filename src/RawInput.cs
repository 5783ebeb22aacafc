/*
 * Reads movement, jump, crouch, sprint and toggle states straight from CharacterInput's static
 * action objects instead of its processed fields. A missing action always reads as not pressed or
 * as zero.
 */
using UnityEngine;

namespace RahFreeGhostCompat
{
    // 直接读取游戏的输入动作。
    internal static class RawInput
    {
        /// <summary>
        /// The directional keys are summed first, so opposite keys cancel; forward plus right gives
        /// (1,1), which is not normalized. The composite move action is read only when the sum is
        /// zero, which also happens when forward and backward are held together.
        /// </summary>
        internal static Vector2 Movement
        {
            get
            {
                var movement = Vector2.zero;
                if (CharacterInput.action_moveForward?.IsPressed() ?? false) movement += Vector2.up;
                if (CharacterInput.action_moveBackward?.IsPressed() ?? false) movement -= Vector2.up;
                if (CharacterInput.action_moveRight?.IsPressed() ?? false) movement += Vector2.right;
                if (CharacterInput.action_moveLeft?.IsPressed() ?? false) movement -= Vector2.right;
                if (movement.sqrMagnitude > 0f) return movement;
                return CharacterInput.action_move?.ReadValue<Vector2>() ?? Vector2.zero;
            }
        }

        internal static bool JumpPressed => CharacterInput.action_jump?.IsPressed() ?? false;

        internal static bool CrouchPressed => CharacterInput.action_crouch?.IsPressed() ?? false;

        internal static bool SprintPressed => CharacterInput.action_sprint?.IsPressed() ?? false;

        internal static bool SprintTogglePressed => CharacterInput.action_sprintToggle?.WasPressedThisFrame() ?? false;

        internal static bool CrouchTogglePressed => CharacterInput.action_crouchToggle?.WasPressedThisFrame() ?? false;
    }
}
