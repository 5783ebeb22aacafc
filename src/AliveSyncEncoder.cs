/*
 * Hides the free-flight world position inside the local character's outgoing sync data by turning
 * it into a look pair and spectate zoom relative to the ghost target's center, using
 * GhostPositionCodec. TryRewrite produces the encoding on each outgoing sync frame and keeps the
 * latest one in static fields, which TryDecode later turns back into a position. Reset clears both
 * the stored encoding and the last look that was sent, and it has to run when spectating ends so
 * that a later session does not start from stale values. All of this state is static and shared by
 * every caller.
 */
using System;
using FreeGhost.Core;
using HarmonyLib;
using Unity.Mathematics;
using UnityEngine;

namespace RahFreeGhostCompat
{
    // 把自由飞的世界坐标编码进 CharacterSyncData 的 lookValues/spectateZoom，
    // 在不改角色本体坐标的前提下让其他客户端同步。编码值必须是有限值。
    internal static class AliveSyncEncoder
    {
        private const float HalfMaxFinite = 65504f;

        // HelperFunctions.DirectionToLook，运行时绑定。
        private static Func<Vector3, Vector3> _directionToLook;

        /// <summary>
        /// _hasLastLook and _lastLook record the last look that was actually written into sync
        /// data. They are handed to the codec as the previous look and change only when apply is
        /// true.
        /// </summary>
        private static bool _hasLastLook;
        private static System.Numerics.Vector2 _lastLook;
        /// <summary>
        /// _lastCenter, _lastLookValues and _lastZoom hold the most recent successful encoding,
        /// whether or not it was applied, and TryDecode feeds them back to the codec.
        /// </summary>
        private static System.Numerics.Vector3 _lastCenter;
        private static System.Numerics.Vector2 _lastLookValues;
        private static float _lastZoom;

        /// <summary>
        /// Clears only the flags; the stored vectors remain but are ignored until a new encoding
        /// sets the flags again.
        /// </summary>
        internal static void Reset()
        {
            _hasLastLook = false;
            HasLastEncoding = false;
        }

        internal static bool HasLastEncoding { get; private set; }

        /// <summary>
        /// Decodes the last stored encoding, not the live free position. It returns false with
        /// position left at zero before any encoding exists, or when the decoded vector has a NaN
        /// or infinite component.
        /// </summary>
        internal static bool TryDecode(out Vector3 position)
        {
            position = default;
            if (!HasLastEncoding) return false;
            var decoded = GhostPositionCodec.Decode(_lastCenter, _lastLookValues, _lastZoom);
            if (!IsFinite(decoded)) return false;
            position = new Vector3(decoded.X, decoded.Y, decoded.Z);
            return true;
        }

        // apply=false 时只记录本次编码，不改写 lookValues/spectateZoom。
        // 只有校验全部通过、且确实要下发时，才更新上一次下发的视线。
        internal static bool TryRewrite(Character local, ref CharacterSyncData data, bool apply)
        {
            // Every guard below returns false with data untouched and the stored encoding
            // unchanged, so a failed frame goes out with the vanilla values.
            if (!TryBindDirectionConverter()) return false;

            var ghost = local.Ghost;
            if (ghost == null) return false;
            var target = ghost.m_target;
            if (target == null) return false;

            var controller = FreeGhostBridge.Controller;
            if (controller == null) return false;
            var free = controller.FreePosition;
            if (!IsFinite(free)) return false;

            // The ghost target's center is the reference point: the codec solves the direction
            // from it to the free position, and the game's DirectionToLook turns that direction
            // into the expected look pair passed to TryEncodeLook.
            var center = ToCore(target.Center);
            var position = ToCore(free);
            System.Numerics.Vector3 direction;
            if (!GhostPositionCodec.TrySolveDirection(center, position, out direction)) return false;

            var expectedLook = _directionToLook(ToUnity(direction));
            if (!IsFinite(expectedLook)) return false;

            // On the first frame after Reset, or before anything has been applied, the previous
            // look is null.
            System.Numerics.Vector2? previousLook = _hasLastLook ? _lastLook : null;
            GhostEncoding encoding;
            if (!GhostPositionCodec.TryEncodeLook(center, position,
                    new System.Numerics.Vector2(expectedLook.x, expectedLook.y),
                    previousLook, out encoding)) return false;

            // Stored before the apply check, so TryDecode reflects the latest position even when
            // apply is false.
            _lastCenter = center;
            _lastLookValues = encoding.LookValues;
            _lastZoom = encoding.Zoom;
            HasLastEncoding = true;

            // Only an applied encoding becomes the previous look for the next frame; with apply
            // false the outgoing data keep their vanilla look values.
            if (apply)
            {
                data.lookValues = new float2(encoding.LookValues.X, encoding.LookValues.Y);
                data.spectateZoom = encoding.Zoom;
                _lastLook = encoding.LookValues;
                _hasLastLook = true;
            }
            return true;
        }

        /// <summary>
        /// Binds once and caches the delegate; a null delegate means not yet bound or failed, so a
        /// failure is retried on the next call. It needs an overload taking one Vector3 and
        /// returning Vector3, and CreateDelegate throwing on a mismatch is reported as false.
        /// </summary>
        private static bool TryBindDirectionConverter()
        {
            if (_directionToLook != null) return true;

            var method = AccessTools.Method(typeof(HelperFunctions), "DirectionToLook", new[] { typeof(Vector3) }, null);
            if (method == null || method.ReturnType != typeof(Vector3)) return false;

            try
            {
                _directionToLook = (Func<Vector3, Vector3>)Delegate.CreateDelegate(typeof(Func<Vector3, Vector3>), method);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Copies components one by one between Unity and System.Numerics vectors.
        /// </summary>
        private static System.Numerics.Vector3 ToCore(Vector3 value)
        {
            return new System.Numerics.Vector3(value.x, value.y, value.z);
        }

        private static Vector3 ToUnity(System.Numerics.Vector3 value)
        {
            return new Vector3(value.X, value.Y, value.Z);
        }

        private static bool IsFinite(Vector3 value)
        {
            return IsFinite(value.x) && IsFinite(value.y) && IsFinite(value.z);
        }

        private static bool IsFinite(System.Numerics.Vector3 value)
        {
            return IsFinite(value.X) && IsFinite(value.Y) && IsFinite(value.Z);
        }

        /// <summary>
        /// A value counts as finite when it is neither NaN nor positive or negative infinity.
        /// </summary>
        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
