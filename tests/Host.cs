using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using ModelReplacement;
using UnityEngine;
using Xunit;

// The patches, RiderPose and the settings are shared by every test.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SkateCompany.Tests;

// Plays the loader once for the whole run: the config file first, then the model-replacement
// plug-in and this one, each through its PluginInfos entry and a GameObject (so Awake runs).
// Then plays the game's part: rounds, players with the stock skeleton, items in hand.
internal static class Host
{
    internal static string LoadLog = "";
    private static GameNetworkManager Network = null!;

    // Runs as the test assembly loads, so whichever test runs first finds the plug-in loaded.
    [ModuleInitializer]
    internal static void LoadPlugins()
    {
        string config = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
        Directory.CreateDirectory(config);
        File.WriteAllText(Path.Combine(config, Plugin.Guid + ".cfg"),
            "[Store]\nSkateboardPrice = 75\nRollerbladePrice = 120\n[Movement]\nSpeedMultiplier = 3\n");
        LoadLog = Capture(() =>
        {
            Load<ModelReplacementPlugin>(ModelReplacementCompat.Guid);
            Load<Plugin>(Plugin.Guid);
        });
        Network = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
    }

    internal static string Capture(Action act)
    {
        TextWriter console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try { act(); }
        finally { Console.SetOut(console); }
        return output.ToString();
    }

    internal static AudioClip Clip(string name) => new() { name = name };

    // A round whose item list is the given items (none: no list), woken as the game does.
    internal static void Round(params Item[]? items)
    {
        var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        round.playerJumpSFX = Clip("Jump");
        if (items != null)
        {
            round.allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
            round.allItemsList.itemsList.AddRange(items);
        }
        round.Awake();
    }

    // A player walking forward at speed 4, by default the local one, with a skeleton under its
    // animator holding the bones that RiderPose looks for.
    internal static (PlayerControllerB, Dictionary<string, Transform>) NewPlayer(bool local = true, bool skeleton = true)
    {
        var playerObject = new GameObject("Player");
        var player = playerObject.AddComponent<PlayerControllerB>();
        player.movementSpeed = 4f;
        player.isWalking = true;
        player.thisController = playerObject.AddComponent<CharacterController>();
        player.movementAudio = playerObject.AddComponent<AudioSource>();
        var model = new GameObject("Model");
        model.transform.SetParent(player.transform, false);
        player.playerBodyAnimator = model.AddComponent<Animator>();
        if (local)
            Network.localPlayerController = player;
        return (player, skeleton ? Skeleton(model.transform) : new());
    }

    internal static Dictionary<string, Transform> Skeleton(Transform root)
    {
        var bones = new Dictionary<string, Transform>();
        foreach (string bone in new[] { "spine<", "spine.002<spine", "arm.L_upper<spine.002", "thigh.L<spine",
                     "shin.L<thigh.L", "foot.L<shin.L", "thigh.R<spine", "shin.R<thigh.R", "foot.R<shin.R" })
        {
            string[] names = bone.Split('<');
            var t = new GameObject(names[0]).transform;
            t.SetParent(names[1] == "" ? root : bones[names[1]], false);
            t.localPosition = names[1] == "" ? new Vector3(0f, 1f, 0f) : new Vector3(0.1f, -0.3f, 0f);
            bones[names[0]] = t;
        }
        return bones;
    }

    // As the game does on grabbing: the item leaves any other hands and is held in slot 0.
    internal static GrabbableObject? Hold(PlayerControllerB player, Item? item)
    {
        if (player.currentlyHeldObjectServer != null)
            player.currentlyHeldObjectServer.playerHeldBy = null;
        GrabbableObject? held = item != null ? item.spawnPrefab.GetComponent<GrabbableObject>() : null;
        if (held != null && held.playerHeldBy != null)
            held.playerHeldBy.currentlyHeldObjectServer = null;
        player.currentlyHeldObjectServer = held;
        player.ItemSlots[0] = held;
        player.isHoldingObject = held != null;
        if (held != null)
            held.playerHeldBy = player;
        return held;
    }

    internal static void Frames(int count)
    {
        for (int i = 0; i < count; i++)
            EngineLoop.PlayFrame();
    }

    // The speed the player moves at over one more frame.
    internal static float Speed(PlayerControllerB player)
    {
        Vector3 before = player.transform.position;
        EngineLoop.PlayFrame();
        return (player.transform.position - before).magnitude / Time.deltaTime;
    }

    private static void Load<T>(string guid) where T : BaseUnityPlugin, new()
    {
        var info = new PluginInfo();
        Chainloader.PluginInfos[guid] = info;
        info.Instance = new GameObject(guid).AddComponent<T>();
    }
}
