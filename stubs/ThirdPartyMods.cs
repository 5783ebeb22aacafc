/*
 * Stand-ins for the two optional mods whose known crashes ModCrashGuards catches; neither can be had
 * here. One tiny class each, failing the way the plugin's "Fix Known Mod Crashes" text says. Their
 * type and method names are this project's assumption of where the mods fail.
 */
using System;
using UnityEngine;

namespace PeakTextChatCN
{
    public class ChatWindow : MonoBehaviour
    {
        // The chat's ScrollRect, which this world never provides.
        private Transform _scrollRect = null;

        private void LateUpdate()
        {
            if (_scrollRect == null) throw new NullReferenceException("chat ScrollRect is missing");
        }
    }
}

namespace CompassUI
{
    public class CompassHud : MonoBehaviour
    {
        // Camera.main, null while no camera is tagged MainCamera, as in this world.
        private static Transform MainCamera => null;

        private void Update()
        {
            if (MainCamera == null) throw new NullReferenceException("Camera.main is null");
        }
    }
}
