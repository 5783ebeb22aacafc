/*
 * The stand-in world that the example plays in and the tests load the plugin into: a living local
 * character "Scout" and a living "Buddy", the camera, the GUI and the two optional mods' objects.
 * Load does BepInEx's part, as Chainloader loads RAH, FreeGhost and this plugin and Start follows;
 * Frame runs one Unity frame, every Update and then every LateUpdate.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;

public sealed class World
{
    private readonly List<GameObject> _objects = new List<GameObject>();

    public World()
    {
        // The game's state is static, so a new world starts it over.
        RemoteAliveHelper.Plugin.IsManualSpectating = false;
        MainCameraMovement.specCharacter = null;
        PhotonView.BufferedRpcs.Clear();
        PointPinger.lastCarrier = null;
        foreach (var action in typeof(CharacterInput).GetFields(BindingFlags.Public | BindingFlags.Static))
            action.SetValue(null, new InputAction());

        Scout = AddCharacter("Scout", new Vector3(0f, 1f, 0f));
        Buddy = AddCharacter("Buddy", new Vector3(10f, 1f, 0f));
        Character.localCharacter = Scout;
        Add("Main Camera").AddComponent<MainCameraMovement>();
        Gui = Add("GUI").AddComponent<GUIManager>();
        var mods = Add("Optional Mods");
        mods.AddComponent<PeakTextChatCN.ChatWindow>();
        mods.AddComponent<CompassUI.CompassHud>();
    }

    public Character Scout { get; }
    public Character Buddy { get; }
    public GUIManager Gui { get; }
    public GameObject Manager { get; private set; }

    public void Load()
    {
        Manager = Chainloader.Load(typeof(RemoteAliveHelper.Plugin), typeof(FreeGhost.Plugin),
            typeof(RahFreeGhostCompat.Plugin));
        _objects.Insert(0, Manager);
        Manager.SendMessage("Start");
    }

    public void Frame()
    {
        foreach (var obj in _objects) obj.SendMessage("Update");
        foreach (var obj in _objects) obj.SendMessage("LateUpdate");
        Time.frameCount++;
    }

    public void Unload()
    {
        Object.Destroy(Manager);
        _objects.Remove(Manager);
    }

    private GameObject Add(string name)
    {
        var obj = new GameObject(name);
        _objects.Add(obj);
        return obj;
    }

    private Character AddCharacter(string name, Vector3 position)
    {
        var obj = Add(name);
        obj.transform.position = position;
        obj.AddComponent<PhotonView>();
        var character = obj.AddComponent<Character>();
        character.characterName = name;
        obj.AddComponent<CharacterSyncer>();
        obj.AddComponent<PointPinger>();
        return character;
    }
}
