/*
 * Builds a screen-space overlay canvas with three containers: the effect list at the top right,
 * and the absorption-heart row and the armor row at the top left. Each LateUpdate redraws them
 * from McEffects.Local, McEffects.AbsorptionHp and McArmor.Points. Create must run first, because
 * it assigns the containers, sprites and font that LateUpdate reads. Row, heart and armor images
 * are made lazily and pooled. The pools only grow, and spare entries are deactivated instead of
 * destroyed.
 */
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using MineCompany.Armor;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MineCompany.Effects;

/// <summary>
/// Effect HUD: active effect list, absorption heart row and armor row.
/// Own overlay canvas on sortingOrder 40; local to each client.
/// </summary>
internal class McEffectHud : MonoBehaviour
{
    /// <summary>
    /// These static layout values are in canvas units at the 1920x1080 reference. They are read
    /// again every LateUpdate, so changing them moves the HUD at once.
    /// </summary>
    internal static Vector2 ListAnchor = new(-28f, -380f);
    internal static float RowHeight = 56f;
    internal static Vector2 HeartsAnchor = new(48f, -400f);
    internal static float HeartSize = 27f;
    internal static float ArmorRowGap = 32f;

    /// <summary>
    /// Each heart uses two pool entries in _hearts: an even-index container with the matching
    /// odd-index fill drawn on top of it.
    /// </summary>
    private readonly List<Row> _rows = [];
    private readonly List<Image> _hearts = [];
    private RectTransform _list, _heartRow, _armorRow;
    private Sprite _armorFull, _armorHalf, _armorEmpty;
    private TMP_FontAsset _font;
    private Color _textColor = Color.white;
    private Sprite _frame, _full, _half, _container;
    private readonly List<Image> _armor = [];

    /// <summary>
    /// With matchWidthOrHeight set to 1, the canvas scale follows screen height only. The font and
    /// colour come from the first non-null control tip line. If there is none, TMP's default font
    /// and white are kept.
    /// </summary>
    internal static void Create(HUDManager hud)
    {
        var go = new GameObject("McEffectHud");
        var canvas = go.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 40;
        var scaler = go.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);
        scaler.matchWidthOrHeight = 1f;
        var effectHud = go.AddComponent<McEffectHud>();
        var vanillaText = hud.controlTipLines?.FirstOrDefault(t => t != null);
        effectHud._font = vanillaText != null ? vanillaText.font : null;
        if (vanillaText != null) effectHud._textColor = vanillaText.color;
        effectHud._frame = McAssets.Sprite("gui/sprites/hud/effect_background");
        effectHud._full = McAssets.Sprite("gui/sprites/hud/heart/absorbing_full");
        effectHud._half = McAssets.Sprite("gui/sprites/hud/heart/absorbing_half");
        effectHud._container = McAssets.Sprite("gui/sprites/hud/heart/container");
        // The list anchors to the top-right corner. The heart and armor rows anchor to the
        // top-left corner, so their children grow rightward from that point.
        effectHud._list = Rect("Effects", go.transform, new(1, 1));
        effectHud._heartRow = Rect("Absorption", go.transform, new(0, 1));
        effectHud._armorRow = Rect("Armor", go.transform, new(0, 1));
        effectHud._armorFull = McAssets.Sprite("gui/sprites/hud/armor_full");
        effectHud._armorHalf = McAssets.Sprite("gui/sprites/hud/armor_half");
        effectHud._armorEmpty = McAssets.Sprite("gui/sprites/hud/armor_empty");
    }

    /// <summary>
    /// Creates a zero-size container pinned to one anchor point, so that anchoredPosition moves it
    /// relative to that corner of the canvas.
    /// </summary>
    private static RectTransform Rect(string name, Transform parent, Vector2 anchor)
    {
        var rt = new GameObject(name, typeof(RectTransform)).transform as RectTransform;
        rt.SetParent(parent, false);
        rt.anchorMin = rt.anchorMax = rt.pivot = anchor;
        rt.sizeDelta = Vector2.zero;
        return rt;
    }

    private void LateUpdate()
    {
        var p = GameNetworkManager.Instance?.localPlayerController;
        // The whole HUD hides when there is no local player, when the player is dead or in the
        // terminal, or when the vanilla HUD container is inactive.
        bool show = p != null && !p.isPlayerDead && !p.inTerminalMenu
            && HUDManager.Instance != null && HUDManager.Instance.HUDContainer != null
            && HUDManager.Instance.HUDContainer.activeInHierarchy;
        _list.gameObject.SetActive(show);
        _heartRow.gameObject.SetActive(show);
        _armorRow.gameObject.SetActive(show);
        if (!show) return;
        int armor = McArmor.Points((int)p.playerClientId);
        _list.anchoredPosition = ListAnchor;
        _armorRow.anchoredPosition = HeartsAnchor;
        // The heart row drops below the armor row only while armor is shown. For example,
        // HeartsAnchor (48,-400) with armor above zero places the hearts at (48,-432).
        _heartRow.anchoredPosition = HeartsAnchor - new Vector2(0, armor > 0 ? ArmorRowGap : 0);
        UpdateList();
        UpdateHearts();
        UpdateArmor(armor);
    }

    private void UpdateList()
    {
        // Beneficial effects sort first, then by enum value, so the order stays stable frame to
        // frame.
        var effects = McEffects.Local.Values.OrderBy(a => McEffects.Info(a.Id).Beneficial ? 0 : 1)
            .ThenBy(a => a.Id).ToList();
        while (_rows.Count < effects.Count) _rows.Add(MakeRow(_rows.Count));
        for (int i = 0; i < _rows.Count; i++)
        {
            var row = _rows[i];
            if (i >= effects.Count) { row.Root.SetActive(false); continue; }
            var e = effects[i];
            var info = McEffects.Info(e.Id);
            row.Root.SetActive(true);
            (row.Root.transform as RectTransform).anchoredPosition = new(0, -i * RowHeight);
            row.Icon.sprite = McAssets.Sprite(info.Icon);
            // Rounding up keeps the last fraction of a second visible as 0:01 instead of 0:00. For
            // example, 75.3 s shows as "1:16".
            int secs = Mathf.CeilToInt(e.Remaining);
            // The suffix from McPotions.Roman is appended directly after the name with no space.
            // Two spaces separate it from the timer.
            row.Text.text = $"{info.Name}{McPotions.Roman(e.Amplifier)}  {secs / 60}:{secs % 60:00}";
            row.Text.color = info.Beneficial ? _textColor : new(1, 0.45f, 0.4f);
            // Above 10 s the icon is opaque. Below that, a linear fade (Remaining/10 × 0.5) is
            // added to a cosine blink with a 0.5 s period, whose weight grows as time runs out,
            // plus 0.25. At 5 s the cosine is at its peak, giving 0.25 + 0.125 + 0.25 = 0.625.
            // Only the icon fades, not the text.
            float alpha = e.Remaining > 10f ? 1f
                : Mathf.Clamp01(e.Remaining / 10f * 0.5f
                    + Mathf.Cos(e.Remaining * 20 * Mathf.PI / 5) * Mathf.Clamp01(1 - e.Remaining / 10f) * 0.25f + 0.25f);
            row.Icon.color = new(1, 1, 1, alpha);
        }
    }

    /// <summary>
    /// Each row is a 48x48 square at the list's top-right. The frame fills the square, and the icon
    /// is inset 6 units on every side. The 420-wide, right-aligned text stretches along the
    /// square's left edge and ends 10 units left of it.
    /// </summary>
    private Row MakeRow(int index)
    {
        var root = new GameObject("Effect" + index, typeof(RectTransform));
        root.transform.SetParent(_list, false);
        var rt = root.transform as RectTransform;
        rt.pivot = rt.anchorMin = rt.anchorMax = new(1, 1);
        rt.sizeDelta = new(48, 48);
        var frame = new GameObject("Frame", typeof(RectTransform)).AddComponent<Image>();
        frame.transform.SetParent(root.transform, false);
        frame.sprite = _frame;
        frame.raycastTarget = false;
        Fill(frame.transform as RectTransform, Vector2.zero);
        var icon = new GameObject("Icon", typeof(RectTransform)).AddComponent<Image>();
        icon.transform.SetParent(root.transform, false);
        icon.raycastTarget = false;
        Fill(icon.transform as RectTransform, new(6, 6));
        var text = new GameObject("Text", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
        text.transform.SetParent(root.transform, false);
        if (_font != null) text.font = _font;
        text.fontSize = 27;
        text.alignment = TextAlignmentOptions.MidlineRight;
        text.enableWordWrapping = false;
        text.raycastTarget = false;
        var trt = text.transform as RectTransform;
        trt.anchorMin = new(0, 0);
        trt.anchorMax = new(0, 1);
        trt.pivot = new(1, 0.5f);
        trt.sizeDelta = new(420, 0);
        trt.anchoredPosition = new(-10, 0);
        return new Row { Root = root, Icon = icon, Text = text };
    }

    private static void Fill(RectTransform rt, Vector2 inset)
    {
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        // offsetMax is negated so that a positive inset shrinks the rectangle from both corners.
        rt.offsetMin = inset;
        rt.offsetMax = -inset;
    }

    private void UpdateHearts()
    {
        // Each half heart is one minecraft point of HpPerMc game HP, and the 0.01 floor prevents
        // division by zero. With HpPerMc 5 and 12 absorption, halves = 3 and hearts = 2, and the
        // second heart shows half.
        int halves = Mathf.CeilToInt(McEffects.AbsorptionHp / Mathf.Max(0.01f, McEffects.HpPerMc));
        int hearts = (halves + 1) / 2;
        while (_hearts.Count < hearts * 2)
        {
            var img = new GameObject("Heart", typeof(RectTransform)).AddComponent<Image>();
            img.transform.SetParent(_heartRow, false);
            img.raycastTarget = false;
            var rt = img.transform as RectTransform;
            rt.pivot = rt.anchorMin = rt.anchorMax = new(0, 1);
            _hearts.Add(img);
        }
        for (int i = 0; i < _hearts.Count; i++)
        {
            int heart = i / 2;
            bool container = i % 2 == 0;
            var img = _hearts[i];
            img.gameObject.SetActive(heart < hearts);
            if (heart >= hearts) continue;
            var rt = img.transform as RectTransform;
            rt.sizeDelta = new(HeartSize, HeartSize);
            // The step is 8/9 of the icon size, so neighbouring icons overlap slightly. At size 27
            // the step is 24 units.
            rt.anchoredPosition = new(heart * HeartSize * 8 / 9, 0);
            img.sprite = container ? _container : heart * 2 + 1 == halves ? _half : _full;
        }
    }

    private void UpdateArmor(int points)
    {
        // Any armor shows all 10 icons, and no armor shows none.
        int count = points > 0 ? 10 : 0;
        while (_armor.Count < count)
        {
            var img = new GameObject("ArmorIcon", typeof(RectTransform)).AddComponent<Image>();
            img.transform.SetParent(_armorRow, false);
            img.raycastTarget = false;
            var rt = img.transform as RectTransform;
            rt.pivot = rt.anchorMin = rt.anchorMax = new(0, 1);
            _armor.Add(img);
        }
        for (int i = 0; i < _armor.Count; i++)
        {
            var img = _armor[i];
            img.gameObject.SetActive(i < count);
            if (i >= count) continue;
            var rt = img.transform as RectTransform;
            rt.sizeDelta = new(HeartSize, HeartSize);
            rt.anchoredPosition = new(i * HeartSize * 8 / 9, 0);
            // Icon i covers points 2i+1 and 2i+2. With 5 points, icons 0 and 1 are full, icon 2 is
            // half, and icons 3 to 9 are empty.
            img.sprite = i * 2 + 1 < points ? _armorFull : i * 2 + 1 == points ? _armorHalf : _armorEmpty;
        }
    }

    /// <summary>
    /// Holds references to one pooled row's objects, so that UpdateList can change them without
    /// looking them up.
    /// </summary>
    private sealed class Row
    {
        internal GameObject Root;
        internal Image Icon;
        internal TextMeshProUGUI Text;
    }
}
