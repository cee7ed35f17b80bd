/*
 * Holds the value types the camera code blends and chooses between. CameraPose is one camera
 * state, and Lerp mixes two of them with a clamped factor. ShotSpec is a reusable shot template.
 * ShotInstance draws a random duration and random jitters once, when it is created, so a shot
 * keeps the same look for its whole showing while its mutable fields track progress.
 */
using System;
using GameNetcodeStuff;
using UnityEngine;
using Random = UnityEngine.Random;

namespace CinematicSpectator
{
    internal struct CameraPose
    {
        public Vector3 Position;
        public Quaternion Rotation;
        public float FieldOfView;

        public CameraPose(Vector3 position, Quaternion rotation, float fieldOfView)
        {
            Position = position;
            Rotation = rotation;
            FieldOfView = fieldOfView;
        }

        /// <summary>
        /// The factor is clamped, so values beyond 0..1 hold at a or b; rotation uses Slerp for
        /// even angular speed, while position and FOV blend linearly. Example: t = 0.5 between FOV
        /// 40 and 50 gives 45.
        /// </summary>
        public static CameraPose Lerp(CameraPose a, CameraPose b, float t)
        {
            t = Mathf.Clamp01(t);
            return new CameraPose(
                Vector3.Lerp(a.Position, b.Position, t),
                Quaternion.Slerp(a.Rotation, b.Rotation, t),
                Mathf.Lerp(a.FieldOfView, b.FieldOfView, t)
            );
        }
    }

    // ---------------------------------------------------------------------
    // ShotSpec describes one camera setup.
    // ---------------------------------------------------------------------
    internal sealed class ShotSpec
    {
        public string Name = "shot";

        public float DistanceStart = 4.0f;
        public float DistanceEnd = 4.0f;
        public float HeightStart;
        public float HeightEnd;
        public float AzimuthStart;
        public float AzimuthEnd;
        public float RollStart;
        public float RollEnd;

        public float FovStart = 45f;
        public float FovEnd = 45f;

        /// <summary>
        /// ShotInstance clamps these into the configured shot-length window, so a spec can only
        /// narrow that window, never widen it.
        /// </summary>
        public float MinTime = 6f;
        public float MaxTime = 10f;
        /// <summary>
        /// Unlike MinTime and MaxTime, these selection values are not read when an instance is
        /// built.
        /// </summary>
        public float Weight = 1f;
        public float MoveBias = 1f;
        public float IdleBias = 1f;
        public float DeadBias = 1f;

        public float Lead = 0.08f;
        public float Handheld = 0.4f;
        public float FollowFacing = 0.25f;

        public float LookYaw;
        public float LookPitch;
        public bool ExteriorOnly;
        public bool FirstShot;
        public bool SmoothDrift = true;
        public float MinDistance = 0.55f;
    }

    // A ShotSpec with randomized parameters fixed for one showing.
    internal sealed class ShotInstance
    {
        public readonly ShotSpec Spec;
        public readonly float Duration;

        public readonly float DistanceMultiplier;
        public readonly float AzimuthJitter;
        public readonly float HeightJitter;
        public readonly float FovJitter;
        public readonly float Seed;
        public readonly bool IndoorAtStart;
        public readonly bool ShipAtStart;

        public float Elapsed;
        public float Yaw;
        public float SideOffset;
        public bool SideChosen;

        public ShotInstance(ShotSpec spec, PlayerControllerB target, bool indoor, bool ship)
        {
            Spec = spec;

            // The config minimum is floored at 2 s, and the maximum is kept at least 0.5 s above
            // it. With the defaults 6 and 11 and a spec of 6..10: shotMin = 6, shotMax = 10, and
            // Duration is drawn from 6..10. A config of 30 and 20 gives max = 30.5, so the range
            // never inverts.
            float min = Mathf.Max(2f, Plugin.MinShotLength.Value);
            float max = Mathf.Max(min + 0.5f, Plugin.MaxShotLength.Value);
            float shotMin = Mathf.Clamp(spec.MinTime, min, max);
            float shotMax = Mathf.Clamp(spec.MaxTime, shotMin, max);
            Duration = Mathf.Max(0.5f, Random.Range(shotMin, shotMax));

            // Small per-showing variation: distance ±8%, azimuth ±6, height ±0.2, FOV factor
            // ±4.5%; the values are fixed for the life of this instance.
            DistanceMultiplier = Random.Range(0.92f, 1.08f);
            AzimuthJitter = Random.Range(-6f, 6f);
            HeightJitter = Random.Range(-0.2f, 0.2f);
            FovJitter = Random.Range(-0.045f, 0.045f);
            Seed = Random.Range(0f, 100f);

            // Start the yaw from the subject's facing.
            Yaw = target != null ? target.transform.eulerAngles.y : 0f;

            // Both flags are captured only once, when the instance is created, and are not updated
            // if the subject later moves.
            IndoorAtStart = indoor;
            ShipAtStart = ship;
        }
    }

}
