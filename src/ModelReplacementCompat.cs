using System;
using System.Reflection;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;

namespace SkateCompany;

// ModelReplacementAPI copies the stock skeleton onto a custom body in its
// LateUpdate. Applying the riding pose just before that copy makes custom
// models show it as well.
//
// Reached by reflection instead of a compile-time reference - a hard reference
// would make BepInDependency Required and refuse to load at all without
// ModelReplacementAPI installed.
internal static class ModelReplacementCompat
{
    internal const string Guid = "meow.ModelReplacementAPI";

    private static MethodInfo? _getController;

    internal static void TryPatch(Harmony harmony)
    {
        // Without ModelReplacementAPI nothing is looked up or patched.
        if (!Chainloader.PluginInfos.ContainsKey(Guid))
            return;

        try
        {
            Type? t = AccessTools.TypeByName("ModelReplacement.BodyReplacementBase");
            MethodInfo? copy = t != null ? AccessTools.Method(t, "LateUpdate") : null;
            // The getter is kept for BeforeModelCopy, which reads the controller on every call.
            _getController = t != null ? AccessTools.PropertyGetter(t, "controller") : null;

            // If either member is missing, nothing is patched and custom models keep their own
            // pose.
            if (copy == null || _getController == null)
            {
                Plugin.Log.LogWarning("ModelReplacementAPI found but its layout is not what was expected - custom models will not show the riding animation.");
                return;
            }

            harmony.Patch(copy, prefix: new HarmonyMethod(typeof(ModelReplacementCompat), nameof(BeforeModelCopy)));
            Plugin.Log.LogInfo("ModelReplacementAPI detected - riding animation enabled for custom models.");
        }
        catch (Exception ex)
        {
            // Any failure while looking up or patching is only logged; the rest of the plugin
            // keeps working.
            Plugin.Log.LogWarning($"Could not hook ModelReplacementAPI: {ex.Message}");
        }
    }

    // Prefix on BodyReplacementBase.LateUpdate: pose the stock skeleton of the
    // replacement's player before it is copied onto the custom model.
    private static void BeforeModelCopy(object __instance)
    {
        // _getController is non-null here because the prefix is only installed after that check. A
        // null player is ignored by Tick.
        RiderPose.Tick(_getController!.Invoke(__instance, null) as PlayerControllerB);
    }
}
