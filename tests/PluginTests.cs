/*
 * Checks what the loaded plug-in exposes: its load log and config values, the two store items, and
 * the model-replacement hook. That hook copies the player's bone pose onto a BodyReplacementBase
 * when the mod's GUID is registered in Chainloader.PluginInfos, and leaves the method unpatched
 * when it is not.
 */
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using ModelReplacement;
using UnityEngine;
using LethalLib.Modules;
using Xunit;

namespace SkateCompany.Tests;

public class PluginTests
{
    [Fact]
    public void LoadLogsAndUsesTheConfigFile()
    {
        Assert.Contains("loaded", Host.LoadLog);
        // 3 and false are also the values the skating tests put back after changing these shared
        // entries.
        Assert.Equal(3f, Plugin.SpeedMultiplier.Value);
        Assert.False(Plugin.AllowIndoors.Value);
    }

    [Fact]
    public void StoreListsBothItemsAtTheConfiguredPrices()
    {
        var store = Items.shopItems.Select(s => (s.item.itemName, s.price));
        Assert.Equal(new[] { ("Skateboard", 75), ("Rollerblades", 120) }, store);
    }

    [Fact]
    public void CustomBodyCopiesTheRidingPoseWhenTheModIsLoaded()
    {
        var (player, bones) = Host.NewPlayer();
        var body = new GameObject("CustomBody");
        var custom = Host.Skeleton(body.transform);
        body.AddComponent<BodyReplacementBase>().controller = player;
        // Held without the item knowing, so only the model-replacement hook poses the body.
        Host.Hold(player, SkateItems.Skateboard)!.playerHeldBy = null;

        Host.Frames(2);

        Assert.True(bones["spine"].localRotation != Quaternion.identity);
        Assert.True(custom["spine"].localRotation == bones["spine"].localRotation);
        Host.Hold(player, null);
    }

    [Fact]
    public void WithoutTheModNothingIsPatched()
    {
        var lateUpdate = AccessTools.Method(typeof(BodyReplacementBase), "LateUpdate");
        var entry = Chainloader.PluginInfos[ModelReplacementCompat.Guid];
        // The entry is put back in finally, so later tests still see the mod as loaded even if
        // TryPatch throws.
        Chainloader.PluginInfos.Remove(ModelReplacementCompat.Guid);
        try
        {
            ModelReplacementCompat.TryPatch(new Harmony("test.absent"));
        }
        finally
        {
            Chainloader.PluginInfos[ModelReplacementCompat.Guid] = entry;
        }

        // Only this Harmony id is checked, because other owners' patches on the same method may
        // remain.
        Assert.DoesNotContain("test.absent", Harmony.GetPatchInfo(lateUpdate).Owners);
    }
}
