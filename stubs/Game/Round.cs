// Stand-in for Lethal Company (the game's own classes): the ship, the round on a moon, the day's clock and saving.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public enum DayMode
{
    Dawn,
    Noon,
    Sundown,
    Midnight,
}

public enum LevelWeatherType
{
    None = -1,
    DustClouds,
    Rainy,
    Stormy,
    Foggy,
    Flooded,
    Eclipsed,
}

public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
    public int rarity;
}

public class SelectableLevel : ScriptableObject
{
    public string PlanetName = "";
    public bool planetHasTime = true;
    public bool spawnEnemiesAndScrap = true;
    public float DaySpeedMultiplier = 1f;
    public LevelWeatherType currentWeather = LevelWeatherType.None;
    public List<SpawnableItemWithRarity> spawnableScrap = new();
    public int minScrap = 8;
    public int maxScrap = 12;
    public List<SpawnableEnemyWithRarity> Enemies = new();
    public List<SpawnableEnemyWithRarity> OutsideEnemies = new();
    public List<SpawnableEnemyWithRarity> DaytimeEnemies = new();
    public int maxEnemyPowerCount = 4;
    public int maxOutsideEnemyPowerCount = 8;
    public int maxDaytimeEnemyPowerCount = 5;
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;

    public PlayerControllerB localPlayerController;
    public string currentSaveFileName = "LCSaveFile1";
    public bool isHostingGame;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        Instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    /// <summary>
    /// This stub saves only the group credits and the items in the ship; the game's save also keeps
    /// the quota, the days left and the ship's unlocks.
    /// </summary>
    public void SaveGame()
    {
        if (!isHostingGame) return;
        var terminal = Object.FindObjectsOfType<Terminal>().FirstOrDefault();
        if (terminal != null) ES3.Save("GroupCredits", terminal.groupCredits, currentSaveFileName);
        SaveItemsInShip();
    }

    // Every item in the ship: its kind, where it lies, its scrap value and its own saved number.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveItemsInShip()
    {
        var sor = StartOfRound.Instance;
        if (sor == null || sor.allItemsList == null) return;
        var ids = new List<int>();
        var positions = new List<float>();
        var values = new List<int>();
        var data = new List<int>();
        foreach (var item in Object.FindObjectsOfType<GrabbableObject>())
        {
            if (!item.isInShipRoom || !item.isInElevator || item.deactivated || item is RagdollGrabbableObject || item.itemProperties == null)
                continue;
            int id = sor.allItemsList.itemsList.IndexOf(item.itemProperties);
            if (id < 0) continue;
            ids.Add(id);
            var p = item.transform.position;
            positions.AddRange(new[] { p.x, p.y, p.z });
            if (item.itemProperties.isScrap) values.Add(item.scrapValue);
            if (item.itemProperties.saveItemVariable) data.Add(item.GetItemDataToSave());
        }
        ES3.Save("shipGrabbableItemIDs", ids.ToArray(), currentSaveFileName);
        ES3.Save("shipGrabbableItemPos", positions.ToArray(), currentSaveFileName);
        ES3.Save("shipScrapValues", values.ToArray(), currentSaveFileName);
        ES3.Save("shipItemSaveData", data.ToArray(), currentSaveFileName);
    }
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;

    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public Transform[] playerSpawnPositions = new Transform[0];

    public Transform elevatorTransform;
    public Transform propsContainer;
    public Collider shipBounds;
    public Collider shipInnerRoomBounds;
    public AllItemsList allItemsList;
    public SelectableLevel[] levels = new SelectableLevel[0];
    public SelectableLevel currentLevel;
    public int randomMapSeed;

    public bool hangarDoorsClosed = true;
    public bool isChallengeFile;
    public float drowningTimer = 1f;

    public int collidersAndRoomMask = 2304;
    public int collidersAndRoomMaskAndDefault = 2305;

    // Raised whenever a player's carried weight changes.
    public event Action ChangedWeight;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        Instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        if (IsServer) LoadShipGrabbableItems();
    }

    public override void OnDestroy()
    {
        if (Instance == this) Instance = null;
        base.OnDestroy();
    }

    public void SendChangedWeightEvent() => ChangedWeight?.Invoke();

    // Puts back the items saved in the ship, with their values and saved data.
    public void LoadShipGrabbableItems()
    {
        var file = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.currentSaveFileName : null;
        if (file == null || allItemsList == null || !ES3.KeyExists("shipGrabbableItemIDs", file)) return;
        var ids = ES3.Load<int[]>("shipGrabbableItemIDs", file);
        var positions = ES3.KeyExists("shipGrabbableItemPos", file) ? ES3.Load<float[]>("shipGrabbableItemPos", file) : new float[0];
        var values = ES3.KeyExists("shipScrapValues", file) ? ES3.Load<int[]>("shipScrapValues", file) : new int[0];
        var data = ES3.KeyExists("shipItemSaveData", file) ? ES3.Load<int[]>("shipItemSaveData", file) : new int[0];
        int nextValue = 0, nextData = 0;
        for (int i = 0; i < ids.Length; i++)
        {
            if (ids[i] < 0 || ids[i] >= allItemsList.itemsList.Count) continue;
            var props = allItemsList.itemsList[ids[i]];
            if (props.spawnPrefab == null) continue;
            var pos = positions.Length >= i * 3 + 3 ? new Vector3(positions[i * 3], positions[i * 3 + 1], positions[i * 3 + 2]) : elevatorTransform.position;
            var item = Object.Instantiate(props.spawnPrefab, pos, Quaternion.identity, elevatorTransform).GetComponent<GrabbableObject>();
            item.fallTime = 1f;
            item.hasHitGround = true;
            item.reachedFloorTarget = true;
            item.targetFloorPosition = item.transform.localPosition;
            item.scrapPersistedThroughRounds = true;
            item.isInElevator = true;
            item.isInShipRoom = true;
            item.isInFactory = false;
            item.NetworkObject.Spawn();
            // After the spawn, so the owner's networked state takes the saved data.
            if (props.isScrap && nextValue < values.Length) item.SetScrapValue(values[nextValue++]);
            if (props.saveItemVariable && nextData < data.Length) item.LoadItemSaveData(data[nextData++]);
        }
    }

    // Back to a fresh crew: the ship is emptied, the credits and the quota start over.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetShip()
    {
        // In this stub only the quota, the credits, the terminal orders and the items are reset;
        // the game's reset also takes back the ship's unlocks and furniture.
        if (TimeOfDay.Instance != null) TimeOfDay.Instance.ResetQuota();
        var terminal = Object.FindObjectsOfType<Terminal>().FirstOrDefault();
        if (terminal != null)
        {
            terminal.groupCredits = Terminal.StartingCredits;
            terminal.orderedItemsFromTerminal.Clear();
            terminal.numberOfItemsInDropship = 0;
        }
        if (RoundManager.Instance != null) RoundManager.Instance.DespawnPropsAtEndOfRound(true);
    }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;

    public SelectableLevel currentLevel;
    public GameObject[] insideAINodes = new GameObject[0];
    public GameObject[] outsideAINodes = new GameObject[0];
    public List<EnemyAI> SpawnedEnemies = new();
    public List<GrabbableObject> spawnedScrap = new();
    public Transform spawnedScrapContainer;
    public NavMeshHit navHit;
    public bool GotNavMeshPositionResult;

    public System.Random AnomalyRandom = new(5);
    public System.Random EnemySpawnRandom = new(40);

    public float scrapValueMultiplier = 0.4f;
    public float scrapAmountMultiplier = 1f;
    public int totalScrapValueInLevel;
    public int scrapCollectedInLevel;
    public int hourTimeBetweenEnemySpawnBatches = 2;
    public int currentHour;
    public float currentEnemyPower;
    public float currentOutsideEnemyPower;
    public float currentDaytimeEnemyPower;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        Instance = this;
    }

    public override void OnDestroy()
    {
        if (Instance == this) Instance = null;
        base.OnDestroy();
    }

    public void InitializeRandomNumberGenerators()
    {
        int seed = StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0;
        AnomalyRandom = new System.Random(seed + 5);
        EnemySpawnRandom = new System.Random(seed + 40);
    }

    // Runs once the level is generated; the server fills it with scrap.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GeneratedFloorPostProcessing()
    {
        if (IsServer) SpawnScrapInLevel();
    }

    public int GetRandomWeightedIndex(int[] weights, System.Random randomSeed = null)
    {
        randomSeed ??= AnomalyRandom;
        int total = weights.Where(w => w > 0).Sum();
        if (total <= 0) return -1;
        int roll = randomSeed.Next(total);
        for (int i = 0; i < weights.Length; i++)
        {
            if (weights[i] <= 0) continue;
            if (roll < weights[i]) return i;
            roll -= weights[i];
        }
        return -1;
    }

    // Scrap from the level's list by rarity, dropped near the facility's AI nodes, each with a rolled value.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnScrapInLevel()
    {
        var level = currentLevel;
        if (level == null || level.spawnableScrap.Count == 0 || insideAINodes.Length == 0) return;
        int count = (int)(AnomalyRandom.Next(level.minScrap, Math.Max(level.minScrap, level.maxScrap) + 1) * scrapAmountMultiplier);
        var weights = level.spawnableScrap.Select(s => s.spawnableItem != null && s.spawnableItem.spawnPrefab != null ? s.rarity : 0).ToArray();
        for (int i = 0; i < count; i++)
        {
            int pick = GetRandomWeightedIndex(weights);
            if (pick < 0) return;
            var props = level.spawnableScrap[pick].spawnableItem;
            // This stub drops each scrap item near a random inside AI node; the game's class
            // places scrap at points set aside in the level for scrap.
            var node = insideAINodes[AnomalyRandom.Next(insideAINodes.Length)];
            if (node == null) continue;
            var offset = new Vector3((float)AnomalyRandom.NextDouble() * 3f - 1.5f, 0.5f, (float)AnomalyRandom.NextDouble() * 3f - 1.5f);
            var go = Object.Instantiate(props.spawnPrefab, node.transform.position + offset, Quaternion.Euler(props.restingRotation), spawnedScrapContainer);
            var item = go.GetComponent<GrabbableObject>();
            item.fallTime = 0f;
            item.isInFactory = true;
            item.SetScrapValue((int)(AnomalyRandom.Next(props.minValue, Math.Max(props.minValue, props.maxValue) + 1) * scrapValueMultiplier));
            item.NetworkObject.Spawn();
            spawnedScrap.Add(item);
            totalScrapValueInLevel += item.scrapValue;
        }
    }

    // What stays: items in the ship and items held. Everything else goes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DespawnPropsAtEndOfRound(bool despawnAllItems = false)
    {
        if (!IsServer) return;
        foreach (var item in Object.FindObjectsOfType<GrabbableObject>())
        {
            if (despawnAllItems || (!item.isHeld && !item.isInShipRoom) || item.deactivated)
            {
                if (item.isHeld && item.playerHeldBy != null) item.playerHeldBy.DropAllHeldItems();
                var netObj = item.NetworkObject;
                if (netObj != null && netObj.IsSpawned) netObj.Despawn();
                else Object.Destroy(item.gameObject);
            }
            else
                item.scrapPersistedThroughRounds = true;
        }
        spawnedScrap.Clear();
        totalScrapValueInLevel = 0;
        scrapCollectedInLevel = 0;
    }

    // Takes the enemies off the moon before it unloads.
    public void UnloadSceneObjectsEarly()
    {
        if (!IsServer) return;
        foreach (var enemy in Object.FindObjectsOfType<EnemyAI>())
        {
            var netObj = enemy.NetworkObject;
            if (netObj != null && netObj.IsSpawned) netObj.Despawn();
            else Object.Destroy(enemy.gameObject);
        }
        SpawnedEnemies.Clear();
        currentEnemyPower = currentOutsideEnemyPower = currentDaytimeEnemyPower = 0f;
    }

    public NetworkObjectReference SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType = null)
    {
        if (!IsServer) return default;
        if (enemyType == null)
        {
            if (currentLevel == null || enemyNumber < 0 || enemyNumber >= currentLevel.Enemies.Count) return default;
            enemyType = currentLevel.Enemies[enemyNumber].enemyType;
        }
        var go = Object.Instantiate(enemyType.enemyPrefab, spawnPosition, Quaternion.Euler(0f, yRot, 0f));
        var netObj = go.GetComponentInChildren<NetworkObject>();
        netObj.Spawn();
        var enemy = go.GetComponent<EnemyAI>();
        if (enemy != null && !SpawnedEnemies.Contains(enemy)) SpawnedEnemies.Add(enemy);
        return netObj;
    }

    // Every enemy within range hears it; a noise inside the closed ship only reaches enemies in there, or loud ones go out.
    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f,
        int timesPlayedInSameSpot = 0, bool noiseIsInsideClosedShip = false, int noiseID = 0)
    {
        if (noiseIsInsideClosedShip) noiseRange /= 2f;
        foreach (var enemy in Object.FindObjectsOfType<EnemyAI>())
        {
            if (Vector3.Distance(enemy.transform.position, noisePosition) > noiseRange) continue;
            if (noiseIsInsideClosedShip && !enemy.isInsidePlayerShip && noiseLoudness < 0.9f) continue;
            enemy.DetectNoise(noisePosition, noiseLoudness, timesPlayedInSameSpot, noiseID);
        }
    }

    public Vector3 GetNavMeshPosition(Vector3 pos, NavMeshHit navMeshHit = default, float sampleRadius = 5f, int areaMask = -1)
    {
        if (NavMesh.SamplePosition(pos, out navMeshHit, sampleRadius, areaMask))
        {
            GotNavMeshPositionResult = true;
            return navMeshHit.position;
        }
        GotNavMeshPositionResult = false;
        return pos;
    }

    public Vector3 GetRandomNavMeshPositionInRadius(Vector3 pos, float radius = 10f, NavMeshHit navHit = default)
    {
        float y = pos.y;
        pos += Random.insideUnitSphere * radius;
        pos.y = y;
        return NavMesh.SamplePosition(pos, out navHit, radius, -1) ? navHit.position : pos;
    }

    // Every few hours of the day one more enemy may come inside, outside and by day, by rarity and time of day.
    public void AdvanceHourAndSpawnNewBatchOfEnemies()
    {
        currentHour += hourTimeBetweenEnemySpawnBatches;
        if (!IsServer || currentLevel == null || !currentLevel.spawnEnemiesAndScrap) return;
        float time = TimeOfDay.Instance != null ? TimeOfDay.Instance.normalizedTimeOfDay : 0f;
        // Each call here spawns at most one enemy per list, straight onto a nav-mesh point near a
        // node; in the game's class, enemies inside the facility come out of vents after a delay.
        SpawnRandomEnemy(currentLevel.Enemies, insideAINodes, ref currentEnemyPower, currentLevel.maxEnemyPowerCount, time);
        SpawnRandomEnemy(currentLevel.OutsideEnemies, outsideAINodes, ref currentOutsideEnemyPower, currentLevel.maxOutsideEnemyPowerCount, time);
        SpawnRandomEnemy(currentLevel.DaytimeEnemies, outsideAINodes, ref currentDaytimeEnemyPower, currentLevel.maxDaytimeEnemyPowerCount, time);
    }

    public EnemyAI SpawnRandomEnemy(List<SpawnableEnemyWithRarity> list, GameObject[] nodes, ref float power, float maxPower,
        float normalizedTimeOfDay)
    {
        if (list.Count == 0 || nodes.Length == 0) return null;
        var weights = new int[list.Count];
        for (int i = 0; i < list.Count; i++)
        {
            var type = list[i].enemyType;
            if (type == null || type.enemyPrefab == null) continue;
            float level = type.PowerLevel;
            int alive = SpawnedEnemies.Count(e => e != null && e.enemyType == type);
            if (power + level > maxPower || alive >= type.MaxCount) continue;
            float chance = type.probabilityCurve != null ? type.probabilityCurve.Evaluate(normalizedTimeOfDay) : 1f;
            weights[i] = Mathf.RoundToInt(list[i].rarity * chance * 100f);
        }
        int pick = GetRandomWeightedIndex(weights, EnemySpawnRandom);
        if (pick < 0) return null;
        var chosen = list[pick].enemyType;
        var at = GetNavMeshPosition(nodes[EnemySpawnRandom.Next(nodes.Length)].transform.position, navHit, 4f);
        var reference = SpawnEnemyGameObject(at, (float)EnemySpawnRandom.NextDouble() * 360f, -1, chosen);
        if (!reference.TryGet(out var netObj)) return null;
        power += chosen.PowerLevel;
        return netObj.GetComponent<EnemyAI>();
    }
}

public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance;

    public SelectableLevel currentLevel;
    public LevelWeatherType currentLevelWeather = LevelWeatherType.None;
    public bool currentDayTimeStarted;
    public float globalTime;
    public float globalTimeSpeedMultiplier = 1f;
    public float currentDayTime;
    public float normalizedTimeOfDay;
    public float lengthOfHours = 60f;
    public int numberOfHours = 18;
    public float totalTime;
    public int hour;
    public DayMode dayMode = DayMode.Dawn;
    public int daysUntilDeadline = 3;

    private DayMode _lastPhase = DayMode.Dawn;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        Instance = this;
        totalTime = lengthOfHours * numberOfHours;
    }

    public override void OnDestroy()
    {
        if (Instance == this) Instance = null;
        base.OnDestroy();
    }

    private void Update()
    {
        globalTime += Time.deltaTime * globalTimeSpeedMultiplier;
        if (!currentDayTimeStarted) return;
        if (currentLevel == null || currentLevel.planetHasTime)
            currentDayTime = Mathf.Min(totalTime, currentDayTime + Time.deltaTime * globalTimeSpeedMultiplier
                                                  * (currentLevel != null ? currentLevel.DaySpeedMultiplier : 1f));
        normalizedTimeOfDay = Mathf.Clamp01(currentDayTime / totalTime);
        // A phase set by hand holds until the clock reaches the next one.
        var phase = GetDayPhase(normalizedTimeOfDay);
        if (phase != _lastPhase) dayMode = _lastPhase = phase;
        int newHour = (int)(normalizedTimeOfDay * numberOfHours);
        while (hour < newHour)
        {
            hour++;
            var round = RoundManager.Instance;
            if (round != null && hour % Mathf.Max(1, round.hourTimeBetweenEnemySpawnBatches) == 0)
                round.AdvanceHourAndSpawnNewBatchOfEnemies();
        }
    }

    public DayMode GetDayPhase(float time) =>
        time >= 0.9f ? DayMode.Midnight : time >= 0.63f ? DayMode.Sundown : time >= 0.33f ? DayMode.Noon : DayMode.Dawn;

    public void StartDay(SelectableLevel level)
    {
        currentLevel = level;
        currentLevelWeather = level.currentWeather;
        currentDayTime = 0f;
        normalizedTimeOfDay = 0f;
        hour = 0;
        dayMode = _lastPhase = DayMode.Dawn;
        currentDayTimeStarted = true;
    }

    public void EndDay()
    {
        currentDayTimeStarted = false;
        daysUntilDeadline = Mathf.Max(0, daysUntilDeadline - 1);
    }

    public void ResetQuota()
    {
        daysUntilDeadline = 3;
    }
}
