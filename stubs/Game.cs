// Stand-in for the game's own assembly: the items, the round, the network manager and the player
// controller, with the members (private ones too) that src/'s patches reach. Methods that a patch
// targets are never inlined, so no caller skips the patch.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Item : ScriptableObject
{
    public string itemName;
    public GameObject spawnPrefab;
    public AudioClip grabSFX;
    public AudioClip dropSFX;
    public AudioClip pocketSFX;
}

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new();
}

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance;
    public AllItemsList allItemsList;
    public AudioClip playerJumpSFX;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() => Instance = this;
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public GameNetcodeStuff.PlayerControllerB localPlayerController;

    private void Awake() => Instance = this;
}

public class GrabbableObject : MonoBehaviour
{
    public Item itemProperties;
    public GameNetcodeStuff.PlayerControllerB playerHeldBy;

    // A plain item does nothing when used; kinds of item override this.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void ItemActivate(bool used, bool buttonDown = true)
    {
    }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        private const float SprintTarget = 2.25f;
        private const int JumpFrames = 5;

        public float movementSpeed;
        public bool isWalking;
        public bool isSprinting;
        public bool isInsideFactory;
        public bool isHoldingObject;
        public float playerSlidingTimer;
        public int currentItemSlot;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public GrabbableObject currentlyHeldObjectServer;
        public Animator playerBodyAnimator;
        public AudioSource movementAudio;
        public CharacterController thisController;

        private float sprintMultiplier = 1f;
#pragma warning disable CS0414 // read by src/'s patches, by name
        private bool isJumping;
        private Coroutine jumpCoroutine;
#pragma warning restore CS0414

        // Sprinting eases sprintMultiplier toward 2.25, else it falls back toward 1 ten times as fast;
        // a walking player moves forward at movementSpeed × sprintMultiplier.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            float dt = Time.deltaTime;
            sprintMultiplier = isSprinting
                ? Mathf.Lerp(sprintMultiplier, SprintTarget, dt)
                : Mathf.Lerp(sprintMultiplier, 1f, 10f * dt);
            if (playerBodyAnimator != null)
            {
                playerBodyAnimator.SetBool("Walking", isWalking);
                playerBodyAnimator.SetBool("Sprinting", isSprinting);
            }
            if (isWalking)
                transform.position += transform.forward * (movementSpeed * sprintMultiplier * dt);
        }

        // In the air for a few frames, then back on the ground.
        private IEnumerator PlayerJump()
        {
            for (int frame = 0; frame < JumpFrames; frame++)
                yield return null;
            isJumping = false;
            jumpCoroutine = null;
        }
    }
}
