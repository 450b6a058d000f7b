// Stand-in for Lethal Company (the game's own classes): the session starter - the scene a hosted game opens with, and moons to land on.
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;

public static class GameSession
{
    public const string DefaultSaveFile = "LCSaveFile1";
    public const float FrameTime = 0.02f;
    // Where the facility of a moon is built: far below and away from the ship, as the game's are.
    public static readonly Vector3 FacilityOrigin = new(0f, -200f, 300f);
    public static readonly Vector3 MainEntrancePosition = new(0f, 0f, 110f);
    public static readonly Vector3 DropshipPosition = new(2f, 0.5f, -16f);

    const int PlayerLayer = 3, PropsLayer = 6, RoomLayer = 8, InteractableLayer = 9, TriggersLayer = 13, ScanNodeLayer = 22;

    static GameObject _level;
    static Sprite _icon;

    // Planet name, asset name (LethalLib's LevelTypes), scrap min/max, enemy power inside/outside/daytime.
    static readonly (string planet, string asset, int minScrap, int maxScrap, int inside, int outside, int day)[] Moons =
    {
        ("41 Experimentation", "ExperimentationLevel", 8, 11, 4, 8, 5),
        ("220 Assurance", "AssuranceLevel", 13, 15, 6, 8, 5),
        ("56 Vow", "VowLevel", 12, 14, 7, 6, 8),
        ("21 Offense", "OffenseLevel", 14, 17, 12, 8, 5),
        ("61 March", "MarchLevel", 13, 16, 14, 12, 8),
        ("20 Adamance", "AdamanceLevel", 16, 18, 13, 13, 8),
        ("85 Rend", "RendLevel", 18, 25, 10, 6, 0),
        ("7 Dine", "DineLevel", 22, 26, 15, 6, 0),
        ("8 Titan", "TitanLevel", 28, 32, 20, 7, 0),
        ("68 Artifice", "ArtificeLevel", 31, 37, 13, 13, 0),
        ("5 Embrion", "EmbrionLevel", 15, 20, 14, 12, 0),
    };

    // Stock shop items: name, price, weight.
    static readonly (string name, int price, float weight)[] StockItems =
    {
        ("Walkie-talkie", 12, 1.0f),
        ("Flashlight", 15, 1.0f),
        ("Shovel", 30, 1.08f),
        ("Pro-flashlight", 25, 1.05f),
    };

    public static PlayerControllerB LocalPlayer
    {
        get
        {
            var gnm = GameNetworkManager.Instance;
            return gnm != null && gnm.localPlayerController != null ? gnm.localPlayerController : null;
        }
    }

    public static Terminal Terminal => Object.FindObjectsOfType<Terminal>().FirstOrDefault();

    // Opens a hosted game in orbit: the ship, the crew's four seats (the first one ours), HUD, terminal and the moons.
    // Everything is built inactive and then switched on, so Awake and (on the first frame) Start run as in a loaded scene.
    public static PlayerControllerB StartHost(string saveFileName = DefaultSaveFile)
    {
        if (StartOfRound.Instance != null) Stop();
        var network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        network.StartHost();

        var gnmGo = Inactive("GameNetworkManager");
        var gnm = gnmGo.AddComponent<GameNetworkManager>();
        gnm.currentSaveFileName = saveFileName;
        gnm.isHostingGame = true;
        gnmGo.SetActive(true);

        _icon = MakeIcon();
        var prefabs = Inactive("StockItemPrefabs");
        var allItems = ScriptableObject.CreateInstance<AllItemsList>();
        allItems.name = "AllItemsList";
        // The store here holds only these four items. The game's store also sells others, such as
        // the jetpack, the lockpicker and the stun grenade.
        var stock = StockItems.Select(s => MakeStockItem(s.name, s.price, s.weight, prefabs.transform)).ToArray();
        allItems.itemsList.AddRange(stock);

        // The ship, with its floor, the bounds that tell who is aboard, and the seats.
        var shipGo = Inactive("HangarShip");
        var ship = shipGo.transform;
        var floor = Child(ship, "ShipFloor", new Vector3(2f, -0.5f, 0f), RoomLayer);
        floor.AddComponent<BoxCollider>().size = new Vector3(16f, 1f, 16f);
        var bounds = Child(ship, "ShipBounds", new Vector3(2f, 3f, 0f), TriggersLayer).AddComponent<BoxCollider>();
        bounds.isTrigger = true;
        bounds.size = new Vector3(17f, 7f, 17f);
        var inner = Child(ship, "ShipInnerRoomBounds", new Vector3(2f, 2.25f, 0f), TriggersLayer).AddComponent<BoxCollider>();
        inner.isTrigger = true;
        inner.size = new Vector3(16f, 5.5f, 16f);
        var spawns = Enumerable.Range(0, 4).Select(i => Child(ship, $"PlayerSpawn{i}", new Vector3(-1.5f + 1.5f * i, 0f, 0f)).transform).ToArray();
        var props = Inactive("PropsContainer");

        var quickMenu = Inactive("QuickMenu").AddComponent<QuickMenuManager>();
        var players = new PlayerControllerB[4];
        for (int i = 0; i < players.Length; i++)
            players[i] = MakePlayer(i, i == 0 ? spawns[0].position : new Vector3(1000f + 10f * i, 0f, 1000f), i == 0, quickMenu);
        gnm.localPlayerController = players[0];

        var sorGo = Inactive("StartOfRound");
        sorGo.AddComponent<NetworkObject>();
        var sor = sorGo.AddComponent<StartOfRound>();
        sor.allPlayerScripts = players;
        sor.playerSpawnPositions = spawns;
        sor.elevatorTransform = ship;
        sor.propsContainer = props.transform;
        sor.shipBounds = bounds;
        sor.shipInnerRoomBounds = inner;
        sor.allItemsList = allItems;
        sor.levels = MakeMoons();
        sor.currentLevel = sor.levels[0];

        var rmGo = Inactive("RoundManager");
        rmGo.AddComponent<NetworkObject>();
        var rm = rmGo.AddComponent<RoundManager>();
        rm.spawnedScrapContainer = Inactive("SpawnedScrapContainer").transform;
        rm.currentLevel = sor.currentLevel;

        var todGo = Inactive("TimeOfDay");
        todGo.AddComponent<NetworkObject>();
        var tod = todGo.AddComponent<TimeOfDay>();
        tod.currentLevel = sor.currentLevel;

        var hud = MakeHud(players[0]);
        var terminal = MakeTerminal(ship, stock);

        // Switched on in the order the game's scene wakes them.
        // The stock prefabs stay under their inactive holder, as kept-aside prefabs do.
        foreach (var go in new[] { props, shipGo, rm.spawnedScrapContainer.gameObject, quickMenu.gameObject, sorGo, rmGo, todGo })
            go.SetActive(true);
        foreach (var p in players) p.gameObject.SetActive(true);
        hud.gameObject.SetActive(true);
        terminal.gameObject.SetActive(true);

        foreach (var netObj in new[] { sorGo, rmGo, todGo, hud.gameObject, terminal.gameObject }.Concat(players.Select(p => p.gameObject))
                     .Select(go => go.GetComponent<NetworkObject>()))
            netObj.Spawn();
        EngineDriver.Step(FrameTime);
        return players[0];
    }

    // Lands on the first moon whose name contains the fragment: builds a small facility far below (floor, walls and
    // AINode-tagged nodes) and open ground outside (OutsideAINode-tagged nodes), starts the day, delivers what was
    // ordered, then lets the round post-process the level (scrap, and every patch on it).
    public static SelectableLevel LoadMoon(string planetNameFragment, int? seed = null)
    {
        var sor = StartOfRound.Instance;
        var rm = RoundManager.Instance;
        var level = sor.levels.FirstOrDefault(l => l.PlanetName.ToLowerInvariant().Contains(planetNameFragment.ToLowerInvariant()))
                    ?? throw new System.ArgumentException($"No moon called '{planetNameFragment}'");
        if (_level != null) Object.Destroy(_level);
        _level = BuildLevel(level);

        sor.currentLevel = level;
        sor.randomMapSeed = seed ?? Random.Range(1, 100000000);
        sor.hangarDoorsClosed = false;
        rm.currentLevel = level;
        rm.InitializeRandomNumberGenerators();
        // Only this level's nodes: a previous level may still be waiting for the end of the frame to go.
        rm.insideAINodes = GameObject.FindGameObjectsWithTag("AINode").Where(n => n.transform.IsChildOf(_level.transform)).ToArray();
        rm.outsideAINodes = GameObject.FindGameObjectsWithTag("OutsideAINode").Where(n => n.transform.IsChildOf(_level.transform)).ToArray();
        rm.currentHour = 0;
        rm.currentEnemyPower = rm.currentOutsideEnemyPower = rm.currentDaytimeEnemyPower = 0f;
        TimeOfDay.Instance.StartDay(level);
        foreach (var p in sor.allPlayerScripts) p.isInsideFactory = false;
        DeliverOrders();
        rm.GeneratedFloorPostProcessing();
        return level;
    }

    // Takes off: whoever is left outside the ship is lost, the moon's props and enemies go, the dead come back
    // aboard, and the ship is saved.
    public static void EndDay()
    {
        var sor = StartOfRound.Instance;
        var rm = RoundManager.Instance;
        foreach (var p in sor.allPlayerScripts)
            if (p.isPlayerControlled && !p.isPlayerDead && !sor.shipBounds.bounds.Contains(p.transform.position))
                p.KillPlayer(Vector3.zero, false, CauseOfDeath.Abandoned);
        rm.DespawnPropsAtEndOfRound();
        rm.UnloadSceneObjectsEarly();
        if (_level != null) Object.Destroy(_level);
        _level = null;
        sor.hangarDoorsClosed = true;
        TimeOfDay.Instance.EndDay();
        ReviveDeadPlayers();
        GameNetworkManager.Instance.SaveGame();
    }

    // Ends the session: every object not kept across scenes is destroyed and the clock starts over.
    public static void Stop()
    {
        _level = null;
        WalkieTalkie.allWalkieTalkies.Clear();
        // Despawned first, while everything they may touch in OnNetworkDespawn still exists.
        var network = NetworkManager.Singleton;
        if (network != null) network.Shutdown();
        EngineDriver.Reset();
    }

    // Picks up an item from the floor the way the interact key does, and runs frames until the grab is done.
    public static bool GrabItem(GrabbableObject item, PlayerControllerB player = null)
    {
        player ??= LocalPlayer;
        if (player == null || !player.StartGrabbing(item)) return false;
        for (int i = 0; i < 100 && player.isGrabbingObjectAnimation; i++) EngineDriver.Step(FrameTime);
        return item.isHeld && item.playerHeldBy == player;
    }

    // Types words into the terminal, presses enter, and returns what the screen shows.
    public static string TypeIntoTerminal(string words)
    {
        var terminal = Terminal;
        terminal.TextChanged(terminal.currentText + words);
        terminal.OnSubmit();
        return terminal.currentText;
    }

    static void ReviveDeadPlayers()
    {
        var sor = StartOfRound.Instance;
        for (int i = 0; i < sor.allPlayerScripts.Length; i++)
        {
            var p = sor.allPlayerScripts[i];
            if (!p.isPlayerControlled && !p.isPlayerDead) continue;
            p.isPlayerDead = false;
            p.isPlayerControlled = true;
            p.health = 100;
            p.MakeCriticallyInjured(false);
            p.ResetFallGravity();
            p.externalForceAutoFade = Vector3.zero;
            p.isInsideFactory = false;
            p.TeleportPlayer(sor.playerSpawnPositions[i].position);
            if (p == LocalPlayer) HUDManager.Instance?.UpdateHealthUI(100, false);
        }
    }

    /// <summary>
    /// The game brings an order down in its dropship some time into the day. This stub instead
    /// spawns every ordered item at once when a moon loads, in rows of four, 0.6 units apart, from
    /// the drop point. Invalid indices are skipped without advancing n.
    /// </summary>
    static void DeliverOrders()
    {
        var terminal = Terminal;
        if (terminal == null || terminal.orderedItemsFromTerminal.Count == 0) return;
        var props = StartOfRound.Instance.propsContainer;
        int n = 0;
        foreach (int index in terminal.orderedItemsFromTerminal)
        {
            if (index < 0 || index >= terminal.buyableItemsList.Length || terminal.buyableItemsList[index].spawnPrefab == null) continue;
            var at = DropshipPosition + new Vector3(n % 4 * 0.6f, 0f, n / 4 * 0.6f);
            n++;
            var item = Object.Instantiate(terminal.buyableItemsList[index].spawnPrefab, at, Quaternion.identity, props).GetComponent<GrabbableObject>();
            item.isInFactory = false;
            item.NetworkObject.Spawn();
        }
        terminal.orderedItemsFromTerminal.Clear();
        terminal.numberOfItemsInDropship = 0;
    }

    // ---- the scene ----

    static GameObject Inactive(string name)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        return go;
    }

    // Parented before any component is added, so an inactive parent holds back their Awake.
    static GameObject Child(Transform parent, string name, Vector3 localPosition = default, int layer = -1)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPosition;
        go.layer = layer >= 0 ? layer : parent.gameObject.layer;
        return go;
    }

    static GameObject UiChild(Transform parent, string name, Vector2 anchor, Vector2 position, Vector2 size)
    {
        var go = new GameObject(name, typeof(RectTransform));
        var rect = (RectTransform)go.transform;
        rect.SetParent(parent, false);
        rect.anchorMin = rect.anchorMax = rect.pivot = anchor;
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
        go.layer = 5;
        return go;
    }

    static Sprite MakeIcon()
    {
        var texture = new Texture2D(8, 8);
        return Sprite.Create(texture, new Rect(0, 0, 8, 8), new Vector2(0.5f, 0.5f));
    }

    static PlayerControllerB MakePlayer(int index, Vector3 position, bool controlled, QuickMenuManager quickMenu)
    {
        var go = Inactive(index == 0 ? "Player" : $"Player ({index})");
        go.layer = PlayerLayer;
        go.tag = "Player";
        go.transform.position = position;
        go.AddComponent<NetworkObject>();
        var controller = go.AddComponent<CharacterController>();
        controller.height = 2.5f;
        controller.radius = 0.4f;
        controller.center = new Vector3(0f, 1.25f, 0f);

        var model = Child(go.transform, "ScavengerModel");
        var rig = Child(model.transform, "metarig");
        var animator = rig.AddComponent<Animator>();
        Child(model.transform, "LOD1", new Vector3(0f, 1.2f, 0f)).AddComponent<MeshRenderer>();
        var serverHolder = Child(rig.transform, "ServerItemHolder", new Vector3(0.3f, 1.3f, 0.4f));

        var cameraGo = Child(go.transform, "MainCamera", new Vector3(0f, 2.2f, 0f));
        var camera = cameraGo.AddComponent<Camera>();
        var localHolder = Child(cameraGo.transform, "LocalItemHolder", new Vector3(0.35f, -0.35f, 0.6f));
        var lightGo = Child(cameraGo.transform, "NightVision");
        var nightVision = lightGo.AddComponent<Light>();
        lightGo.AddComponent<HDAdditionalLightData>();
        nightVision.range = 12f;
        nightVision.enabled = false;
        var itemAudio = Child(go.transform, "ItemAudio", new Vector3(0f, 1.5f, 0f)).AddComponent<AudioSource>();

        var nameCanvasGo = Child(go.transform, "PlayerNameCanvas", new Vector3(0f, 2.7f, 0f));
        var nameCanvas = nameCanvasGo.AddComponent<Canvas>();
        var cursorIcon = UiChild(nameCanvasGo.transform, "CursorIcon", new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(32, 32)).AddComponent<Image>();
        cursorIcon.enabled = false;
        var cursorTip = UiChild(nameCanvasGo.transform, "CursorTip", new Vector2(0.5f, 0.5f), new Vector2(0, -40), new Vector2(300, 40))
            .AddComponent<TextMeshProUGUI>();

        var player = go.AddComponent<PlayerControllerB>();
        player.playerClientId = (ulong)index;
        player.actualClientId = (ulong)index;
        player.playerUsername = index == 0 ? "Host" : $"Player #{index}";
        player.isPlayerControlled = controlled;
        player.health = 100;
        player.thisController = controller;
        player.thisPlayerBody = go.transform;
        player.playerBodyAnimator = animator;
        player.gameplayCamera = camera;
        player.localItemHolder = localHolder.transform;
        player.serverItemHolder = serverHolder.transform;
        player.nightVision = nightVision;
        player.itemAudio = itemAudio;
        player.usernameCanvas = nameCanvas;
        player.cursorIcon = cursorIcon;
        player.cursorTip = cursorTip;
        player.quickMenuManager = quickMenu;
        player.ItemSlots = new GrabbableObject[4];
        return player;
    }

    static HUDManager MakeHud(PlayerControllerB local)
    {
        var go = new GameObject("HUD", typeof(RectTransform));
        go.SetActive(false);
        go.layer = 5;
        go.AddComponent<NetworkObject>();
        var canvas = go.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        var container = UiChild(go.transform, "HUDContainer", new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1920, 1080));

        var frames = new Image[4];
        var icons = new Image[4];
        for (int i = 0; i < 4; i++)
        {
            var frame = UiChild(container.transform, $"Slot{i}", new Vector2(0.5f, 0f), new Vector2(-135 + 90 * i, 60), new Vector2(70, 70));
            frames[i] = frame.AddComponent<Image>();
            icons[i] = UiChild(frame.transform, "Icon", new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(60, 60)).AddComponent<Image>();
            icons[i].enabled = false;
        }
        var belt = UiChild(container.transform, "ItemOnlySlot", new Vector2(0.5f, 0f), new Vector2(225, 60), new Vector2(70, 70));
        belt.AddComponent<Image>();
        var beltIcon = UiChild(belt.transform, "Icon", new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(60, 60)).AddComponent<Image>();
        beltIcon.enabled = false;
        var twoHanded = UiChild(container.transform, "HoldingTwoHandedItem", new Vector2(0.5f, 0f), new Vector2(0, 120), new Vector2(200, 30))
            .AddComponent<Image>();
        twoHanded.enabled = false;

        var tips = new TextMeshProUGUI[4];
        for (int i = 0; i < tips.Length; i++)
        {
            tips[i] = UiChild(container.transform, $"ControlTip{i + 1}", new Vector2(1f, 1f), new Vector2(-20, -20 - 36 * i), new Vector2(420, 34))
                .AddComponent<TextMeshProUGUI>();
            tips[i].fontSize = 20;
            tips[i].color = Color.white;
        }
        var health = UiChild(container.transform, "HealthCounter", new Vector2(0f, 1f), new Vector2(40, -40), new Vector2(120, 40))
            .AddComponent<TextMeshProUGUI>();
        health.text = local.health.ToString();

        var screen = UiChild(go.transform, "PlayerScreen", new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1920, 1080)).AddComponent<RawImage>();
        screen.texture = new RenderTexture(860, 520);

        var hud = go.AddComponent<HUDManager>();
        hud.HUDContainer = container;
        hud.itemSlotIconFrames = frames;
        hud.itemSlotIcons = icons;
        hud.itemOnlySlotIcon = beltIcon;
        hud.holdingTwoHandedItem = twoHanded;
        hud.controlTipLines = tips;
        hud.healthCounter = health;
        hud.playerScreenTexture = screen;
        return hud;
    }

    static Item MakeStockItem(string name, int price, float weight, Transform holder)
    {
        var prefab = Child(holder, name, default, PropsLayer);
        prefab.tag = "PhysicsProp";
        prefab.AddComponent<NetworkObject>();
        var box = prefab.AddComponent<BoxCollider>();
        box.size = new Vector3(0.4f, 0.4f, 0.4f);
        box.isTrigger = true;
        var model = Child(prefab.transform, "Model");
        model.AddComponent<MeshFilter>();
        var renderer = model.AddComponent<MeshRenderer>();
        var audio = prefab.AddComponent<AudioSource>();
        audio.playOnAwake = false;
        var node = Child(prefab.transform, "ScanNode", default, ScanNodeLayer);
        node.AddComponent<BoxCollider>().isTrigger = true;
        var scan = node.AddComponent<ScanNodeProperties>();
        scan.headerText = name;
        scan.nodeType = 0;

        var item = ScriptableObject.CreateInstance<Item>();
        item.name = name;
        item.itemName = name;
        item.creditsWorth = price;
        item.weight = weight;
        item.spawnPrefab = prefab;
        item.itemIcon = _icon;
        item.restingRotation = new Vector3(0f, 0f, 90f);
        item.toolTips = new[] { $"Use {name.ToLowerInvariant()} : [LMB]" };
        item.syncUseFunction = true;
        item.isConductiveMetal = name != "Walkie-talkie";

        GrabbableObject script = name == "Walkie-talkie" ? prefab.AddComponent<WalkieTalkie>() : prefab.AddComponent<PhysicsProp>();
        script.itemProperties = item;
        script.mainObjectRenderer = renderer;
        if (script is WalkieTalkie walkie) walkie.thisAudio = audio;
        NetworkManager.Singleton.AddNetworkPrefab(prefab);
        return item;
    }

    static SelectableLevel[] MakeMoons() => Moons.Select(m =>
    {
        var level = ScriptableObject.CreateInstance<SelectableLevel>();
        level.name = m.asset;
        level.PlanetName = m.planet;
        level.minScrap = m.minScrap;
        level.maxScrap = m.maxScrap;
        level.maxEnemyPowerCount = m.inside;
        level.maxOutsideEnemyPowerCount = m.outside;
        level.maxDaytimeEnemyPowerCount = m.day;
        return level;
    }).ToArray();

    // The terminal stands in the ship; its words are the game's: buy/info, confirm/deny, moons, store, help and the stock items.
    static Terminal MakeTerminal(Transform ship, Item[] stock)
    {
        var go = Inactive("Terminal");
        go.transform.position = ship.position + new Vector3(8f, 0f, 4f);
        go.AddComponent<NetworkObject>();
        var triggerGo = Child(go.transform, "TerminalTrigger", new Vector3(0f, 1.2f, 0f), InteractableLayer);
        triggerGo.tag = "InteractTrigger";
        var triggerBox = triggerGo.AddComponent<BoxCollider>();
        triggerBox.isTrigger = true;
        triggerBox.size = new Vector3(1f, 1f, 1f);
        var trigger = triggerGo.AddComponent<InteractTrigger>();
        trigger.hoverIcon = _icon;
        trigger.hoverTip = "Access terminal : [E]";

        TerminalNode Node(string name, string text)
        {
            var node = ScriptableObject.CreateInstance<TerminalNode>();
            node.name = name;
            node.displayText = text;
            return node;
        }
        var keywords = new List<TerminalKeyword>();
        TerminalKeyword Word(string word, bool verb = false, TerminalNode result = null)
        {
            var keyword = ScriptableObject.CreateInstance<TerminalKeyword>();
            keyword.name = word;
            keyword.word = word;
            keyword.isVerb = verb;
            keyword.specialKeywordResult = result;
            keywords.Add(keyword);
            return keyword;
        }

        var special = new List<TerminalNode>
        {
            Node("Start", "Welcome to the FORTUNE-9 OS\n\nType \"Help\" for a list of commands.\n\n"),
            Node("HelpCommands", ">MOONS\nTo see the list of moons the autopilot can route to.\n\n>STORE\nTo see the company store's selection of useful items.\n\n>BUY / >INFO\nTo order an item, or read about it.\n\n"),
            Node("CannotAfford", "You could not afford these items!\nYour balance is $[playerCredits]. Total cost of these items is $[totalCost].\n\n"),
            Node("DropshipFull", "The delivery vehicle cannot hold more than 12 items\nin a single trip. Please wait for the previous order to arrive.\n\n"),
            Node("ParserError1", "[There is no command by that name.]\n\n"),
            Node("ParserError2", "[There was no action supplied with the word.]\n\n"),
        };
        var cancel = Node("CancelPurchase", "Cancelled order.\n\n");
        var buy = Word("buy", true);
        var info = Word("info", true);
        var confirm = Word("confirm");
        var deny = Word("deny");
        // Only these words exist. Unlike the game's terminal, there are no ROUTE or SCAN commands,
        // so the ROUTE that the moons page names has no keyword here.
        Word("moons", false, Node("MoonsCatalogue", "Welcome to the exomoons catalogue.\nTo route the autopilot to a moon, use the word ROUTE.\n[moonsCatalogue]\n\n"));
        Word("store", false, Node("Store", "Welcome to the Company store.\nUse words BUY and INFO on any item.\n[buyableItemsList]\n\n"));
        Word("help", false, special[1]);

        var buyNouns = new List<CompatibleNoun>();
        var infoNouns = new List<CompatibleNoun>();
        for (int i = 0; i < stock.Length; i++)
        {
            var item = stock[i];
            var noun = Word(item.itemName.ToLowerInvariant().Replace(" ", "-"));
            noun.defaultVerb = buy;
            var ordered = Node($"Buy{item.itemName}Confirm",
                $"Ordered [variableAmount] {item.itemName}s. Your new balance is $[playerCredits].\n\nOur contractors enjoy fast, free shipping while on the job! Any purchased items will arrive hourly at your approximate location.\n\n");
            ordered.buyItemIndex = i;
            ordered.itemCost = item.creditsWorth;
            var request = Node($"Buy{item.itemName}",
                $"You have requested to order {item.itemName}s. Amount: [variableAmount].\nTotal cost of items: $[totalCost].\n\nPlease CONFIRM or DENY.\n\n");
            request.buyItemIndex = i;
            request.itemCost = item.creditsWorth;
            request.isConfirmationNode = true;
            request.overrideOptions = true;
            request.terminalOptions = new[] { new CompatibleNoun(confirm, ordered), new CompatibleNoun(deny, cancel) };
            buyNouns.Add(new CompatibleNoun(noun, request));
            infoNouns.Add(new CompatibleNoun(noun, Node($"{item.itemName}Info", $"{item.itemName}: a stock item from the Company store.\n\n")));
        }
        buy.compatibleNouns = buyNouns.ToArray();
        info.compatibleNouns = infoNouns.ToArray();

        var list = ScriptableObject.CreateInstance<TerminalNodesList>();
        list.name = "TerminalNodesList";
        list.specialNodes = special;
        list.allKeywords = keywords.ToArray();

        var terminal = go.AddComponent<Terminal>();
        terminal.terminalNodes = list;
        terminal.buyableItemsList = stock.ToArray();
        terminal.terminalTrigger = trigger;
        terminal.groupCredits = Terminal.StartingCredits;
        return terminal;
    }

    // A moon: open ground around the ship with outside nodes, the main entrance, and a walled facility below.
    static GameObject BuildLevel(SelectableLevel level)
    {
        var root = new GameObject($"Level {level.PlanetName}");
        var ground = Child(root.transform, "OutsideGround", new Vector3(0f, -0.5f, 0f), RoomLayer);
        ground.AddComponent<BoxCollider>().size = new Vector3(400f, 1f, 400f);
        for (int i = 0; i < 16; i++)
        {
            float angle = i * Mathf.PI * 2f / 16f;
            float radius = 40f + 20f * (i % 3);
            var node = Child(root.transform, $"OutsideAINode{i}", new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius));
            node.tag = "OutsideAINode";
        }

        var facility = Child(root.transform, "Facility", FacilityOrigin, RoomLayer).transform;
        void Box(string name, Vector3 at, Vector3 size) => Child(facility, name, at, RoomLayer).AddComponent<BoxCollider>().size = size;
        Box("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(46f, 1f, 46f));
        Box("Ceiling", new Vector3(0f, 8.5f, 0f), new Vector3(46f, 1f, 46f));
        Box("WallNorth", new Vector3(0f, 4f, 22.5f), new Vector3(46f, 8f, 1f));
        Box("WallSouth", new Vector3(0f, 4f, -22.5f), new Vector3(46f, 8f, 1f));
        Box("WallEast", new Vector3(22.5f, 4f, 0f), new Vector3(1f, 8f, 46f));
        Box("WallWest", new Vector3(-22.5f, 4f, 0f), new Vector3(1f, 8f, 46f));
        for (int x = -2; x <= 2; x++)
            for (int z = -2; z <= 2; z++)
                Child(facility, $"AINode{x + 2}{z + 2}", new Vector3(8f * x, 0f, 8f * z)).tag = "AINode";

        Entrance(root.transform, "EntranceTeleportA", MainEntrancePosition);
        Entrance(facility, "EntranceTeleportA (inside)", new Vector3(0f, 0f, -20f));
        return root;
    }

    static void Entrance(Transform parent, string name, Vector3 localPosition)
    {
        var go = Child(parent, name, localPosition);
        go.AddComponent<EntranceTeleport>();
    }
}
