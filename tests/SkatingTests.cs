/*
 * Checks the skating rules through the test host. At round start the skates take a donor item's
 * sounds and any kept pose is dropped. Holding a skate outdoors multiplies only the local player's
 * speed and clears the walking animator flags, which come back indoors or on release. Using a
 * skate on the ground starts a hop. Plugin.SpeedMultiplier and AllowIndoors are shared static
 * entries, so each test that changes them puts back 3 and false in finally.
 */
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace SkateCompany.Tests;

public class SkatingTests
{
    private static Item Skateboard => SkateItems.Skateboard!;
    private static Item Rollerblades => SkateItems.Rollerblades!;

    [Fact]
    public void RoundWakeLendsTheShovelsSoundsAndClearsStalePoses()
    {
        var (player, _) = Host.NewPlayer();
        Host.Hold(player, Rollerblades);
        Host.Frames(2);
        Item shovel = NewItem("Shovel");

        // The key comes first yet the shovel gives the sounds, and afterwards TryGetSkate finds
        // nothing for the player.
        Host.Round(NewItem("Key"), shovel);

        Assert.False(RiderPose.TryGetSkate(player, 0, out _, out _));
        foreach (Item skate in new[] { Skateboard, Rollerblades })
            Assert.Equal(new[] { shovel.grabSFX, shovel.dropSFX, shovel.pocketSFX },
                new[] { skate.grabSFX, skate.dropSFX, skate.pocketSFX });
        Host.Hold(player, null);
    }

    // "-" stands for an item without a drop sound; "Before" for the sounds the skates had.
    [Theory]
    [InlineData("Key Shovel", "Shovel")]
    [InlineData("- Key Flashlight", "Key")]
    [InlineData("Rollerblades Key", "Key")]
    [InlineData(null, "Before")]
    public void SoundsComeFromTheRightDonor(string? items, string donor)
    {
        // Every case starts from the Before drop sound, so the null case, which passes no items,
        // shows the sounds left unchanged.
        foreach (Item skate in new[] { Skateboard, Rollerblades })
            skate.dropSFX = Host.Clip("Before");

        // With "Key Shovel" the shovel wins although it comes second. "- Key Flashlight" has no
        // shovel and skips the soundless item, giving Key. "Rollerblades Key" passes over the
        // skate itself, giving Key.
        Host.Round(items?.Split(' ').Select(name => name == "Rollerblades" ? Rollerblades : NewItem(name)).ToArray());

        Assert.Equal(donor, Skateboard.dropSFX.name);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void SkatingMovesAtTheConfiguredSpeedAndStoppingRestores(bool sprinting)
    {
        var (player, _) = Host.NewPlayer();
        player.isSprinting = sprinting;
        player.playerBodyAnimator.SetBool("Sideways", true);
        Host.Hold(player, Skateboard);
        Host.Frames(30);

        // A walking speed of 4 times 2.25 times the multiplier 3 gives 27, the same whether or not
        // the player sprints.
        Assert.Equal(4f * 2.25f * 3f, Host.Speed(player), 2);
        Assert.DoesNotContain(new[] { "Walking", "Sprinting", "Sideways", "Grab" }, player.playerBodyAnimator.GetBool);

        // Stepping inside stops the skating with the item still in hand.
        player.isInsideFactory = true;
        Host.Frames(1);
        // Back to the walking speed of 4, with Sprinting following the player's own sprint flag
        // again.
        Assert.Equal(4f, player.movementSpeed);
        Assert.True(player.playerBodyAnimator.GetBool("Walking") && player.playerBodyAnimator.GetBool("Grab"));
        Assert.Equal(sprinting, player.playerBodyAnimator.GetBool("Sprinting"));
        Host.Hold(player, null);
    }

    [Fact]
    public void AMultiplierBelowATenthCountsAsATenth()
    {
        var (player, _) = Host.NewPlayer();
        // Zero is raised to 0.1, so 4 times 2.25 times 0.1 gives 0.9.
        Plugin.SpeedMultiplier.Value = 0f;
        try
        {
            Host.Hold(player, Skateboard);
            Host.Frames(30);
            Assert.Equal(4f * 2.25f * 0.1f, Host.Speed(player), 2);
        }
        finally
        {
            Plugin.SpeedMultiplier.Value = 3f;
            Host.Hold(player, null);
        }
    }

    [Theory]
    [InlineData(false, 4f)]
    [InlineData(true, 27f)]
    public void IndoorsSkatesOnlyWhenAllowed(bool allowIndoors, float speed)
    {
        var (player, _) = Host.NewPlayer();
        player.isInsideFactory = true;
        Plugin.AllowIndoors.Value = allowIndoors;
        try
        {
            Host.Hold(player, Rollerblades);
            Host.Frames(30);
            // Indoors with the option off, the speed stays at 4. With it on, it reaches the same
            // 27 as outdoors.
            Assert.Equal(speed, Host.Speed(player), 2);
        }
        finally
        {
            Plugin.AllowIndoors.Value = false;
            Host.Hold(player, null);
        }
    }

    [Fact]
    public void AnotherPlayersUpdateIsLeftAlone()
    {
        Host.NewPlayer();
        var (other, _) = Host.NewPlayer(local: false);
        Host.Hold(other, Skateboard);

        // A player that is not the local one keeps the walking speed of 4 and its Walking flag
        // while holding the board.
        Assert.Equal(4f, Host.Speed(other), 2);
        Assert.True(other.playerBodyAnimator.GetBool("Walking"));
        Host.Hold(other, null);
    }

    [Fact]
    public void UsingASkateItemHopsAndStartsTheTrick()
    {
        var (player, bones) = Host.NewPlayer();
        player.isWalking = false;
        Host.Round();
        GrabbableObject board = Host.Hold(player, Skateboard)!;
        Host.Frames(2);
        Quaternion arm = bones["arm.L_upper"].localRotation;

        // The hop sound is read from the console line the audio prints.
        string heard = Host.Capture(() => board.ItemActivate(true, true));
        Host.Frames(1);

        Assert.Contains("plays Jump", heard);
        Assert.True(IsJumping(player));
        Assert.True(bones["arm.L_upper"].localRotation != arm);
        // Ten frames later the hop has landed and isJumping is false again.
        Host.Frames(10);
        Assert.False(IsJumping(player));
        Host.Hold(player, null);
    }

    [Theory]
    [InlineData("release")]
    [InlineData("not a skate")]
    [InlineData("in the air")]
    [InlineData("jumping")]
    public void NoHopWhenTheUseDoesNotCount(string reason)
    {
        var (player, _) = Host.NewPlayer();
        Host.Round();
        GrabbableObject used = Host.Hold(player, Skateboard)!;
        if (reason == "not a skate")
            used = new GameObject("Key").AddComponent<GrabbableObject>();
        used.playerHeldBy = player;
        player.thisController.isGrounded = reason != "in the air";
        // Each case removes one condition for a hop: a release, an item that is not a skate, a
        // player off the ground, or a jump already under way, which must stay true.
        IsJumpingField.SetValue(player, reason == "jumping");

        string heard = Host.Capture(() => used.ItemActivate(true, reason != "release"));

        Assert.DoesNotContain("Jump", heard);
        Assert.Equal(reason == "jumping", IsJumping(player));
        Host.Hold(player, null);
    }

    /// <summary>
    /// isJumping is read and written through reflection so the tests can set it directly.
    /// </summary>
    private static readonly FieldInfo IsJumpingField = AccessTools.Field(typeof(PlayerControllerB), "isJumping");

    private static bool IsJumping(PlayerControllerB player) => (bool)IsJumpingField.GetValue(player)!;

    private static Item NewItem(string name)
    {
        Item item = ScriptableObject.CreateInstance<Item>();
        item.itemName = name;
        // Each named item gets clips carrying its own name for grab, drop and pocket, which is how
        // the donor is told apart by name.
        if (name != "-")
            (item.grabSFX, item.dropSFX, item.pocketSFX) = (Host.Clip(name), Host.Clip(name), Host.Clip(name));
        return item;
    }
}
