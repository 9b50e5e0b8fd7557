/*
 * Keeps one pose per skating player in a static map, made on the first Tick while riding and
 * removed, with its bones restored, on the first Tick after riding ends. Each Apply measures
 * horizontal speed from body movement, advances the stride phase and the trick and flail timers,
 * then premultiplies world-space offsets onto the bones' current rotations. It keeps each bone's
 * prior local rotation so that the next frame or Release can undo the offset. Rollerblade poses
 * also store both skates' world placement for TryGetSkate.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace SkateCompany;

// Poses a skating player's body on top of what the animator wrote, and for
// rollerblades works out where each skate sits relative to the feet. Each
// bone's own rotation is restored when the player stops skating.
internal sealed class RiderPose
{
    /// <summary>
    /// One skeleton bone: Original is its local rotation before this class's offset, Written is the
    /// local rotation the offset produced, and Dirty says whether that offset is still in place.
    /// </summary>
    private sealed class Bone
    {
        public Transform? T;
        public Quaternion Original;
        public Quaternion Written;
        public bool Dirty;

        public void Undo()
        {
            // Restores only while the bone still holds exactly what was written; if something has
            // set a new rotation since, that value is kept and just the flag is cleared.
            if (Dirty && T != null && T.localRotation == Written)
                T.localRotation = Original;
            Dirty = false;
        }

        public static Bone? Of(Transform? t) => t == null ? null : new Bone { T = t };
    }

    private static readonly Dictionary<PlayerControllerB, RiderPose> Active = new();
    /// <summary>
    /// The ankle's position in the skate's own space; PlaceSkate rotates it into world space and
    /// subtracts it from the foot bone's position.
    /// </summary>
    private static readonly Vector3 AnkleInSkate = new(0f, 0.15f, -0.03f);
    private const float TrickDuration = 0.6f;
    private const float FlailDuration = 0.9f;

    private readonly PlayerControllerB _player;
    private Bone? _hips, _chest, _head, _armL, _armR, _foreL, _foreR, _thighL, _thighR, _shinL, _shinR, _footL, _footR;
    private Vector3 _lastPos;
    private float _move;
    private float _phase;
    private readonly Vector3[] _skatePos = new Vector3[2];
    private readonly Quaternion[] _skateRot = new Quaternion[2];
    private bool _skatesValid;

    private int _frame = -1;
    /// <summary>
    /// Both timers start at their full durations, so a new pose plays neither a trick nor a flail
    /// until one is triggered.
    /// </summary>
    private float _trickTime = TrickDuration;
    private float _flailTime = FlailDuration;
    private bool _wasStill = true;

    private RiderPose(PlayerControllerB player)
    {
        _player = player;
        _lastPos = player.transform.position;
        Bind();
    }

    // The frame check makes repeated calls within the same frame a no-op
    // rather than double-applying the offset.
    public static void Tick(PlayerControllerB? player)
    {
        if (player == null)
            return;

        bool riding = SkateItems.IsSkating(player);
        if (!Active.TryGetValue(player, out RiderPose? pose))
        {
            if (!riding)
                return;
            pose = new RiderPose(player);
            Active[player] = pose;
        }

        // The guard comes before the riding test, so a release also happens at most once per
        // frame.
        if (pose._frame == Time.frameCount)
            return;
        pose._frame = Time.frameCount;

        if (!riding)
        {
            // Bones are restored before the entry is dropped; the next riding Tick builds a fresh
            // pose and binds the skeleton again.
            pose.Release();
            Active.Remove(player);
            return;
        }

        var held = player.currentlyHeldObjectServer;
        // Only a held Skateboard picks the board stance; any other held item, or none at all, gets
        // the rollerblade pose.
        bool board = held != null && held.itemProperties == SkateItems.Skateboard;
        pose.Apply(board);
    }

    public static void Trick(PlayerControllerB? player)
    {
        if (player != null && Active.TryGetValue(player, out RiderPose? pose))
            pose._trickTime = 0f;
    }

    public static bool TryGetSkate(PlayerControllerB? player, int side, out Vector3 position, out Quaternion rotation)
    {
        // Reports nothing unless the last Apply was a rollerblade pose with both feet bound; side
        // must be 0 or 1, or the array index throws.
        if (player != null && Active.TryGetValue(player, out RiderPose? pose) && pose._skatesValid)
        {
            position = pose._skatePos[side];
            rotation = pose._skateRot[side];
            return true;
        }
        position = default;
        rotation = default;
        return false;
    }

    public static void Clear()
    {
        // Entries are dropped without Release, so their bones are not put back.
        Active.Clear();
    }

    private void Apply(bool board)
    {
        if (_hips == null)
            return;

        Transform body = _player.transform;

        float dt = Mathf.Max(Time.deltaTime, 0.0001f);
        Vector3 delta = body.position - _lastPos;
        _lastPos = body.position;
        delta.y = 0f;
        float speed = delta.magnitude / dt; // m/s
        // Smoothed horizontal speed as a 0..1 fraction of 4 m/s.
        _move = Mathf.Lerp(_move, Mathf.Clamp01(speed / 4f), Mathf.Clamp01(dt * 6f));
        // The stride phase advances at up to 6.5 radians per second; at _move 0.5 and dt 0.02 it
        // grows by 0.065. Moving at 2 m/s targets _move 0.5, and at that dt the smoothing closes
        // 12% of the gap each frame.
        _phase += dt * 6.5f * _move;

        // Two thresholds give hysteresis: the rider counts as still below 0.05, and the windmill
        // restarts only when _move climbs past 0.2 after that, so hovering near one value does not
        // retrigger it.
        if (_move < 0.05f)
            _wasStill = true;
        else if (_wasStill && _move > 0.2f)
        {
            _wasStill = false;
            _flailTime = 0f;
        }

        if (_flailTime < FlailDuration)
            _flailTime += dt;

        float trickT = 0f;
        float trickMix = 1f;
        // trickMix ramps from 0 to 1 over the trick, and trickT, the sine of trickMix times pi,
        // peaks at 1 halfway; at 0.15 s mix is 0.25 and trickT is about 0.71. Outside a trick,
        // trickT is 0 and trickMix is 1.
        if (_trickTime < TrickDuration)
        {
            _trickTime += dt;
            trickMix = Mathf.Clamp01(_trickTime / TrickDuration);
            trickT = Mathf.Sin(trickMix * Mathf.PI);
        }

        if (board)
            ApplySkateboard(body, trickT);
        else
            ApplyRollerblades(body, trickT, trickMix);
    }

    // Sideways stance on the board: hips turned, knees bent, arms out for
    // balance and raised further during a trick.
    private void ApplySkateboard(Transform body, float trick)
    {
        _skatesValid = false;

        Vector3 up = body.up;
        // The whole stance turns 70 degrees about the body's up axis, and fwd and side turn with
        // it so the later offsets follow the turned hips.
        Quaternion tilt = Quaternion.AngleAxis(70f, up);
        Vector3 fwd = tilt * body.right;      // sideways in world
        Vector3 side = tilt * body.forward;   // front to back

        float sway = Mathf.Sin(Time.time * 2.2f) * 4f * _move;
        float arm = Mathf.Lerp(55f, 140f, trick);
        Add(_hips, tilt);
        Add(_chest, Quaternion.AngleAxis(8f, fwd) * Quaternion.AngleAxis(sway, side));
        Add(_head, Quaternion.AngleAxis(-60f, up)); // look the way you are going

        Add(_armL, Quaternion.AngleAxis(-arm - sway, side));
        Add(_armR, Quaternion.AngleAxis(arm - sway, side));

        Add(_thighL, Quaternion.AngleAxis(-14f, side) * Quaternion.AngleAxis(-28f, fwd));
        Add(_thighR, Quaternion.AngleAxis(14f, side) * Quaternion.AngleAxis(-28f, fwd));
        Add(_shinL, Quaternion.AngleAxis(48f, fwd));
        Add(_shinR, Quaternion.AngleAxis(48f, fwd));
        Add(_footL, Quaternion.AngleAxis(-20f, fwd));
        Add(_footR, Quaternion.AngleAxis(-20f, fwd));
    }

    private void ApplyRollerblades(Transform body, float trick, float trickMix)
    {
        // Body spin around its own up axis during the trick.
        Vector3 up = body.up;
        // The yaw sweeps a full 360 degrees as trickMix runs to 1 during a trick, and is 0
        // otherwise.
        float yaw = trick > 0f ? 360f * trickMix : 0f;
        Quaternion spin = Quaternion.AngleAxis(yaw, up);
        Vector3 fwd = spin * body.right;  // body's sideways, flat, after the spin
        Vector3 side = spin * body.forward;

        float still = 1f - _move;

        // Stride phase, scaled by speed; its sign decides which foot is forward.
        float phase = Mathf.Sin(_phase) * _move;
        // The 0.7 power lifts small strides: phase 0.5 gives forward about 0.62 and back 0, and a
        // negative phase does the reverse.
        float forward = Mathf.Pow(Mathf.Max(0f, phase), 0.7f);
        float back = Mathf.Pow(Mathf.Max(0f, -phase), 0.7f);

        // Micro-adjust while idling.
        float wobbleL = Mathf.Sin(Time.time * 9f) * still * (1f - trick);
        float wobbleR = Mathf.Sin(Time.time * 13f) * still * (1f - trick);
        float headSway = Mathf.Sin(Time.time * 1.7f) * still;

        forward = Mathf.Max(forward, trick);
        back *= 1f - trick;

        // Hips: turn into the stride.
        Add(_hips,
            spin * Quaternion.AngleAxis(14f * phase, up) *
            Quaternion.AngleAxis(-7f * phase + 6f * headSway, side));

        // Chest leans with speed and swings against the stride.
        Add(_chest,
            Quaternion.AngleAxis(16f + 12f * _move - 26f * trick + 5f * wobbleL, fwd) *
            Quaternion.AngleAxis(-22f * phase, up) *
            Quaternion.AngleAxis(5f * wobbleR, side));

        // Head counter-bobs and looks where the player is going.
        Add(_head,
            Quaternion.AngleAxis(-8f - 12f * _move, fwd) *
            Quaternion.AngleAxis(8f * phase, up));

        float armL = -65f * phase;
        float armR = 65f * phase;
        float foreL = 20f + 45f * still + 14f * wobbleR;
        float foreR = 20f + 45f * still - 14f * wobbleR;
        float bentA = 25f + 40f * Mathf.Max(0f, phase);
        float bentB = 25f + 40f * Mathf.Max(0f, -phase);
        if (_flailTime < FlailDuration)
        {
            // Balance windmill when starting to move, fading out over the flail time.
            float windmill = -720f * (_flailTime / FlailDuration);
            // The windmill runs from 0 to -720 degrees over the flail time; halfway through, at
            // 0.45 s, both arms get -360 on top of the stride swing, and the right arm gets
            // another 90.
            armL += windmill;
            armR += windmill + 180f * (1f - _flailTime / FlailDuration);
            foreL = foreR = 25f;
            bentA = bentB = 8f;
        }
        armL *= 1f - trick;
        armR *= 1f - trick;

        foreL = Mathf.Lerp(foreL, 150f, trick);
        foreR = Mathf.Lerp(foreR, 150f, trick);
        bentA = Mathf.Lerp(bentA, 10f, trick);
        bentB = Mathf.Lerp(bentB, 10f, trick);
        // Values computed under R names drive the L bones and vice versa, consistently for arms,
        // forearms, thighs, shins, feet and skate pitch.
        Add(_armL, Quaternion.AngleAxis(-foreR, side) * Quaternion.AngleAxis(armR, fwd));
        Add(_armR, Quaternion.AngleAxis(foreL, side) * Quaternion.AngleAxis(armL, fwd));
        Add(_foreL, Quaternion.AngleAxis(-bentB, fwd));
        Add(_foreR, Quaternion.AngleAxis(-bentA, fwd));

        float legL = -22f + 47f * forward - 12f * back + 12f * wobbleL;
        float legR = -22f + 47f * back - 12f * forward - 12f * wobbleL;
        float shinL = 38f + 50f * forward + 18f * back;
        float shinR = 38f + 50f * back + 18f * forward;
        float footL = -16f + 10f * forward - 6f * back;
        float footR = -16f + 10f * back - 6f * forward;

        float liftL = 10f * forward - 5f * still;
        float liftR = 10f * back - 5f * still;

        Add(_thighL, Quaternion.AngleAxis(-liftR, side) * Quaternion.AngleAxis(legR, fwd));
        Add(_thighR, Quaternion.AngleAxis(liftL, side) * Quaternion.AngleAxis(legL, fwd));
        Add(_shinL, Quaternion.AngleAxis(shinR, fwd));
        Add(_shinR, Quaternion.AngleAxis(shinL, fwd));
        Add(_footL, Quaternion.AngleAxis(footR, fwd));
        Add(_footR, Quaternion.AngleAxis(footL, fwd));

        // The skates hang off the foot bones: pitched by the summed leg angles
        // and positioned relative to the ankle, with the trick yaw folded in.
        _skatesValid = _footL != null && _footR != null && _footL.T != null && _footR.T != null;
        if (_skatesValid)
        {
            // The trick yaw uses world up rather than body.up, and each skate's pitch is the sum
            // of the thigh, shin and foot angles applied to that same leg.
            Quaternion baseRot = body.rotation * Quaternion.AngleAxis(yaw, Vector3.up);
            PlaceSkate(0, _footL!.T!, baseRot, legR + shinR + footR);
            PlaceSkate(1, _footR!.T!, baseRot, legL + shinL + footL);
        }
    }

    private void PlaceSkate(int side, Transform ankle, Quaternion baseRot, float pitch)
    {
        // The pitch turns about the skate's own right axis; subtracting the rotated ankle offset
        // puts the skate's ankle point exactly on the foot bone.
        Quaternion rot = baseRot * Quaternion.AngleAxis(pitch, Vector3.right);
        _skateRot[side] = rot;
        _skatePos[side] = ankle.position - rot * AnkleInSkate;
    }

    private void Bind()
    {
        // The skeleton is searched under the body animator when there is one,
        // otherwise under the player itself.
        var skeleton = _player.playerBodyAnimator != null
            ? _player.playerBodyAnimator.transform
            : _player.transform;

        // The breadth-first search takes the spine nearest the skeleton root as hips, and every
        // other bone is then the first depth-first match below it.
        Transform? spine = FindShallowest(skeleton, "spine");
        if (spine == null)
        {
            Plugin.Log.LogWarning("Player skeleton not found - riding pose disabled for this player.");
            return;
        }
        _hips = Bone.Of(spine);
        _chest = Bone.Of(FindDeep(spine, "spine.002"));
        _head = Bone.Of(FindDeep(spine, "spine.004"));
        _armL = Bone.Of(FindDeep(spine, "arm.L_upper"));
        _armR = Bone.Of(FindDeep(spine, "arm.R_upper"));
        _foreL = Bone.Of(FindDeep(spine, "arm.L_lower"));
        _foreR = Bone.Of(FindDeep(spine, "arm.R_lower"));
        _thighL = Bone.Of(FindDeep(spine, "thigh.L"));
        _thighR = Bone.Of(FindDeep(spine, "thigh.R"));
        _shinL = Bone.Of(FindDeep(spine, "shin.L"));
        _shinR = Bone.Of(FindDeep(spine, "shin.R"));
        _footL = Bone.Of(FindDeep(spine, "foot.L"));
        _footR = Bone.Of(FindDeep(spine, "foot.R"));
    }

    private void Release()
    {
        _skatesValid = false;
        foreach (Bone? b in new[] { _hips, _chest, _head, _armL, _armR, _foreL, _foreR, _thighL, _thighR, _shinL, _shinR, _footL, _footR })
        {
            b?.Undo();
        }
    }

    private static void Add(Bone? bone, Quaternion worldOffset)
    {
        if (bone == null || bone.T == null)
            return;

        // Undoing last frame's offset first keeps offsets from piling up on frames where nothing
        // rewrote this bone, and Original then captures the rotation the offset builds on.
        bone.Undo();
        bone.Original = bone.T.localRotation;
        bone.T.rotation = worldOffset * bone.T.rotation;
        bone.Written = bone.T.localRotation;
        bone.Dirty = true;
    }

    private static Transform? FindDeep(Transform parent, string boneName)
    {
        for (int i = 0; i < parent.childCount; i++)
        {
            var child = parent.GetChild(i);
            if (child.name == boneName)
                return child;
            var deeper = FindDeep(child, boneName);
            if (deeper != null)
                return deeper;
        }
        return null;
    }

    // Breadth-first, so the bone of that name closest to the root wins.
    private static Transform? FindShallowest(Transform root, string boneName)
    {
        var q = new Queue<Transform>();
        q.Enqueue(root);
        while (q.Count > 0)
        {
            var t = q.Dequeue();
            if (t.name == boneName)
                return t;
            for (int i = 0; i < t.childCount; i++)
                q.Enqueue(t.GetChild(i));
        }
        return null;
    }
}
