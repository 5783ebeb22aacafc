/*
 * The start: does BepInEx's part and no more. It loads RAH, FreeGhost and this plugin into the
 * stand-in world, then plays what a living player does: turns on RAH spectating, toggles FreeGhost's
 * free flight and flies it with the keys named in its arguments (e.g. "forward sprint jump"), looks
 * at Buddy and pings, and turns spectating off. It prints what the player and the log would see.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using FreeGhost.Core;
using UnityEngine.InputSystem;

internal static class Program
{
    /// <summary>
    /// Each key maps to a getter rather than to the action itself, because World's constructor puts
    /// a new InputAction into every static CharacterInput field, so an action read here at start-up
    /// would be one the game no longer uses.
    /// </summary>
    private static readonly Dictionary<string, Func<InputAction>> Keys = new Dictionary<string, Func<InputAction>>
    {
        ["forward"] = () => CharacterInput.action_moveForward,
        ["back"] = () => CharacterInput.action_moveBackward,
        ["left"] = () => CharacterInput.action_moveLeft,
        ["right"] = () => CharacterInput.action_moveRight,
        ["jump"] = () => CharacterInput.action_jump,
        ["crouch"] = () => CharacterInput.action_crouch,
        ["sprint"] = () => CharacterInput.action_sprint,
    };

    private static int Main(string[] args)
    {
        // Every argument is checked before the world is built, with the dictionary's exact,
        // case-sensitive match; one unknown name ends the run with code 2. With no arguments the
        // flight runs with no key held.
        foreach (var key in args)
        {
            if (Keys.ContainsKey(key)) continue;
            Console.WriteLine($"unknown key '{key}'; keys: {string.Join(" ", Keys.Keys)}");
            return 2;
        }

        var world = new World();
        world.Load();
        var scout = world.Scout;

        RemoteAliveHelper.Plugin.IsManualSpectating = true;
        // The camera picks its target in LateUpdate and the GUI reads it in the next frame's
        // Update, so the label needs a second frame.
        world.Frame();
        world.Frame();
        Say($"RAH spectating on; camera on {MainCameraMovement.specCharacter?.characterName ?? "nobody"}; " +
            $"ghost: {(scout.Ghost != null ? "spawned" : "none")}; label: \"{world.Gui.spectatingNameText.text}\"");

        CharacterInput.action_crouchToggle.Press();
        // The toggle is released after one frame, since FreeGhost's controller flips free mode on
        // every spectate call that sees it pressed.
        world.Frame();
        CharacterInput.action_crouchToggle.Release();
        var controller = FreeGhost.Plugin.Instance.Controller;
        Say($"free flight toggled: start {controller.FreePosition}");

        foreach (var key in args) Keys[key]().Press();
        // Each applied step is the input times 0.5, or 1.5 while sprinting: with forward read as
        // (0, 1) and sprint held, ten frames move the free position 15 units along z.
        for (var i = 0; i < 10; i++) world.Frame();
        foreach (var key in args) Keys[key]().Release();
        Say($"flew 10 frames holding [{string.Join(" ", args)}]: free position {controller.FreePosition}, " +
            $"ghost at {scout.Ghost?.transform.position}");

        var sent = scout.GetComponent<CharacterSyncer>().GetDataToWrite();
        var center = scout.Center;
        // The codec takes System.Numerics vectors, so the Unity values are copied across; a look
        // of (0, 0) with zoom 5 decodes to the center plus (0, 0, 5).
        var decoded = GhostPositionCodec.Decode(new Vector3(center.x, center.y, center.z),
            new Vector2(sent.lookValues.x, sent.lookValues.y), sent.spectateZoom);
        Say($"outgoing look ({sent.lookValues.x:F2}, {sent.lookValues.y:F2}) zoom {sent.spectateZoom:F2}; " +
            $"a remote client decodes ({decoded.X:F2}, {decoded.Y:F2}, {decoded.Z:F2})");
        Say($"spectate label: \"{world.Gui.spectatingNameText.text}\"");

        while (UnityEngine.Time.frameCount < 300) world.Frame();

        MainCameraMovement.specCharacter = world.Buddy;
        world.Frame();
        // The ping flag is set for a single frame, so one ping is made.
        scout.input.pingWasPressed = true;
        world.Frame();
        scout.input.pingWasPressed = false;
        Say($"camera on {MainCameraMovement.specCharacter.characterName}, label \"{world.Gui.spectatingNameText.text}\"; " +
            $"ping at {PointPinger.lastPoint} carried by {PointPinger.lastCarrier?.character.characterName ?? "nobody"}'s pinger");

        RemoteAliveHelper.Plugin.IsManualSpectating = false;
        // Two frames again, for the same reason as when spectating began.
        world.Frame();
        world.Frame();
        Say($"RAH spectating off; camera on {MainCameraMovement.specCharacter?.characterName ?? "nobody"}");

        world.Unload();
        // Reports whether any patch under this plugin's Harmony id is still in place after
        // unloading.
        Say($"unloaded; label \"{world.Gui.spectatingNameText.text}\"; this plugin's patches left: " +
            HarmonyLib.Harmony.HasAnyPatches(RahFreeGhostCompat.Plugin.Guid));
        return 0;
    }

    private static void Say(string text) { Console.WriteLine("[example] " + text); }
}
