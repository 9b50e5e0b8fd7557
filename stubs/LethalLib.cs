// Stand-in for the store library (LethalLib.Modules): it keeps the shop items and network prefabs
// it is given, which is all that the store and the network see of them here.
using System.Collections.Generic;
using UnityEngine;

namespace LethalLib.Modules;

public static class Items
{
    public sealed class ShopItem
    {
        public Item item;
        public int price;
    }

    // The store's list, in the order of registration.
    public static readonly List<ShopItem> shopItems = new();

    public static void RegisterShopItem(Item shopItem, int price) =>
        shopItems.Add(new ShopItem { item = shopItem, price = price });
}

public static class NetworkPrefabs
{
    public static readonly List<GameObject> prefabs = new();

    public static void RegisterNetworkPrefab(GameObject prefab) => prefabs.Add(prefab);
}
