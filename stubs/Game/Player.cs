// Stand-in for Lethal Company (the game's own classes): the player - health, death, item slots, falling.
using System.Collections;
using System.Runtime.CompilerServices;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

public enum CauseOfDeath
{
    Unknown,
    Bludgeoning,
    Gravity,
    Blast,
    Strangulation,
    Suffocation,
    Mauling,
    Gunshots,
    Crushing,
    Drowning,
    Abandoned,
    Electrocution,
    Kicking,
    Burning,
    Stabbing,
    Fan,
    Inertia,
    Snipping,
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        // Slot number of the belt (utility) slot, which lives outside ItemSlots.
        public const int BeltSlot = 50;

        public ulong playerClientId;
        public ulong actualClientId;
        public string playerUsername = "Player";
        public bool isPlayerControlled;
        public bool isPlayerDead;
        public int health = 100;
        public bool criticallyInjured;

        public Camera gameplayCamera;
        public Transform thisPlayerBody;
        public CharacterController thisController;
        public Animator playerBodyAnimator;
        public AudioSource itemAudio;
        public Light nightVision;
        public Canvas usernameCanvas;
        public Image cursorIcon;
        public TextMeshProUGUI cursorTip;
        public QuickMenuManager quickMenuManager;
        public Transform localItemHolder;
        public Transform serverItemHolder;

        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public GrabbableObject ItemOnlySlot;
        public int currentItemSlot;
        public GrabbableObject currentlyHeldObjectServer;
        public GrabbableObject currentlyGrabbingObject;
        public bool isHoldingObject;
        public bool twoHanded;
        public bool activatingItem;
        public bool isGrabbingObjectAnimation;
        public bool grabInvalidated;
        public float grabObjectAnimationTime;
        public Coroutine grabObjectCoroutine;
        public float timeSinceSwitchingSlots = 1f;
        public float carryWeight = 1f;

        public bool isInsideFactory;
        public bool isInHangarShipRoom;
        public bool isInElevator;
        public bool isSprinting;
        public bool isCrouching;
        public bool isUnderwater;
        public bool isClimbingLadder;
        public bool inSpecialInteractAnimation;
        public bool inTerminalMenu;
        public bool isTypingChat;
        public EnemyAI inAnimationWithEnemy;

        public float fallValue;
        public float fallValueUncapped;
        public bool takingFallDamage;
        public float movementSpeed = 4.6f;
        public float jumpForce = 13f;
        public Vector3 externalForces;
        public Vector3 externalForceAutoFade;

        private float cameraUp;

        private bool IsLocalPlayer => GameNetworkManager.Instance != null && GameNetworkManager.Instance.localPlayerController == this;

        // Gravity, fall damage, pushes, and whether the player stands in the ship.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            timeSinceSwitchingSlots += Time.deltaTime;
            if (!isPlayerControlled || isPlayerDead) return;
            var ship = StartOfRound.Instance;
            if (ship != null && ship.shipBounds != null)
            {
                isInElevator = ship.shipBounds.bounds.Contains(transform.position);
                isInHangarShipRoom = ship.shipInnerRoomBounds != null && ship.shipInnerRoomBounds.bounds.Contains(transform.position);
            }
            if (thisController == null || !thisController.enabled) return;
            float dt = Time.deltaTime;
            if (!thisController.isGrounded)
            {
                fallValue = Mathf.Clamp(fallValue - 38f * dt, -150f, jumpForce);
                fallValueUncapped -= 38f * dt;
                if (fallValueUncapped < -38f) takingFallDamage = true;
            }
            else
            {
                if (takingFallDamage)
                {
                    int damage = fallValueUncapped < -48.5f ? 100 : fallValueUncapped < -45f ? 80 : fallValueUncapped < -40f ? 50 : 30;
                    takingFallDamage = false;
                    DamagePlayer(damage, true, true, CauseOfDeath.Gravity, 0, true);
                }
                fallValue = -7f;
                fallValueUncapped = -7f;
            }
            // Unlike the game's class, which also walks, sprints, jumps and looks around from
            // player input, this stub moves the controller only by gravity and the external
            // pushes.
            thisController.Move((Vector3.up * fallValue + externalForces + externalForceAutoFade) * dt);
            externalForceAutoFade = Vector3.Lerp(externalForceAutoFade, Vector3.zero, Mathf.Clamp01(2f * dt));
        }

        // ---- health ----

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true,
            CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, bool fallDamage = false,
            Vector3 force = default)
        {
            // hasDamageSFX, callRPC, fallDamage and force are ignored in this stub: no hurt sound
            // plays and the new health stays local. In the game's class a hurt sound plays and,
            // with callRPC set, the new health is sent to the other clients.
            if (!IsOwner || isPlayerDead) return;
            health = Mathf.Clamp(health - damageNumber, 0, 100);
            if (IsLocalPlayer && HUDManager.Instance != null) HUDManager.Instance.UpdateHealthUI(health, false);
            if (health <= 0)
            {
                KillPlayer(force, true, causeOfDeath, deathAnimation);
                return;
            }
            if (health < 10 && !criticallyInjured) MakeCriticallyInjured(true);
            takingFallDamage = false;
            if (!inSpecialInteractAnimation && playerBodyAnimator != null) playerBodyAnimator.SetTrigger("Damage");
        }

        /// <summary>
        /// In this stub, bodyVelocity, causeOfDeath, deathAnimation and positionOffset are ignored,
        /// no dead body is made and no other client is told of the death; spawnBody only chooses
        /// whether the dropped items fall. The game's class spawns a body when spawnBody is set and
        /// syncs the death over the network.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown,
            int deathAnimation = 0, Vector3 positionOffset = default)
        {
            if (!IsOwner || isPlayerDead) return;
            isPlayerDead = true;
            isPlayerControlled = false;
            health = 0;
            isInsideFactory = false;
            inTerminalMenu = false;
            inSpecialInteractAnimation = false;
            fallValue = 0f;
            fallValueUncapped = 0f;
            takingFallDamage = false;
            isUnderwater = false;
            externalForceAutoFade = Vector3.zero;
            if (StartOfRound.Instance != null) StartOfRound.Instance.drowningTimer = 1f;
            if (cursorTip != null) cursorTip.text = "";
            if (cursorIcon != null) cursorIcon.enabled = false;
            DropAllHeldItems(spawnBody);
            twoHanded = false;
            carryWeight = 1f;
        }

        public void MakeCriticallyInjured(bool enable)
        {
            criticallyInjured = enable;
            if (playerBodyAnimator != null) playerBodyAnimator.SetBool("Limp", enable);
        }

        [ServerRpc(RequireOwnership = false)]
        public void DamagePlayerFromOtherClientServerRpc(int damageAmount, Vector3 hitDirection, int playerWhoHit)
            => DamagePlayerFromOtherClientClientRpc(damageAmount, hitDirection, playerWhoHit);

        [ClientRpc]
        public void DamagePlayerFromOtherClientClientRpc(int damageAmount, Vector3 hitDirection, int playerWhoHit)
        {
            if (IsOwner) DamagePlayer(damageAmount, true, true, CauseOfDeath.Bludgeoning, 0, false, hitDirection);
        }

        public void ResetFallGravity()
        {
            takingFallDamage = false;
            fallValue = 0f;
            fallValueUncapped = 0f;
        }

        public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0f, bool allowInteractTrigger = false,
            bool enableController = true)
        {
            if (inSpecialInteractAnimation && !allowInteractTrigger) inSpecialInteractAnimation = false;
            if (thisController != null) thisController.enabled = false;
            transform.position = pos;
            if (withRotation) transform.eulerAngles = new Vector3(0f, rot, 0f);
            if (thisController != null && enableController) thisController.enabled = true;
        }

        // ---- item slots ----

        public GrabbableObject SlotItem(int slot) =>
            slot == BeltSlot ? ItemOnlySlot : slot >= 0 && slot < ItemSlots.Length ? ItemSlots[slot] : null;

        private void SetSlotItem(int slot, GrabbableObject item)
        {
            if (slot == BeltSlot) ItemOnlySlot = item;
            else if (slot >= 0 && slot < ItemSlots.Length) ItemSlots[slot] = item;
        }

        private Image SlotIcon(int slot)
        {
            var hud = HUDManager.Instance;
            if (hud == null) return null;
            if (slot == BeltSlot) return hud.itemOnlySlotIcon;
            return hud.itemSlotIcons != null && slot >= 0 && slot < hud.itemSlotIcons.Length ? hud.itemSlotIcons[slot] : null;
        }

        public int FirstEmptyItemSlot(GrabbableObject itemToGrab = null)
        {
            if (currentItemSlot >= 0 && currentItemSlot < ItemSlots.Length && ItemSlots[currentItemSlot] == null)
                return currentItemSlot;
            for (int i = 0; i < ItemSlots.Length; i++)
                if (ItemSlots[i] == null) return i;
            return -1;
        }

        public void SetSpecialGrabAnimationBool(bool setTrue, GrabbableObject currentItem = null)
        {
            if (playerBodyAnimator == null) return;
            playerBodyAnimator.SetBool("Grab", setTrue);
            if (currentItem != null && currentItem.itemProperties != null && !string.IsNullOrEmpty(currentItem.itemProperties.grabAnim))
                playerBodyAnimator.SetBool(currentItem.itemProperties.grabAnim, setTrue);
        }

        // Puts the hand on a slot, pocketing what was held; fills the slot first when given an item.
        public void SwitchToItemSlot(int slot, GrabbableObject fillSlotWithItem = null)
        {
            currentItemSlot = slot;
            bool local = IsLocalPlayer;
            if (fillSlotWithItem != null)
            {
                SetSlotItem(slot, fillSlotWithItem);
                var icon = local ? SlotIcon(slot) : null;
                if (icon != null)
                {
                    icon.sprite = fillSlotWithItem.itemProperties != null ? fillSlotWithItem.itemProperties.itemIcon : null;
                    icon.enabled = true;
                }
            }
            if (local) HUDManager.Instance?.HighlightSlot(slot);
            var item = SlotItem(slot);
            if (currentlyHeldObjectServer != null && currentlyHeldObjectServer != item)
            {
                SetSpecialGrabAnimationBool(false, currentlyHeldObjectServer);
                currentlyHeldObjectServer.playerHeldBy = this;
                currentlyHeldObjectServer.PocketItem();
            }
            if (item != null)
            {
                item.playerHeldBy = this;
                SetSpecialGrabAnimationBool(true, item);
                currentlyHeldObjectServer = item;
                isHoldingObject = true;
                twoHanded = item.itemProperties != null && item.itemProperties.twoHanded;
                item.EquipItem();
                if (local && HUDManager.Instance?.holdingTwoHandedItem != null)
                    HUDManager.Instance.holdingTwoHandedItem.enabled = twoHanded;
            }
            else
            {
                currentlyHeldObjectServer = null;
                isHoldingObject = false;
                twoHanded = false;
                if (local && HUDManager.Instance != null)
                {
                    HUDManager.Instance.ClearControlTips();
                    if (HUDManager.Instance.holdingTwoHandedItem != null) HUDManager.Instance.holdingTwoHandedItem.enabled = false;
                }
            }
        }

        [ServerRpc]
        public void SwitchToSlotServerRpc(int slot) => SwitchToSlotClientRpc(slot);

        [ClientRpc]
        public void SwitchToSlotClientRpc(int slot)
        {
            if (!IsOwner) SwitchToItemSlot(slot);
        }

        // What BeginGrabObject does once it has found an item.
        internal bool StartGrabbing(GrabbableObject obj)
        {
            if (isPlayerDead || twoHanded || isGrabbingObjectAnimation || obj == null || !obj.grabbable || obj.isHeld
                || obj.NetworkObject == null || !obj.NetworkObject.IsSpawned || FirstEmptyItemSlot(obj) == -1)
                return false;
            currentlyGrabbingObject = obj;
            grabInvalidated = false;
            obj.InteractItem();
            if (!obj.grabbable || FirstEmptyItemSlot(obj) == -1) return false;
            if (playerBodyAnimator != null)
            {
                playerBodyAnimator.SetBool("GrabInvalidated", false);
                playerBodyAnimator.SetBool("GrabValidated", false);
                playerBodyAnimator.SetBool("cancelHolding", false);
                playerBodyAnimator.ResetTrigger("Throw");
            }
            SetSpecialGrabAnimationBool(true);
            isGrabbingObjectAnimation = true;
            if (cursorIcon != null) cursorIcon.enabled = false;
            if (cursorTip != null) cursorTip.text = "";
            twoHanded = obj.itemProperties.twoHanded;
            carryWeight = Mathf.Clamp(carryWeight + (obj.itemProperties.weight - 1f), 1f, 10f);
            StartOfRound.Instance?.SendChangedWeightEvent();
            grabObjectAnimationTime = obj.itemProperties.grabAnimationTime > 0f ? obj.itemProperties.grabAnimationTime : 0.4f;
            GrabObjectServerRpc(obj.NetworkObject);
            if (grabObjectCoroutine != null) StopCoroutine(grabObjectCoroutine);
            grabObjectCoroutine = StartCoroutine(GrabObject());
            return true;
        }

        [ServerRpc]
        public void GrabObjectServerRpc(NetworkObjectReference grabbedObject)
        {
            bool valid = false;
            if (grabbedObject.TryGet(out var netObj))
            {
                var item = netObj.GetComponentInChildren<GrabbableObject>();
                if (item != null && !item.heldByPlayerOnServer && !item.isHeld)
                {
                    item.heldByPlayerOnServer = true;
                    valid = true;
                }
            }
            GrabObjectClientRpc(valid, grabbedObject);
        }

        [ClientRpc]
        public void GrabObjectClientRpc(bool grabValidated, NetworkObjectReference grabbedObject)
        {
            if (!IsOwner) return;
            if (!grabValidated) grabInvalidated = true;
            else if (playerBodyAnimator != null) playerBodyAnimator.SetBool("GrabValidated", true);
        }

        // The grab animation: after a moment the item goes into the first free slot and into the hand.
        public IEnumerator GrabObject()
        {
            yield return new WaitForSeconds(0.1f);
            var obj = currentlyGrabbingObject;
            int slot = obj != null ? FirstEmptyItemSlot(obj) : -1;
            if (obj == null || grabInvalidated || slot == -1 || obj.isHeld)
            {
                if (obj != null)
                {
                    carryWeight = Mathf.Clamp(carryWeight - (obj.itemProperties.weight - 1f), 1f, 10f);
                    if (grabInvalidated == false) obj.heldByPlayerOnServer = false;
                }
                twoHanded = currentlyHeldObjectServer != null && currentlyHeldObjectServer.itemProperties.twoHanded;
                if (playerBodyAnimator != null) playerBodyAnimator.SetBool("GrabInvalidated", true);
                SetSpecialGrabAnimationBool(false, obj);
                currentlyGrabbingObject = null;
                isGrabbingObjectAnimation = false;
                yield break;
            }
            if (obj.itemProperties.grabSFX != null && itemAudio != null) itemAudio.PlayOneShot(obj.itemProperties.grabSFX);
            obj.parentObject = IsLocalPlayer ? localItemHolder : serverItemHolder;
            SwitchToItemSlot(slot, obj);
            obj.EnablePhysics(false);
            obj.isHeld = true;
            obj.hasHitGround = false;
            obj.isInFactory = isInsideFactory;
            obj.GrabItemOnClient();
            isHoldingObject = true;
            currentlyGrabbingObject = null;
            yield return new WaitForSeconds(Mathf.Max(0f, grabObjectAnimationTime - 0.2f));
            isGrabbingObjectAnimation = false;
        }

        private Transform DropParent()
        {
            var ship = StartOfRound.Instance;
            if (ship == null) return null;
            return isInElevator ? ship.elevatorTransform : ship.propsContainer;
        }

        private static Vector3 LocalIn(Transform parent, Vector3 world) => parent != null ? parent.InverseTransformPoint(world) : world;

        public void SetItemInElevator(bool droppedInShipRoom, bool droppedInElevator, GrabbableObject gObject)
        {
            gObject.isInElevator = droppedInElevator;
            if (gObject.isInShipRoom == droppedInShipRoom) return;
            gObject.isInShipRoom = droppedInShipRoom;
            var round = RoundManager.Instance;
            if (round != null && !gObject.scrapPersistedThroughRounds && gObject.itemProperties != null && gObject.itemProperties.isScrap)
                round.scrapCollectedInLevel += droppedInShipRoom ? gObject.scrapValue : -gObject.scrapValue;
        }

        // Every carried item falls where the player stands (on death).
        public void DropAllHeldItems(bool itemsFall = true, bool disconnecting = false)
        {
            var parent = DropParent();
            for (int i = -1; i < ItemSlots.Length; i++)
            {
                int slot = i < 0 ? BeltSlot : i;
                var obj = SlotItem(slot);
                if (obj == null) continue;
                obj.parentObject = null;
                obj.heldByPlayerOnServer = false;
                obj.transform.SetParent(parent, true);
                SetItemInElevator(isInHangarShipRoom, isInElevator, obj);
                obj.isInFactory = isInsideFactory;
                obj.EnablePhysics(true);
                obj.EnableItemMeshes(true);
                if (obj.originalScale != Vector3.zero) obj.transform.localScale = obj.originalScale;
                obj.isHeld = false;
                obj.isPocketed = false;
                obj.startFallingPosition = LocalIn(parent, obj.transform.position);
                if (itemsFall)
                {
                    obj.FallToGround(true);
                    obj.fallTime = Random.Range(-0.3f, 0.05f);
                }
                else
                {
                    // Left hanging where they are; they go with whatever is left on the moon.
                    obj.targetFloorPosition = obj.startFallingPosition;
                    obj.fallTime = 1f;
                    obj.hasHitGround = obj.reachedFloorTarget = true;
                }
                if (IsOwner) obj.DiscardItemOnClient();
                else obj.playerHeldBy = null;
                SetSlotItem(slot, null);
                if (IsLocalPlayer)
                {
                    var icon = SlotIcon(slot);
                    if (icon != null) icon.enabled = false;
                }
            }
            if (currentlyHeldObjectServer != null) SetSpecialGrabAnimationBool(false, currentlyHeldObjectServer);
            currentlyHeldObjectServer = null;
            isHoldingObject = false;
            twoHanded = false;
            activatingItem = false;
            carryWeight = 1f;
            if (IsLocalPlayer && HUDManager.Instance != null)
            {
                HUDManager.Instance.ClearControlTips();
                if (HUDManager.Instance.holdingTwoHandedItem != null) HUDManager.Instance.holdingTwoHandedItem.enabled = false;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DestroyItemInSlot(int itemSlot)
        {
            if (NetworkManager.Singleton == null || NetworkManager.Singleton.ShutdownInProgress) return;
            var obj = SlotItem(itemSlot);
            if (obj == null) return;
            carryWeight = Mathf.Clamp(carryWeight - (obj.itemProperties.weight - 1f), 1f, 10f);
            if (isHoldingObject && currentItemSlot == itemSlot)
            {
                isHoldingObject = false;
                twoHanded = false;
                if (IsOwner)
                {
                    if (playerBodyAnimator != null)
                    {
                        playerBodyAnimator.SetBool("cancelHolding", true);
                        playerBodyAnimator.SetTrigger("Throw");
                    }
                    if (IsLocalPlayer && HUDManager.Instance != null)
                    {
                        if (HUDManager.Instance.holdingTwoHandedItem != null) HUDManager.Instance.holdingTwoHandedItem.enabled = false;
                        HUDManager.Instance.ClearControlTips();
                    }
                    activatingItem = false;
                }
            }
            if (currentlyHeldObjectServer != null && currentlyHeldObjectServer == obj)
            {
                if (IsOwner)
                {
                    SetSpecialGrabAnimationBool(false, obj);
                    obj.DiscardItemOnClient();
                }
                currentlyHeldObjectServer = null;
            }
            if (IsLocalPlayer)
            {
                var icon = SlotIcon(itemSlot);
                if (icon != null) icon.enabled = false;
            }
            SetSlotItem(itemSlot, null);
            if (IsServer && obj.NetworkObject != null && obj.NetworkObject.IsSpawned) obj.NetworkObject.Despawn();
        }

        public void DestroyItemInSlotAndSync(int itemSlot)
        {
            if (!IsOwner || SlotItem(itemSlot) == null) return;
            timeSinceSwitchingSlots = 0f;
            DestroyItemInSlot(itemSlot);
            DestroyItemInSlotServerRpc(itemSlot);
        }

        [ServerRpc]
        public void DestroyItemInSlotServerRpc(int itemSlot) => DestroyItemInSlotClientRpc(itemSlot);

        [ClientRpc]
        public void DestroyItemInSlotClientRpc(int itemSlot)
        {
            if (!IsOwner) DestroyItemInSlot(itemSlot);
        }
    }
}
