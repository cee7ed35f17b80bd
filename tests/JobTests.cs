// One test a job of the mod, driven through the example host's commands.
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using CinematicSpectator;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Tests
{
    public sealed class JobTests : HostTest
    {
        [Fact]
        public void Load_BindsEverySettingParsesTheKeysPatchesAndLogs()
        {
            // Picks the static non-public fields of Plugin whose type is some ConfigEntry<T>. A
            // setting field that is added or removed changes the expected count of 25.
            var entries = typeof(Plugin).GetFields(BindingFlags.Static | BindingFlags.NonPublic)
                .Where(field => field.FieldType.IsGenericType && field.FieldType.GetGenericTypeDefinition() == typeof(ConfigEntry<>))
                .ToList();
            Assert.Equal(25, entries.Count);
            Assert.All(entries, field => Assert.NotNull(field.GetValue(null)));
            Assert.NotNull(Host.Plugin.Config["Director", "EntryBlend"]);
            // The log line is matched as exact text, so it fixes both the message format and the
            // default keys F5 and F6.
            Assert.Contains("[Info:Cinematic Spectator] Cinematic Spectator 1.0.0 loaded. Toggle=F5 NextShot=F6.", Log.ToString());
            Assert.Same(Host.Hud.gameObject, Plugin.Controller.gameObject);
        }

        [Fact]
        public void Attach_PutsOnePairOnTheHudAndANewHudTakesItOver()
        {
            var controller = Plugin.Controller;
            var overlay = Plugin.Overlay;
            Assert.Same(Host.Hud.gameObject, overlay.gameObject);

            // Running the HUD's Start a second time must leave the same controller and overlay in
            // place rather than add a second pair.
            StartHudAgain();
            Assert.Same(controller, Plugin.Controller);
            Assert.Same(overlay, Plugin.Overlay);

            var oldHud = Host.Hud;
            Run("hud");
            Assert.Same(Host.Hud.gameObject, Plugin.Controller.gameObject);
            Assert.Same(Host.Hud.gameObject, Plugin.Overlay.gameObject);
            // The old components compare equal to null because destroyed objects count as null
            // under the stub's operator, while the replaced HUD itself still exists.
            Assert.True(controller == null && overlay == null && oldHud != null);
            Assert.Equal(2, Count("Cinematic Spectator attached to HUD."));
        }

        [Fact]
        public void KeySettings_TakeEffectAtOnceAndFallBackWithAWarning()
        {
            // The toggle key is given as an input-system path and the next-shot key as a bare key
            // name, and both forms must parse.
            Run("set General ToggleKey <Keyboard>/f7", "set General NextShotKey F8");
            Assert.Equal(Key.F7, Plugin.ToggleKey);
            Assert.Equal(Key.F8, Plugin.NextShotKey);

            Run("set General NextShotKey bogus");
            // An unparseable key falls back to F6, the default, and logs a warning naming the
            // rejected text.
            Assert.Equal(Key.F6, Plugin.NextShotKey);
            Assert.Contains("[Warning:Cinematic Spectator] Cinematic Spectator: key 'bogus' is not a keyboard key; using F6.", Log.ToString());

            Run("die 0", "press F7");
            Assert.True(Active);
        }

        [Fact]
        public void Death_HandsTheSpectateCameraToTheDirectorAndReviveHandsItBack()
        {
            // Together with the next wait, this places automatic activation between 1.5 and 3.5
            // seconds after death under the default settings.
            Run("die 0", "wait 1.5");
            Assert.False(Active);

            Run("wait 2");
            Assert.True(Active);
            Assert.Contains("Cinematic mode ON (watching Player 1).", Log.ToString());
            Assert.InRange(Example.Host.AngleTo(Cam.transform, Head(1)), 0f, 15f);
            Assert.InRange(Cam.fieldOfView, 18f, 75f);
            // 0.05 differs from the stub camera's 0.3 default, so this shows the director changed
            // the clip plane. The revive checks below expect 60 and 0.3 again.
            Assert.Equal(0.05f, Cam.nearClipPlane);
            Assert.False(Host.Hud.SpectateBoxesContainer.gameObject.activeSelf || Host.Hud.spectatingPlayerText.gameObject.activeSelf ||
                         Host.Hud.spectatorTipText.gameObject.activeSelf);
            Assert.False(Host.Hud.nearDepthOfFieldEnabled);

            Run("revive 0", "wait 0.1");
            Assert.False(Active);
            Assert.Equal(60f, Cam.fieldOfView);
            Assert.Equal(0.3f, Cam.nearClipPlane);
            Assert.True(LabelsShown);
        }

        [Fact]
        public void Hotkeys_ForceTheModeOnAndOffAndCutButNotWhileTyping()
        {
            // The first F5 press lands while the player is typing in chat and must be ignored. The
            // DebugLog setting is needed for the "Shot -> " lines counted below.
            Run("set Debug DebugLog true", "die 0", "player 0 isTypingChat 1", "press F5");
            Assert.False(Active);

            Run("player 0 isTypingChat 0", "press F5");
            Assert.True(Active);

            int shots = Count("Shot -> ");
            Run("press F6");
            // A cut on F6 writes exactly one new shot line.
            Assert.Equal(shots + 1, Count("Shot -> "));

            // After a manual exit the mode stays off for 3 seconds even though the player is still
            // dead, and near depth of field comes back on.
            Run("press F5", "wait 3");
            Assert.False(Active);
            Assert.True(Host.Hud.nearDepthOfFieldEnabled);
        }

        [Fact]
        public void Target_IsTheSpectatedPlayerElseTheNearestLivingElseDead()
        {
            // Player 1 dies before player 0, so the first subject must be a living player. After
            // the delay the audio listener sits at player 2's head.
            Run("set General KeepAudioNearSubject true", "set Debug DebugLog true", "die 1", "join 2", "join 3", "move 2 8 0 0", "die 0", "wait 2");
            Near(Head(2), Listener);

            int shots = Count("Shot -> ");
            // When the watched player leaves, the subject switches to player 3 with a single cut.
            Run("leave 2", "wait 0.1");
            Near(Head(3), Listener);
            Assert.Equal(shots + 1, Count("Shot -> "));

            Run("spectate 1", "wait 0.1");
            // Spectating a dead player makes the target that player's dead body.
            Near(Host.Players[1].deadBody.transform.position, Listener);
        }

        [Fact]
        public void GameOverrides_EndTheModeAndDropAManualOn()
        {
            // With automatic activation off, only the hotkey turns the mode on.
            Run("set General ActivateOnDeath false", "die 0", "press F5");
            Assert.True(Active);

            // The game taking over the spectate camera ends the mode, and clearing the override
            // does not bring back a mode that was only switched on by hand.
            Run("round overrideSpectateCamera 1", "wait 0.1");
            Assert.False(Active);
            Run("round overrideSpectateCamera 0", "wait 2");
            Assert.False(Active);

            Run("press F5");
            Assert.True(Active);
            Run("round allPlayersDead 1", "wait 0.1");
            Assert.False(Active);

            // During the game-over animation the hotkey cannot turn the mode on.
            Run("round allPlayersDead 0", "player 0 isInGameOverAnimation 1", "press F5", "wait 0.1");
            Assert.False(Active);
        }

        [Fact]
        public void SoloDeath_FilmsTheCorpseThenPutsTheCameraBack()
        {
            // Player 0 dies alone with a solo camera lasting 3 seconds, so at 2.9 seconds it is
            // still filming the corpse.
            Run("set General SoloDeathCamDuration 3", "leave 1", "die 0", "round allPlayersDead 1", "round overrideSpectateCamera 1", "wait 2.9");
            Assert.True(Active);
            Assert.Contains("Solo death camera ON (watching own corpse).", Log.ToString());
            Assert.InRange(Example.Host.AngleTo(Cam.transform, Host.Players[0].deadBody.transform.position), 0f, 15f);

            // By 4.9 seconds the solo camera has ended and the camera is back at its parent's
            // origin. After 5 more seconds it has not restarted and the spectating label stays
            // hidden.
            Run("wait 2");
            Assert.False(Active);
            Near(Vector3.zero, Cam.transform.localPosition);
            Run("wait 5");
            Assert.False(Active);
            Assert.False(Host.Hud.spectatingPlayerText.gameObject.activeSelf);

            Run("revive 0", "round allPlayersDead 0", "round overrideSpectateCamera 0", "wait 0.1");
            Assert.True(LabelsShown);

            // Switched off during a solo run, the mod still gives the labels back on revive.
            Run("die 0", "round allPlayersDead 1", "wait 2");
            Assert.True(Active);
            Run("set General Enabled false", "wait 0.1", "revive 0", "round allPlayersDead 0", "wait 0.1");
            Assert.True(LabelsShown);
        }

        [Fact]
        public void Shots_ChangeWithinTheLengthWindowAndKeepTheTargetInFrame()
        {
            // With a shot window of 2 to 3 seconds, the test expects exactly four shots in 12
            // seconds, each logged at 3 seconds. The regex relies on the line format "Shot -> Name
            // (distance a-bm, Ls)", so a change of that format breaks the parse.
            Run("set Debug DebugLog true", "set Director MinShotLength 2", "set Director MaxShotLength 3", "die 0", "wait 12");
            var lengths = Regex.Matches(Log.ToString(), @"Shot -> \w+ \(distance [\d.]+-[\d.]+m, ([\d.]+)s\)")
                .Select(match => float.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture)).ToList();
            Assert.Equal(new[] { 3f, 3f, 3f, 3f }, lengths);
            Assert.InRange(Example.Host.AngleTo(Cam.transform, Head(1)), 0f, 15f);
        }

        [Fact]
        public void Overlay_FadesInBarsVignetteGrainTitleAndShotNameThenSlidesOut()
        {
            Run("set Presentation FilmGrain true", "set Presentation ShowShotName true", "die 0", "wait 1.7", "draw");
            // At 1.7 seconds after death a mostly opaque white rectangle 1080 high, the full
            // height of the screen here, is drawn.
            Assert.Contains(GUI.calls, call => call.Content == "white" && call.Rect.height == 1080f && call.Color.a > 0.5f);

            Run("wait 1", "draw");
            // One second later the two letterbox bars are each 138.3 high, and the vignette is
            // drawn at alpha 0.42.
            Assert.Equal(2, GUI.calls.Count(call => call.Content == "white" && System.Math.Abs(call.Rect.height - 138.3f) < 0.1f));
            Assert.Contains(GUI.calls, call => call.Content == "CinematicVignette" && System.Math.Abs(call.Color.a - 0.42f) < 0.01f);
            Assert.Contains(GUI.calls, call => call.Content == "CinematicGrain");
            Assert.Contains(GUI.calls, call => call.Content == "CINEMATIC");
            Assert.Contains(GUI.calls, call => call.Content == "[F5] exit    [F6] next shot");
            Assert.Contains(GUI.calls, call => call.Content == Plugin.Controller.ShotName);

            // With the quick menu open nothing is drawn at all.
            Run("player 0 quickMenu 1", "draw");
            Assert.Empty(GUI.calls);

            Run("player 0 quickMenu 0", "press F5", "draw");
            // Right after exiting, both bars are still drawn but sliding out at a height between 1
            // and 138, and half a second later nothing is drawn.
            Assert.Equal(2, GUI.calls.Count(call => call.Content == "white" && call.Rect.height > 1f && call.Rect.height < 138f));
            Run("wait 0.5", "draw");
            Assert.Empty(GUI.calls);
        }

        [Fact]
        public void Audio_FollowsTheSubjectAndGoesBackToTheRightCamera()
        {
            // Keeping audio near the subject swaps the listener for an anchor object, which must
            // then follow player 1 as that player moves.
            Run("set General KeepAudioNearSubject true", "die 0", "wait 2");
            Assert.Equal("CinematicAudioAnchor", GameNetcodeStuff.PlayerControllerB.audioListenerObject.name);
            Run("move 1 8 0 2", "wait 0.1");
            Near(Head(1), Listener);

            // A manual exit while still dead hands the listener back to the spectate camera.
            Run("press F5");
            Assert.Same(Cam.gameObject, GameNetcodeStuff.PlayerControllerB.audioListenerObject);

            Run("press F5");
            // The dead flag is cleared directly rather than through a revive, and the listener
            // must still return to the player's own gameplay camera.
            Host.Players[0].isPlayerDead = false;
            Run("wait 0.1");
            Assert.Same(Host.Players[0].gameplayCamera.gameObject, GameNetcodeStuff.PlayerControllerB.audioListenerObject);
        }
    }
}
