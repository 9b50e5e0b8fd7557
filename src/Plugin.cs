/*
 * Sets up the mod on load: binds four config entries, lets SkateItems create and register the
 * items, applies every Harmony patch class in the assembly, then tries the optional
 * ModelReplacementAPI hook. The static fields below stay null until Awake has run.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace SkateCompany;

[BepInPlugin(Guid, Name, Version)]
[BepInDependency("evaisa.lethallib", BepInDependency.DependencyFlags.HardDependency)]
// Soft rather than Required: the plugin loads and runs without a
// model-replacement mod, and custom models simply do not get the riding
// animation in that case.
[BepInDependency("meow.ModelReplacementAPI", BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "jalribex.skatecompany";
    public const string Name = "SkateCompany";
    public const string Version = "1.1.0";

    internal static ManualLogSource Log = null!;

    internal static ConfigEntry<int> SkateboardPrice = null!;
    internal static ConfigEntry<int> RollerbladePrice = null!;
    internal static ConfigEntry<float> SpeedMultiplier = null!;
    internal static ConfigEntry<bool> AllowIndoors = null!;

    private void Awake()
    {
        Log = Logger;

        SkateboardPrice = Config.Bind(
            "Store", "SkateboardPrice", 50,
            "Terminal price of the skateboard.");
        RollerbladePrice = Config.Bind(
            "Store", "RollerbladePrice", 50,
            "Terminal price of the rollerblades.");
        // SkateSpeedPatch clamps this to at least 0.1 and multiplies it by the game's 2.25 sprint
        // factor, so the default of 2 asks for an effective factor of 4.5.
        SpeedMultiplier = Config.Bind(
            "Movement", "SpeedMultiplier", 2f,
            "Skating speed as a multiple of vanilla sprint speed (2 = double running speed).");
        AllowIndoors = Config.Bind(
            "Movement", "AllowIndoors", false,
            "If true, skating also works inside the facility. Off by default (too strong).");

        SkateItems.CreateAndRegister();

        var harmony = new Harmony(Guid);
        harmony.PatchAll();
        // Runs after PatchAll on the same Harmony instance, and returns at once when
        // ModelReplacementAPI is not loaded.
        ModelReplacementCompat.TryPatch(harmony);
        Log.LogInfo($"{Name} {Version} loaded - skateboard and rollerblades added to the store.");
    }
}
