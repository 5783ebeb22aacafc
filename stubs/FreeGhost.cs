/*
 * Stand-in for the FreeGhost mod, which can't be had here: a small working replacement holding
 * only the members that the plugin, the other stand-ins and the example call. After the game's
 * Spectate, a player whose ghost session may run toggles free mode with the crouch toggle and then
 * flies the free position with the movement, jump, crouch and sprint inputs; the ghost is put
 * there. GhostPositionCodec turns a position into a look pair and zoom around a center, and back.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace FreeGhost
{
    [BepInPlugin("com.github.lllei.FreeGhost", "FreeGhost", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        private Harmony _harmony;

        public static Plugin Instance { get; private set; }
        public FreeGhostController Controller { get; private set; }
        public ModConfig Settings { get; private set; }

        private void Awake()
        {
            Instance = this;
            Settings = new ModConfig
            {
                Enabled = Config.Bind("General", "Enabled", true, "Free ghost flight while spectating."),
                SyncToVanillaClients = Config.Bind("Network", "Sync To Vanilla Clients", true,
                    "Send the ghost position in the vanilla look and zoom values."),
            };
            _harmony = new Harmony("com.github.lllei.FreeGhost");
            var spectate = AccessTools.Method(typeof(MainCameraMovement), "Spectate");
            _harmony.Patch(spectate, postfix: new HarmonyMethod(typeof(Plugin), nameof(SpectatePostfix)));
            Controller = new FreeGhostController(
                new PatchCapabilities { LocalMode = Harmony.GetPatchInfo(spectate) != null }, Settings);
        }

        private void Update() { Controller.TickLifecycle(); }

        private void OnDestroy()
        {
            _harmony.UnpatchSelf();
            Instance = null;
        }

        private static void SpectatePostfix() { Instance?.Controller.AfterVanillaSpectate(); }
    }

    public class ModConfig
    {
        public ConfigEntry<bool> Enabled { get; set; }
        public ConfigEntry<bool> SyncToVanillaClients { get; set; }
    }

    public class PatchCapabilities
    {
        /// <summary>
        /// Whether the camera patch that drives the local ghost is in place.
        /// </summary>
        public bool LocalMode { get; set; }
    }

    public class FreeGhostController
    {
        private const float Speed = 0.5f;
        private const float SprintFactor = 3f;

        private readonly PatchCapabilities _capabilities;
        private readonly ModConfig _config;
        private bool _freeModeActive;

        public FreeGhostController(PatchCapabilities capabilities, ModConfig config)
        {
            _capabilities = capabilities;
            _config = config;
        }

        public Vector3 FreePosition { get; private set; }

        public void AfterVanillaSpectate()
        {
            var local = Character.localCharacter;
            if (!CanStartGhostSession(local))
            {
                _freeModeActive = false;
                return;
            }
            var wasActive = _freeModeActive;
            _freeModeActive = HandleToggleInputs(local.input, _freeModeActive);
            if (!_freeModeActive) return;
            // Free flight starts where the camera looks from.
            if (!wasActive) FreePosition = (MainCameraMovement.specCharacter ?? local).Center;
            FreePosition = ApplyMovement(FreePosition, local.input);
            ApplyGhostTransform(local.Ghost, FreePosition);
        }

        public void TickLifecycle()
        {
            if (_freeModeActive && !CanStartGhostSession(Character.localCharacter)) _freeModeActive = false;
        }

        /// <summary>
        /// A ghost session runs only for the dead: fully passed out, with a ghost.
        /// </summary>
        private bool CanStartGhostSession(Character local)
        {
            return _capabilities.LocalMode && _config.Enabled.Value && local != null && local.data.dead
                   && local.data.fullyPassedOut && local.Ghost != null;
        }

        private static bool HandleToggleInputs(CharacterInput input, bool freeModeActive)
        {
            return input.crouchToggleWasPressed ? !freeModeActive : freeModeActive;
        }

        private static Vector3 ApplyMovement(Vector3 position, CharacterInput input)
        {
            var rise = (input.jumpIsPressed ? 1f : 0f) - (input.crouchIsPressed ? 1f : 0f);
            var step = new Vector3(input.movementInput.x, rise, input.movementInput.y);
            return position + step * (input.sprintIsPressed ? Speed * SprintFactor : Speed);
        }

        private static void ApplyGhostTransform(PlayerGhost ghost, Vector3 position)
        {
            ghost.transform.position = position;
        }
    }
}

namespace FreeGhost.Core
{
    using Vector2 = System.Numerics.Vector2;
    using Vector3 = System.Numerics.Vector3;

    public struct GhostEncoding
    {
        public Vector2 LookValues;
        public float Zoom;
    }

    public static class GhostPositionCodec
    {
        private const float MaxValue = 65504f;
        private const float ToRadians = MathF.PI / 180f;

        /// <summary>
        /// The unit vector from center to position; false at zero or non-finite distance.
        /// </summary>
        public static bool TrySolveDirection(Vector3 center, Vector3 position, out Vector3 direction)
        {
            var offset = position - center;
            var distance = offset.Length();
            direction = default;
            if (!(distance > 0f) || float.IsInfinity(distance)) return false;
            direction = offset / distance;
            return true;
        }

        /// <summary>
        /// The expected look, its yaw moved by whole turns to lie nearest the previous look, with
        /// the distance as zoom; false when a value is not finite or beyond what the sync data hold.
        /// </summary>
        public static bool TryEncodeLook(Vector3 center, Vector3 position, Vector2 expectedLook,
            Vector2? previousLook, out GhostEncoding encoding)
        {
            var look = expectedLook;
            if (previousLook.HasValue) look.X += 360f * MathF.Round((previousLook.Value.X - look.X) / 360f);
            var zoom = Vector3.Distance(center, position);
            encoding = default;
            if (!Fits(look.X) || !Fits(look.Y) || !Fits(zoom)) return false;
            encoding = new GhostEncoding { LookValues = look, Zoom = zoom };
            return true;
        }

        /// <summary>
        /// The inverse of the game's DirectionToLook, times zoom, from center.
        /// </summary>
        public static Vector3 Decode(Vector3 center, Vector2 look, float zoom)
        {
            var yaw = look.X * ToRadians;
            var pitch = look.Y * ToRadians;
            var direction = new Vector3(MathF.Sin(yaw) * MathF.Cos(pitch), MathF.Sin(pitch),
                MathF.Cos(yaw) * MathF.Cos(pitch));
            return center + direction * zoom;
        }

        private static bool Fits(float value) => float.IsFinite(value) && Math.Abs(value) <= MaxValue;
    }
}
