// Stand-in for the model-replacement mod: its plug-in, and a custom body whose LateUpdate copies
// the stock skeleton's bone rotations onto its own bones of the same names.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using GameNetcodeStuff;
using UnityEngine;

namespace ModelReplacement;

[BepInPlugin("meow.ModelReplacementAPI", "ModelReplacementAPI", "1.0.0")]
public class ModelReplacementPlugin : BaseUnityPlugin
{
}

public class BodyReplacementBase : MonoBehaviour
{
    public PlayerControllerB controller { get; set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
        if (controller == null || controller.playerBodyAnimator == null)
            return;
        var own = new Dictionary<string, Transform>();
        Collect(transform, own);
        var stock = new Dictionary<string, Transform>();
        Collect(controller.playerBodyAnimator.transform, stock);
        foreach (KeyValuePair<string, Transform> bone in stock)
            if (own.TryGetValue(bone.Key, out Transform target))
                target.localRotation = bone.Value.localRotation;
    }

    private static void Collect(Transform parent, Dictionary<string, Transform> bones)
    {
        for (int i = 0; i < parent.childCount; i++)
        {
            Transform child = parent.GetChild(i);
            bones[child.name] = child;
            Collect(child, bones);
        }
    }
}
