using GameNetcodeStuff;
using UnityEngine;

namespace SkateCompany;

// On each skate item's prefab: ticks the holder's riding pose every frame,
// places the rollerblades' skates at the feet and starts the trick.
internal sealed class SkateVisual : MonoBehaviour
{
    private GrabbableObject? _item;
    /// <summary>
    /// Kept after the holder lets go, so one more Tick lets RiderPose restore its bones.
    /// </summary>
    private PlayerControllerB? _lastHolder;

    private PlayerControllerB? Holder => _item != null ? _item.playerHeldBy : null;

    private void Awake()
    {
        _item = GetComponent<GrabbableObject>();
    }

    private void LateUpdate()
    {
        PlayerControllerB? holder = Holder;
        if (_lastHolder != null && _lastHolder != holder)
            RiderPose.Tick(_lastHolder);
        _lastHolder = holder;
        RiderPose.Tick(holder);

        // Only the rollerblades have skates: child 0 is the left, child 1 the right.
        for (int side = 0; side < transform.childCount; side++)
        {
            Transform skate = transform.GetChild(side);
            if (RiderPose.TryGetSkate(holder, side, out Vector3 position, out Quaternion rotation))
            {
                skate.position = position;
                skate.rotation = rotation;
            }
            else
            {
                // Not worn: the skate sits back on the item.
                skate.localPosition = default;
                skate.localRotation = Quaternion.identity;
            }
        }
    }

    internal void DoTrick()
    {
        RiderPose.Trick(Holder);
    }
}
