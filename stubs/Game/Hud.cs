// Stand-in for Lethal Company (the game's own classes): the HUD - control tips, item slot icons, health.
using System.Runtime.CompilerServices;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance;

    public GameObject HUDContainer;
    public TextMeshProUGUI[] controlTipLines = new TextMeshProUGUI[0];
    public Image[] itemSlotIcons = new Image[0];
    public Image[] itemSlotIconFrames = new Image[0];
    public Image itemOnlySlotIcon;
    public Image holdingTwoHandedItem;
    public RawImage playerScreenTexture;
    public TextMeshProUGUI healthCounter;

    private static readonly Color SlotFrame = new(0.9f, 0.4f, 0.1f, 0.5f);
    private static readonly Color SelectedSlotFrame = new(0.9f, 0.4f, 0.1f, 1f);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        Instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        ClearControlTips();
        HighlightSlot(0);
    }

    public override void OnDestroy()
    {
        if (Instance == this) Instance = null;
        base.OnDestroy();
    }

    // With an item in hand the first line tells how to drop it and the given lines follow.
    public void ChangeControlTipMultiple(string[] allLines, bool holdingItem = false, Item itemProperties = null)
    {
        ClearControlTips();
        int first = 0;
        if (holdingItem && itemProperties != null && controlTipLines.Length > 0)
        {
            controlTipLines[0].text = $"Drop {itemProperties.itemName} : [G]";
            first = 1;
        }
        if (allLines == null) return;
        for (int i = 0; i < allLines.Length && i + first < controlTipLines.Length; i++)
            controlTipLines[i + first].text = allLines[i];
    }

    public void ClearControlTips()
    {
        foreach (var line in controlTipLines)
            if (line != null) line.text = "";
    }

    public void UpdateHealthUI(int health, bool hideHealthNumber = false)
    {
        if (healthCounter != null) healthCounter.text = hideHealthNumber ? "" : health.ToString();
    }

    /// <summary>
    /// Empty in this stub, so nothing changes on screen; the game's class uses the health value to
    /// show cracks on the helmet visor.
    /// </summary>
    public void SetCracksOnVisor(float health) { }

    internal void HighlightSlot(int slot)
    {
        for (int i = 0; i < itemSlotIconFrames.Length; i++)
            if (itemSlotIconFrames[i] != null) itemSlotIconFrames[i].color = i == slot ? SelectedSlotFrame : SlotFrame;
    }
}
