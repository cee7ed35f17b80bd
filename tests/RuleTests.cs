// The rules and branches the jobs rest on: key parsing, shot choice and length, distance caps,
// walls and floors, focus tracking, what End puts back, re-attaching and the letterbox.
using System.Linq;
using CinematicSpectator;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each test drives the plugin through the HostTest host, either with console-style commands
    /// passed to Run (set, player, die, revive, wait, screen, draw) or by building a ShotDirector
    /// directly and ticking it by hand. Director and Current are the two helpers: one starts a
    /// fresh director on a player, the other maps the director's current shot name back to its
    /// spec. ShotLibrary.All is static, so the pick test puts back every IdleBias it overwrites in
    /// a finally block.
    /// </summary>
    public sealed class RuleTests : HostTest
    {
        /// <summary>
        /// Each call returns a new director begun at the given position with identity rotation and
        /// a field of view of 60, so no shot state carries over between tests.
        /// </summary>
        private static ShotDirector Director(PlayerControllerB target, Vector3 from)
        {
            var director = new ShotDirector();
            director.Begin(target, from, Quaternion.identity, 60f);
            return director;
        }

        /// <summary>
        /// Single makes the test fail if no spec, or more than one, has the current shot's name.
        /// </summary>
        private static ShotSpec Current(ShotDirector director) =>
            ShotLibrary.All.Single(spec => spec.Name == director.CurrentShotName);

        /// <summary>
        /// The cases cover a full path, a bare name, angle brackets and padding spaces, and show
        /// that an empty name after the path, or empty text, gives the fallback key.
        /// </summary>
        [Theory]
        [InlineData("<Keyboard>/f7", Key.F7)]
        [InlineData("F8", Key.F8)]
        [InlineData("<F9>", Key.F9)]
        [InlineData(" <Keyboard>/ space ", Key.Space)]
        [InlineData("<Keyboard>/", Key.F5)]
        [InlineData("", Key.F5)]
        public void ParseKey_ReadsPathsBareNamesAndBracketsElseFallsBack(string text, Key expected)
        {
            Assert.Equal(expected, Plugin.ParseKey(text, Key.F5));
        }

        [Fact]
        public void Pick_LeavesExteriorShotsOutIndoorsWeighsDownRepeatsAndFallsBack()
        {
            var target = Host.Players[1];
            // The target is indoors before Begin, so even the opening shot must be one that is
            // allowed inside.
            target.isInsideFactory = true;
            var director = Director(target, Vector3.zero);
            float[] biases = ShotLibrary.All.Select(spec => spec.IdleBias).ToArray();
            try
            {
                for (int i = 0; i < 100; i++)
                {
                    director.NextShot();
                    Assert.False(Current(director).ExteriorOnly, director.CurrentShotName);
                }

                // Only two shots keep any weight, so a pick that ignored repeats would repeat
                // about half the time; allowing at most 30 repeats in 100 shows repeats are
                // weighed down.
                foreach (var spec in ShotLibrary.All) spec.IdleBias = spec.Name == "CloseUp" || spec.Name == "Orbit" ? 1f : 0f;
                int repeats = 0;
                for (int i = 0; i < 100; i++)
                {
                    string before = director.CurrentShotName;
                    director.NextShot();
                    if (director.CurrentShotName == before) repeats++;
                }
                Assert.InRange(repeats, 0, 30);

                // With every weight at zero the pick falls back: PushIn indoors, EstablishingWide
                // outdoors.
                foreach (var spec in ShotLibrary.All) spec.IdleBias = 0f;
                director.NextShot();
                Assert.Equal("PushIn", director.CurrentShotName);
                target.isInsideFactory = false;
                // One tick after the change lets the next pick see that the target is now outside.
                director.Tick(0.1f, target);
                director.NextShot();
                Assert.Equal("EstablishingWide", director.CurrentShotName);
            }
            finally
            {
                // Restores the biases by index, which relies on ShotLibrary.All keeping its order.
                for (int i = 0; i < biases.Length; i++) ShotLibrary.All[i].IdleBias = biases[i];
            }
        }

        [Fact]
        public void ShotInstance_KeepsItsLengthInTheWindowWhenTheMinimumIsAboveTheMaximum()
        {
            // The minimum is set above the maximum; every duration lands between 30 and 30.5, so
            // the configured minimum wins over both the spec's 6 to 40 and the maximum.
            Run("set Director MinShotLength 30", "set Director MaxShotLength 20");
            var spec = new ShotSpec { MinTime = 6f, MaxTime = 40f };
            for (int i = 0; i < 50; i++)
            {
                Assert.InRange(new ShotInstance(spec, null, false, false).Duration, 30f, 30.5f);
            }
        }

        [Theory]
        [InlineData("0", 0f, 0.1f)]
        [InlineData("1", 0.5f, 100f)]
        public void ShotChange_BlendsOrCutsAsCutChanceSays(string cutChance, float low, float high)
        {
            // Shots of 2 to 3 seconds across 900 frames at 60 per second, which is 15 seconds,
            // give several changes; only the camera movement on a changing frame is measured.
            Run("set Director MinShotLength 2", "set Director MaxShotLength 3", "set Director CutChance " + cutChance);
            var target = Host.Players[1];
            var director = Director(target, Vector3.zero);
            float largest = 0f;
            for (int frame = 0; frame < 900; frame++)
            {
                string shot = director.CurrentShotName;
                Vector3 before = director.Pose.Position;
                director.Tick(1f / 60f, target);
                if (director.CurrentShotName != shot) largest = Mathf.Max(largest, (director.Pose.Position - before).magnitude);
            }
            // A blend moves under 0.1 in one frame, while a cut jumps at least 0.5.
            Assert.InRange(largest, low, high);
        }

        [Theory]
        [InlineData("isInsideFactory", 7.5f)]
        [InlineData("isInHangarShipRoom", 4.2f)]
        public void Evaluate_CapsTheDistanceIndoorsAndOnTheShip(string place, float cap)
        {
            // The offset is measured flat, with y dropped, and over 80 shots the longest must be
            // within 0.1 of the cap, so the cap is both reached and never passed.
            Run("set Director InteriorDistanceScale 1.5", "player 1 " + place + " 1");
            var target = Host.Players[1];
            var director = Director(target, Vector3.zero);
            float longest = 0f;
            for (int i = 0; i < 80; i++)
            {
                director.NextShot();
                director.Tick(0.5f, target);
                Vector3 offset = director.Pose.Position - Head(1);
                longest = Mathf.Max(longest, new Vector3(offset.x, 0f, offset.z).magnitude);
            }
            Assert.InRange(longest, cap - 0.1f, cap + 0.1f);
        }

        [Fact]
        public void Walls_StopTheCameraAndCutABlendThatWouldCrossThem()
        {
            // An open room round player 1 (at 5, 0, 0): x 1.5..8.5, z -3.5..3.5, floor top at y 1.
            Host.Box(new Vector3(5f, 0.5f, 0f), new Vector3(8f, 1f, 8f));
            // Four walls, each 6 high and 1 thick, with inner faces at x 8.5 and 1.5 and at z 3.5
            // and -3.5.
            Host.Box(new Vector3(9f, 3f, 0f), new Vector3(1f, 6f, 8f));
            Host.Box(new Vector3(1f, 3f, 0f), new Vector3(1f, 6f, 8f));
            Host.Box(new Vector3(5f, 3f, 4f), new Vector3(8f, 6f, 1f));
            Host.Box(new Vector3(5f, 3f, -4f), new Vector3(8f, 6f, 1f));
            var target = Host.Players[1];

            // The camera starts at z -10, outside the south wall, so the first shot cannot blend
            // in without crossing it.
            var director = Director(target, new Vector3(5f, 2f, -10f));
            for (int i = 0; i < 100; i++)
            {
                director.Tick(1f / 60f, target);
                Vector3 camera = director.Pose.Position;
                // Requiring y of at least 1.2 keeps the camera 0.2 above the floor top.
                Assert.True(camera.x > 1.5f && camera.x < 8.5f && camera.z > -3.5f && camera.z < 3.5f && camera.y >= 1.2f,
                    director.CurrentShotName + " put the camera at " + camera);
                director.NextShot();
                director.Tick(0.5f, target);
            }
        }

        [Fact]
        public void Focus_SmoothsSmallStepsAndSnapsOnATeleport()
        {
            // Handheld shake is off, so only focus tracking moves the camera.
            Run("set Director HandheldScale 0");
            var target = Host.Players[1];
            var director = Director(target, Vector3.zero);
            director.Tick(2f, target);

            float before = director.Pose.Position.x;
            target.transform.position += new Vector3(2f, 0f, 0f);
            director.Tick(1f / 60f, target);
            // A 2 unit step moves the camera only 0.1 to 0.6 in one frame.
            Assert.InRange(director.Pose.Position.x - before, 0.1f, 0.6f);

            before = director.Pose.Position.x;
            target.transform.position += new Vector3(20f, 0f, 0f);
            director.Tick(1f / 60f, target);
            // A 20 unit jump moves the camera 20 to 23 at once, so it snaps instead of smoothing.
            Assert.InRange(director.Pose.Position.x - before, 20f, 23f);
        }

        [Fact]
        public void End_PutsBackOnlyWhatBeginSaved()
        {
            // The tip is hidden before Begin runs, so the revive step can show that End does not
            // switch it on.
            Host.Hud.spectatorTipText.gameObject.SetActive(false);
            Run("die 0", "wait 2");
            Assert.True(Active);

            var camera = Cam;
            // With no spectate camera the controller ends on its next update; the camera is kept
            // so the test can check that its field of view is back at 60.
            Host.Round.spectateCamera = null;
            Run("wait 0.1");
            Assert.False(Active);
            Assert.Equal(60f, camera.fieldOfView);
            Assert.False(Host.Hud.spectatingPlayerText.gameObject.activeSelf);

            Host.Round.spectateCamera = camera;
            Run("revive 0", "wait 0.1");
            Assert.True(Host.Hud.SpectateBoxesContainer.gameObject.activeSelf && Host.Hud.spectatingPlayerText.gameObject.activeSelf);
            Assert.False(Host.Hud.spectatorTipText.gameObject.activeSelf);
        }

        [Fact]
        public void Attach_ReplacesAPairWhoseControllerWasDestroyed()
        {
            var overlay = Plugin.Overlay;
            // Only the controller is destroyed; after the wait the old overlay also compares equal
            // to null.
            Object.Destroy(Plugin.Controller);
            Run("wait 0.1");

            // Running the HUD start again attaches a new controller and overlay, with the
            // controller on the HUD's own GameObject.
            StartHudAgain();
            Run("wait 0.1");
            Assert.True(Plugin.Controller != null && overlay == null && Plugin.Overlay != null);
            Assert.Same(Host.Hud.gameObject, Plugin.Controller.gameObject);
        }

        [Fact]
        public void Letterbox_FollowsTheAspectAndLeavesWiderScreensAlone()
        {
            Run("set Presentation LetterboxAspect 2", "die 0", "wait 3", "draw");
            // An aspect of 2 gives two white bars, each 60 high.
            Assert.Equal(2, GUI.calls.Count(call => call.Content == "white" && call.Rect.height == 60f));

            // At 2600 by 1080 the screen is about 2.41 wide, wider than 2, so no bars are drawn
            // but the vignette still is.
            Run("screen 2600 1080", "draw");
            Assert.DoesNotContain(GUI.calls, call => call.Content == "white");
            Assert.Contains(GUI.calls, call => call.Content == "CinematicVignette");
        }
    }
}
