// Stand-in for Lethal Company (the game's own classes): the ship's terminal - typed words, keywords, nodes and the shop.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using Unity.Netcode;
using UnityEngine;

public class TerminalNode : ScriptableObject
{
    public string displayText = "";
    public bool clearPreviousText = true;
    public int maxCharactersToType = 50;
    public int buyItemIndex = -1;
    public bool isConfirmationNode;
    public int itemCost;
    public bool overrideOptions;
    public bool acceptAnything;
    public CompatibleNoun[] terminalOptions = new CompatibleNoun[0];
}

public class TerminalKeyword : ScriptableObject
{
    public string word = "";
    public bool isVerb;
    public CompatibleNoun[] compatibleNouns = new CompatibleNoun[0];
    public TerminalNode specialKeywordResult;
    public TerminalKeyword defaultVerb;
}

public class CompatibleNoun
{
    public TerminalKeyword noun;
    public TerminalNode result;

    public CompatibleNoun() { }
    public CompatibleNoun(TerminalKeyword noun, TerminalNode result) { this.noun = noun; this.result = result; }
}

public class TerminalNodesList : ScriptableObject
{
    // By index: 0 start screen, 1 help, 2 cannot afford, 3 dropship full, 4 word not understood, 5 nothing to do with the word.
    public List<TerminalNode> specialNodes = new();
    public TerminalKeyword[] allKeywords = new TerminalKeyword[0];
}

public class Terminal : NetworkBehaviour
{
    internal const int StartingCredits = 60;
    internal const int MaxItemsInDropship = 12;

    public TerminalNodesList terminalNodes;
    public Item[] buyableItemsList = new Item[0];
    public int[] itemSalesPercentages = new int[0];
    public List<int> orderedItemsFromTerminal = new();
    public int numberOfItemsInDropship;
    public int groupCredits = StartingCredits;
    public int totalCostOfItems;
    public int playerDefinedAmount = 1;
    public InteractTrigger terminalTrigger;

    // The screen: what it shows, and how many of its last characters the player typed.
    public string currentText = "";
    public int textAdded;
    public TerminalNode currentNode;

    private bool hasGottenNoun;
    private bool hasGottenVerb;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        if (terminalTrigger != null) terminalTrigger.onInteract.AddListener(_ => BeginUsingTerminal());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        var save = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.currentSaveFileName : null;
        if (save != null && ES3.KeyExists("GroupCredits", save)) groupCredits = ES3.Load<int>("GroupCredits", save);
        InitializeItemSalesPercentages();
        if (terminalNodes != null && terminalNodes.specialNodes.Count > 0) LoadNewNode(terminalNodes.specialNodes[0]);
    }

    public void InitializeItemSalesPercentages()
    {
        itemSalesPercentages = Enumerable.Repeat(100, buyableItemsList.Length).ToArray();
    }

    public void BeginUsingTerminal()
    {
        var me = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (me != null) me.inTerminalMenu = true;
    }

    // What the input field reports while the player types: the whole screen text after the change.
    // Only the typed part can be deleted, and no more than the node allows can be typed.
    public void TextChanged(string newText)
    {
        int change = newText.Length - currentText.Length;
        if (change < 0)
        {
            int removed = Math.Min(-change, textAdded);
            currentText = currentText.Substring(0, currentText.Length - removed);
            textAdded -= removed;
            return;
        }
        int room = Math.Max(0, (currentNode != null ? currentNode.maxCharactersToType : 50) - textAdded);
        if (change > room) newText = newText.Substring(0, currentText.Length + room);
        textAdded += newText.Length - currentText.Length;
        currentText = newText;
    }

    // Enter: the typed words pick a node; shop nodes are checked against the credits first.
    public void OnSubmit()
    {
        if (textAdded == 0) return;
        TerminalNode node;
        if (currentNode != null && currentNode.acceptAnything && currentNode.terminalOptions.Length > 0)
            node = currentNode.terminalOptions[0].result;
        else
            node = ParsePlayerSentence() ?? Special(4);
        if (node == null)
        {
            currentText = currentText.Substring(0, currentText.Length - textAdded);
            textAdded = 0;
            return;
        }
        if (node.itemCost != 0 || node.buyItemIndex != -1) LoadNewNodeIfAffordable(node);
        else LoadNewNode(node);
    }

    private TerminalNode Special(int index) =>
        terminalNodes != null && index < terminalNodes.specialNodes.Count ? terminalNodes.specialNodes[index] : null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string RemovePunctuation(string s)
    {
        var sb = new StringBuilder();
        foreach (char c in s)
            if (!char.IsPunctuation(c)) sb.Append(c);
        return sb.ToString().ToLower();
    }

    public TerminalNode ParsePlayerSentence()
    {
        int typed = Mathf.Clamp(textAdded, 0, currentText.Length);
        string s = RemovePunctuation(currentText.Substring(currentText.Length - typed));
        string[] words = s.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (currentNode != null && currentNode.overrideOptions)
        {
            foreach (string w in words)
            {
                var option = ParseWordOverrideOptions(w, currentNode.terminalOptions);
                if (option != null) return option;
            }
            return null;
        }
        string number = Regex.Match(s, "\\d+").Value;
        playerDefinedAmount = string.IsNullOrWhiteSpace(number) ? 1 : Mathf.Clamp(int.Parse(number), 0, 10);
        if (words.Length > 5 || terminalNodes == null) return null;

        hasGottenNoun = false;
        hasGottenVerb = false;
        TerminalKeyword verb = null;
        foreach (string w in words)
        {
            var keyword = ParseWord(w);
            if (keyword == null) continue;
            if (keyword.isVerb)
            {
                if (hasGottenVerb) continue;
                hasGottenVerb = true;
                verb = keyword;
                continue;
            }
            if (hasGottenNoun) continue;
            hasGottenNoun = true;
            var action = verb ?? keyword.defaultVerb;
            if (action != null)
            {
                var match = action.compatibleNouns.FirstOrDefault(n => n.noun == keyword);
                if (match != null) return match.result;
                return Special(5);
            }
            if (keyword.specialKeywordResult != null) return keyword.specialKeywordResult;
        }
        return verb != null ? verb.specialKeywordResult ?? Special(5) : null;
    }

    // An exact keyword, or else the first keyword the word begins.
    private TerminalKeyword ParseWord(string playerWord, int specificityRequired = 2)
    {
        if (playerWord.Length < specificityRequired) return null;
        TerminalKeyword partial = null;
        foreach (var keyword in terminalNodes.allKeywords)
        {
            if (keyword == null || (keyword.isVerb && hasGottenVerb)) continue;
            if (keyword.word == playerWord) return keyword;
            if (partial == null && playerWord.Length > specificityRequired && keyword.word.StartsWith(playerWord)) partial = keyword;
        }
        return partial;
    }

    private TerminalNode ParseWordOverrideOptions(string playerWord, CompatibleNoun[] options)
    {
        foreach (var option in options)
            if (option?.noun != null && option.noun.word.StartsWith(playerWord)) return option.result;
        return null;
    }

    private void LoadNewNodeIfAffordable(TerminalNode node)
    {
        if (node.buyItemIndex >= 0 && node.buyItemIndex < buyableItemsList.Length)
        {
            int sale = node.buyItemIndex < itemSalesPercentages.Length ? itemSalesPercentages[node.buyItemIndex] : 100;
            totalCostOfItems = (int)(buyableItemsList[node.buyItemIndex].creditsWorth * (sale / 100f) * playerDefinedAmount);
        }
        else
            totalCostOfItems = node.itemCost * Math.Max(1, playerDefinedAmount);
        if (groupCredits < totalCostOfItems)
        {
            LoadNewNode(Special(2));
            return;
        }
        if (node.buyItemIndex != -1 && numberOfItemsInDropship + playerDefinedAmount > MaxItemsInDropship)
        {
            LoadNewNode(Special(3));
            return;
        }
        if (!node.isConfirmationNode)
        {
            if (node.buyItemIndex != -1)
            {
                for (int i = 0; i < playerDefinedAmount; i++) orderedItemsFromTerminal.Add(node.buyItemIndex);
                numberOfItemsInDropship += playerDefinedAmount;
            }
            groupCredits = Mathf.Clamp(groupCredits - totalCostOfItems, 0, 10000000);
        }
        LoadNewNode(node);
    }

    public void LoadNewNode(TerminalNode node)
    {
        if (node == null) return;
        string text = TextPostProcess(node.displayText, node);
        currentText = node.clearPreviousText ? text : currentText + text;
        textAdded = 0;
        currentNode = node;
    }

    public string TextPostProcess(string modifiedDisplayText, TerminalNode node)
    {
        // Only these four tags and the two list tags below are filled in. The game's terminal
        // replaces further tags as well, and any such tag in a node's text stays as literal text
        // here.
        string text = modifiedDisplayText
            .Replace("[variableAmount]", playerDefinedAmount.ToString())
            .Replace("[totalCost]", totalCostOfItems.ToString())
            .Replace("[playerCredits]", groupCredits.ToString())
            .Replace("[numberOfItemsOnRoute]", numberOfItemsInDropship.ToString());
        if (text.Contains("[buyableItemsList]"))
        {
            var list = new StringBuilder();
            for (int i = 0; i < buyableItemsList.Length; i++)
            {
                int sale = i < itemSalesPercentages.Length ? itemSalesPercentages[i] : 100;
                list.Append($"\n* {buyableItemsList[i].itemName}  //  Price: ${(int)(buyableItemsList[i].creditsWorth * (sale / 100f))}");
            }
            text = text.Replace("[buyableItemsList]", list.ToString());
        }
        if (text.Contains("[moonsCatalogue]"))
        {
            var levels = StartOfRound.Instance != null ? StartOfRound.Instance.levels : new SelectableLevel[0];
            text = text.Replace("[moonsCatalogue]", string.Concat(levels.Select(l => $"\n* {l.PlanetName}")));
        }
        return text;
    }
}
