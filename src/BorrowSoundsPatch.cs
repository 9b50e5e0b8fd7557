using HarmonyLib;

namespace SkateCompany;

// The skate items have no sounds of their own; once the round's item list is
// available they borrow the grab, drop and pocket sounds of an existing item,
// preferring the shovel.
[HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.Awake))]
internal static class BorrowSoundsPatch
{
    /// <summary>
    /// Runs ahead of other postfixes on StartOfRound.Awake.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    private static void Postfix(StartOfRound __instance)
    {
        // Poses from a previous round are stale.
        RiderPose.Clear();

        if (__instance.allItemsList == null)
            return;

        // Any item with sounds serves as a fallback; the shovel wins.
        Item? donor = null;
        foreach (Item item in __instance.allItemsList.itemsList)
        {
            // Items without a drop sound cannot donate. The skate items are excluded so they never
            // borrow from each other.
            if (item == null || item.dropSFX == null || SkateItems.IsSkateItem(item))
                continue;

            // The first usable item is kept, and the shovel replaces it if one is found later.
            donor ??= item;
            if (item.itemName == "Shovel")
            {
                donor = item;
                break;
            }
        }
        if (donor == null)
            return;

        foreach (Item skate in new[] { SkateItems.Skateboard, SkateItems.Rollerblades })
        {
            // Skipped if that item was not created.
            if (skate == null)
                continue;
            skate.grabSFX = donor.grabSFX;
            skate.dropSFX = donor.dropSFX;
            skate.pocketSFX = donor.pocketSFX;
        }
    }
}
