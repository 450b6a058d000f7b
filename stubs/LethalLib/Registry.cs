// Replacement for LethalLib (another mod): what was registered, and the Harmony postfixes that hand it to the game.
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using static LethalLib.Modules.Levels;

namespace LethalLib.StandIn
{
    internal static class Registry
    {
        internal record ShopItem(Item Item, int Price);
        internal record ScrapItem(Item Item, int Rarity, LevelTypes Levels);
        internal record EnemyEntry(EnemyType Type, int Rarity, LevelTypes Levels, Modules.Enemies.SpawnType Spawn, string[] Overrides);

        internal static readonly List<Item> Items = new();
        internal static readonly List<ShopItem> Shop = new();
        internal static readonly List<ScrapItem> Scrap = new();
        internal static readonly List<EnemyEntry> Enemies = new();
        private static readonly List<GameObject> Prefabs = new();

        // Prefabs already given to the current session's NetworkManager.
        private static NetworkManager _manager;
        private static readonly HashSet<GameObject> Registered = new();
        private static bool _patched;

        internal static void EnsurePatched()
        {
            if (_patched) return;
            _patched = true;
            var harmony = new Harmony("lethallib.standin");
            Patch(harmony, typeof(GameNetworkManager), "Start", nameof(RegisterPrefabs));
            Patch(harmony, typeof(StartOfRound), "Awake", nameof(AfterStartOfRound));
            Patch(harmony, typeof(StartOfRound), "Start", nameof(AfterStartOfRound));
            Patch(harmony, typeof(Terminal), "Awake", nameof(AfterTerminal));
            Patch(harmony, typeof(Terminal), "Start", nameof(AfterTerminal));
        }

        private static void Patch(Harmony harmony, Type type, string method, string postfix)
        {
            var target = AccessTools.DeclaredMethod(type, method);
            if (target != null) harmony.Patch(target, postfix: new HarmonyMethod(typeof(Registry), postfix));
        }

        // A new start of the plug-in in the same process stands for a new game process: registrations start over.
        internal static void Clear()
        {
            Items.Clear();
            Shop.Clear();
            Scrap.Clear();
            Enemies.Clear();
        }

        internal static void AddItem(Item item)
        {
            if (!Items.Contains(item)) Items.Add(item);
        }

        internal static void AddPrefab(GameObject prefab)
        {
            Prefabs.Add(prefab);
            RegisterPrefabs();
        }

        // Gives every prefab (made here, or an item's or enemy's) to the running session's NetworkManager, once each.
        private static void RegisterPrefabs()
        {
            var manager = NetworkManager.Singleton;
            if (manager == null) return;
            if (manager != _manager)
            {
                _manager = manager;
                Registered.Clear();
            }
            var all = Prefabs.Concat(Items.Select(i => i.spawnPrefab)).Concat(Enemies.Select(e => e.Type.enemyPrefab));
            foreach (var prefab in all)
                if (prefab != null && prefab.GetComponent<NetworkObject>() != null && Registered.Add(prefab))
                    manager.AddNetworkPrefab(prefab);
        }

        // Patched in on Awake and Start: whichever has the lists filled in; adding is idempotent.
        private static void AfterStartOfRound(StartOfRound __instance)
        {
            RegisterPrefabs();
            var itemsList = __instance.allItemsList?.itemsList;
            if (itemsList != null)
                foreach (var item in Items)
                    if (!itemsList.Contains(item)) itemsList.Add(item);
            if (__instance.levels == null) return;
            foreach (var level in __instance.levels)
                if (level != null) AddToLevel(level);
        }

        private static void AddToLevel(SelectableLevel level)
        {
            LevelTypes flag = FlagOf(level);
            foreach (var scrap in Scrap)
                if ((scrap.Levels & flag) != 0 && level.spawnableScrap != null
                    && !level.spawnableScrap.Any(s => s.spawnableItem == scrap.Item))
                    level.spawnableScrap.Add(new SpawnableItemWithRarity { spawnableItem = scrap.Item, rarity = scrap.Rarity });

            foreach (var enemy in Enemies)
            {
                bool byName = enemy.Overrides.Any(o => !string.IsNullOrWhiteSpace(o)
                    && level.PlanetName != null && level.PlanetName.IndexOf(o.Trim(), StringComparison.OrdinalIgnoreCase) >= 0);
                if ((enemy.Levels & flag) == 0 && !byName) continue;
                var list = enemy.Spawn switch
                {
                    Modules.Enemies.SpawnType.Outside => level.OutsideEnemies,
                    Modules.Enemies.SpawnType.Daytime => level.DaytimeEnemies,
                    _ => level.Enemies,
                };
                if (list != null && !list.Any(e => e.enemyType == enemy.Type))
                    list.Add(new SpawnableEnemyWithRarity { enemyType = enemy.Type, rarity = enemy.Rarity });
            }
        }

        // "41 Experimentation" -> ExperimentationLevel; levels that aren't vanilla moons are Modded.
        internal static LevelTypes FlagOf(SelectableLevel level)
        {
            string name = (level.PlanetName ?? "").TrimStart("0123456789 ".ToCharArray()).Replace(" ", "");
            return name.Length > 0 && !char.IsDigit(name[0]) && Enum.TryParse(name + "Level", true, out LevelTypes flag)
                ? flag : LevelTypes.Modded;
        }

        // Shop items join the store list; each gets a keyword the "buy" verb takes, a request node asking to
        // confirm and an order node, like the game's stock items. Patched in on Awake and Start; idempotent.
        private static void AfterTerminal(Terminal __instance)
        {
            var nodesList = __instance.terminalNodes;
            var keywords = nodesList?.allKeywords.ToList();
            var buy = keywords?.FirstOrDefault(k => k != null && k.isVerb && k.word == "buy");
            if (buy == null) return;
            var confirm = keywords.FirstOrDefault(k => k != null && k.word == "confirm");
            var deny = keywords.FirstOrDefault(k => k != null && k.word == "deny");
            // The terminal's own "cancelled" node, found through a stock item's DENY option.
            var cancel = buy.compatibleNouns
                .SelectMany(n => n.result?.terminalOptions ?? new CompatibleNoun[0])
                .FirstOrDefault(o => o.noun == deny && deny != null)?.result
                ?? NewNode("CancelPurchase", "Cancelled order.\n\n");

            var items = __instance.buyableItemsList.ToList();
            var nouns = buy.compatibleNouns.ToList();
            foreach (var shop in Shop)
            {
                if (items.Contains(shop.Item)) continue;
                var item = shop.Item;
                item.creditsWorth = shop.Price;
                int index = items.Count;
                items.Add(item);

                string word = item.itemName.ToLowerInvariant().Replace(" ", "-");
                var keyword = ScriptableObject.CreateInstance<TerminalKeyword>();
                keyword.name = word;
                keyword.word = word;
                keyword.defaultVerb = buy;
                keywords.Add(keyword);

                var ordered = NewNode($"Buy{item.itemName}Confirm",
                    $"Ordered [variableAmount] {item.itemName}s. Your new balance is $[playerCredits].\n\n");
                ordered.buyItemIndex = index;
                ordered.itemCost = shop.Price;
                var request = NewNode($"Buy{item.itemName}",
                    $"You have requested to order {item.itemName}s. Amount: [variableAmount].\nTotal cost of items: $[totalCost].\n\nPlease CONFIRM or DENY.\n\n");
                request.buyItemIndex = index;
                request.itemCost = shop.Price;
                request.isConfirmationNode = true;
                request.overrideOptions = true;
                request.terminalOptions = new[] { new CompatibleNoun(confirm, ordered), new CompatibleNoun(deny, cancel) };
                // Only the buy verb gets a noun for the item in this stub, whereas LethalLib also
                // gives each shop item an info node under the terminal's info verb.
                nouns.Add(new CompatibleNoun(keyword, request));
            }
            __instance.buyableItemsList = items.ToArray();
            buy.compatibleNouns = nouns.ToArray();
            nodesList.allKeywords = keywords.ToArray();
            // Sales are per store slot: new slots sell at full price (Start fills them when it runs after this).
            if (__instance.itemSalesPercentages.Length < items.Count)
                __instance.itemSalesPercentages = __instance.itemSalesPercentages
                    .Concat(Enumerable.Repeat(100, items.Count - __instance.itemSalesPercentages.Length)).ToArray();
        }

        private static TerminalNode NewNode(string name, string text)
        {
            var node = ScriptableObject.CreateInstance<TerminalNode>();
            node.name = name;
            node.displayText = text;
            return node;
        }
    }
}
