// Stand-in for Lethal Company (the game's own classes): items, their data and the scan nodes on them.
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class Item : ScriptableObject
{
    public string itemName = "";
    public List<ItemGroup> spawnPositionTypes = new();
    public bool twoHanded;
    public bool canBeGrabbedBeforeGameStart;
    public float weight = 1f;
    public bool holdButtonUse;
    public bool itemSpawnsOnGround = true;
    public bool isConductiveMetal;
    public bool isScrap;
    public int creditsWorth;
    public int highestSalePercentage = 80;
    public int maxValue;
    public int minValue;
    public GameObject spawnPrefab;
    public bool saveItemVariable;
    public bool isDefensiveWeapon;
    public string[] toolTips;
    public float verticalOffset;
    public float floorYOffset;
    public bool syncUseFunction;
    public bool syncInteractLRFunction;
    public bool requiresBattery;
    public bool automaticallySetUsingPower;
    public bool canBeInspected;
    public Vector3 restingRotation;
    public Vector3 rotationOffset;
    public Vector3 positionOffset;
    public AudioClip grabSFX;
    public AudioClip dropSFX;
    public AudioClip pocketSFX;
    public string grabAnim = "";
    public float grabAnimationTime;
    public Sprite itemIcon;
    public Mesh[] meshVariants = new Mesh[0];
    public Material[] materialVariants = new Material[0];
}

public class ItemGroup : ScriptableObject
{
}

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new();
}

public class SpawnableItemWithRarity
{
    public Item spawnableItem;
    public int rarity;
}

public class ScanNodeProperties : MonoBehaviour
{
    public int maxRange = 13;
    public int minRange = 1;
    public bool requiresLineOfSight = true;
    public string headerText = "";
    public string subText = "";
    public int creatureScanID = -1;
    public int nodeType;
}

public class GrabbableObject : NetworkBehaviour
{
    // Floor, walls and railings: what a dropped item falls onto (Room, Colliders and layer 28).
    internal const int FloorMask = 268437760;

    public bool grabbable = true;
    public bool grabbableToEnemies = true;
    public bool isHeld;
    public bool isHeldByEnemy;
    public bool heldByPlayerOnServer;
    public bool isPocketed;
    public bool deactivated;
    public PlayerControllerB playerHeldBy;
    public Transform parentObject;
    public Item itemProperties;
    public MeshRenderer mainObjectRenderer;
    public Transform radarIcon;
    public bool isInFactory = true;
    public bool isInElevator;
    public bool isInShipRoom;
    public bool scrapPersistedThroughRounds;
    public int scrapValue;
    public bool isBeingUsed;
    public float useCooldown;
    public float currentUseCooldown;
    public bool wasOwnerLastFrame;

    // Falling to the floor: positions are local to the parent, as the game keeps them.
    public Vector3 targetFloorPosition;
    public Vector3 startFallingPosition;
    public int floorYRot = -1;
    public float fallTime = 1f;
    public bool hasHitGround;
    public bool reachedFloorTarget;
    public Vector3 originalScale;
    public Collider[] propColliders;

    public virtual void Start()
    {
        propColliders = GetComponentsInChildren<Collider>();
        originalScale = transform.localScale;
        if (isHeld || parentObject != null) return;
        if (itemProperties != null && itemProperties.itemSpawnsOnGround)
        {
            startFallingPosition = LocalOf(transform.position);
            FallToGround();
        }
        else
        {
            fallTime = 1f;
            hasHitGround = true;
            reachedFloorTarget = true;
            targetFloorPosition = transform.localPosition;
        }
    }

    public virtual void Update()
    {
        if (currentUseCooldown >= 0f) currentUseCooldown -= Time.deltaTime;
        wasOwnerLastFrame = IsOwner;
        if (isHeld || isHeldByEnemy || parentObject != null) return;
        if (fallTime < 1f)
        {
            reachedFloorTarget = false;
            FallWithCurve();
            if (transform.localPosition.y - targetFloorPosition.y < 0.05f && !hasHitGround)
                HitGround();
        }
        else
        {
            if (!reachedFloorTarget)
            {
                if (!hasHitGround) HitGround();
                reachedFloorTarget = true;
                if (itemProperties != null)
                    transform.rotation = Quaternion.Euler(itemProperties.restingRotation.x,
                        floorYRot == -1 ? transform.eulerAngles.y : floorYRot, itemProperties.restingRotation.z);
            }
            transform.localPosition = targetFloorPosition;
        }
    }

    public virtual void LateUpdate()
    {
        if (parentObject != null)
        {
            transform.rotation = parentObject.rotation;
            if (itemProperties != null) transform.Rotate(itemProperties.rotationOffset);
            transform.position = parentObject.position
                                 + parentObject.rotation * (itemProperties != null ? itemProperties.positionOffset : Vector3.zero);
        }
        if (radarIcon != null) radarIcon.position = transform.position;
    }

    private void FallWithCurve()
    {
        float distance = Mathf.Max(0.01f, (startFallingPosition - targetFloorPosition).magnitude);
        if (itemProperties != null)
            transform.rotation = Quaternion.Lerp(transform.rotation,
                Quaternion.Euler(itemProperties.restingRotation.x, transform.eulerAngles.y, itemProperties.restingRotation.z),
                Mathf.Clamp01(14f * Time.deltaTime / distance));
        fallTime = Mathf.Min(1f, fallTime + Mathf.Abs(Time.deltaTime * 6f / distance));
        // Accelerates like a drop.
        float t = Mathf.Clamp01(fallTime);
        // Squaring fallTime makes the item accelerate all the way down, with no easing or bounce.
        // The game evaluates an animation curve here instead, so drop timing and landing motion in
        // this stub only roughly follow it.
        transform.localPosition = Vector3.Lerp(startFallingPosition, targetFloorPosition, t * t);
    }

    private void HitGround()
    {
        hasHitGround = true;
        var clip = itemProperties != null ? itemProperties.dropSFX : null;
        var audio = GetComponent<AudioSource>();
        if (clip != null && audio != null) audio.PlayOneShot(clip);
        OnHitGround();
    }

    private Vector3 LocalOf(Vector3 world) => transform.parent != null ? transform.parent.InverseTransformPoint(world) : world;

    // Finds the floor under the item and starts falling there from startFallingPosition.
    public void FallToGround(bool randomizePosition = false, bool useTargetPosition = false, Vector3 targetPosition = default)
    {
        fallTime = 0f;
        hasHitGround = false;
        reachedFloorTarget = false;
        Vector3 floor;
        if (useTargetPosition)
            floor = targetPosition;
        else if (Physics.Raycast(transform.position + Vector3.up * 0.2f, Vector3.down, out var hit, 80f, FloorMask, QueryTriggerInteraction.Ignore))
            floor = hit.point + Vector3.up * (itemProperties != null ? itemProperties.verticalOffset : 0f);
        else
            floor = transform.position;
        targetFloorPosition = LocalOf(floor);
        if (randomizePosition)
            targetFloorPosition += new Vector3(Random.Range(-0.5f, 0.5f), 0f, Random.Range(-0.5f, 0.5f));
    }

    public void EnablePhysics(bool enable)
    {
        propColliders ??= GetComponentsInChildren<Collider>();
        foreach (var c in propColliders)
            if (c != null && c.gameObject.tag != "InteractTrigger" && c.gameObject.tag != "DoNotSet")
                c.enabled = enable;
    }

    public void EnableItemMeshes(bool enable)
    {
        foreach (var r in GetComponentsInChildren<Renderer>())
            if (r.gameObject.tag != "DoNotSet" && r.gameObject.tag != "InteractTrigger")
                r.enabled = enable;
    }

    public void SetScrapValue(int setValueTo)
    {
        scrapValue = setValueTo;
        var node = GetComponentInChildren<ScanNodeProperties>();
        if (node == null) return;
        node.subText = $"Value: ${setValueTo}";
    }

    public bool RequireCooldown()
    {
        if (useCooldown <= 0f) return false;
        if (currentUseCooldown <= 0f)
        {
            currentUseCooldown = useCooldown;
            return false;
        }
        return true;
    }

    // The owner uses the held item; the others hear of it through the RPC.
    public void UseItemOnClient(bool buttonDown = true)
    {
        if (!IsOwner) return;
        if (buttonDown && RequireCooldown()) return;
        if (buttonDown && itemProperties != null && itemProperties.automaticallySetUsingPower) isBeingUsed = !isBeingUsed;
        if (itemProperties != null && itemProperties.syncUseFunction) ActivateItemServerRpc(isBeingUsed, buttonDown);
        ItemActivate(isBeingUsed, buttonDown);
    }

    [ServerRpc(RequireOwnership = false)]
    public void ActivateItemServerRpc(bool onOff, bool buttonDown) => ActivateItemClientRpc(onOff, buttonDown);

    [ClientRpc]
    public void ActivateItemClientRpc(bool onOff, bool buttonDown)
    {
        if (!IsOwner) ItemActivate(onOff, buttonDown);
    }

    public void GrabItemOnClient()
    {
        if (IsOwner)
        {
            HUDManager.Instance?.ClearControlTips();
            SetControlTipsForItem();
        }
        GrabItem();
    }

    public void DiscardItemOnClient()
    {
        if (!IsOwner) return;
        DiscardItem();
    }

    public virtual void ItemActivate(bool used, bool buttonDown = true) { }

    public virtual void InteractItem() { }

    public virtual void GrabItem() { }

    public virtual void EquipItem()
    {
        if (IsOwner && HUDManager.Instance != null)
        {
            HUDManager.Instance.ClearControlTips();
            SetControlTipsForItem();
        }
        EnableItemMeshes(true);
        isPocketed = false;
    }

    public virtual void PocketItem()
    {
        isPocketed = true;
        EnableItemMeshes(false);
        var clip = itemProperties != null ? itemProperties.pocketSFX : null;
        var audio = GetComponent<AudioSource>();
        if (clip != null && audio != null) audio.PlayOneShot(clip);
    }

    public virtual void DiscardItem()
    {
        if (playerHeldBy != null) playerHeldBy.activatingItem = false;
        playerHeldBy = null;
    }

    public virtual void OnHitGround() { }

    public virtual void SetControlTipsForItem()
    {
        if (HUDManager.Instance != null && itemProperties != null)
            HUDManager.Instance.ChangeControlTipMultiple(itemProperties.toolTips, true, itemProperties);
    }

    public virtual int GetItemDataToSave() => 0;

    public virtual void LoadItemSaveData(int saveData) { }
}

// Any plain prop the player can carry (the stock shop items here).
public class PhysicsProp : GrabbableObject
{
}

public class LungProp : GrabbableObject
{
    public bool isLungDocked = true;

    public override void GrabItem()
    {
        isLungDocked = false;
        base.GrabItem();
    }
}

// A dead player's body, carried like an item.
public class RagdollGrabbableObject : GrabbableObject
{
}

public class WalkieTalkie : GrabbableObject
{
    public static List<WalkieTalkie> allWalkieTalkies = new();
    public AudioSource thisAudio;
    // How far from a walkie-talkie that is on a sound is picked up.
    public float recordingRange = 20f;

    public override void Start()
    {
        base.Start();
        if (thisAudio == null) thisAudio = GetComponent<AudioSource>();
        if (!allWalkieTalkies.Contains(this)) allWalkieTalkies.Add(this);
    }

    public override void OnDestroy()
    {
        allWalkieTalkies.Remove(this);
        base.OnDestroy();
    }

    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        if (buttonDown) isBeingUsed = !isBeingUsed;
    }

    // A sound near one switched-on walkie-talkie is heard from every other one that is on.
    public static void TransmitOneShotAudio(AudioSource audioSource, AudioClip clip, float vol = 1f)
    {
        if (audioSource == null || clip == null) return;
        allWalkieTalkies.RemoveAll(w => w == null);
        foreach (var from in allWalkieTalkies)
        {
            if (!from.isBeingUsed || Vector3.Distance(from.transform.position, audioSource.transform.position) > from.recordingRange)
                continue;
            foreach (var to in allWalkieTalkies)
                if (to != from && to.isBeingUsed && to.thisAudio != null)
                    to.thisAudio.PlayOneShot(clip, vol);
        }
    }
}
