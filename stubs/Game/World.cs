// Stand-in for Lethal Company (the game's own classes): interact triggers, entrances and the level's fixtures.
using System;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

[Serializable]
public class InteractEvent : UnityEvent<PlayerControllerB>
{
}

[Serializable]
public class InteractEventFloat : UnityEvent<float>
{
}

public class InteractTrigger : NetworkBehaviour
{
    public Sprite hoverIcon;
    public string hoverTip = "Interact";
    public string disabledHoverTip = "";
    public string holdTip = "";
    public bool interactable = true;
    public bool oneHandedItemAllowed = true;
    public bool twoHandedItemAllowed;
    public bool holdInteraction;
    public bool interactCooldown = true;
    public float cooldownTime = 1f;
    public float currentCooldownValue;
    public bool triggerOnce;
    public bool hasTriggered;
    public bool disableTriggerMesh = true;
    public InteractEvent onInteract = new();
    public InteractEvent onInteractEarly = new();
    public InteractEvent onStopInteract = new();
    public InteractEvent onCancelAnimation = new();
    public InteractEvent onInteractEarlyOtherClients = new();
    public InteractEventFloat holdingInteractEvent = new();

    private void Update()
    {
        if (currentCooldownValue > 0f) currentCooldownValue -= Time.deltaTime;
    }

    // The player pressed interact on this trigger (and held it for holdInteraction ones).
    public void Interact(Transform playerTransform)
    {
        if (triggerOnce && hasTriggered) return;
        if (!interactable || playerTransform == null) return;
        var player = playerTransform.GetComponent<PlayerControllerB>();
        if (player == null || player.isPlayerDead) return;
        if (interactCooldown)
        {
            if (currentCooldownValue > 0f) return;
            currentCooldownValue = cooldownTime;
        }
        hasTriggered = true;
        onInteract.Invoke(player);
    }
}

/// <summary>
/// These four classes are empty in this stub; in the game EntranceTeleport moves players between
/// entrance and interior, DoorLock locks doors, and TerminalAccessibleObject answers terminal
/// codes.
/// </summary>
public class EntranceTeleport : NetworkBehaviour
{
}

public class DoorLock : NetworkBehaviour
{
}

public class AnimatedObjectTrigger : NetworkBehaviour
{
}

public class TerminalAccessibleObject : NetworkBehaviour
{
}
