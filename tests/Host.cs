using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using ModelReplacement;
using UnityEngine;

namespace SkateCompany.Tests;

// Plays the loader once for the whole run: the config file first, then the model-replacement
// plug-in and this one, each through its PluginInfos entry and a GameObject (so Awake runs).
internal static class Host
{
    internal static readonly string LoadLog;

    static Host()
    {
        string config = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
        Directory.CreateDirectory(config);
        File.WriteAllText(Path.Combine(config, Plugin.Guid + ".cfg"),
            "[Store]\nSkateboardPrice = 75\nRollerbladePrice = 120\n[Movement]\nSpeedMultiplier = 3\n");
        LoadLog = Capture(() =>
        {
            Load<ModelReplacementPlugin>("meow.ModelReplacementAPI");
            Load<Plugin>(Plugin.Guid);
        });
    }

    internal static void Ensure() { }

    internal static string Capture(Action act)
    {
        TextWriter console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try { act(); }
        finally { Console.SetOut(console); }
        return output.ToString();
    }

    private static void Load<T>(string guid) where T : BaseUnityPlugin, new()
    {
        var info = new PluginInfo();
        Chainloader.PluginInfos[guid] = info;
        info.Instance = new GameObject(guid).AddComponent<T>();
    }
}
