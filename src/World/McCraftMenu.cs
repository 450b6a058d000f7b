/*
 * Builds a screen-space menu for one crafting table and sends each choice to that table as a
 * server RPC. The menu shown lives in a static field, so Refresh and Close can reach it from
 * anywhere, and opening a new menu first closes the old one. Open creates the canvas and the row
 * container, frees the cursor, sets the local player's terminal flag and draws the rows. Close
 * clears those flags and destroys the canvas. Update closes the menu once the table, the local
 * player, their life or their reach is gone. Draw rebuilds every row from the recipe list, the
 * table's stored counts and the armour check.
 */
using System.Linq;
using GameNetcodeStuff;
using MineCompany.Armor;
using MineCompany.Items;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace MineCompany.World
{
    // The crafting table's menu: the recipes, the stored materials and taking armour off, on an overlay canvas
    // like the effect HUD's. Local to the one who opened it; the table's server checks every choice again.
    internal class McCraftMenu : MonoBehaviour
    {
        /// <summary>
        /// Vertical step between rows. Row places a row at -index * RowHeight below the list's top,
        /// so with 40 the fourth row (index 3) sits 120 units down.
        /// </summary>
        internal static float RowHeight = 40f;

        /// <summary>
        /// The menu now shown, if any. Open replaces it and Close nulls it, so at most one exists
        /// at a time.
        /// </summary>
        private static McCraftMenu _open;
        private McCraftingTable _table;
        private RectTransform _list;
        private TMP_FontAsset _font;

        internal static void Open(McCraftingTable table)
        {
            // Closing first destroys any earlier canvas and resets its cursor and flag before this
            // one sets them again.
            Close();
            var go = new GameObject("McCraftMenu");
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 41; // over the effect HUD
            var scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            _open = go.AddComponent<McCraftMenu>();
            _open._table = table;
            // Borrows the font of the first non-null HUD control tip. It stays null when there is
            // no HUD or no tips, and Row then keeps TextMeshPro's default font.
            _open._font = HUDManager.Instance?.controlTipLines?.FirstOrDefault(t => t != null)?.font;
            _open._list = new GameObject("List", typeof(RectTransform)).transform as RectTransform;
            _open._list.SetParent(go.transform, false);
            // The list is anchored and pivoted at the top centre and then moved 120 units down, so
            // rows hang downward from that point.
            _open._list.anchorMin = _open._list.anchorMax = _open._list.pivot = new Vector2(0.5f, 1f);
            _open._list.anchoredPosition = new Vector2(0, -120);
            // The terminal's way of keeping the player's own controls off the world while a menu is up.
            Me.inTerminalMenu = true;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            _open.Draw();
        }

        internal static void Refresh()
        {
            if (_open != null) _open.Draw();
        }

        internal static void Close()
        {
            if (_open == null) return;
            // The player may already be gone by now, so the flag is only cleared when the player
            // exists.
            if (Me != null) Me.inTerminalMenu = false;
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            Destroy(_open.gameObject);
            _open = null;
        }

        private static PlayerControllerB Me => GameNetworkManager.Instance?.localPlayerController;

        // Walking out of reach or dying closes it, as the table would refuse the choice anyway.
        private void Update()
        {
            var me = Me;
            if (_table == null || me == null || me.isPlayerDead || !_table.InReach(me)) Close();
        }

        private void Draw()
        {
            // Clears the previous rows. The children are copied to a list first, so the loop walks
            // a fixed set while it destroys them.
            foreach (Transform row in _list.Cast<Transform>().ToList()) Destroy(row.gameObject);
            // n counts rows across all sections, so each new row lands just below the last one
            // whatever rows were skipped.
            int playerId = (int)Me.playerClientId, n = 0;
            for (int i = 0; i < McRecipes.All.Count; i++)
            {
                McRecipe r = McRecipes.All[i];
                // Copied into a loop-local so that each button's lambda keeps its own index rather
                // than the loop's final value.
                int recipe = i;
                Row(n++, $"{r.ResultDef.Name} : {r.CostText}", _table.CanCraft(r), () => _table.CraftServerRpc(playerId, recipe));
            }
            var counts = _table.Counts;
            for (int i = 0; i < counts.Count; i++)
            {
                // Materials with nothing stored get no row, and n only advances for stored ones.
                // For example, counts {0, 5} give a single row, for material 1.
                if (counts[i] <= 0) continue;
                int material = i;
                // The label shows at most one stack (McStack.Max) next to the full stored count.
                // Take-out rows are always drawn as active.
                Row(n++, $"Take out {McItemDefs.Materials[i].Name} x{Mathf.Min(counts[i], McStack.Max)} ({counts[i]} stored)", true,
                    () => _table.TakeOutServerRpc(playerId, material));
            }
            // The armour row is greyed when McArmor.Any is false but keeps its button, because
            // active only changes the text colour.
            Row(n++, "Take off armour", McArmor.Any(playerId), () => _table.TakeOffArmorServerRpc(playerId));
            Row(n, "Close", true, Close);
        }

        // One clickable line; what can't be done is greyed.
        private void Row(int index, string label, bool active, UnityAction onClick)
        {
            var go = new GameObject("Row" + index, typeof(RectTransform));
            var rt = go.transform as RectTransform;
            rt.SetParent(_list, false);
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 1f);
            rt.sizeDelta = new Vector2(900, RowHeight);
            rt.anchoredPosition = new Vector2(0, -index * RowHeight);
            var back = go.AddComponent<Image>();
            back.color = new Color(0, 0, 0, 0.6f);
            go.AddComponent<Button>().onClick.AddListener(onClick);
            var text = new GameObject("Text", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            text.transform.SetParent(rt, false);
            if (_font != null) text.font = _font;
            text.fontSize = 24;
            text.text = label;
            text.color = active ? Color.white : new Color(0.55f, 0.55f, 0.55f);
            // Stops the label from catching clicks, so they reach the row's Image and Button.
            text.raycastTarget = false;
            var trt = text.transform as RectTransform;
            trt.anchorMin = Vector2.zero;
            trt.anchorMax = Vector2.one;
            // Stretches the text over the whole row.
            trt.offsetMin = trt.offsetMax = Vector2.zero;
        }
    }
}
