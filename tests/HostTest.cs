// Each test starts the mod as the loader does, in a fresh round built by the example's host.
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using CinematicSpectator;
using Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The constructor sends console output into Log, so exceptions that the frame loop prints and
    /// the host's own output can be searched by Count and Assert.Contains. Dispose puts the old
    /// writer back. Tests inherit a freshly built Host, but the frame loop's lists and Plugin's
    /// members are static, so these tests only work when run one at a time.
    /// </summary>
    public abstract class HostTest : IDisposable
    {
        private readonly TextWriter console = Console.Out;
        protected readonly StringWriter Log = new StringWriter();
        protected readonly Host Host;

        protected HostTest()
        {
            Console.SetOut(Log);
            Host = new Host(Log);
        }

        public void Dispose() => Console.SetOut(console);

        protected void Run(params string[] lines)
        {
            foreach (var line in lines) Host.Execute(line);
        }

        protected static bool Active => Plugin.Controller.IsActive;
        protected Camera Cam => Host.Round.spectateCamera;
        protected Vector3 Head(int player) => Host.Players[player].bodyParts[0].position;
        protected static Vector3 Listener => GameNetcodeStuff.PlayerControllerB.audioListenerObject.transform.position;
        /// <summary>
        /// Counts non-overlapping matches of the literal text in everything logged so far. Escaping
        /// keeps characters such as parentheses or dots literal, so "Shot -&gt; " counts only exact
        /// occurrences.
        /// </summary>
        protected int Count(string text) => Regex.Matches(Log.ToString(), Regex.Escape(text)).Count;

        protected bool LabelsShown =>
            Host.Hud.SpectateBoxesContainer.gameObject.activeSelf && Host.Hud.spectatingPlayerText.gameObject.activeSelf &&
            Host.Hud.spectatorTipText.gameObject.activeSelf;

        /// <summary>
        /// Compares by the distance between the points, so the default tolerance allows 0.01 units
        /// in any direction.
        /// </summary>
        protected static void Near(Vector3 expected, Vector3 actual, float tolerance = 0.01f) =>
            Assert.True((expected - actual).magnitude <= tolerance, "expected " + expected + ", was " + actual);

        /// <summary>Runs the HUD's Start again, through the mod's Harmony postfix.</summary>
        protected void StartHudAgain() =>
            typeof(HUDManager).GetMethod("Start", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Host.Hud, null);
    }
}
