using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace SkateCompany;

// While the local player is skating, movementSpeed is rescaled every frame so
// the effective speed is the configured multiple of sprint speed regardless of
// the game's own sprint smoothing, and the walking/sprinting animator flags are
// held off. When skating stops the original speed and flags are restored.
[HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.Update))]
internal static class SkateSpeedPatch
{
    /// <summary>
    /// Bound once by name through a field reference, so each frame's read avoids a reflection
    /// lookup.
    /// </summary>
    private static readonly AccessTools.FieldRef<PlayerControllerB, float> SprintMultiplier =
        AccessTools.FieldRefAccess<PlayerControllerB, float>("sprintMultiplier");

    private static readonly string[] SuppressedFlags = { "Walking", "Sprinting", "Sideways", "Grab", "GrabValidated" };

    // The game's sprintMultiplier target while sprinting.
    private const float VanillaSprintMultiplier = 2.25f;

    /// <summary>
    /// Set on the first skating frame and cleared when skating stops; _baseSpeed only has meaning
    /// while _boostedPlayer is set.
    /// </summary>
    private static PlayerControllerB? _boostedPlayer;
    private static float _baseSpeed;

    private static void Prefix(PlayerControllerB __instance)
    {
        // Only the local player's speed and animator are touched; other players are left to the
        // game.
        if (GameNetworkManager.Instance == null || __instance != GameNetworkManager.Instance.localPlayerController)
            return;

        if (!SkateItems.IsSkating(__instance))
        {
            if (_boostedPlayer == __instance)
            {
                __instance.movementSpeed = _baseSpeed;
                _boostedPlayer = null;
                RestoreAnimator(__instance);
            }
            return;
        }

        // The base is captured only on this transition. Later frames already hold the boosted
        // value, and capturing it again would compound the boost.
        if (_boostedPlayer != __instance)
        {
            _baseSpeed = __instance.movementSpeed;
            _boostedPlayer = __instance;
        }

        float dt = Time.deltaTime;

        // Predict this frame's sprintMultiplier the way the game smooths it and
        // divide it out, so the resulting speed does not depend on sprinting.
        float current = SprintMultiplier(__instance);
        // Example with SpeedMultiplier 2: target is 4.5. Sprinting at 2.25 gives movementSpeed =
        // base × 2, so the effective speed is base × 4.5. Not sprinting at 1 gives base × 4.5
        // directly.
        float normalized = __instance.isSprinting
            ? Mathf.Lerp(current, VanillaSprintMultiplier, dt)
            : Mathf.Lerp(current, 1f, 10f * dt);

        // A zero or negative configured multiplier is treated as 0.1.
        float target = VanillaSprintMultiplier * Mathf.Max(Plugin.SpeedMultiplier.Value, 0.1f);
        // The floor keeps the divisor from reaching zero.
        __instance.movementSpeed = _baseSpeed * target / Mathf.Max(normalized, 0.1f);
    }

    /// <summary>
    /// Runs after the game's Update has set the flags, so clearing them here holds for the rest of
    /// the frame.
    /// </summary>
    private static void Postfix(PlayerControllerB __instance)
    {
        if (_boostedPlayer != __instance || __instance.playerBodyAnimator == null)
            return;

        foreach (string flag in SuppressedFlags)
            Set(__instance.playerBodyAnimator, flag, false);
    }

    private static void RestoreAnimator(PlayerControllerB player)
    {
        var animator = player.playerBodyAnimator;
        if (animator == null)
            return;

        Set(animator, "Walking", player.isWalking);
        Set(animator, "Sprinting", player.isSprinting);
        // Grab drives the "holding item in right hand" pose; re-assert it if the
        // player is still holding something.
        if (player.isHoldingObject && player.ItemSlots != null &&
            player.currentItemSlot >= 0 &&
            player.currentItemSlot < player.ItemSlots.Length &&
            player.ItemSlots[player.currentItemSlot] != null)
        {
            Set(animator, "Grab", true);
            Set(animator, "GrabValidated", true);
        }
    }

    private static void Set(Animator animator, string flag, bool value)
    {
        if (animator.GetBool(flag) != value)
            animator.SetBool(flag, value);
    }
}

// Using a skate item plays its trick and, for the local holder, makes the
// player hop.
[HarmonyPatch(typeof(GrabbableObject), "ItemActivate")]
internal static class SkateTrickPatch
{
    private static readonly System.Reflection.MethodInfo? PlayerJump =
        AccessTools.Method(typeof(PlayerControllerB), "PlayerJump");
    private static readonly System.Reflection.FieldInfo? IsJumping =
        AccessTools.Field(typeof(PlayerControllerB), "isJumping");
    private static readonly System.Reflection.FieldInfo? JumpCoroutine =
        AccessTools.Field(typeof(PlayerControllerB), "jumpCoroutine");

    /// <summary>
    /// Only the press triggers; the release call does nothing.
    /// </summary>
    private static void Postfix(GrabbableObject __instance, bool buttonDown)
    {
        if (!buttonDown || !SkateItems.IsSkateItem(__instance.itemProperties))
            return;

        // The trick animation plays for whoever holds the item; the hop that follows is limited to
        // the local holder.
        var visual = __instance.GetComponent<SkateVisual>();
        if (visual != null)
            visual.DoTrick();

        // Only the local holder performs the actual hop.
        var holder = __instance.playerHeldBy;
        if (holder != null && GameNetworkManager.Instance != null && holder == GameNetworkManager.Instance.localPlayerController)
        {
            Hop(holder);
        }
    }

    // Runs the game's own PlayerJump coroutine on the player, keeping its
    // isJumping and jumpCoroutine fields consistent.
    private static void Hop(PlayerControllerB player)
    {
        // If the game lacks these members, the hop is skipped instead of throwing.
        if (PlayerJump == null || IsJumping == null)
            return;

        // Only while skating, and only from the ground.
        if (!SkateItems.IsSkating(player) || !player.thisController.isGrounded)
            return;

        if ((bool)IsJumping.GetValue(player))
            return;

        player.playerSlidingTimer = 0;

        // Set before the coroutine starts, so a second activation in the same frame is rejected by
        // the check above.
        IsJumping.SetValue(player, true);

        // StartOfRound.playerJumpSFX is the game's own jump clip.
        if (player.movementAudio != null && StartOfRound.Instance != null &&
            StartOfRound.Instance.playerJumpSFX != null)
            player.movementAudio.PlayOneShot(StartOfRound.Instance.playerJumpSFX);

        // Replace a jump coroutine that is still running instead of stacking a
        // second one on top of it.
        if (JumpCoroutine != null &&
            JumpCoroutine.GetValue(player) is Coroutine existing)
            player.StopCoroutine(existing);

        // PlayerJump takes no arguments; its IEnumerator is run as a coroutine on the player.
        Coroutine jumping = player.StartCoroutine(PlayerJump.Invoke(player, null) as System.Collections.IEnumerator);
        if (JumpCoroutine != null)
            JumpCoroutine.SetValue(player, jumping);
    }
}
