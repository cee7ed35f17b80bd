/*
 * Does the host's part that the game and its mod loader play around the mod: loads the plugin as
 * the loader does, builds a round as the game would, runs the engine stand-in's frames and carries
 * out one command a line. Nothing here decides what the camera does; that is the mod's own code.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using CinematicSpectator;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Example
{
    /// <summary>
    /// Builds one round in its constructor and afterwards changes it only through Execute's
    /// commands. Each command sets fields on the round, its players or the HUD, or runs PlayerLoop
    /// frames, and Status reads the spectate camera and HUD back as text.
    /// </summary>
    public sealed class Host
    {
        /// <summary>
        /// One frame is a sixtieth of a second. Wait turns seconds into a count of these frames,
        /// and every frame run here advances the loop by this step.
        /// </summary>
        public const float FrameTime = 1f / 60f;
        /// <summary>The layer of the round's solid boxes, the one layer in the collision mask.</summary>
        public const int RoomLayer = 8;

        public readonly BaseUnityPlugin Plugin;
        public readonly StartOfRound Round;
        /// <summary>
        /// Slot i stands at (5i, 0, 0) and slot 0 is the local player. Slots 0 and 1 start
        /// controlled and slots 2 and 3 start not controlled until a join command.
        /// </summary>
        public readonly PlayerControllerB[] Players = new PlayerControllerB[4];
        public HUDManager Hud;
        private readonly TextWriter output;

        public Host(TextWriter output)
        {
            this.output = output;
            PlayerLoop.Clear();
            // Screen size is static state, so it is set back to 1920 by 1080 here, undoing any
            // earlier screen command before the round is built.
            Screen.SetResolution(1920, 1080, true);

            // As the loader does: the class with [BepInPlugin] in the mod's assembly goes on a
            // manager object, where its Awake runs.
            Type pluginType = Assembly.Load("CinematicSpectator").GetTypes()
                .First(type => type.GetCustomAttribute<BepInPlugin>() != null);
            // The plugin's base constructor makes its Logger and an in-memory Config, which the
            // set command later reads.
            Plugin = (BaseUnityPlugin)new GameObject("Manager").AddComponent(pluginType);

            Round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
            // Only bit 8 is set (1 << 8 = 256), matching the layer Box gives its colliders.
            // Objects left on the default layer, such as the ship bounds below, fall outside the
            // mask.
            Round.collidersAndRoomMask = 1 << RoomLayer;
            // The game's own spectate camera sits on a pivot at the head of player 1 (slot 1 stands
            // at 5, 0, 0), the player it would spectate.
            var pivot = Child(Round.gameObject, "SpectatePivot", new Vector3(5f, 1.6f, 0f));
            // The pivot has no rotation, so the camera starts at (5, 1.6, 0) + (0, 0.5, -3) = (5,
            // 2.1, -3).
            Round.spectateCamera = Child(pivot, "SpectateCamera", new Vector3(0f, 0.5f, -3f)).AddComponent<Camera>();
            // The ship's bounds are a volume, not a wall: its layer is outside the mask.
            var ship = Child(Round.gameObject, "ShipBounds", new Vector3(0f, 2.5f, -30f)).AddComponent<BoxCollider>();
            // Size is full extents around the centre (0, 2.5, -30), so the ship spans x -6..6, y
            // 0..5 and z -40..-20, behind the line of players.
            ship.size = new Vector3(12f, 5f, 20f);
            Round.shipBounds = ship;

            var network = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
            for (int i = 0; i < Players.Length; i++)
            {
                var body = new GameObject("Player" + i);
                body.transform.position = new Vector3(i * 5f, 0f, 0f);
                var player = body.AddComponent<PlayerControllerB>();
                player.playerUsername = "Player " + i;
                player.isPlayerControlled = i < 2;
                // Each player's only body part is a head 1.6 above the feet, level with the eye.
                // Framed aims at bodyParts[0] for every player without a body.
                player.bodyParts = new[] { Child(body, "Head", Vector3.up * 1.6f).transform };
                player.playerEye = Child(body, "Eye", Vector3.up * 1.6f).transform;
                // The gameplay camera sits on the eye object, so the listener object set below and
                // in Revive is the one named Eye.
                player.gameplayCamera = player.playerEye.gameObject.AddComponent<Camera>();
                player.quickMenuManager = body.AddComponent<QuickMenuManager>();
                Players[i] = player;
            }
            // Slot 0 becomes the local player only after the loop has filled every slot, and the
            // audio listener starts on its eye.
            network.localPlayerController = Players[0];
            Round.allPlayerScripts = Players;
            PlayerControllerB.audioListenerObject = Players[0].gameplayCamera.gameObject;

            // The HUD comes last, so the frame NewHud runs already sees the players and the round.
            NewHud();
        }

        private static GameObject Child(GameObject parent, string name, Vector3 localPosition)
        {
            var child = new GameObject(name);
            // Passing false keeps the local transform rather than the world one, so the position
            // set next is relative to the parent.
            child.transform.SetParent(parent.transform, false);
            child.transform.localPosition = localPosition;
            return child;
        }

        /// <summary>A new HUD object whose Start, and so the mod's postfix, runs on the next frame.</summary>
        public void NewHud()
        {
            // Hud now refers to the new object. Status, Die and Revive use only this newest one.
            Hud = new GameObject("HUD").AddComponent<HUDManager>();
            Hud.SpectateBoxesContainer = Child(Hud.gameObject, "SpectateBoxes", Vector3.zero).transform;
            Hud.spectatingPlayerText = Child(Hud.gameObject, "SpectatingText", Vector3.zero).AddComponent<TextMeshProUGUI>();
            Hud.spectatorTipText = Child(Hud.gameObject, "SpectatorTip", Vector3.zero).AddComponent<TextMeshProUGUI>();
            PlayerLoop.RunFrame(FrameTime);
        }

        public void Wait(float seconds)
        {
            // Seconds are rounded to whole frames, with at least one frame. For example, wait 0.5
            // gives 30 frames, while wait 0 or a negative time still runs one frame.
            int frames = Math.Max(1, (int)Math.Round(seconds / FrameTime));
            for (int i = 0; i < frames; i++) PlayerLoop.RunFrame(FrameTime);
        }

        /// <summary>What the game does on a death: a body where the player stood, and for the local
        /// player the listener on the spectate camera and near depth of field on.</summary>
        public void Die(int index)
        {
            var player = Players[index];
            player.isPlayerDead = true;
            player.isPlayerControlled = false;
            var corpse = new GameObject("Body" + index);
            // The body stands 0.3 above where the player's feet were. While the body exists,
            // Framed aims at this point instead of the head.
            corpse.transform.position = player.transform.position + Vector3.up * 0.3f;
            player.deadBody = corpse.AddComponent<DeadBodyInfo>();
            player.deadBody.bodyParts = new[] { corpse.AddComponent<Rigidbody>() };
            // Only the local player's death moves the listener and turns on near depth of field.
            // Other deaths leave just a body and the two flags.
            if (index != 0) return;
            player.ChangeAudioListenerToObject(Round.spectateCamera.gameObject);
            Hud.SetNearDepthOfFieldEnabled(true);
        }

        public void Revive(int index)
        {
            var player = Players[index];
            player.isPlayerDead = false;
            player.isPlayerControlled = true;
            // The body object is destroyed and the reference cleared, so Framed goes back to
            // aiming at this player's head.
            if (player.deadBody != null) UnityEngine.Object.Destroy(player.deadBody.gameObject);
            player.deadBody = null;
            if (index != 0) return;
            player.ChangeAudioListenerToObject(player.gameplayCamera.gameObject);
            Hud.SetNearDepthOfFieldEnabled(false);
        }

        public void Box(Vector3 center, Vector3 size)
        {
            // Layer 8 puts the box inside collidersAndRoomMask, unlike the ship bounds. Its size
            // is full extents around center.
            var box = new GameObject("Box") { layer = RoomLayer };
            box.transform.position = center;
            box.AddComponent<BoxCollider>().size = size;
        }

        /// <summary>Carries out one command line; false once it is quit.</summary>
        public bool Execute(string line)
        {
            // A null separator list splits on any whitespace and empty entries are dropped. Runs
            // of spaces or tabs are therefore fine, and a blank line gives no words and keeps the
            // loop going.
            string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return true;
            try
            {
                // Only the command word is matched without regard to case. Setting names, field
                // names and none must match exactly, while key names are parsed ignoring case.
                switch (words[0].ToLowerInvariant())
                {
                    case "quit": return false;
                    case "wait": Wait(Number(words, 1)); break;
                    case "die": Die(Index(words)); break;
                    case "revive": Revive(Index(words)); break;
                    case "join": Players[Index(words)].isPlayerControlled = true; break;
                    case "leave": Players[Index(words)].isPlayerControlled = false; break;
                    case "move": Move(words); break;
                    // The argument none clears the local player's spectated player. Any other
                    // argument is parsed as a slot index.
                    case "spectate": Players[0].spectatedPlayerScript = words[1] == "none" ? null : Players[Index(words)]; break;
                    case "press":
                        Keyboard.current.Press((Key)Enum.Parse(typeof(Key), words[1], true));
                        // A pressed key reads as pressed during the next frame only, so one frame
                        // is run here to let the mod see it.
                        PlayerLoop.RunFrame(FrameTime);
                        break;
                    case "player": SetPlayerField(Players[Index(words)], words[2], words[3]); break;
                    case "round": SetRoundField(words[1], Flag(words[2])); break;
                    case "box": Box(Vector(words, 1), Vector(words, 4)); break;
                    case "set":
                        // An unknown section and key gives null from the indexer, which becomes an
                        // ArgumentException that the catch below reports. The entry then converts
                        // and clamps the value text.
                        var entry = Plugin.Config[words[1], words[2]] ?? throw new ArgumentException("no setting " + words[1] + "." + words[2]);
                        entry.SetSerializedValue(words[3]);
                        break;
                    // Width and height are parsed as floats and truncated, so screen 1280.9 720
                    // sets 1280 by 720.
                    case "screen": Screen.SetResolution((int)Number(words, 1), (int)Number(words, 2), true); break;
                    case "hud": NewHud(); break;
                    case "status": output.WriteLine(Status()); break;
                    case "draw":
                        // Clearing first means only the draws of this one frame are listed.
                        GUI.calls.Clear();
                        PlayerLoop.RunFrame(FrameTime);
                        output.WriteLine(GUI.calls.Count + " draw calls");
                        foreach (var call in GUI.calls) output.WriteLine("  " + call);
                        break;
                    default: output.WriteLine("error: unknown command '" + words[0] + "'"); break;
                }
            }
            catch (Exception exception) when (exception is FormatException || exception is ArgumentException ||
                                              exception is IndexOutOfRangeException || exception is OverflowException)
            {
                output.WriteLine("error: " + exception.Message);
            }
            return true;
        }

        private static float Number(string[] words, int at) => float.Parse(words[at], CultureInfo.InvariantCulture);
        private static int Index(string[] words) => int.Parse(words[1], CultureInfo.InvariantCulture);
        private static Vector3 Vector(string[] words, int at) => new Vector3(Number(words, at), Number(words, at + 1), Number(words, at + 2));
        /// <summary>
        /// Because &amp;&amp; binds before ||, the text 1 is true and 0 is false without parsing.
        /// Anything else goes to bool.Parse, which takes true or false in any case and throws
        /// FormatException otherwise.
        /// </summary>
        private static bool Flag(string text) => text == "1" || text != "0" && bool.Parse(text);

        private void Move(string[] words)
        {
            var player = Players[Index(words)].transform;
            player.position = Vector(words, 2);
            // The sixth word, when present, is a yaw in degrees about Y, with pitch and roll set
            // to zero. For example, move 1 0 0 5 90 also turns player 1 by 90 degrees.
            if (words.Length > 5) player.eulerAngles = new Vector3(0f, Number(words, 5), 0f);
        }

        private static void SetPlayerField(PlayerControllerB player, string field, string value)
        {
            switch (field)
            {
                case "quickMenu": player.quickMenuManager.isMenuOpen = Flag(value); break;
                // This field is a float in the game's types, so it takes a number rather than a
                // flag.
                case "isInGameOverAnimation": player.isInGameOverAnimation = float.Parse(value, CultureInfo.InvariantCulture); break;
                case "isTypingChat": case "inTerminalMenu": case "inSpecialMenu": case "isInsideFactory": case "isInHangarShipRoom":
                    // The five names are public bool fields of PlayerControllerB, found by the
                    // same name through reflection. Other names, including isInElevator, reach the
                    // default case and throw.
                    typeof(PlayerControllerB).GetField(field).SetValue(player, Flag(value));
                    break;
                default: throw new ArgumentException("no player field " + field);
            }
        }

        private void SetRoundField(string field, bool value)
        {
            // Only these two round flags can be set. Any other name throws and is reported by
            // Execute.
            if (field == "overrideSpectateCamera") Round.overrideSpectateCamera = value;
            else if (field == "allPlayersDead") Round.allPlayersDead = value;
            else throw new ArgumentException("no round field " + field);
        }

        public string Status()
        {
            var controller = CinematicSpectator.Plugin.Controller;
            // A missing controller reads as off, and the shot name is shown only while the mode is
            // on.
            bool on = controller != null && controller.IsActive;
            var camera = Round.spectateCamera;
            Transform view = camera.transform;
            // Three lines: mode, shot and framing; then the camera's position, angles, field of
            // view and near plane; then the three HUD labels, near depth of field and the listener
            // object's name.
            return "mode " + (on ? "on" : "off") + (on ? ", shot " + controller.ShotName : "") +
                   ", framing " + Framed(view) + "\ncamera " + view.position + " angles " + view.eulerAngles +
                   " fov " + camera.fieldOfView.ToString("0.0", CultureInfo.InvariantCulture) +
                   " near " + camera.nearClipPlane.ToString("0.00", CultureInfo.InvariantCulture) +
                   "\nlabels " + State(Hud.SpectateBoxesContainer.gameObject) + " " + State(Hud.spectatingPlayerText.gameObject) +
                   " " + State(Hud.spectatorTipText.gameObject) + ", near DOF " + (Hud.nearDepthOfFieldEnabled ? "on" : "off") +
                   ", audio listener on " + PlayerControllerB.audioListenerObject?.name;
        }

        private static string State(GameObject label) => label.activeSelf ? "shown" : "hidden";

        /// <summary>Degrees between the camera's view and the direction to the point.</summary>
        public static float AngleTo(Transform view, Vector3 point)
        {
            // Forward is the rotation applied to +Z, and its dot product with the unit direction
            // is the cosine of the angle. A point straight ahead gives 0 and one straight behind
            // gives 180.
            float dot = Vector3.Dot(view.rotation * Vector3.forward, (point - view.position).normalized);
            // The clamp keeps rounding just past 1 out of Acos, which would give NaN. Dividing by
            // Deg2Rad turns radians into degrees.
            return (float)(Math.Acos(Mathf.Clamp(dot, -1f, 1f)) / Mathf.Deg2Rad);
        }

        /// <summary>The player (or corpse) nearest the middle of the camera's view.</summary>
        private string Framed(Transform view)
        {
            // Because the search starts at 180 with a strict less-than, ties keep the earlier slot
            // and a point exactly behind the camera is never chosen. Every slot is checked,
            // whether controlled or not.
            string best = "nobody";
            float bestAngle = 180f;
            foreach (var player in Players)
            {
                // A dead player with a body is located by the body's position, and every other
                // player by their head.
                Vector3 head = player.deadBody != null ? player.deadBody.transform.position : player.bodyParts[0].position;
                float angle = AngleTo(view, head);
                if (angle >= bestAngle) continue;
                bestAngle = angle;
                // The angle is printed rounded to whole degrees.
                best = player.playerUsername + (player.deadBody != null ? "'s body" : "") + " (" + angle.ToString("0", CultureInfo.InvariantCulture) + " deg off centre)";
            }
            return best;
        }
    }
}
