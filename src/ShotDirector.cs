/*
 * Drives a spectator camera around one watched player. Each frame it samples the player's
 * surroundings and smoothed head position, then advances the current shot. It evaluates that shot
 * into a camera pose, blending from the previous pose whenever a shot starts. Shots are drawn by
 * weighted chance from ShotLibrary, scored by whether the player is indoors, moving or dead. Every
 * evaluated position is pushed out of walls and kept above floors by physics casts against a layer
 * mask that is refreshed each tick. Tick does nothing until Begin has run, and Reset returns to
 * that idle state.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace CinematicSpectator
{
    // Camera brain: picks a shot, presents it, blends into the next one.
    internal sealed class ShotDirector
    {
        /// <summary>
        /// Live shot; while null, Tick and NextShot do nothing.
        /// </summary>
        private ShotInstance shot;
        /// <summary>
        /// The spec that ran before the current one, so Pick can weight down an immediate repeat.
        /// </summary>
        private ShotSpec lastSpec;

        private CameraPose pose;
        /// <summary>
        /// Pose captured when the current shot started; Tick interpolates from it toward the shot's
        /// own pose until blend reaches blendDuration.
        /// </summary>
        private CameraPose blendFrom;
        private float blend;
        private float blendDuration;
        private bool hasPose;

        private PlayerControllerB target;
        /// <summary>
        /// Head position after exponential smoothing, used as the point every shot frames.
        /// </summary>
        private Vector3 smoothFocus;
        private Vector3 lastFocus;
        /// <summary>
        /// Smoothed head velocity in units per second; drives the moving test in Pick and the
        /// look-ahead in Evaluate.
        /// </summary>
        private Vector3 velocity;
        private bool focusReady;

        private bool indoor;
        private bool ship;
        /// <summary>
        /// Collision layer mask for every cast; 0 means no round is active, and all wall and floor
        /// handling is skipped.
        /// </summary>
        private int mask;

        internal bool HasPose => hasPose;
        internal CameraPose Pose => pose;
        internal string CurrentShotName => shot == null ? string.Empty : shot.Spec.Name;

        // ------------------------------------------------------------------
        // Lifecycle
        // ------------------------------------------------------------------

        internal void Begin(PlayerControllerB newTarget, Vector3 cameraPosition,
                            Quaternion cameraRotation, float cameraFov)
        {
            target = newTarget;
            shot = null;
            lastSpec = null;
            focusReady = false;
            velocity = Vector3.zero;
            blend = 0f;
            // The entry blend never drops below 0.01 seconds, so the move from the game's camera
            // is never a hard cut. StartShot below reassigns it from the same value.
            blendDuration = Mathf.Max(0.01f, Plugin.EntryBlend.Value);

            // Environment and focus must be current before Pick, which reads indoor, velocity and
            // the target's death state.
            UpdateEnvironment();
            UpdateFocus(0f);

            CameraPose entry = new CameraPose(cameraPosition, cameraRotation, cameraFov);
            // The entry pose is passed as blendFrom, so the first shot eases out of wherever the
            // game's camera already was.
            StartShot(Pick(true), blendDuration, entry);
            pose = entry;
            hasPose = true;
        }

        internal void Tick(float deltaTime, PlayerControllerB newTarget)
        {
            // No-op before Begin or after Reset, because shot is null then.
            if (newTarget == null || shot == null)
            {
                return;
            }

            // A target switch is handled before the zero-delta return, so a paused frame still
            // retargets.
            if (newTarget != target)
            {
                OnTargetChanged(newTarget);
            }

            if (deltaTime <= 0f)
            {
                return;
            }

            // Order matters: Evaluate below reads the mask, the smoothed focus, the velocity and
            // the shot yaw that these three calls refresh.
            UpdateEnvironment();
            UpdateFocus(deltaTime);
            UpdateShotYaw(deltaTime);

            shot.Elapsed += deltaTime;
            if (shot.Elapsed >= shot.Duration)
            {
                // CutChance is the chance of a 0-second transition, which is a hard cut; otherwise
                // the new shot blends in over 0.55–0.95 seconds from the last output pose.
                float transition = Random.value < Plugin.CutChance.Value ? 0f : Random.Range(0.55f, 0.95f);
                StartShot(Pick(false), transition, pose);
            }

            CameraPose shotPose = Evaluate(shot.Elapsed);
            CameraPose result = shotPose;

            // Example: blendDuration 0.8 and deltaTime 0.2 give blend 0.2, a ratio of 0.25, and a
            // SmoothStep weight of 0.15625 toward the shot pose. A cut sets blendDuration to 0, so
            // this branch is skipped.
            if (blend < blendDuration)
            {
                blend = Mathf.Min(blendDuration, blend + deltaTime);
                float t = blendDuration <= 0.0001f ? 1f : Mathf.SmoothStep(0f, 1f, blend / blendDuration);
                result = CameraPose.Lerp(blendFrom, shotPose, t);

                // A blend whose straight path would cross geometry is finished at once, which
                // turns it into a cut and keeps the camera from gliding through walls. Blends of
                // 0.12 seconds or less are exempt.
                if (blendDuration > 0.12f && mask != 0 &&
                    Physics.Linecast(blendFrom.Position, shotPose.Position, mask, QueryTriggerInteraction.Ignore))
                {
                    blend = blendDuration;
                    result = shotPose;
                }
            }

            pose = result;
            hasPose = true;
        }

        /// <summary>
        /// Manual skip: always a short 0.3-second blend, never a hard cut.
        /// </summary>
        internal void NextShot()
        {
            if (shot == null || target == null)
            {
                return;
            }

            StartShot(Pick(false), 0.3f, pose);
        }

        /// <summary>
        /// Clearing focusReady makes the next UpdateFocus snap to the new head, so the jump between
        /// players is not read as velocity.
        /// </summary>
        internal void OnTargetChanged(PlayerControllerB newTarget)
        {
            if (newTarget == null || newTarget == target)
            {
                return;
            }

            target = newTarget;
            focusReady = false;
            velocity = Vector3.zero;

            UpdateEnvironment();
            UpdateFocus(0f);

            // Before Begin there is no pose to blend from, so only the target is stored.
            if (hasPose)
            {
                StartShot(Pick(false), 0.35f, pose);
            }
        }

        /// <summary>
        /// Clearing shot puts Tick and NextShot back to their early returns until Begin is called
        /// again.
        /// </summary>
        internal void Reset()
        {
            shot = null;
            lastSpec = null;
            target = null;
            hasPose = false;
            focusReady = false;
            velocity = Vector3.zero;
            blend = 0f;
            blendDuration = 0f;
        }

        // ------------------------------------------------------------------
        // Shot selection
        // ------------------------------------------------------------------

        private void StartShot(ShotSpec spec, float blendSeconds, CameraPose from)
        {
            // The instance receives the indoor and ship flags from this moment; Evaluate reads
            // them as IndoorAtStart and ShipAtStart, so distance limits stay fixed for the whole
            // shot.
            shot = new ShotInstance(spec, target, indoor, ship);
            blendFrom = from;
            blend = 0f;
            blendDuration = Mathf.Max(0f, blendSeconds);

            if (Plugin.DebugLog.Value)
            {
                Plugin.Log.LogInfo("Shot -> " + spec.Name + " (distance " +
                    spec.DistanceStart.ToString("0.0") + "-" + spec.DistanceEnd.ToString("0.0") +
                    "m, " + shot.Duration.ToString("0.0") + "s)");
            }
        }

        /// <summary>
        /// Weighted random choice over ShotLibrary.All, with each spec's weight multiplied by the
        /// situation's biases. Assumes the list is non-empty.
        /// </summary>
        private ShotSpec Pick(bool first)
        {
            // The outgoing spec is recorded before the next one is picked, so the repeat weight
            // below falls on an immediate repeat. The first Pick after Begin leaves lastSpec null.
            lastSpec = shot != null ? shot.Spec : null;
            List<ShotSpec> all = ShotLibrary.All;
            float[] scores = new float[all.Count];
            float total = 0f;
            // Speeds over 1.2 units per second count as moving and apply MoveBias; anything slower
            // applies IdleBias.
            bool moving = velocity.magnitude > 1.2f;
            bool dead = target != null && target.isPlayerDead;

            for (int i = 0; i < all.Count; i++)
            {
                ShotSpec spec = all[i];
                // Exterior-only specs indoors keep a score of 0, so the roll below can never land
                // on them.
                if (spec.ExteriorOnly && indoor)
                {
                    continue;
                }

                // The 0.001 floor keeps a zero or negative base Weight selectable; the biases
                // multiplied in afterwards can still bring it to zero.
                float weight = Mathf.Max(0.001f, spec.Weight);
                if (first)
                {
                    // On entry, specs flagged FirstShot are 4× likelier and the rest drop to 0.3×.
                    weight *= spec.FirstShot ? 4f : 0.3f;
                }

                weight *= moving ? spec.MoveBias : spec.IdleBias;
                if (dead)
                {
                    weight *= spec.DeadBias;
                }

                if (spec == lastSpec)
                {
                    weight *= 0.12f;
                }

                // Indoors, specs that start farther than 9 units are cut to 0.15×.
                if (indoor && spec.DistanceStart > 9f)
                {
                    weight *= 0.15f;
                }

                scores[i] = weight;
                total += weight;
            }

            // With every score at zero, the first spec allowed in this environment is taken, or
            // all[0] if none is allowed.
            if (total <= 0f)
            {
                for (int i = 0; i < all.Count; i++)
                {
                    ShotSpec spec = all[i];
                    if (!spec.ExteriorOnly || !indoor)
                    {
                        return spec;
                    }
                }

                return all[0];
            }

            // Roulette pick. Example: scores [1, 0, 3] with total 4 and Random.value 0.5 give a
            // roll of 2. The first entry leaves 1, the zero entry is skipped, and the third
            // reaches -2, so index 2 is returned.
            float roll = Random.value * total;
            for (int i = 0; i < all.Count; i++)
            {
                if (scores[i] <= 0f)
                {
                    continue;
                }

                roll -= scores[i];
                if (roll <= 0f)
                {
                    return all[i];
                }
            }

            // Reached only if float rounding leaves the roll above zero; takes the last allowed
            // spec.
            for (int i = all.Count - 1; i >= 0; i--)
            {
                ShotSpec spec = all[i];
                if (!spec.ExteriorOnly || !indoor)
                {
                    return spec;
                }
            }

            return all[all.Count - 1];
        }

        // ------------------------------------------------------------------
        // Evaluation
        // ------------------------------------------------------------------

        private CameraPose Evaluate(float elapsed)
        {
            ShotInstance current = shot;
            if (current == null)
            {
                return pose;
            }

            ShotSpec spec = current.Spec;
            // raw runs from 0 to 1 across the shot, and SmoothDrift eases it so the moves start
            // and stop gently.
            float duration = Mathf.Max(0.01f, current.Duration);
            float raw = Mathf.Clamp01(elapsed / duration);
            float t = spec.SmoothDrift ? Mathf.SmoothStep(0f, 1f, raw) : raw;

            // Distance, then tight limits.
            float distanceScale = current.IndoorAtStart ? Plugin.InteriorDistanceScale.Value : 1f;
            if (current.ShipAtStart)
            {
                // On the ship the distance shrinks a further 15%, on top of any interior scale.
                distanceScale *= 0.85f;
            }

            // Example: a spec drifting 9→4.8 at t 0.5 gives 6.9 before the instance's
            // DistanceMultiplier and the environment scale.
            float distance = Mathf.Lerp(spec.DistanceStart, spec.DistanceEnd, t) *
                             current.DistanceMultiplier * distanceScale;

            // Hard caps: 45 units outside, 7.5 indoors and 4.2 on the ship.
            float limit = current.IndoorAtStart ? 7.5f : 45f;
            if (current.ShipAtStart)
            {
                limit = Mathf.Min(limit, 4.2f);
            }

            // The floor is at least 0.8 units even when a spec's MinDistance is lower.
            distance = Mathf.Clamp(distance, Mathf.Max(0.8f, spec.MinDistance), limit);

            float height = Mathf.Lerp(spec.HeightStart, spec.HeightEnd, t) + current.HeightJitter;
            float azimuth = Mathf.Lerp(spec.AzimuthStart, spec.AzimuthEnd, t) + current.AzimuthJitter;
            float fov = Mathf.Clamp(Mathf.Lerp(spec.FovStart, spec.FovEnd, t) *
                                    (1f + current.FovJitter), 18f, 75f);
            float roll = Mathf.Lerp(spec.RollStart, spec.RollEnd, t);

            Vector3 focus = smoothFocus;

            // Pick an approach side once, clear of walls.
            float azimuthSum = current.Yaw + azimuth;
            // The side offset is fixed once per shot, so the camera never swings to another side
            // mid-shot.
            if (!current.SideChosen)
            {
                current.SideOffset = ChooseSide(focus, distance, height, azimuthSum);
                current.SideChosen = true;
            }

            // With Yaw equal to the body's yaw, azimuth 0 puts the camera along the player's
            // forward direction and 180 puts it behind.
            float angle = (azimuthSum + current.SideOffset) * Mathf.Deg2Rad;
            Vector3 horizontal = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
            Vector3 point = focus + horizontal * distance + Vector3.up * height;

            // First lifted above the floor under the player, then pulled in front of any wall
            // between focus and camera, then checked against the ground right under the new spot.
            point = ClampAboveFloor(focus, point);
            point = Resolve(focus, point);

            // Re-clamp after the sweep: a moved camera must never sink into the floor.
            point = KeepAboveGround(point);

            // The look target runs ahead of the head by velocity × Lead seconds, so a moving
            // player has room in front of them in frame.
            Vector3 aim = focus + velocity * spec.Lead - point;
            if (aim.sqrMagnitude < 0.0001f)
            {
                aim = Vector3.forward;
            }

            // An up vector almost parallel to the view would make LookRotation unstable; above a
            // 0.97 dot product, forward is used instead.
            Vector3 up = Mathf.Abs(Vector3.Dot(aim.normalized, Vector3.up)) > 0.97f
                ? Vector3.forward
                : Vector3.up;

            Quaternion rotation = Quaternion.LookRotation(aim, up);
            // Per-spec pitch, yaw and roll offsets are applied in the camera's local space after
            // it aims at the focus.
            rotation *= Quaternion.Euler(spec.LookPitch, spec.LookYaw, roll);

            // Procedural handheld drift.
            float handheld = spec.Handheld * Plugin.HandheldScale.Value;
            if (handheld > 0.001f)
            {
                float seed = current.Seed;
                // Three Perlin channels with different seed offsets give independent drifts, each
                // shifted to be centred on zero.
                float time = Time.time * 0.55f;
                float drift = Mathf.PerlinNoise(time + seed, seed * 1.7f) - 0.5f;
                float drift2 = Mathf.PerlinNoise(seed * 3.1f, time + seed * 0.7f) - 0.5f;
                float drift3 = Mathf.PerlinNoise(time * 0.8f + seed * 2.3f, seed * 5.1f) - 0.5f;

                Vector3 right = rotation * Vector3.right;
                Vector3 panUp = rotation * Vector3.up;
                // Example: with Handheld 2.2 and a scale of 1, the position moves up to about 0.5
                // × 0.077 ≈ 0.04 units along each axis.
                point += (right * drift + panUp * drift2) * (0.035f * handheld);
                rotation *= Quaternion.Euler(drift2 * 0.35f * handheld, drift * 0.45f * handheld, drift3 * 0.5f * handheld);
            }

            return new CameraPose(point, rotation, fov);
        }

        // ------------------------------------------------------------------
        // Environment and focus tracking
        // ------------------------------------------------------------------

        private void UpdateEnvironment()
        {
            // Without a round or a target, the mask becomes 0 and every cast below is skipped.
            StartOfRound round = StartOfRound.Instance;
            if (round == null || target == null)
            {
                indoor = false;
                ship = false;
                mask = 0;
                return;
            }

            // Leave layer 3 out of the collision mask.
            mask = round.collidersAndRoomMask & ~(1 << 3);
            Vector3 head = HeadPosition();

            // The player's hangar and elevator flags count as ship; the ship's bounds around the
            // head are checked as a further test.
            ship = target.isInHangarShipRoom || target.isInElevator;
            if (!ship && round.shipBounds != null)
            {
                ship = round.shipBounds.bounds.Contains(head);
            }

            // The ship counts as indoors, so ship shots also use the interior limits and biases.
            indoor = target.isInsideFactory || ship;

            if (!indoor && mask != 0)
            {
                // Outdoors, anything solid within 10 units above the head also counts as indoors.
                indoor = Physics.Raycast(head + Vector3.up * 0.2f, Vector3.up, 10f, mask, QueryTriggerInteraction.Ignore);
            }
        }

        private void UpdateFocus(float deltaTime)
        {
            if (target == null)
            {
                return;
            }

            Vector3 sample = HeadPosition();
            // The first sample after Begin or a target change is taken as-is, with zero velocity.
            if (!focusReady)
            {
                smoothFocus = sample;
                lastFocus = sample;
                velocity = Vector3.zero;
                focusReady = true;
                return;
            }

            if (deltaTime > 0f)
            {
                // A head jump over 5 units in one frame (25 is 5 squared) is a teleport; focus
                // snaps and velocity resets rather than smoothing across it.
                if ((sample - lastFocus).sqrMagnitude > 25f)
                {
                    smoothFocus = sample;
                    lastFocus = sample;
                    velocity = Vector3.zero;
                    return;
                }

                Vector3 instant = (sample - lastFocus) / deltaTime;
                // Readings over 30 units per second are thrown away, not clamped.
                if (instant.sqrMagnitude > 30f * 30f)
                {
                    instant = Vector3.zero;
                }

                // At 60 frames per second, 1 - exp(-7/60) ≈ 0.11 of the gap to the new reading is
                // closed each frame.
                velocity = Vector3.Lerp(velocity, instant, 1f - Mathf.Exp(-7f * deltaTime));
            }

            // Exponential smoothing: the focus lags the body slightly.
            smoothFocus = Vector3.Lerp(smoothFocus, sample, 1f - Mathf.Exp(-9f * deltaTime));
            lastFocus = sample;
        }

        private void UpdateShotYaw(float deltaTime)
        {
            if (shot == null || target == null || deltaTime <= 0f)
            {
                return;
            }

            // FollowFacing is a per-second catch-up rate; at 0 the shot yaw stays at whatever
            // ShotInstance assigned.
            float follow = shot.Spec.FollowFacing;
            if (follow <= 0.001f)
            {
                return;
            }

            float bodyYaw = target.transform.eulerAngles.y;
            // LerpAngle takes the short way around 360°. At rate 0.5, about 39% of the gap closes
            // per second.
            shot.Yaw = Mathf.LerpAngle(shot.Yaw, bodyYaw, 1f - Mathf.Exp(-follow * deltaTime));
        }

        private Vector3 HeadPosition()
        {
            if (target == null)
            {
                return Vector3.zero;
            }

            // A dead player is tracked by the corpse's first body part; otherwise the player's
            // first body part, then playerEye, then a point 1.6 units above the player's origin.
            Transform head = null;
            if (target.isPlayerDead && target.deadBody != null &&
                target.deadBody.bodyParts != null && target.deadBody.bodyParts.Length > 0 &&
                target.deadBody.bodyParts[0] != null)
            {
                head = target.deadBody.bodyParts[0].transform;
            }

            if (head == null && target.bodyParts != null && target.bodyParts.Length > 0 &&
                target.bodyParts[0] != null)
            {
                head = target.bodyParts[0];
            }

            if (head == null && target.playerEye != null)
            {
                head = target.playerEye;
            }

            return head != null ? head.position : target.transform.position + Vector3.up * 1.6f;
        }

        // Tries offsets around the proposed side and keeps the one with the most
        // clearance, slightly favouring the proposed side itself.
        private float ChooseSide(Vector3 focus, float distance, float height, float baseYaw)
        {
            // Without a mask, no clearance can be measured, so the proposed side is kept.
            if (mask == 0)
            {
                return 0f;
            }

            // Offsets in degrees, tried outward in alternating directions.
            float[] candidates = new float[] { 0f, 50f, -50f, 100f, -100f, 145f, -145f };
            float best = 0f;
            float bestScore = -1f;

            for (int i = 0; i < candidates.Length; i++)
            {
                float yaw = (baseYaw + candidates[i]) * Mathf.Deg2Rad;
                Vector3 direction = new Vector3(Mathf.Sin(yaw), 0f, Mathf.Cos(yaw));
                Vector3 point = ClampAboveFloor(focus, focus + direction * distance + Vector3.up * height);
                // The score is the squared distance the camera can actually reach from the focus
                // after wall resolution. On ties the earlier, smaller offset wins because the
                // comparison is strict.
                float clearance = (Resolve(focus, point) - focus).sqrMagnitude;

                if (candidates[i] == 0f)
                {
                    clearance *= 1.05f;
                }

                if (clearance > bestScore)
                {
                    bestScore = clearance;
                    best = candidates[i];
                }
            }

            return best;
        }

        private Vector3 ClampAboveFloor(Vector3 focus, Vector3 position)
        {
            if (mask == 0)
            {
                return position;
            }

            // The ray is cast under the player, not under the camera, from 0.5 above the focus
            // down to 6 units. The camera is kept 0.3 above that floor height.
            if (Physics.Raycast(focus + Vector3.up * 0.5f, Vector3.down, out RaycastHit floor,
                                6f, mask, QueryTriggerInteraction.Ignore))
            {
                float grounded = floor.point.y + 0.3f;
                if (position.y < grounded)
                {
                    position.y = grounded;
                }
            }

            return position;
        }

        private Vector3 Resolve(Vector3 focus, Vector3 desired)
        {
            if (mask == 0)
            {
                return desired;
            }

            Vector3 offset = desired - focus;
            float distance = offset.magnitude;
            if (distance < 0.001f)
            {
                return desired;
            }

            Vector3 direction = offset / distance;
            float safe = distance;

            // A 0.16-radius sphere sweep from the focus; the camera stops 0.18 short of the first
            // hit, but never closer than 0.02 to the focus.
            if (Physics.SphereCast(focus, 0.16f, direction, out RaycastHit wall, distance, mask, QueryTriggerInteraction.Ignore))
            {
                safe = Mathf.Clamp(wall.distance - 0.18f, 0.02f, distance);
            }

            Vector3 point = focus + direction * safe;
            // If the stopping point still overlaps geometry, it is pulled a further 0.25 toward
            // the focus.
            if (Physics.CheckSphere(point, 0.18f, mask, QueryTriggerInteraction.Ignore))
            {
                point = focus + direction * Mathf.Max(0.02f, safe - 0.25f);
            }

            return point;
        }

        private Vector3 KeepAboveGround(Vector3 position)
        {
            if (mask == 0)
            {
                return position;
            }

            // A short 0.6-unit ray under the camera's own position lifts it to 0.2 above any
            // ground found there.
            if (Physics.Raycast(position, Vector3.down, out RaycastHit floor, 0.6f, mask, QueryTriggerInteraction.Ignore))
            {
                float grounded = floor.point.y + 0.2f;
                if (position.y < grounded)
                {
                    position.y = grounded;
                }
            }

            return position;
        }
    }
}
