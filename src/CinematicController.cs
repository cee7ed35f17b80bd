/*
 * Turns the dead local player's spectate camera into a director-driven cinematic shot and later
 * hands the camera back to the game. Each frame, Update runs Tick, which weighs the enable option,
 * the time since death, the hotkey overrides and the game's own spectate flags to decide whether
 * to call Begin or End. While the mode is active, TickActive picks a target and advances the
 * ShotDirector, and LateUpdate then writes the director's pose onto the spectate camera. Begin
 * saves the camera's near clip and field of view, the spectate labels, near depth of field and the
 * audio listener, and End puts them back, so the two must stay paired.
 */
using BepInEx.Logging;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;

namespace CinematicSpectator
{
    /// <summary>
    /// Drives the spectate camera. Runs after the game's own LateUpdate so the position it writes
    /// is the one that is actually rendered (it only ever touches the camera transform, never the
    /// shake/distortion object, so the game's effects keep working on top of it).
    /// </summary>
    [DefaultExecutionOrder(10000)] // Make the pinned camera pose win after other render-time camera changes.
    public sealed class CinematicController : MonoBehaviour
    {
        /// <summary>
        /// Both fields are refreshed from the game singletons on every Tick, and LateUpdate uses
        /// whatever values the last Tick left.
        /// </summary>
        private PlayerControllerB local;
        private Camera cam;
        private readonly ShotDirector director = new ShotDirector();
        /// <summary>
        /// The target last handed to the director; when the resolved target differs,
        /// OnTargetChanged is called once.
        /// </summary>
        private PlayerControllerB lastTarget;

        private bool active;
        /// <summary>
        /// Hotkey overrides. manualOff blocks both manualOn and automatic activation, and both
        /// flags are cleared whenever a new death is first seen.
        /// </summary>
        private bool manualOn;
        private bool manualOff;
        /// <summary>
        /// Time.time when the current death was first seen, or -1 while alive or while the game
        /// objects are missing; it drives ActivationDelay.
        /// </summary>
        private float deadSince = -1f;

        /// <summary>
        /// Captured in Begin and written back in End. End only does work after a Begin, so these
        /// initial values are never restored on their own.
        /// </summary>
        private float savedNearClip = 0.3f;
        private float savedFov = 66f;

        private bool uiSaved;
        /// <summary>
        /// Set when End leaves the labels hidden; Tick clears it once the player is alive, and
        /// Begin clears it before hiding the labels again.
        /// </summary>
        private bool pendingUiRestore;
        /// <summary>
        /// Records whether this run actually hid the labels, so that RestoreSpectateUi does nothing
        /// when HideSpectateUI was off.
        /// </summary>
        private bool hidUi;
        private bool prevBoxes;
        private bool prevText;
        private bool prevTip;
        private Transform boxes;
        private GameObject textObject;
        private GameObject tipObject;

        /// <summary>
        /// True only after the listener was successfully moved to audioAnchor; RestoreAudio checks
        /// it.
        /// </summary>
        private bool audioAnchored;
        private GameObject audioAnchor;

        private bool dofRelaxed;

        /// <summary>
        /// soloActive is fixed in Begin and puts a time limit on the run, which ends at
        /// soloEndTime.
        /// </summary>
        private bool soloActive;
        private float soloEndTime;

        private float lastErrorLogTime;

        internal bool IsActive => active;
        /// <summary>
        /// Empty while inactive; the overlay skips drawing an empty shot name.
        /// </summary>
        internal string ShotName => active ? director.CurrentShotName : string.Empty;

        private void Update()
        {
            // Exceptions are caught here so a failing frame does not escape; ReportError throttles
            // the log and shuts the mode down.
            try { Tick(); }
            catch (System.Exception exception) { ReportError(exception); }
        }

        private void LateUpdate()
        {
            try
            {
                // The attribute on the class makes this run after ordinary LateUpdates, so the
                // pose written here is the one that gets rendered.
                if (!active || cam == null || local == null || !local.isPlayerDead || !director.HasPose)
                {
                    return;
                }

                var round = StartOfRound.Instance;
                if (round == null)
                {
                    return;
                }

                // In solo-death mode hold our pose even while the game has taken over the
                // spectate camera; otherwise back off.
                if (!soloActive && (round.overrideSpectateCamera || round.allPlayersDead))
                {
                    return;
                }

                var pose = director.Pose;
                // The pose is written in world space and overrides the camera's field of view; End
                // writes back the saved field of view.
                cam.transform.SetPositionAndRotation(pose.Position, pose.Rotation);
                cam.fieldOfView = pose.FieldOfView;
            }
            catch (System.Exception exception) { ReportError(exception); }
        }

        private void Tick()
        {
            if (!Plugin.Enabled.Value)
            {
                // Disabling the option ends the mode with the labels restored (a solo run's once the
                // player is alive), and clears the overrides and the death clock so that
                // re-enabling starts a fresh delay.
                if (active) End(true);
                if (pendingUiRestore && local != null && !local.isPlayerDead)
                {
                    RestoreSpectateUi();
                    pendingUiRestore = false;
                }
                manualOn = manualOff = false;
                deadSince = -1f;
                return;
            }

            var network = GameNetworkManager.Instance;
            var round = StartOfRound.Instance;
            if (network == null || round == null || network.localPlayerController == null || round.spectateCamera == null)
            {
                // When any game object needed here is missing, the mode shuts down without
                // touching the labels.
                if (active) End(false);
                deadSince = -1f;
                return;
            }

            local = network.localPlayerController;
            cam = round.spectateCamera;

            if (!local.isPlayerDead)
            {
                // Alive again: end the mode, restore labels left hidden by a solo run or by an End
                // that skipped the restore, and reset death tracking.
                if (active) End(true);
                if (pendingUiRestore)
                {
                    RestoreSpectateUi();
                    pendingUiRestore = false;
                }
                manualOn = manualOff = false;
                deadSince = -1f;
                return;
            }

            if (deadSince < 0f)
            {
                // First dead frame: start the activation-delay clock and drop any toggles left
                // from the previous life.
                deadSince = Time.time;
                manualOn = false;
                manualOff = false;
            }

            bool menuOpen = local.quickMenuManager != null && local.quickMenuManager.isMenuOpen;
            // Hotkeys are ignored while chat, the terminal, a special menu or the quick menu is
            // open, so typing the key there does not switch modes.
            if (!(local.isTypingChat || local.inTerminalMenu || local.inSpecialMenu || menuOpen))
            {
                HandleKeys();
            }

            bool gameDrivesCamera = round.overrideSpectateCamera || round.allPlayersDead;
            bool soloCandidate = IsSoloCase(round, local);

            // When the game drives the spectate camera itself, stay out of the way - unless
            // this is a solo death, which this camera handles.
            if (gameDrivesCamera)
            {
                // Either flag without a solo case ends the mode and clears manualOn, so an earlier
                // toggle does not bring it back once the flag drops.
                if (round.overrideSpectateCamera && !soloCandidate)
                {
                    if (active) End(false);
                    manualOn = false;
                    return;
                }
                if (round.allPlayersDead && !soloCandidate)
                {
                    if (active) End(false);
                    manualOn = false;
                    return;
                }
            }

            bool inGameOverAnimation = local.isInGameOverAnimation > 0f;
            // Example: with ActivationDelay 2 and death seen at t=10, pastDelay becomes true at
            // t=12.
            bool pastDelay = Time.time - deadSince >= Plugin.ActivationDelay.Value;
            // manualOff blocks everything. manualOn starts the mode at once, ignoring the delay.
            // Otherwise ActivateOnDeath or a solo death starts it after the delay. Nothing starts
            // while isInGameOverAnimation is above zero.
            bool shouldBeActive = !manualOff && (manualOn && !inGameOverAnimation ||
                                                 ((Plugin.ActivateOnDeath.Value || soloCandidate) && pastDelay && !inGameOverAnimation));

            // Begin and End run only on a change of state, and End(true) here restores the labels.
            if (shouldBeActive && !active) Begin();
            else if (!shouldBeActive && active) End(true);

            if (active)
            {
                // When the solo run's time is up, End is called and manualOff is set, so the
                // automatic rule does not call Begin again on the next frame.
                if (soloActive && Time.time >= soloEndTime)
                {
                    End(false);
                    manualOff = true;
                    return;
                }
                TickActive(round);
            }
        }

        private void HandleKeys()
        {
            if (Pressed(Plugin.ToggleKey))
            {
                // A press while running or armed forces the mode off; otherwise it forces it on.
                // After any press the two flags are opposite.
                if (active || manualOn)
                {
                    manualOn = false;
                    manualOff = true;
                }
                else
                {
                    manualOn = true;
                    manualOff = false;
                }
            }

            if (active && Pressed(Plugin.NextShotKey))
            {
                director.NextShot();
            }
        }

        private void TickActive(StartOfRound round)
        {
            if (local == null || cam == null)
            {
                End(false);
                return;
            }

            // The target is resolved every frame, so a change in whom the game spectates carries
            // over to the shot.
            var target = ResolveTarget();
            if (target == null)
            {
                End(true);
                return;
            }

            // Begin already set lastTarget, so the first active frame does not call
            // OnTargetChanged.
            if (target != lastTarget)
            {
                director.OnTargetChanged(target);
                lastTarget = target;
            }

            // Moves the anchor object to the target if it exists, even when the listener is not
            // attached to it.
            UpdateAudioAnchor(target);
            director.Tick(Time.deltaTime, target);

            // End the mode if the director produced no pose after ticking.
            if (!director.HasPose)
            {
                End(true);
            }
        }

        /// <summary>
        /// The single player who is dead, every player is dead, the player has a body to watch,
        /// and there is no one else in the game.
        /// </summary>
        private static bool IsSoloCase(StartOfRound round, PlayerControllerB player)
        {
            // Also requires the SoloDeathCam option. HasOtherPlayers counts dead players too, so a
            // death where others died as well is not a solo case.
            return round != null &&
                   player != null &&
                   player.isPlayerDead &&
                   round.allPlayersDead &&
                   Plugin.SoloDeathCam.Value &&
                   player.deadBody != null &&
                   !HasOtherPlayers(round, player);
        }

        private static bool HasOtherPlayers(StartOfRound round, PlayerControllerB local)
        {
            // Slots that are neither controlled nor dead count as empty; a null array means no
            // other players.
            if (round.allPlayerScripts == null) return false;
            for (int i = 0; i < round.allPlayerScripts.Length; i++)
            {
                var candidate = round.allPlayerScripts[i];
                if (candidate == null || candidate == local) continue;
                if (candidate.isPlayerControlled || candidate.isPlayerDead) return true;
            }
            return false;
        }

        private PlayerControllerB ResolveTarget()
        {
            if (local == null) return null;

            // Prefer the player the game itself is spectating, if that player's object is active.
            var spectated = local.spectatedPlayerScript;
            if (spectated != null && spectated.gameObject != null && spectated.gameObject.activeInHierarchy)
            {
                return spectated;
            }

            var round = StartOfRound.Instance;
            if (round == null || round.allPlayerScripts == null) return null;

            // Solo-death: there is nobody else to cam onto, so the dead player cams onto
            // themselves.
            if (IsSoloCase(round, local)) return local;

            // Fallback: the nearest other active slot, preferring living players over dead ones.
            // Example: a living player at 20 m beats a dead one at 5 m, and between two living
            // players at 10 m and 4 m the 4 m one wins.
            PlayerControllerB fallback = null;
            float best = float.MaxValue;
            Vector3 origin = local.transform.position;
            for (int i = 0; i < round.allPlayerScripts.Length; i++)
            {
                var candidate = round.allPlayerScripts[i];
                if (candidate == null || candidate == local || candidate.gameObject == null) continue;
                if (!candidate.gameObject.activeInHierarchy) continue;
                if (!candidate.isPlayerControlled && !candidate.isPlayerDead) continue;

                // Squared distances keep the same order as real distances, so the comparison is
                // unchanged.
                float distance = (candidate.transform.position - origin).sqrMagnitude;
                if (fallback == null || (fallback.isPlayerDead && !candidate.isPlayerDead) ||
                    (candidate.isPlayerDead == fallback.isPlayerDead && distance < best))
                {
                    fallback = candidate;
                    best = distance;
                }
            }
            return fallback;
        }

        private void Begin()
        {
            if (local == null || cam == null) return;

            var target = ResolveTarget();
            if (target == null) return;

            soloActive = IsSoloCase(StartOfRound.Instance, local);
            // Solo runs last at least 3 seconds; a SoloDeathCamDuration of 1 still gives 3 s.
            soloEndTime = soloActive ? Time.time + Mathf.Max(3f, Plugin.SoloDeathCamDuration.Value) : 0f;

            // A previous run may not have put the spectate UI back yet - restore it first.
            if (pendingUiRestore)
            {
                RestoreSpectateUi();
                pendingUiRestore = false;
            }

            active = true;
            lastTarget = target;

            // A smaller near plane keeps a pinned camera from seeing past nearby walls.
            savedNearClip = cam.nearClipPlane;
            // The field of view is saved as well, since LateUpdate overwrites it every frame.
            savedFov = cam.fieldOfView;
            cam.nearClipPlane = 0.05f;

            SaveAndHideSpectateUi();

            // Near-field DOF would blur the wide cinematic frame.
            if (Plugin.DisableNearDof.Value)
            {
                SetNearDof(false);
                dofRelaxed = true;
            }

            AnchorAudio(target);

            // Called after the camera values are saved and before any LateUpdate write, so the
            // director receives the camera's pose as the game left it.
            director.Begin(target, cam.transform.position, cam.transform.rotation, cam.fieldOfView);
            if (Plugin.Overlay != null) Plugin.Overlay.BeginEntry();
            Plugin.Log.LogInfo(soloActive
                ? "Solo death camera ON (watching own corpse)."
                : "Cinematic mode ON (watching " + target.playerUsername + ").");
        }

        private void End(bool restoreUi)
        {
            // End does nothing when inactive, so a repeated call cannot restore the saved values
            // twice.
            if (!active) return;

            active = false;
            bool wasSoloActive = soloActive;
            soloActive = false;
            soloEndTime = 0f;
            director.Reset();
            RestoreAudio();

            // Put the camera back on its parent before the game takes over again.
            if (wasSoloActive && cam != null)
            {
                var soloRound = StartOfRound.Instance;
                // The local pose is zeroed only when the game has overrideSpectateCamera set.
                if (soloRound != null && soloRound.overrideSpectateCamera)
                {
                    cam.transform.localPosition = Vector3.zero;
                    cam.transform.localEulerAngles = Vector3.zero;
                }
            }

            if (cam != null)
            {
                cam.fieldOfView = savedFov;
                cam.nearClipPlane = savedNearClip;
            }

            // Solo runs never restore the labels here; pendingUiRestore carries them until the
            // player is alive again or until the next Begin.
            if (restoreUi && !wasSoloActive)
            {
                RestoreSpectateUi();
                pendingUiRestore = false;
            }
            else
            {
                // Leave the labels hidden for now; they are restored once the player is alive again.
                pendingUiRestore = uiSaved;
            }

            bool stillDead = local != null && local.isPlayerDead;
            if (dofRelaxed)
            {
                // Near depth of field goes back on if the player is still dead and is passed false
                // otherwise.
                SetNearDof(stillDead);
                dofRelaxed = false;
            }

            if (Plugin.Overlay != null) Plugin.Overlay.End();
            Plugin.Log.LogInfo("Cinematic mode OFF.");
        }

        private void SaveAndHideSpectateUi()
        {
            // The old references are cleared first, so a missing HUD leaves uiSaved false and the
            // restore does nothing.
            uiSaved = false;
            boxes = null;
            textObject = null;
            tipObject = null;

            var hud = HUDManager.Instance;
            if (hud == null) return;

            boxes = hud.SpectateBoxesContainer;
            textObject = hud.spectatingPlayerText != null ? hud.spectatingPlayerText.gameObject : null;
            tipObject = hud.spectatorTipText != null ? hud.spectatorTipText.gameObject : null;

            // The previous states are recorded even when hiding is off.
            prevBoxes = boxes != null && boxes.gameObject.activeSelf;
            prevText = textObject != null && textObject.activeSelf;
            prevTip = tipObject != null && tipObject.activeSelf;
            uiSaved = true;

            // The option is read once per run, so changing it mid-run does not change what gets
            // restored.
            hidUi = Plugin.HideSpectateUI.Value;
            if (!hidUi) return;

            if (boxes != null) boxes.gameObject.SetActive(false);
            if (textObject != null) textObject.SetActive(false);
            if (tipObject != null) tipObject.SetActive(false);
        }

        private void RestoreSpectateUi()
        {
            if (!uiSaved || !hidUi) return;

            // The recorded states are written back, so labels that were already hidden stay
            // hidden.
            if (boxes != null) boxes.gameObject.SetActive(prevBoxes);
            if (textObject != null) textObject.SetActive(prevText);
            if (tipObject != null) tipObject.SetActive(prevTip);
            uiSaved = false;
        }

        private void AnchorAudio(PlayerControllerB target)
        {
            // Only when the option is on and the target is someone else; a solo run on the local
            // player keeps the current listener.
            if (!Plugin.KeepAudioNearSubject.Value || local == null || target == null || target == local)
            {
                return;
            }

            try
            {
                if (audioAnchor == null)
                {
                    // The anchor is created once, parented to this object and reused across runs.
                    audioAnchor = new GameObject("CinematicAudioAnchor");
                    audioAnchor.transform.SetParent(transform, false);
                }

                UpdateAudioAnchor(target);
                local.ChangeAudioListenerToObject(audioAnchor);
                // Set only after the switch returned, so RestoreAudio skips the restore if the
                // switch threw.
                audioAnchored = true;
            }
            catch (System.Exception exception)
            {
                Plugin.Log.LogWarning("Could not anchor audio listener: " + exception.Message);
            }
        }

        private void UpdateAudioAnchor(PlayerControllerB target)
        {
            if (audioAnchor == null || target == null) return;

            // Defaults to 1.5 units above the target's root, replaced by the first ragdoll part
            // for a dead target or by the first body part otherwise.
            Vector3 point = target.transform.position + Vector3.up * 1.5f;
            if (target.isPlayerDead && target.deadBody != null && target.deadBody.bodyParts != null &&
                target.deadBody.bodyParts.Length > 0 && target.deadBody.bodyParts[0] != null)
            {
                point = target.deadBody.bodyParts[0].position;
            }
            else if (target.bodyParts != null && target.bodyParts.Length > 0 && target.bodyParts[0] != null)
            {
                point = target.bodyParts[0].position;
            }

            audioAnchor.transform.position = point;
        }

        private void RestoreAudio()
        {
            if (!audioAnchored) return;
            // Cleared before the restore attempt, so a failure is not retried on a later End.
            audioAnchored = false;

            if (local == null) return;

            GameObject listener = null;
            // The listener goes to the spectate camera while the player is dead and to the
            // gameplay camera once alive.
            if (local.isPlayerDead)
            {
                listener = cam != null ? cam.gameObject : null;
            }
            else if (local.gameplayCamera != null)
            {
                listener = local.gameplayCamera.gameObject;
            }

            if (listener == null) return;

            try
            {
                local.ChangeAudioListenerToObject(listener);
            }
            catch (System.Exception exception)
            {
                Plugin.Log.LogWarning("Could not restore audio listener: " + exception.Message);
            }
        }

        private static void SetNearDof(bool enabled)
        {
            var hud = HUDManager.Instance;
            if (hud == null) return;
            try
            {
                hud.SetNearDepthOfFieldEnabled(enabled);
            }
            catch (System.Exception exception)
            {
                Plugin.Log.LogWarning("Could not set near DOF: " + exception.Message);
            }
        }

        private static bool Pressed(Key key)
        {
            // Key.None means the key is unbound. The result is true only on the frame the key went
            // down.
            if (key == Key.None) return false;
            var keyboard = Keyboard.current;
            if (keyboard == null) return false;
            var control = keyboard[key];
            return control != null && control.wasPressedThisFrame;
        }

        private void ReportError(System.Exception exception)
        {
            // At most one report every 5 unscaled seconds; errors inside that window are ignored
            // entirely, with no shutdown.
            if (Time.unscaledTime - lastErrorLogTime < 5f) return;
            lastErrorLogTime = Time.unscaledTime;
            Plugin.Log.LogError("Cinematic mode error: " + exception);

            try
            {
                if (active) End(true);
            }
            catch (System.Exception shutdownException)
            {
                Plugin.Log.LogError("Cinematic mode error while shutting down: " + shutdownException);
            }

            manualOn = false;
            // Force the mode off and restart the death clock; manualOff keeps automatic activation
            // blocked until the key is pressed or the player revives.
            manualOff = true;
            deadSince = Time.time;
        }
    }
}
