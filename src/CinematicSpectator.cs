/*
 * Loads the mod under BepInEx: binds every setting to the config file, turns the two key settings
 * into Input System keys, and applies every Harmony patch in this assembly. Settings live in
 * static fields so other code can read them without a Plugin reference, and the key fields are
 * re-parsed whenever their text setting changes. After each HUDManager.Start, the postfix calls
 * Attach, which puts one CinematicController and one CinematicOverlay on the HUD's GameObject and
 * removes any pair left on an earlier host. Awake has to run before Attach, because Attach logs
 * through Log.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace CinematicSpectator
{
    [BepInPlugin(Guid, "Cinematic Spectator", Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Serves both as the BepInEx plugin id and as the Harmony instance id, so all patches are
        /// grouped under it.
        /// </summary>
        public const string Guid = "com.prilavel.cinematicspectator";
        public const string Version = "1.0.0";

        /// <summary>
        /// Assigned in Awake and null before that, which is why ParseKey checks it before warning.
        /// </summary>
        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> ActivateOnDeath;
        internal static ConfigEntry<float> ActivationDelay;
        internal static ConfigEntry<string> ToggleKeyText;
        internal static ConfigEntry<string> NextShotKeyText;
        internal static ConfigEntry<bool> HideSpectateUI;
        internal static ConfigEntry<bool> DisableNearDof;
        internal static ConfigEntry<bool> SoloDeathCam;
        internal static ConfigEntry<float> SoloDeathCamDuration;
        internal static ConfigEntry<bool> KeepAudioNearSubject;
        internal static ConfigEntry<bool> Letterbox;
        internal static ConfigEntry<float> LetterboxAspect;
        internal static ConfigEntry<bool> FadeOnEnter;
        internal static ConfigEntry<bool> Vignette;
        internal static ConfigEntry<float> VignetteStrength;
        internal static ConfigEntry<bool> FilmGrain;
        internal static ConfigEntry<bool> ShowTitle;
        internal static ConfigEntry<bool> ShowShotName;
        internal static ConfigEntry<float> MinShotLength;
        internal static ConfigEntry<float> MaxShotLength;
        internal static ConfigEntry<float> CutChance;
        internal static ConfigEntry<float> InteriorDistanceScale;
        internal static ConfigEntry<float> HandheldScale;
        internal static ConfigEntry<float> EntryBlend;
        internal static ConfigEntry<bool> DebugLog;

        /// <summary>
        /// These defaults hold until Awake parses the config text; after that the SettingChanged
        /// handlers keep them current.
        /// </summary>
        internal static Key ToggleKey = Key.F5;
        internal static Key NextShotKey = Key.F6;

        /// <summary>
        /// The components on the current host; Attach swaps both when a HUDManager starts on a
        /// different GameObject.
        /// </summary>
        internal static CinematicController Controller;
        internal static CinematicOverlay Overlay;

        /// <summary>
        /// Keeps the Harmony instance reachable; PatchAll in Awake patches every [HarmonyPatch]
        /// class in this assembly, including HudManagerStartPatch.
        /// </summary>
        private Harmony harmony;

        private void Awake()
        {
            Log = Logger;
            BindConfig();

            // Parsed once at load so both keys are valid before any change event fires; text that
            // is not a key falls back to F5 or F6 with a warning.
            ToggleKey = ParseKey(ToggleKeyText.Value, Key.F5);
            NextShotKey = ParseKey(NextShotKeyText.Value, Key.F6);

            // Re-parsing on edit makes a changed key take effect without a restart; the lambdas
            // ignore the sender and event arguments.
            ToggleKeyText.SettingChanged += (_, __) => ToggleKey = ParseKey(ToggleKeyText.Value, Key.F5);
            NextShotKeyText.SettingChanged += (_, __) => NextShotKey = ParseKey(NextShotKeyText.Value, Key.F6);

            harmony = new Harmony(Guid);
            // Patching happens after BindConfig, so the postfix never runs against unbound
            // settings.
            harmony.PatchAll(typeof(Plugin).Assembly);

            Log.LogInfo($"Cinematic Spectator {Version} loaded. Toggle={ToggleKey} NextShot={NextShotKey}.");
        }

        internal static void Attach(GameObject host)
        {
            // With no host nothing changes: the existing components stay where they are.
            if (host == null) return;
            // Same host with both components alive means a repeated Start, so nothing is added
            // twice; a destroyed component compares equal to null in Unity, which forces a fresh
            // attach.
            if (Controller != null && Overlay != null && Controller.gameObject == host) return;

            // Only the components are removed, not the old host; Unity destroys them at the end of
            // the frame, so they may still run their current frame.
            if (Controller != null) Destroy(Controller);
            if (Overlay != null) Destroy(Overlay);

            // Both components go on the same host, so they are destroyed together along with the
            // HUD's GameObject.
            Controller = host.AddComponent<CinematicController>();
            Overlay = host.AddComponent<CinematicOverlay>();
            Log.LogInfo("Cinematic Spectator attached to " + host.name + ".");
        }

        /// <summary>
        /// Each Bind returns the saved value or writes the default to the file; an
        /// AcceptableValueRange makes BepInEx clamp out-of-range values. MinShotLength and
        /// MaxShotLength have overlapping ranges, so min can exceed max; ShotInstance corrects for
        /// that.
        /// </summary>
        private void BindConfig()
        {
            Enabled =
                Config.Bind("General", "Enabled", true, "Master switch for the mod.");
            ActivateOnDeath =
                Config.Bind("General", "ActivateOnDeath", true, "Enter cinematic spectate automatically after the local player dies.");
            ActivationDelay =
                Config.Bind("General", "ActivationDelay", 1.6f, new ConfigDescription("Seconds to wait after death before the cinematic camera takes over. The vanilla death cam plays during this time.", new AcceptableValueRange<float>(0f, 10f)));
            // Input System path syntax; ParseKey keeps only the text after the last slash, so
            // "<Keyboard>/f5" becomes Key.F5.
            ToggleKeyText =
                Config.Bind("General", "ToggleKey", "<Keyboard>/f5", "Keyboard key that toggles cinematic spectate while dead (Input System syntax).");
            NextShotKeyText =
                Config.Bind("General", "NextShotKey", "<Keyboard>/f6", "Keyboard key that cuts to the next shot immediately.");
            HideSpectateUI =
                Config.Bind("General", "HideSpectateUI", true, "Hide the vanilla spectator player list and '(Spectating: ...)' label.");
            DisableNearDof =
                Config.Bind("General", "DisableNearDof", true, "Relax the vanilla near depth-of-field while cinematic mode is active.");
            KeepAudioNearSubject =
                Config.Bind("General", "KeepAudioNearSubject", false, "Keep the audio listener near the spectated crew member while the cinematic camera is far away, so voice chat and nearby sounds do not fade out. Off by default because it reparents the game's audio listener.");
            SoloDeathCam =
                Config.Bind("General", "SoloDeathCam", true, "When playing alone and the whole crew is wiped, film the local player's corpse with the cinematic camera before the vanilla game-over camera takes over.");
            SoloDeathCamDuration =
                Config.Bind("General", "SoloDeathCamDuration", 20f, new ConfigDescription("How long the solo death camera stays on the corpse, in seconds. After this the vanilla game-over camera is restored.", new AcceptableValueRange<float>(3f, 90f)));

            Letterbox =
                Config.Bind("Presentation", "Letterbox", true, "Draw cinematic black bars.");
            LetterboxAspect =
                Config.Bind("Presentation", "LetterboxAspect", 2.39f, new ConfigDescription("Aspect ratio of the visible picture. 2.39 = anamorphic widescreen.", new AcceptableValueRange<float>(1.33f, 3.2f)));
            FadeOnEnter =
                Config.Bind("Presentation", "FadeOnEnter", true, "Fade up from black when cinematic mode starts.");
            Vignette =
                Config.Bind("Presentation", "Vignette", true, "Draw a soft lens vignette.");
            VignetteStrength =
                Config.Bind("Presentation", "VignetteStrength", 0.42f, new ConfigDescription("Vignette opacity.", new AcceptableValueRange<float>(0f, 1f)));
            FilmGrain =
                Config.Bind("Presentation", "FilmGrain", false, "Draw a subtle animated 35mm grain. Costs a little GPU/CPU time.");
            ShowTitle =
                Config.Bind("Presentation", "ShowTitle", true, "Show the short 'CINEMATIC' title and the control hint when entering.");
            ShowShotName =
                Config.Bind("Presentation", "ShowShotName", false, "Show the current shot name in the top-right corner (debug / tuning).");

            MinShotLength =
                Config.Bind("Director", "MinShotLength", 6f, new ConfigDescription("Minimum length of one shot, in seconds.", new AcceptableValueRange<float>(2f, 30f)));
            MaxShotLength =
                Config.Bind("Director", "MaxShotLength", 11f, new ConfigDescription("Maximum length of one shot, in seconds.", new AcceptableValueRange<float>(3f, 40f)));
            CutChance =
                Config.Bind("Director", "CutChance", 0.7f, new ConfigDescription("Chance that a shot change is a hard cut instead of a smooth blend.", new AcceptableValueRange<float>(0f, 1f)));
            InteriorDistanceScale =
                Config.Bind("Director", "InteriorDistanceScale", 0.62f, new ConfigDescription("How much shot distances are shortened indoors. Lower = closer, tighter shots.", new AcceptableValueRange<float>(0.25f, 1.5f)));
            HandheldScale =
                Config.Bind("Director", "HandheldScale", 1f, new ConfigDescription("Multiplier for handheld camera movement in documentary shots.", new AcceptableValueRange<float>(0f, 3f)));
            EntryBlend =
                Config.Bind("Director", "EntryBlend", 1.1f, new ConfigDescription("Length of the camera move from the vanilla view into the first shot.", new AcceptableValueRange<float>(0f, 4f)));
            DebugLog =
                Config.Bind("Debug", "DebugLog", false, "Log every shot change to the BepInEx console.");
        }

        /// <summary>
        /// Reduces a path to a bare key name and parses it case-insensitively as a Key. Example:
        /// "&lt;Keyboard&gt;/f5" has its last slash at index 10, leaving "f5", which parses to
        /// Key.F5. "&lt;F7&gt;" has no slash; trimming '&gt;' gives "&lt;F7", dropping '&lt;' gives
        /// "F7". Null or empty text returns the fallback without a warning.
        /// </summary>
        internal static Key ParseKey(string text, Key fallback)
        {
            if (string.IsNullOrEmpty(text)) return fallback;

            string value = text.Trim();
            int slash = value.LastIndexOf('/');
            // A slash as the last character leaves the text whole; it then fails to parse and the
            // fallback is used.
            if (slash >= 0 && slash < value.Length - 1) value = value.Substring(slash + 1);
            // Trimming again removes spaces that sat between the slash and the name.
            value = value.Trim().TrimEnd('>').Trim();
            if (value.StartsWith("<", StringComparison.Ordinal)) value = value.Substring(1);

            if (Enum.TryParse(value, ignoreCase: true, out Key parsed)) return parsed;

            // Before Awake sets Log the warning is skipped, but the fallback is still returned.
            if (Log != null)
                Log.LogWarning("Cinematic Spectator: key '" + text + "' is not a keyboard key; using " + fallback + ".");
            return fallback;
        }
    }

    // ---------------------------------------------------------------------
    // Attach the controller and overlay to the HUDManager when it starts.
    // ---------------------------------------------------------------------
    [HarmonyPatch(typeof(HUDManager), "Start")]
    internal static class HudManagerStartPatch
    {
        /// <summary>
        /// Runs after every HUDManager.Start, so each new HUD instance gets its own controller and
        /// overlay.
        /// </summary>
        private static void Postfix(HUDManager __instance)
        {
            Plugin.Attach(__instance.gameObject);
        }
    }
}
