// Stand-in for Lethal Company (the game's own classes): EnemyAI, the base of every enemy.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public NavMeshAgent agent;
    public AudioSource creatureSFX;
    public AudioSource creatureVoice;
    public AudioClip dieSFX;
    public Transform eye;

    public int enemyHP = 3;
    public bool isEnemyDead;
    public bool isOutside;
    public bool isInsidePlayerShip;
    public PlayerControllerB targetPlayer;

    public Vector3 destination;
    public bool moveTowardsDestination = true;
    public GameObject[] allAINodes;
    public EnemyBehaviourState[] enemyBehaviourStates;

    public Vector3 serverPosition;
    public float updatePositionThreshold = 1f;
    public float syncMovementSpeed = 0.22f;
    public float AIIntervalTime = 0.2f;
    public float stunNormalizedTimer = -1f;
    public bool inSpecialAnimation;

    public float exitVentAnimationTime = 1f;
    public bool ventAnimationFinished;
    public float timeSinceSpawn;

    private float _aiIntervalTimer;
    private bool _removedPowerLevel;

    public virtual void Awake() { }

    public virtual void Start()
    {
        agent = GetComponentInChildren<NavMeshAgent>();
        if (!RoundManager.Instance.SpawnedEnemies.Contains(this)) RoundManager.Instance.SpawnedEnemies.Add(this);
        // The type says where the enemy belongs; a subclass may move it with SetEnemyOutside.
        isOutside = enemyType.isOutsideEnemy;
        allAINodes = GameObject.FindGameObjectsWithTag(isOutside ? "OutsideAINode" : "AINode");
        serverPosition = transform.position;
        destination = transform.position;  // stand still until given somewhere to go
    }

    public virtual void Update()
    {
        if (stunNormalizedTimer >= 0f) stunNormalizedTimer -= Time.deltaTime / enemyType.stunTimeMultiplier;
        if (isEnemyDead) return;

        // Spawned enemies wait out their vent-exit animation before they think or move.
        if (!ventAnimationFinished)
        {
            timeSinceSpawn += Time.deltaTime;
            if (timeSinceSpawn < exitVentAnimationTime) return;
            ventAnimationFinished = true;
        }

        // Non-owners move toward serverPosition with a Lerp here, while the game uses
        // Vector3.SmoothDamp with syncMovementSpeed as the smoothing time.
        if (!IsOwner)
        {
            // Other clients follow the owner's synced position.
            transform.position = Vector3.Lerp(transform.position, serverPosition,
                Mathf.Clamp01(Time.deltaTime / Mathf.Max(syncMovementSpeed, Time.deltaTime)));
            return;
        }

        _aiIntervalTimer -= Time.deltaTime;
        if (_aiIntervalTimer <= 0f)
        {
            _aiIntervalTimer = AIIntervalTime;
            DoAIInterval();
        }
    }

    public virtual void DoAIInterval()
    {
        if (inSpecialAnimation) return;
        if (moveTowardsDestination && agent != null && agent.enabled && agent.isOnNavMesh) agent.SetDestination(destination);
        SyncPositionToClients();
    }

    public void SyncPositionToClients()
    {
        // This stub only moves serverPosition within this process. The game also sends the
        // position to the other clients through RPCs.
        if (Vector3.Distance(serverPosition, transform.position) > updatePositionThreshold)
            serverPosition = transform.position;
    }

    public bool SetDestinationToPosition(Vector3 position, bool checkForPath = false)
    {
        // This stub only snaps the point to the navmesh within the agent's height and never checks
        // that a path reaches it. The game also calculates a path and returns false for an
        // unreachable point.
        if (checkForPath)
        {
            // Only a point on the walkable floor can be reached.
            if (!NavMesh.SamplePosition(position, out NavMeshHit hit, agent.height, agent.areaMask)) return false;
            position = hit.position;
        }
        moveTowardsDestination = true;
        destination = position;
        return true;
    }

    public void SetEnemyOutside(bool outside = false)
    {
        isOutside = outside;
        allAINodes = GameObject.FindGameObjectsWithTag(outside ? "OutsideAINode" : "AINode");
    }

    public bool PlayerIsTargetable(PlayerControllerB playerScript, bool cannotBeInShip = false,
        bool overrideInsideFactoryCheck = false, bool overrideEnemyAnimationCheck = false)
    {
        if (playerScript == null || !playerScript.isPlayerControlled || playerScript.isPlayerDead) return false;
        if (!overrideEnemyAnimationCheck && playerScript.inAnimationWithEnemy != null) return false;
        if (!overrideInsideFactoryCheck && playerScript.isInsideFactory == isOutside) return false;
        if (cannotBeInShip && playerScript.isInHangarShipRoom) return false;
        return true;
    }

    // Once per enemy: it no longer counts against the level's enemy power.
    public void SubtractFromPowerLevel()
    {
        if (_removedPowerLevel) return;
        _removedPowerLevel = true;
        var round = RoundManager.Instance;
        if (enemyType.isDaytimeEnemy)
            round.currentDaytimeEnemyPower = Mathf.Max(round.currentDaytimeEnemyPower - enemyType.PowerLevel, 0f);
        else if (isOutside)
            round.currentOutsideEnemyPower = Mathf.Max(round.currentOutsideEnemyPower - enemyType.PowerLevel, 0f);
        else
            round.currentEnemyPower = Mathf.Max(round.currentEnemyPower - enemyType.PowerLevel, 0f);
    }

    // ---- hearing and hits ----

    public virtual void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0) { }

    // The base enemy takes no damage; each enemy counts its own hits.
    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) { }

    // One process is server and client, so the hit reaches the enemy once, here.
    public void HitEnemyOnLocalClient(int force = 1, Vector3 hitDirection = default, PlayerControllerB playerWhoHit = null,
        bool playHitSFX = false, int hitID = -1)
    {
        HitEnemy(force, playerWhoHit, playHitSFX, hitID);
    }

    public void KillEnemyOnOwnerClient(bool overrideDestroy = false)
    {
        if (!IsOwner || isEnemyDead) return;
        KillEnemy(enemyType.destroyOnDeath || overrideDestroy);
    }

    public virtual void KillEnemy(bool destroy = false)
    {
        isEnemyDead = true;
        moveTowardsDestination = false;
        if (agent != null && agent.enabled && agent.isOnNavMesh) agent.ResetPath();
        if (dieSFX != null && creatureVoice != null) creatureVoice.PlayOneShot(dieSFX);
        if (!destroy || !IsServer) return;
        if (NetworkObject != null && NetworkObject.IsSpawned) NetworkObject.Despawn(true);
        else Destroy(gameObject);
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        // The round may already be torn down when a session ends.
        if (RoundManager.Instance != null) RoundManager.Instance.SpawnedEnemies.Remove(this);
    }

    // ---- sight (patched by the plug-in: invisible players) ----

    private Transform Eye => eye != null ? eye : transform;

    private bool Sees(Vector3 from, Vector3 forward, Vector3 position, float width, float range, float proximity, int mask)
    {
        float dist = Vector3.Distance(from, position);
        if (dist >= range || Physics.Linecast(from, position, mask, QueryTriggerInteraction.Ignore)) return false;
        return Vector3.Angle(forward, position - from) < width || (proximity >= 0f && dist < proximity);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckLineOfSightForPosition(Vector3 objectPosition, float width = 45f, int range = 60,
        float proximityAwareness = -1f, Transform overrideEye = null)
    {
        // When eye is null, this stub falls back to the enemy's own transform. The game's method
        // reads eye directly and throws.
        Transform from = overrideEye != null ? overrideEye : Eye;
        return Sees(from.position, from.forward, objectPosition, width, range, proximityAwareness,
            StartOfRound.Instance.collidersAndRoomMaskAndDefault);
    }

    // The first living player in sight.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public PlayerControllerB CheckLineOfSightForPlayer(float width = 45f, int range = 60, int proximityAwareness = -1)
    {
        Transform from = Eye;
        foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
        {
            if (player == null || !player.isPlayerControlled || player.isPlayerDead) continue;
            if (Sees(from.position, from.forward, player.gameplayCamera.transform.position, width, range, proximityAwareness,
                    StartOfRound.Instance.collidersAndRoomMaskAndDefault))
                return player;
        }
        return null;
    }

    // The nearest living player in sight; the current target is kept unless another is
    // nearer by more than bufferDistance.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public PlayerControllerB CheckLineOfSightForClosestPlayer(float width = 45f, int range = 60, int proximityAwareness = -1,
        float bufferDistance = 0f)
    {
        Transform from = Eye;
        PlayerControllerB closest = null;
        float closestDist = float.MaxValue, targetDist = float.MaxValue;
        foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
        {
            if (player == null || !player.isPlayerControlled || player.isPlayerDead) continue;
            Vector3 at = player.gameplayCamera.transform.position;
            if (!Sees(from.position, from.forward, at, width, range, proximityAwareness,
                    StartOfRound.Instance.collidersAndRoomMaskAndDefault))
                continue;
            float dist = Vector3.Distance(from.position, at);
            if (player == targetPlayer) targetDist = dist;
            if (dist < closestDist) { closestDist = dist; closest = player; }
        }
        if (targetPlayer != null && closest != targetPlayer && targetDist < float.MaxValue
            && targetDist - closestDist <= bufferDistance)
            return targetPlayer;
        return closest;
    }

    // Every targetable player in sight, or null when there is none.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public PlayerControllerB[] GetAllPlayersInLineOfSight(float width = 45f, int range = 60, Transform eyeObject = null,
        float proximityCheck = -1f, int layerMask = -1)
    {
        var seen = new List<PlayerControllerB>();
        CollectPlayersInSight(seen, width, range, eyeObject, proximityCheck, layerMask);
        return seen.Count != 0 ? seen.ToArray() : null;
    }

    // The same into the caller's array; returns how many were written.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetAllPlayersInLineOfSightNonAlloc(PlayerControllerB[] playersArray, float width = 45f, int range = 60,
        Transform eyeObject = null, float proximityCheck = -1f, int layerMask = -1)
    {
        var seen = new List<PlayerControllerB>();
        CollectPlayersInSight(seen, width, range, eyeObject, proximityCheck, layerMask);
        int count = Mathf.Min(seen.Count, playersArray.Length);
        for (int i = 0; i < count; i++) playersArray[i] = seen[i];
        return count;
    }

    private void CollectPlayersInSight(List<PlayerControllerB> seen, float width, int range, Transform eyeObject,
        float proximityCheck, int layerMask)
    {
        Transform from = eyeObject != null ? eyeObject : Eye;
        int mask = layerMask != -1 ? layerMask : StartOfRound.Instance.collidersAndRoomMaskAndDefault;
        foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
        {
            if (!PlayerIsTargetable(player)) continue;
            if (Sees(from.position, from.forward, player.gameplayCamera.transform.position, width, range, proximityCheck, mask))
                seen.Add(player);
        }
    }
}
