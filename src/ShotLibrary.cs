/*
 * Defines the fixed set of camera shots the director draws from. Each spec gives start and end
 * values for distance, height, azimuth, field of view and roll, which Evaluate interpolates over
 * the shot's life. It also gives the weights and situation biases that Pick multiplies together.
 * ExteriorOnly keeps a spec out of interior picks, and FirstShot favours it when spectating
 * begins. HandheldDoc is the one strongly shaky entry; the others sway only lightly.
 */
using System.Collections.Generic;

namespace CinematicSpectator
{
    /// <summary>
    /// Holds no state of its own; the single list it builds is shared by every ShotDirector.
    /// </summary>
    internal static class ShotLibrary
    {
        /// <summary>
        /// Built once on first access. Pick reads this list by index and calls all[0], so it must
        /// stay non-empty, and its order decides which spec the fallbacks choose.
        /// </summary>
        internal static readonly List<ShotSpec> All = Build();

        /// <summary>
        /// The order is meaningful to Pick. With every weight at zero indoors, the forward fallback
        /// returns PushIn, the first entry not marked ExteriorOnly. The float-rounding fallback
        /// returns HandheldDoc, the last entry.
        /// </summary>
        private static List<ShotSpec> Build()
        {
            // Distances and heights are in world units from the smoothed head. Heights are added
            // on top of the head, so negative values such as WormEye and LowHero place the camera
            // below eye level. ClampAboveFloor then holds it 0.3 above the floor under the player.
            // For example, a head 1.6 above the floor with LowHero's -1.05 gives 0.55, which
            // stays. Azimuths are degrees added to the shot yaw. Field of view is clamped to 18–75
            // in Evaluate.
            return new List<ShotSpec>
            {
                new ShotSpec
                {
                    // The three long shots start beyond 9 units, which would trigger the indoor
                    // penalty, but they are ExteriorOnly and never picked indoors anyway.
                    // TopDown's 2.4 by 9 offset aims about 0.966 along the vertical, just under
                    // the 0.97 switch to a forward up vector. Orbit sweeps 76° of azimuth at a
                    // steady linear rate because SmoothDrift is off. CloseUp's MinDistance of 0.5
                    // is overridden by Evaluate's 0.8 floor. The close face shots carry low
                    // DeadBias values, so they are rarely chosen once the target has died.
                    Name = "EstablishingWide",
                    DistanceStart = 13f, DistanceEnd = 11f,
                    HeightStart = 3.2f, HeightEnd = 2.6f,
                    AzimuthStart = 32f, AzimuthEnd = 22f,
                    FovStart = 40f, FovEnd = 37f,
                    LookYaw = 3f, LookPitch = 1.5f,
                    MinTime = 10f, MaxTime = 14f,
                    Weight = 1.15f, MoveBias = 0.7f, IdleBias = 1.0f, DeadBias = 1.6f,
                    Handheld = 0.25f, FollowFacing = 0f, ExteriorOnly = true, FirstShot = true
                },
                new ShotSpec
                {
                    Name = "LongLensObserver",
                    DistanceStart = 19f, DistanceEnd = 16f,
                    HeightStart = 2.1f, HeightEnd = 1.8f,
                    AzimuthStart = 54f, AzimuthEnd = 46f,
                    FovStart = 24f, FovEnd = 27f,
                    LookYaw = 4f,
                    MinTime = 9f, MaxTime = 13f,
                    Weight = 0.95f, MoveBias = 0.7f, IdleBias = 1.1f, DeadBias = 1.4f,
                    Handheld = 0.2f, FollowFacing = 0f, ExteriorOnly = true
                },
                new ShotSpec
                {
                    Name = "CraneDown",
                    DistanceStart = 13f, DistanceEnd = 5.5f,
                    HeightStart = 7.5f, HeightEnd = 1.6f,
                    AzimuthStart = 40f, AzimuthEnd = 25f,
                    FovStart = 46f, FovEnd = 50f,
                    LookYaw = 2f,
                    MinTime = 10f, MaxTime = 13f,
                    Weight = 0.7f, MoveBias = 0.8f, IdleBias = 0.9f, DeadBias = 1.4f,
                    Handheld = 0.25f, FollowFacing = 0f, ExteriorOnly = true
                },
                new ShotSpec
                {
                    Name = "TopDown",
                    DistanceStart = 2.4f, DistanceEnd = 2.2f,
                    HeightStart = 9f, HeightEnd = 8f,
                    AzimuthStart = 10f, AzimuthEnd = -5f,
                    FovStart = 42f, FovEnd = 40f,
                    LookYaw = 0f,
                    MinTime = 8f, MaxTime = 11f,
                    Weight = 0.5f, MoveBias = 0.4f, IdleBias = 0.8f, DeadBias = 1.5f,
                    Handheld = 0.15f, FollowFacing = 0f, ExteriorOnly = true
                },
                new ShotSpec
                {
                    Name = "WormEye",
                    DistanceStart = 6f, DistanceEnd = 5f,
                    HeightStart = -1.3f, HeightEnd = -1.25f,
                    AzimuthStart = 12f, AzimuthEnd = -4f,
                    FovStart = 56f, FovEnd = 54f,
                    RollStart = -2f, RollEnd = -1f,
                    LookYaw = 4f, LookPitch = -3f,
                    MinTime = 7f, MaxTime = 10f,
                    Weight = 0.5f, MoveBias = 0.8f, IdleBias = 0.9f, DeadBias = 1.5f,
                    Handheld = 0.5f, FollowFacing = 0.1f, ExteriorOnly = true
                },
                new ShotSpec
                {
                    Name = "SilhouetteBack",
                    DistanceStart = 7f, DistanceEnd = 6f,
                    HeightStart = 0.6f, HeightEnd = 0.4f,
                    AzimuthStart = 178f, AzimuthEnd = 171f,
                    FovStart = 34f, FovEnd = 36f,
                    LookYaw = 2f,
                    MinTime = 8f, MaxTime = 11f,
                    Weight = 0.4f, MoveBias = 0.8f, IdleBias = 0.8f, DeadBias = 1.1f,
                    Handheld = 0.3f, FollowFacing = 0f, ExteriorOnly = true
                },
                new ShotSpec
                {
                    Name = "PushIn",
                    DistanceStart = 9f, DistanceEnd = 4.8f,
                    HeightStart = 2.2f, HeightEnd = 1.7f,
                    AzimuthStart = 26f, AzimuthEnd = 17f,
                    FovStart = 48f, FovEnd = 42f,
                    LookYaw = 4f,
                    MinTime = 8f, MaxTime = 11f,
                    Weight = 1.15f, MoveBias = 1.15f, IdleBias = 1.1f, DeadBias = 1.1f,
                    Handheld = 0.3f, FollowFacing = 0.15f, FirstShot = true
                },
                new ShotSpec
                {
                    Name = "LowHero",
                    DistanceStart = 3.9f, DistanceEnd = 3.3f,
                    HeightStart = -1.05f, HeightEnd = -0.95f,
                    AzimuthStart = 26f, AzimuthEnd = 17f,
                    FovStart = 52f, FovEnd = 50f,
                    RollStart = 1.5f, RollEnd = 0.5f,
                    LookYaw = 4f, LookPitch = -1.5f,
                    MinTime = 7f, MaxTime = 10f,
                    Weight = 1.05f, MoveBias = 1.1f, IdleBias = 1.1f, DeadBias = 1.5f,
                    Handheld = 0.45f, FollowFacing = 0.2f
                },
                new ShotSpec
                {
                    Name = "CloseUp",
                    DistanceStart = 1.5f, DistanceEnd = 1.35f,
                    HeightStart = 0.02f, HeightEnd = 0.01f,
                    AzimuthStart = 9f, AzimuthEnd = 5f,
                    FovStart = 38f, FovEnd = 36f,
                    LookYaw = 5f, LookPitch = -1f,
                    MinTime = 6f, MaxTime = 9f,
                    Weight = 1.05f, MoveBias = 0.55f, IdleBias = 1.5f, DeadBias = 0.55f,
                    Handheld = 0.3f, FollowFacing = 0.3f,
                    MinDistance = 0.5f
                },
                new ShotSpec
                {
                    Name = "FaceProfile",
                    DistanceStart = 2.1f, DistanceEnd = 1.95f,
                    HeightStart = 0.03f, HeightEnd = 0.02f,
                    AzimuthStart = 88f, AzimuthEnd = 80f,
                    FovStart = 43f, FovEnd = 41f,
                    LookYaw = 6f, LookPitch = -1f,
                    MinTime = 6f, MaxTime = 9f,
                    Weight = 0.85f, MoveBias = 0.6f, IdleBias = 1.3f, DeadBias = 0.6f,
                    Handheld = 0.3f, FollowFacing = 0.35f
                },
                new ShotSpec
                {
                    Name = "OverShoulder",
                    DistanceStart = 2.45f, DistanceEnd = 2.2f,
                    HeightStart = 0.14f, HeightEnd = 0.1f,
                    AzimuthStart = 152f, AzimuthEnd = 145f,
                    FovStart = 46f, FovEnd = 44f,
                    LookYaw = 7f,
                    MinTime = 7f, MaxTime = 10f,
                    Weight = 0.95f, MoveBias = 0.9f, IdleBias = 1.15f, DeadBias = 0.45f,
                    Handheld = 0.35f, FollowFacing = 0.5f
                },
                new ShotSpec
                {
                    Name = "Orbit",
                    DistanceStart = 4.8f, DistanceEnd = 4.3f,
                    HeightStart = 0.95f, HeightEnd = 0.7f,
                    AzimuthStart = 62f, AzimuthEnd = 138f,
                    FovStart = 48f, FovEnd = 46f,
                    LookYaw = 3f,
                    MinTime = 9f, MaxTime = 13f,
                    Weight = 1.05f, MoveBias = 1.15f, IdleBias = 0.85f, DeadBias = 1.2f,
                    Handheld = 0.2f, SmoothDrift = false, FollowFacing = 0f
                },
                new ShotSpec
                {
                    Name = "TrackingDolly",
                    DistanceStart = 4.4f, DistanceEnd = 4.1f,
                    HeightStart = 1.0f, HeightEnd = 0.85f,
                    AzimuthStart = 106f, AzimuthEnd = 94f,
                    FovStart = 50f, FovEnd = 48f,
                    LookYaw = 4f,
                    MinTime = 8f, MaxTime = 11f,
                    Weight = 0.95f, MoveBias = 1.6f, IdleBias = 0.5f, DeadBias = 0.6f,
                    Handheld = 0.55f, FollowFacing = 0.1f
                },
                new ShotSpec
                {
                    Name = "DutchAngle",
                    DistanceStart = 3.4f, DistanceEnd = 3.1f,
                    HeightStart = 0.55f, HeightEnd = 0.25f,
                    AzimuthStart = 56f, AzimuthEnd = 76f,
                    FovStart = 46f, FovEnd = 44f,
                    RollStart = 7f, RollEnd = 10f,
                    LookYaw = 5f,
                    MinTime = 7f, MaxTime = 10f,
                    Weight = 0.65f, MoveBias = 0.9f, IdleBias = 1.0f, DeadBias = 0.8f,
                    Handheld = 0.4f, FollowFacing = 0.15f
                },
                new ShotSpec
                {
                    Name = "HandheldDoc",
                    DistanceStart = 3.1f, DistanceEnd = 2.7f,
                    HeightStart = 0.45f, HeightEnd = 0.2f,
                    AzimuthStart = 31f, AzimuthEnd = 14f,
                    FovStart = 54f, FovEnd = 50f,
                    LookYaw = 4f,
                    MinTime = 8f, MaxTime = 12f,
                    Weight = 0.85f, MoveBias = 1.1f, IdleBias = 0.9f, DeadBias = 1.0f,
                    Handheld = 2.2f, FollowFacing = 0.2f
                }
            };
        }
    }
}
