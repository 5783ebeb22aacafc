/*
 * Stand-in for PEAK, the game, which can't be had here: a plain replacement holding only the
 * members that the plugin, the other stand-ins and the example call. The camera spectates while
 * the local character is fully passed out, the GUI names whom it spectates, a ghost follows its
 * target, and a pinger sends the point the camera aims at through its own PhotonView.
 */
using System;
using Photon.Pun;
using TMPro;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.InputSystem;

public class Character : MonoBehaviour
{
    public static Character localCharacter;

    public CharacterData data = new CharacterData();
    public CharacterRefs refs = new CharacterRefs();
    public CharacterInput input = new CharacterInput();
    public PlayerGhost Ghost;
    public string characterName;

    public Vector3 Center => transform.position;

    private void Awake() { refs.view = GetComponent<PhotonView>(); }
}

public class CharacterRefs
{
    public PhotonView view;
}

public class CharacterData
{
    public bool dead;
    public bool fullyPassedOut;
    public Vector2 lookValues;
    public float spectateZoom;
}

/// <summary>
/// The game fills the instance fields from the actions each frame, but samples none of them while
/// its camera spectates.
/// </summary>
public class CharacterInput
{
    public static InputAction action_move = new InputAction();
    public static InputAction action_moveForward = new InputAction();
    public static InputAction action_moveBackward = new InputAction();
    public static InputAction action_moveLeft = new InputAction();
    public static InputAction action_moveRight = new InputAction();
    public static InputAction action_jump = new InputAction();
    public static InputAction action_crouch = new InputAction();
    public static InputAction action_sprint = new InputAction();
    public static InputAction action_sprintToggle = new InputAction();
    public static InputAction action_crouchToggle = new InputAction();

    public Vector2 movementInput;
    public bool jumpIsPressed;
    public bool crouchIsPressed;
    public bool sprintIsPressed;
    public bool sprintToggleWasPressed;
    public bool crouchToggleWasPressed;
    public bool pingWasPressed;
}

public struct CharacterSyncData
{
    public float2 lookValues;
    public float spectateZoom;
}

public class CharacterSyncer : MonoBehaviour
{
    /// <summary>
    /// The frame this client sends for its character.
    /// </summary>
    public CharacterSyncData GetDataToWrite()
    {
        var data = GetComponent<Character>().data;
        return new CharacterSyncData
        {
            lookValues = new float2(data.lookValues.x, data.lookValues.y),
            spectateZoom = data.spectateZoom,
        };
    }
}

public static class HelperFunctions
{
    /// <summary>
    /// Yaw and pitch in degrees of a unit direction.
    /// </summary>
    public static Vector3 DirectionToLook(Vector3 direction)
    {
        const float toDegrees = 180f / MathF.PI;
        return new Vector3(MathF.Atan2(direction.x, direction.z) * toDegrees,
            MathF.Asin(Math.Clamp(direction.y, -1f, 1f)) * toDegrees, 0f);
    }
}

public class MainCameraMovement : MonoBehaviour
{
    public static Character specCharacter;

    /// <summary>
    /// Keeps the current target, or takes the local character when there is none.
    /// </summary>
    public void Spectate()
    {
        if (specCharacter == null) specCharacter = Character.localCharacter;
    }

    private void LateUpdate()
    {
        var local = Character.localCharacter;
        if (local != null && local.data.fullyPassedOut) Spectate();
        else specCharacter = null;
    }
}

public class GUIManager : MonoBehaviour
{
    public TMP_Text spectatingNameText = new TMP_Text();
    private Character _shownCharacter;

    private void Update() { UpdateSpectate(); }

    /// <summary>
    /// Changes the label only when the spectated character changed.
    /// </summary>
    private void UpdateSpectate()
    {
        var spectated = MainCameraMovement.specCharacter;
        if (spectated == _shownCharacter) return;
        _shownCharacter = spectated;
        spectatingNameText.text = spectated == null ? ""
            : spectated == Character.localCharacter ? "YOURSELF" : spectated.characterName;
    }
}

public class PlayerGhost : MonoBehaviour
{
    public PhotonView m_view;
    public Character m_target;

    private void Awake() { m_view = GetComponent<PhotonView>(); }

    public void RPCA_InitGhost(PhotonView owner, PhotonView target)
    {
        m_target = target.GetComponent<Character>();
        owner.GetComponent<Character>().Ghost = this;
    }
}

public class PointPinger : MonoBehaviour
{
    /// <summary>
    /// The last ping this client received, and the pinger whose view carried it.
    /// </summary>
    public static Vector3 lastPoint;
    public static PointPinger lastCarrier;

    public Character character;
    private PhotonView photonView;

    private void Awake()
    {
        character = GetComponent<Character>();
        photonView = GetComponent<PhotonView>();
    }

    private void Update()
    {
        if (character.input.pingWasPressed && !character.data.fullyPassedOut && !character.data.dead) DoPing();
    }

    /// <summary>
    /// The camera aims at the spectated character, or at the pinger's own while it spectates none.
    /// </summary>
    private void DoPing()
    {
        var aimed = MainCameraMovement.specCharacter ?? character;
        photonView.RPC("ReceivePoint_Rpc", RpcTarget.All, aimed.Center, new Vector3(0f, 1f, 0f));
    }

    private void ReceivePoint_Rpc(Vector3 point, Vector3 normal)
    {
        lastPoint = point;
        lastCarrier = this;
    }
}
