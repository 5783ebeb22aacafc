/*
 * One short test per job of the plugin, each through the plugin as Chainloader loads it and frames
 * run in the stand-in world.
 */
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace RahFreeGhostCompat.Tests
{
    public class JobTests
    {
        /// <summary>
        /// Save writes the config file before Load, so the bind reads the stored false instead of
        /// the default, while the two unsaved switches keep their default of true. The log must
        /// then hold one load line with the switch states, nine patch reports, and none marked
        /// missing or not applied.
        /// </summary>
        [Fact]
        public void Load_BindsSwitchesWithSavedValuesAndLogsEveryPatch()
        {
            using var run = new Run();
            run.Save(Plugin.Guid, "Networking", "Sync While Alive", false);
            run.World.Load();

            Assert.False(Plugin.AliveSync.Value);
            Assert.True(Plugin.Diagnostics.Value && Plugin.CrashGuards.Value);
            Assert.Equal(1, run.Count("loaded. RAH=True; FreeGhost=True; aliveSync=False."));
            Assert.Equal(9, run.Count("[diag] patch "));
            Assert.Equal(0, run.Count("missing") + run.Count("NOT applied"));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Start_CrashGuardsCatchAKnownFaultOnceOrStayOff(bool enabled)
        {
            using var run = new Run();
            run.Save(Plugin.Guid, "Guardians", "Fix Known Mod Crashes", enabled);
            run.World.Load();
            // The same method object is invoked directly in both branches, so any patch the guards
            // place on it takes part in the call.
            var compass = (MethodInfo)AccessTools.Method(typeof(CompassUI.CompassHud), "Update");

            if (enabled)
            {
                // With the guards on, this call must return normally because the guard catches the
                // fault. The frames that follow must not log the catch a second time.
                compass.Invoke(new CompassUI.CompassHud(), null);
                run.Frames(3);
                Assert.Equal(1, run.Count("crash guard caught CompassUI Camera.main: Camera.main is null"));
                Assert.Equal(1, run.Count("PeakTextChatCN ScrollRect=guarded, CompassUI Camera.main=guarded"));
            }
            else
            {
                // With the guards off, reflection wraps the NullReferenceException in a
                // TargetInvocationException, which shows the method is left unpatched. The status
                // line then reports both guards as off.
                Assert.Throws<TargetInvocationException>(() => compass.Invoke(new CompassUI.CompassHud(), null));
                Assert.Equal(1, run.Count("PeakTextChatCN ScrollRect=off, CompassUI Camera.main=off"));
            }
        }

        [Fact]
        public void Update_ResetsTheEncoderOffSpectatingAndLogsStateOnThe300thUpdate()
        {
            using var run = new Run();
            run.World.Load();
            run.StartFlight();
            CharacterInput.action_moveForward.Press();
            run.World.Frame();
            // Writing sync data once while flying forward is what stores an encoding. Without it,
            // the later TryDecode would be false for the wrong reason.
            run.World.Scout.GetComponent<CharacterSyncer>().GetDataToWrite();
            Assert.True(AliveSyncEncoder.HasLastEncoding);

            // Turning spectating off must clear that stored encoding, so TryDecode fails before
            // the state line appears.
            RemoteAliveHelper.Plugin.IsManualSpectating = false;
            run.Frames(297);
            Assert.False(AliveSyncEncoder.TryDecode(out _));
            Assert.Equal(0, run.Count("[diag] rah="));
            run.World.Frame();
            Assert.Equal(1, run.Count("[diag] rah=False free=False dead=False passed=False ghost=True spec=False"));
        }

        /// <summary>
        /// Object.Destroy on a component calls its OnDestroy. Only this plugin's Harmony id may
        /// lose its patches, while the FreeGhost and RAH ids keep theirs.
        /// </summary>
        [Fact]
        public void Unload_RemovesOnlyThisPluginsPatchesAndClearsInstance()
        {
            using var run = new Run();
            run.World.Load();
            Object.Destroy(run.World.Manager.GetComponent<Plugin>());

            Assert.False(Harmony.HasAnyPatches(Plugin.Guid));
            Assert.True(Harmony.HasAnyPatches(Plugin.FreeGhostGuid) && Harmony.HasAnyPatches(Plugin.RahGuid));
            Assert.Null(Plugin.Instance);
        }

        [Fact]
        public void RahGate_EndsSpectatingAndResetsRahsFieldWhenTheLocalCharacterIsDeadOrMissing()
        {
            using var run = new Run();
            run.World.Load();
            // The flag is read from RAH's backing field directly, not through the property. This
            // shows that the bridge writes the reset value back into RAH itself and does not
            // merely report false.
            var field = typeof(RemoteAliveHelper.Plugin).GetField("<IsManualSpectating>k__BackingField",
                BindingFlags.NonPublic | BindingFlags.Static);

            RemoteAliveHelper.Plugin.IsManualSpectating = true;
            Assert.True(RahBridge.IsManualSpectating);
            // A dead local character makes the bridge report false even though RAH's flag was on.
            run.World.Scout.data.dead = true;
            Assert.False(RahBridge.IsManualSpectating);
            Assert.False((bool)field.GetValue(null));

            // The scout is revived and the flag set again, so the second case tests only the
            // missing local character.
            run.World.Scout.data.dead = false;
            RemoteAliveHelper.Plugin.IsManualSpectating = true;
            Character.localCharacter = null;
            Assert.False(RahBridge.IsManualSpectating);
            Assert.False((bool)field.GetValue(null));
        }

        [Fact]
        public void GhostSession_StartsFreeFlightForALivingSpectatorAtTheCamerasTarget()
        {
            using var run = new Run();
            run.World.Load();
            // StartFlight turns on spectating and presses the crouch toggle in one frame. The free
            // position must start at the scout's Center.
            run.StartFlight();

            Assert.True(FreeGhostBridge.IsFreeFlightActive);
            Run.Near(run.World.Scout.Center, run.Controller.FreePosition);
        }

        [Fact]
        public void FreeGhostLifecycle_IsHeldWhileSpectatingAndEndsFlightAfter()
        {
            using var run = new Run();
            run.World.Load();
            run.StartFlight();
            // Flight must survive several frames while spectating lasts. It must end on the first
            // frame after spectating stops.
            run.Frames(5);
            Assert.True(FreeGhostBridge.IsFreeFlightActive);

            RemoteAliveHelper.Plugin.IsManualSpectating = false;
            run.World.Frame();
            Assert.False(FreeGhostBridge.IsFreeFlightActive);
        }

        [Fact]
        public void FreeFlight_MovesWithRawKeysAndTogglesOff()
        {
            using var run = new Run();
            run.World.Load();
            run.StartFlight();
            CharacterInput.action_moveForward.Press();
            CharacterInput.action_jump.Press();
            CharacterInput.action_sprint.Press();
            run.Frames(2);

            Run.Near(new Vector3(0f, 4f, 3f), run.Controller.FreePosition);
            Run.Near(run.Controller.FreePosition, run.World.Scout.Ghost.transform.position);
            // A second StartFlight presses the toggle again after the earlier release, so it
            // registers as a fresh press and switches flight off.
            run.StartFlight();
            Assert.False(FreeGhostBridge.IsFreeFlightActive);
        }

        [Fact]
        public void ApplyGhostTransform_IsSkippedWithoutAGhost()
        {
            using var run = new Run();
            // With RAH's Show Ghost saved as false, no ghost exists. The flight must still move,
            // and applying the ghost transform must be skipped without any exception appearing in
            // the log.
            run.Save(Plugin.RahGuid, "General", "Show Ghost", false);
            run.World.Load();
            run.StartFlight();
            CharacterInput.action_moveRight.Press();
            run.Frames(2);

            Assert.Null(run.World.Scout.Ghost);
            Run.Near(new Vector3(1f, 1f, 0f), run.Controller.FreePosition);
            Assert.DoesNotContain("Exception", run.Log);
        }

        [Fact]
        public void SelfSpectateGhost_IsSpawnedOnceAndInitialisedForLateJoiners()
        {
            using var run = new Run();
            run.World.Load();
            RemoteAliveHelper.Plugin.IsManualSpectating = true;
            // Three spectating frames must spawn the ghost once, not once per frame.
            run.Frames(3);

            var scout = run.World.Scout;
            Assert.Equal(1, run.Count("[diag] self-spectate ghost spawned."));
            Assert.Same(scout, scout.Ghost.m_target);
            // The ghost's init call has to be buffered, so exactly one AllBuffered entry exists.
            // It names RPCA_InitGhost on the ghost's own view and passes the scout's view twice.
            var init = Assert.Single(PhotonView.BufferedRpcs);
            Assert.Equal(("RPCA_InitGhost", scout.Ghost.m_view), (init.Method, init.View));
            Assert.Equal(new object[] { scout.refs.view, scout.refs.view }, init.Parameters);
        }

        /// <summary>
        /// The three cases show that the sent zoom is positive only when both switches are on. The
        /// encoder stores the free position whenever Sync To Vanilla Clients is on, even with Sync
        /// While Alive off.
        /// </summary>
        [Theory]
        [InlineData(true, true)]
        [InlineData(false, true)]
        [InlineData(true, false)]
        public void AliveSync_EncodesTheFreePositionOnlyAsTheSwitchesAllow(bool syncWhileAlive, bool syncToVanilla)
        {
            using var run = new Run();
            run.Save(Plugin.Guid, "Networking", "Sync While Alive", syncWhileAlive);
            run.Save(Plugin.FreeGhostGuid, "Network", "Sync To Vanilla Clients", syncToVanilla);
            run.World.Load();
            run.StartFlight();
            CharacterInput.action_moveBackward.Press();
            run.Frames(3);

            var sent = run.World.Scout.GetComponent<CharacterSyncer>().GetDataToWrite();
            var free = run.Controller.FreePosition;
            Assert.Equal(syncWhileAlive && syncToVanilla, sent.spectateZoom > 0f);
            Assert.Equal(syncToVanilla, AliveSyncEncoder.TryDecode(out var stored));
            if (syncToVanilla) Run.Near(free, stored);
            if (!syncWhileAlive || !syncToVanilla) return;
            var center = run.World.Scout.Center;
            // When the data is sent, decoding it from the scout's Center with the sent look values
            // and zoom must rebuild the free position within the Near tolerance.
            var remote = FreeGhost.Core.GhostPositionCodec.Decode(new System.Numerics.Vector3(center.x, center.y, center.z),
                new System.Numerics.Vector2(sent.lookValues.x, sent.lookValues.y), sent.spectateZoom);
            Run.Near(free, new Vector3(remote.X, remote.Y, remote.Z));
        }

        [Fact]
        public void SelfNameText_ShowsTheOwnNameWhileSpectatingHimselfAlive()
        {
            using var run = new Run();
            run.World.Load();
            var label = run.World.Gui.spectatingNameText;
            // While the scout spectates himself alive, the label shows his own name.
            RemoteAliveHelper.Plugin.IsManualSpectating = true;
            run.Frames(2);
            Assert.Equal("Scout", label.text);

            // Once the scout is dead and fully passed out, the camera's target is the scout
            // himself and the label reads YOURSELF.
            run.World.Scout.data.dead = run.World.Scout.data.fullyPassedOut = true;
            run.World.Frame();
            Assert.Same(run.World.Scout, MainCameraMovement.specCharacter);
            Assert.Equal("YOURSELF", label.text);

            run.World.Scout.data.dead = run.World.Scout.data.fullyPassedOut = false;
            // The flag is set again here because the dead frame had reset RAH's flag, as the
            // RahGate test shows.
            RemoteAliveHelper.Plugin.IsManualSpectating = true;
            run.World.Frame();
            Assert.Equal("Scout", label.text);
            // Unloading leaves the label reading YOURSELF.
            run.World.Unload();
            Assert.Equal("YOURSELF", label.text);
        }

        [Fact]
        public void PingCarrier_ASpectatorsPingGoesThroughTheWatchedLivingPinger()
        {
            using var run = new Run();
            run.World.Load();
            var scout = run.World.Scout;
            RemoteAliveHelper.Plugin.IsManualSpectating = true;
            // One spectating frame runs first. Then the watched character is switched to the buddy
            // and a ping is pressed, which must go out through the buddy's pinger.
            run.World.Frame();
            MainCameraMovement.specCharacter = run.World.Buddy;
            scout.input.pingWasPressed = true;
            run.World.Frame();
            Assert.Same(run.World.Buddy.GetComponent<PointPinger>(), PointPinger.lastCarrier);

            // After spectating is turned off, a ping goes through the scout's own pinger again.
            RemoteAliveHelper.Plugin.IsManualSpectating = false;
            run.World.Frame();
            Assert.Same(scout.GetComponent<PointPinger>(), PointPinger.lastCarrier);
        }
    }
}
