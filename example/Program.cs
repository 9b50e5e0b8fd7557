// The host's part, played by hand: the loader loads the plug-ins, the game starts a round and the
// local player skates. It sees only the public Plugin class and the stand-ins in stubs/.
using System;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using LethalLib.Modules;
using ModelReplacement;
using SkateCompany;
using UnityEngine;

bool customBody = args.Contains("--model-replacement");
if (customBody)
    Load<ModelReplacementPlugin>();
Load<Plugin>();

Console.WriteLine("Store:");
foreach (Items.ShopItem shopItem in Items.shopItems)
    Console.WriteLine($"  {shopItem.item.itemName}: {shopItem.price} credits");
Item skateboard = Items.shopItems[0].item;
Item rollerblades = Items.shopItems[1].item;

// A round: its item list holds the store's items and a few of the game's, the shovel among them.
var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
round.allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
round.allItemsList.itemsList.AddRange(Items.shopItems.Select(s => s.item));
foreach (string name in new[] { "Flashlight", "Shovel", "Key" })
{
    Item item = ScriptableObject.CreateInstance<Item>();
    item.itemName = name;
    item.grabSFX = Clip(name + " grab");
    item.dropSFX = Clip(name + " drop");
    item.pocketSFX = Clip(name + " pocket");
    round.allItemsList.itemsList.Add(item);
}
round.playerJumpSFX = Clip("Jump");
round.Awake();
Console.WriteLine($"Skateboard sounds: {skateboard.grabSFX}, {skateboard.dropSFX}, {skateboard.pocketSFX}");
Console.WriteLine($"Rollerblade sounds: {rollerblades.grabSFX}, {rollerblades.dropSFX}, {rollerblades.pocketSFX}");

// The local player, with the stock skeleton under its animator.
var network = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
var playerObject = new GameObject("Player");
var player = playerObject.AddComponent<PlayerControllerB>();
player.movementSpeed = 4f;
player.thisController = playerObject.AddComponent<CharacterController>();
player.movementAudio = playerObject.AddComponent<AudioSource>();
var model = new GameObject("Model");
model.transform.SetParent(player.transform, false);
player.playerBodyAnimator = model.AddComponent<Animator>();
Skeleton(model.transform);
network.localPlayerController = player;
var body = new GameObject("CustomBody");
if (customBody)
{
    Skeleton(body.transform);
    body.AddComponent<BodyReplacementBase>().controller = player;
}

GrabbableObject board = skateboard.spawnPrefab.GetComponent<GrabbableObject>();
GrabbableObject blades = rollerblades.spawnPrefab.GetComponent<GrabbableObject>();
Step("Holds the skateboard outdoors and walks", () => { Hold(board); player.isWalking = true; });
Step("Uses the skateboard", () => board.ItemActivate(true, true));
Step("Switches to the rollerblades and sprints", () => { Hold(blades); player.isSprinting = true; });
Step("Steps inside the facility", () => player.isInsideFactory = true);
Step("Drops the item", () => Hold(null));

// Each step then plays half a second of frames and reports what the player shows.
void Step(string title, Action act)
{
    Console.WriteLine($"-- {title}");
    act();
    for (int frame = 0; frame < 29; frame++)
        EngineLoop.PlayFrame();
    Vector3 before = player.transform.position;
    EngineLoop.PlayFrame();
    Vector3 moved = player.transform.position - before;
    Animator animator = player.playerBodyAnimator;
    Console.WriteLine($"   speed {moved.magnitude / Time.deltaTime:F2} m/s; Walking {animator.GetBool("Walking")}, " +
                      $"Sprinting {animator.GetBool("Sprinting")}, Grab {animator.GetBool("Grab")}");
    foreach (string bone in new[] { "spine", "arm.L_upper", "thigh.L", "foot.L" })
        Console.WriteLine($"   {bone}: {Find(model.transform, bone).localRotation}" +
                          (customBody ? $", custom body {Find(body.transform, bone).localRotation}" : ""));
    for (int side = 0; side < 2; side++)
        Console.WriteLine($"   skate {side}: {blades.transform.GetChild(side).position}, " +
                          $"foot {Find(model.transform, side == 0 ? "foot.L" : "foot.R").position}");
}

// As the game does on grabbing: one item in hand, in slot 0.
void Hold(GrabbableObject? item)
{
    if (player.currentlyHeldObjectServer != null)
        player.currentlyHeldObjectServer.playerHeldBy = null;
    player.currentlyHeldObjectServer = item;
    player.ItemSlots[0] = item;
    player.isHoldingObject = item != null;
    player.playerBodyAnimator.SetBool("Grab", item != null);
    if (item != null)
        item.playerHeldBy = player;
}

// As the loader does: the plug-in's PluginInfos entry, then its component on a GameObject (Awake).
static void Load<T>() where T : BaseUnityPlugin, new()
{
    var info = new PluginInfo();
    Chainloader.PluginInfos[typeof(T).GetCustomAttributes(typeof(BepInPlugin), false).Cast<BepInPlugin>().Single().GUID] = info;
    info.Instance = new GameObject(typeof(T).Name).AddComponent<T>();
}

static AudioClip Clip(string name) => new() { name = name };

// The bones that RiderPose.Bind looks for, as child, parent and offset from the parent.
static void Skeleton(Transform root)
{
    string[] bones =
    {
        "spine,,0,1,0", "spine.002,spine,0,0.3,0", "spine.004,spine.002,0,0.4,0",
        "arm.L_upper,spine.002,-0.2,0.3,0", "arm.L_lower,arm.L_upper,0,-0.3,0",
        "arm.R_upper,spine.002,0.2,0.3,0", "arm.R_lower,arm.R_upper,0,-0.3,0",
        "thigh.L,spine,-0.1,0,0", "shin.L,thigh.L,0,-0.45,0", "foot.L,shin.L,0,-0.45,0",
        "thigh.R,spine,0.1,0,0", "shin.R,thigh.R,0,-0.45,0", "foot.R,shin.R,0,-0.45,0",
    };
    foreach (string[] bone in bones.Select(b => b.Split(',')))
    {
        var t = new GameObject(bone[0]).transform;
        t.SetParent(bone[1] == "" ? root : Find(root, bone[1]), false);
        t.localPosition = new Vector3(float.Parse(bone[2]), float.Parse(bone[3]), float.Parse(bone[4]));
    }
}

static Transform Find(Transform parent, string name)
{
    for (int i = 0; i < parent.childCount; i++)
    {
        Transform child = parent.GetChild(i);
        if (child.name == name)
            return child;
        if (child.childCount > 0 && Find(child, name) is { } deeper)
            return deeper;
    }
    return null!;
}
