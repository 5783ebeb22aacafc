/*
 * The rules the jobs rest on, grouped: CompatLogic's ghost-session check and ping carrier,
 * and RawInput's movement.
 */
using FreeGhost;
using UnityEngine;
using Xunit;

namespace RahFreeGhostCompat.Tests
{
    public class RuleTests
    {
        [Fact]
        public void CanStartGhostSession_KeepsFreeGhostsRuleForTheDeadAndNeedsSpectatingForTheLiving()
        {
            using var run = new Run();
            run.World.Load();
            var scout = run.World.Scout;
            var settings = FreeGhost.Plugin.Instance.Settings;
            var controller = new FreeGhostController(new PatchCapabilities { LocalMode = true }, settings);

            // A living scout can start a session only while spectating, and only if the FreeGhost
            // Enabled setting is on. That setting is restored to true so the dead cases test only
            // the ghost rule.
            Assert.False(CompatLogic.CanStartGhostSession(controller, scout));
            RemoteAliveHelper.Plugin.IsManualSpectating = true;
            Assert.True(CompatLogic.CanStartGhostSession(controller, scout));
            Assert.False(CompatLogic.CanStartGhostSession(new FreeGhostController(new PatchCapabilities(), settings), scout));
            settings.Enabled.Value = false;
            Assert.False(CompatLogic.CanStartGhostSession(controller, scout));
            settings.Enabled.Value = true;

            // Spectating is still on, yet a dead scout is refused. He is refused when dead alone
            // and when also fully passed out, and he is accepted only once a PlayerGhost is
            // attached.
            scout.data.dead = true;
            Assert.False(CompatLogic.CanStartGhostSession(controller, scout));
            scout.data.fullyPassedOut = true;
            Assert.False(CompatLogic.CanStartGhostSession(controller, scout));
            scout.Ghost = new GameObject("ghost").AddComponent<PlayerGhost>();
            Assert.True(CompatLogic.CanStartGhostSession(controller, scout));
        }

        [Fact]
        public void RawInputMovement_CancelsOppositeKeysAndReadsTheCompositeOnlyAtZero()
        {
            using var run = new Run();
            // The composite value is set but ignored while raw keys give a nonzero direction.
            // Forward plus right reads as (1, 1). Adding backward and left cancels both axes to
            // (0, 0), so the composite (0.5, 0) is used instead.
            CharacterInput.action_move.SetValue(new Vector2(0.5f, 0f));
            CharacterInput.action_moveForward.Press();
            CharacterInput.action_moveRight.Press();
            Assert.Equal((1f, 1f), (RawInput.Movement.x, RawInput.Movement.y));

            CharacterInput.action_moveBackward.Press();
            CharacterInput.action_moveLeft.Press();
            Assert.Equal((0.5f, 0f), (RawInput.Movement.x, RawInput.Movement.y));
        }

        [Fact]
        public void TryResolvePingCarrier_BorrowsOnlyALivingNetworkedWatchedPinger()
        {
            using var run = new Run();
            // The world is not loaded, so these are bare rule checks against the world's
            // characters.
            var scout = run.World.Scout;
            var buddy = run.World.Buddy;
            var own = scout.GetComponent<PointPinger>();
            var watched = buddy.GetComponent<PointPinger>();
            PointPinger carrier;

            scout.data.dead = true;
            MainCameraMovement.specCharacter = buddy;
            // A dead scout watching a living buddy borrows the buddy's pinger. Watching no one or
            // himself fails.
            Assert.True(CompatLogic.TryResolvePingCarrier(own, out carrier));
            Assert.Same(watched, carrier);
            foreach (var spectated in new[] { null, scout })
            {
                MainCameraMovement.specCharacter = spectated;
                Assert.False(CompatLogic.TryResolvePingCarrier(own, out _));
            }
            MainCameraMovement.specCharacter = buddy;
            // A dead watched buddy also fails.
            buddy.data.dead = true;
            Assert.False(CompatLogic.TryResolvePingCarrier(own, out _));

            // With both alive and spectating on, and the buddy's view id set to zero, the call
            // still succeeds but returns the scout's own pinger.
            scout.data.dead = buddy.data.dead = false;
            RemoteAliveHelper.Plugin.IsManualSpectating = true;
            buddy.GetComponent<Photon.Pun.PhotonView>().ViewID = 0;
            Assert.True(CompatLogic.TryResolvePingCarrier(own, out carrier));
            Assert.Same(own, carrier);
        }
    }
}
