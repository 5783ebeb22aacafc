/*
 * Shows the local character's own name on the spectate label while a living player spectates
 * himself through RAH, where the game writes "YOURSELF". The patch remembers the label it changed
 * and the text it replaced, and puts that text back once the condition ends or the plugin unloads,
 * but only while the label still shows the name it wrote.
 */
using HarmonyLib;
using TMPro;

namespace RahFreeGhostCompat.Patches
{
    // 存活手动观战自己时，观战名字显示自己的角色名，而不是 "YOURSELF"。
    [HarmonyPatch(typeof(GUIManager), "UpdateSpectate")]
    internal static class SelfNameText
    {
        /// <summary>
        /// The label last changed, the text it showed before and the name written in its place;
        /// _label is null while nothing is changed.
        /// </summary>
        private static TMP_Text _label;
        private static string _replacedText;
        private static string _writtenName;

        internal static void Init()
        {
            _label = null;
        }

        internal static void Shutdown()
        {
            Restore();
        }

        /// <summary>
        /// Runs after the game has updated the label; the game rewrites it only when the spectated
        /// character changes, so the name written here stays until then.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(GUIManager __instance)
        {
            var local = Character.localCharacter;
            var label = __instance.spectatingNameText;
            if (label == null || !RahBridge.IsManualSpectating || local == null || local.data == null
                || local.data.dead || MainCameraMovement.specCharacter != local)
            {
                Restore();
                return;
            }
            if (label == _label && label.text == _writtenName) return;
            Restore();
            _label = label;
            _replacedText = label.text;
            _writtenName = local.characterName;
            label.text = _writtenName;
        }

        // 标签仍显示本补丁写入的名字时才还原，游戏可能已写入别的文字。
        private static void Restore()
        {
            if (_label != null && _label.text == _writtenName) _label.text = _replacedText;
            _label = null;
        }
    }
}
