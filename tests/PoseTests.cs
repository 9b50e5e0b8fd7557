/*
 * Checks how holding a skate item bends the player's bones. Each item gives its own pose, letting
 * go sets every bone back to identity within one frame, rollerblade children follow the feet, and
 * a body without a skeleton only logs a single warning.
 */
using UnityEngine;
using Xunit;

namespace SkateCompany.Tests;

public class PoseTests
{
    [Fact]
    public void BoardAndRollerbladesPoseTheBonesDifferentlyAndLettingGoRestoresThem()
    {
        var (player, bones) = Host.NewPlayer();
        Host.Hold(player, SkateItems.Skateboard);
        Host.Frames(2);
        Quaternion board = bones["thigh.L"].localRotation;
        Host.Hold(player, SkateItems.Rollerblades);
        Host.Frames(2);
        Quaternion blades = bones["thigh.L"].localRotation;

        Host.Hold(player, null);
        Host.Frames(1);

        // Both poses are read before letting go, so this compares the two items' thigh rotations
        // with each other and with rest.
        Assert.True(board != Quaternion.identity && blades != Quaternion.identity && board != blades);
        foreach (Transform bone in bones.Values)
            Assert.True(bone.localRotation == Quaternion.identity, bone.name);
    }

    [Fact]
    public void RollerbladeSkatesSitAtTheFeetWhileRiding()
    {
        var (player, bones) = Host.NewPlayer();
        player.transform.position = new Vector3(5f, 0f, 5f);
        Transform item = Host.Hold(player, SkateItems.Rollerblades)!.transform;
        Host.Frames(3);

        for (int side = 0; side < 2; side++)
        {
            Vector3 foot = bones[side == 0 ? "foot.L" : "foot.R"].position;
            // Child 0 is measured against the left foot and child 1 against the right, each within
            // 0.2 units.
            Assert.True((item.GetChild(side).position - foot).magnitude < 0.2f);
        }
        Host.Hold(player, null);
        Host.Frames(1);
        Assert.Equal(0f, item.GetChild(0).localPosition.magnitude);
    }

    [Fact]
    public void ABodyWithoutSkeletonWarnsOnceAndIsLeftAlone()
    {
        var (player, _) = Host.NewPlayer(skeleton: false);
        Host.Hold(player, SkateItems.Skateboard);

        // Three frames but only one matching line: the warning is not repeated every frame.
        string log = Host.Capture(() => Host.Frames(3));

        Assert.Single(log.Split('\n'), line => line.Contains("skeleton not found"));
        Host.Hold(player, null);
    }
}
