/*
 * Defines the plugin entry point, with hard dependencies on RAH and FreeGhost and a soft one on
 * EnhancedPingGuid. Awake binds three config switches, applies every Harmony patch in the assembly
 * and logs which targets actually carry patches. Start installs the crash guards afterwards, and
 * Update resets the alive-sync encoder whenever spectating is off and writes a periodic state
 * line. OnDestroy undoes the patches and clears the static Instance, so Log is usable only between
 * Awake and OnDestroy.
 */
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RahFreeGhostCompat
{
    [BepInEx.BepInDependency(RahGuid, BepInEx.BepInDependency.DependencyFlags.HardDependency)]
    [BepInEx.BepInDependency(FreeGhostGuid, BepInEx.BepInDependency.DependencyFlags.HardDependency)]
    [BepInEx.BepInDependency(EnhancedPingGuid, BepInEx.BepInDependency.DependencyFlags.SoftDependency)]
    [BepInEx.BepInPlugin(Guid, "RAH x FreeGhost Compat", Version)]
    public sealed class Plugin : BepInEx.BaseUnityPlugin
    {
        public const string Guid = "com.meow.rahfreeghostcompat";
        public const string Version = "1.0.8";
        public const string RahGuid = "com.github.LengSword.RemoteAliveHelper";
        public const string FreeGhostGuid = "com.github.lllei.FreeGhost";
        public const string EnhancedPingGuid = "com.github.lllei.EnhancedPing";

        /// <summary>
        /// _harmony also marks that Awake got as far as patching; Start does nothing without it.
        /// </summary>
        private Harmony _harmony;
        /// <summary>
        /// Counts Update calls to throttle the diagnostic log.
        /// </summary>
        private int _diagTick;

        /// <summary>
        /// Set in Awake and cleared in OnDestroy; Log reads its Logger, so it needs Instance to be
        /// set.
        /// </summary>
        internal static Plugin Instance { get; private set; }
        internal static BepInEx.Logging.ManualLogSource Log { get { return Instance.Logger; } }

        // 默认开启。关闭后 FreeGhost 在存活身上只用于自己看到自己，不会出现在其他玩家的视野里。
        internal static BepInEx.Configuration.ConfigEntry<bool> AliveSync { get; private set; }

        // 默认开启。定期写现场日志，专门排查兼容链没有真正走到的情况。
        internal static BepInEx.Configuration.ConfigEntry<bool> Diagnostics { get; private set; }

        // 默认开启。给已知会闪退的第三方模组打安全补丁（PeakTextChatCN、CompassUI 等）。
        internal static BepInEx.Configuration.ConfigEntry<bool> CrashGuards { get; private set; }

        private void Awake()
        {
            Instance = this;
            // Config.Bind returns the saved value when one exists, so these defaults of true apply
            // only to a fresh config file.
            AliveSync = Config.Bind("Networking", "Sync While Alive", true,
                "活着使用 RAH 手动观战 + FreeGhost 自由飞时，把位置编码进原版 lookValues/spectateZoom。" +
                "其他客户端会看到你的角色快速转头，但角色本体的世界坐标不会改变。关闭后只有自己能看到自由飞。");
            CrashGuards = Config.Bind("Guardians", "Fix Known Mod Crashes", true,
                "给已知会闪退的第三方模组打安全补丁（PeakTextChatCN 的聊天 ScrollRect、Compass UI 的 Camera.main 空引用）。" +
                "这些模组没装就自动跳过，不是必需依赖。关闭后本插件只做 RAH/FreeGhost 兼容。");
            Diagnostics = Config.Bind("Diagnostics", "Log State", true,
                "每 5 秒往日志写一行 [diag]，记录 RAH/FreeGhost/ghost/死亡状态，用于排查兼容问题。");

            // Initialized before PatchAll, and OnDestroy pairs it with Shutdown.
            Patches.SelfNameText.Init();

            _harmony = new Harmony(Guid);
            // PatchAll applies every HarmonyPatch-attributed class in this assembly, including the
            // RahGate patches, and LogPatchStatus checks them right after.
            _harmony.PatchAll();
            Logger.LogInfo($"{Guid} {Version} loaded. RAH={RahBridge.IsAvailable}; " +
                           $"FreeGhost={FreeGhostBridge.IsAvailable}; aliveSync={AliveSync.Value}.");
            LogPatchStatus();
        }

        // 崩溃守卫等所有插件 Awake 完毕后再打：目标方法在别的插件里。
        private void Start()
        {
            // The CrashGuards value is passed on to Install rather than checked here.
            if (_harmony == null) return;
            Guards.ModCrashGuards.Install(_harmony, CrashGuards.Value);
            Logger.LogInfo("[diag] crash guards: " + Guards.ModCrashGuards.Describe());
        }

        private void Update()
        {
            // Runs every frame regardless of the diagnostics switch, so leaving spectating always
            // drops the encoder's stored look and encoding.
            if (!RahBridge.IsManualSpectating) AliveSyncEncoder.Reset();

            if (!Diagnostics.Value) return;
            // Because of the pre-increment, the first line is written on the 300th Update and then
            // once every 300 Updates.
            if (++_diagTick % 300 != 0) return;

            var c = Character.localCharacter;
            if (c == null || c.data == null)
            {
                Logger.LogInfo("[diag] no local character");
                return;
            }
            Logger.LogInfo($"[diag] rah={RahBridge.IsManualSpectating} free={FreeGhostBridge.IsFreeFlightActive} " +
                           $"dead={c.data.dead} passed={c.data.fullyPassedOut} " +
                           $"ghost={(c.Ghost != null)} spec={(MainCameraMovement.specCharacter != null)}");
        }

        /// <summary>
        /// Each target is resolved by name, and LogPatch reports whether it exists and what is
        /// attached to it.
        /// </summary>
        private void LogPatchStatus()
        {
            LogPatch("RAH.IsManualSpectating",
                AccessTools.PropertyGetter(typeof(RemoteAliveHelper.Plugin), nameof(RemoteAliveHelper.Plugin.IsManualSpectating)));
            LogPatch("FG.CanStartGhostSession",
                AccessTools.Method(typeof(FreeGhost.FreeGhostController), "CanStartGhostSession"));
            LogPatch("FG.TickLifecycle",
                AccessTools.Method(typeof(FreeGhost.FreeGhostController), "TickLifecycle"));
            LogPatch("FG.ApplyMovement",
                AccessTools.Method(typeof(FreeGhost.FreeGhostController), "ApplyMovement"));
            LogPatch("FG.HandleToggleInputs",
                AccessTools.Method(typeof(FreeGhost.FreeGhostController), "HandleToggleInputs"));
            LogPatch("FG.ApplyGhostTransform",
                AccessTools.Method(typeof(FreeGhost.FreeGhostController), "ApplyGhostTransform"));
            LogPatch("MainCameraMovement.Spectate", AccessTools.Method(typeof(MainCameraMovement), "Spectate"));
            LogPatch("GUIManager.UpdateSpectate", AccessTools.Method(typeof(GUIManager), "UpdateSpectate"));
            LogPatch("CharacterSyncer.GetDataToWrite", AccessTools.Method(typeof(CharacterSyncer), "GetDataToWrite"));
        }

        private static void LogPatch(string label, System.Reflection.MethodBase method)
        {
            if (method == null)
            {
                Log.LogWarning($"[diag] patch target missing: {label}");
                return;
            }
            // GetPatchInfo reports patches from every Harmony instance, so the counts can include
            // patches that other plugins added to the same method.
            var info = Harmony.GetPatchInfo(method);
            if (info == null)
            {
                Log.LogWarning($"[diag] patch NOT applied: {label}");
                return;
            }
            Log.LogInfo($"[diag] patch {label}: prefixes={info.Prefixes.Count}, postfixes={info.Postfixes.Count}");
        }

        /// <summary>
        /// UnpatchSelf removes only the patches owned by this plugin's Harmony id; after Instance
        /// is cleared, Log can no longer be used.
        /// </summary>
        private void OnDestroy()
        {
            Patches.SelfNameText.Shutdown();
            _harmony?.UnpatchSelf();
            Instance = null;
        }
    }
}
