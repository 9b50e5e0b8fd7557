using GameNetcodeStuff;
using LethalLib.Modules;
using UnityEngine;

namespace SkateCompany;

// The skateboard and the rollerblades: created once, sold in the store, and
// recognised in a player's hands by the patches and the pose.
internal static class SkateItems
{
    /// <summary>
    /// Null until CreateAndRegister has run.
    /// </summary>
    internal static Item? Skateboard;
    internal static Item? Rollerblades;

    internal static void CreateAndRegister()
    {
        Skateboard = Create("Skateboard", 0, Plugin.SkateboardPrice.Value);
        // The rollerblades carry a left and a right skate, in RiderPose.TryGetSkate's side order.
        Rollerblades = Create("Rollerblades", 2, Plugin.RollerbladePrice.Value);
    }

    internal static bool IsSkateItem(Item? item) =>
        item != null && (item == Skateboard || item == Rollerblades);

    // Indoors counts only when the settings allow it.
    internal static bool IsSkating(PlayerControllerB player)
    {
        GrabbableObject? held = player.currentlyHeldObjectServer;
        return held != null && IsSkateItem(held.itemProperties) &&
               (!player.isInsideFactory || Plugin.AllowIndoors.Value);
    }

    private static Item Create(string name, int skates, int price)
    {
        Item item = ScriptableObject.CreateInstance<Item>();
        item.itemName = name;

        var prefab = new GameObject(name);
        // No art exists for the skates: each is a blank placeholder that SkateVisual moves.
        for (int side = 0; side < skates; side++)
            new GameObject(side == 0 ? "SkateL" : "SkateR").transform.SetParent(prefab.transform, false);
        prefab.AddComponent<GrabbableObject>().itemProperties = item;
        prefab.AddComponent<SkateVisual>();
        Object.DontDestroyOnLoad(prefab);
        NetworkPrefabs.RegisterNetworkPrefab(prefab);
        item.spawnPrefab = prefab;

        Items.RegisterShopItem(item, price);
        return item;
    }
}
