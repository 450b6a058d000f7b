using System.Collections.Generic;
using MineCompany.Effects;
using MineCompany.Mobs;
using UnityEngine;
using UnityEngine.Rendering;

namespace MineCompany.Armor;

/// <summary>
/// Worn armour on the players' bodies: Minecraft's armour boxes (the humanoid model grown by a pixel,
/// half a pixel for leggings) textured with each piece's equipment texture, under the player's body.
/// </summary>
internal static class McArmorModel
{
    /// <summary>The game's player height in units; Minecraft's 32-pixel model is fitted to it.</summary>
    private const float PlayerHeight = 2.5f;
    private static readonly string[] SlotNames = { "helmet", "chestplate", "leggings", "boots" };

    private sealed class Shown
    {
        internal Transform Root;
        internal readonly string[] Keys = new string[McArmor.Slots];
        internal readonly GameObject[] Pieces = new GameObject[McArmor.Slots];
    }

    private static readonly Dictionary<int, Shown> ByPlayer = new();
    private static readonly Dictionary<string, McModelDef> Models = new();

    internal static void RefreshAll()
    {
        var sor = StartOfRound.Instance;
        if (sor == null || sor.allPlayerScripts == null)
        {
            ByPlayer.Clear();
            return;
        }
        foreach (var p in sor.allPlayerScripts)
            if (p != null) Refresh((int)p.playerClientId);
    }

    internal static void Refresh(int playerId)
    {
        var p = McNet.PlayerById(playerId);
        if (p == null) return;
        var body = p.thisPlayerBody != null ? p.thisPlayerBody : p.transform;
        if (!ByPlayer.TryGetValue(playerId, out var shown) || shown.Root == null || shown.Root.parent != body)
        {
            if (shown != null && shown.Root != null) Discard(shown.Root.gameObject);
            ByPlayer[playerId] = shown = new Shown { Root = NewRoot(body) };
        }

        // The own body is seen from inside: only its shadow, as the game does with the player model.
        var local = GameNetworkManager.Instance != null && GameNetworkManager.Instance.localPlayerController == p;
        var worn = McArmor.Of(playerId);
        for (int slot = 0; slot < McArmor.Slots; slot++)
        {
            var texture = worn[slot].IsEmpty ? null : TextureOf(worn[slot].Item.Equipment, slot);
            var key = texture == null ? null : texture + (local ? "|own" : "");
            if (key == shown.Keys[slot] && (key == null) == (shown.Pieces[slot] == null)) continue;
            if (shown.Pieces[slot] != null) Discard(shown.Pieces[slot]);
            shown.Pieces[slot] = key == null ? null : Build(shown.Root, slot, texture, local);
            shown.Keys[slot] = key;
        }
    }

    // Equipment names the worn texture: a texture key, or Minecraft's equipment asset name
    // ("iron" -> entity/equipment/humanoid/iron, leggings from humanoid_leggings).
    private static string TextureOf(string equipment, int slot)
    {
        if (string.IsNullOrEmpty(equipment)) return null;
        if (equipment.Contains('/')) return equipment;
        return (slot == 2 ? "entity/equipment/humanoid_leggings/" : "entity/equipment/humanoid/") + equipment;
    }

    private static Transform NewRoot(Transform body)
    {
        var root = new GameObject("McArmor") { layer = body.gameObject.layer };
        root.transform.SetParent(body, false);
        root.transform.localScale = Vector3.one * (PlayerHeight / (32f * McMobModel.Pixel));
        return root.transform;
    }

    private static GameObject Build(Transform root, int slot, string texture, bool local)
    {
        var go = new GameObject("armor_" + SlotNames[slot]) { layer = root.gameObject.layer };
        go.transform.SetParent(root, false);
        var renderers = new List<Renderer>();
        McMobModel.Build(ModelFor(slot, texture), go.transform, go.layer, renderers);
        foreach (var r in renderers)
        {
            r.gameObject.AddComponent<McArmorPart>().Slot = slot;
            r.shadowCastingMode = local ? ShadowCastingMode.ShadowsOnly : ShadowCastingMode.On;
        }
        return go;
    }

    // Gone at once for anything looking this frame, destroyed at the frame's end.
    private static void Discard(GameObject go)
    {
        go.SetActive(false);
        go.transform.SetParent(null, false);
        Object.Destroy(go);
    }

    // Minecraft's armour layers: 64x32, the humanoid unwrap (head 0,0; body 16,16; arms 40,16; legs 0,16).
    private static McModelDef ModelFor(int slot, string texture)
    {
        var key = slot + "|" + texture;
        if (Models.TryGetValue(key, out var def)) return def;
        float grow = slot == 2 ? 0.5f : 1f;
        McPart Body() => new("body", Vector3.zero, [new McBox(-4, 0, -2, 8, 12, 4, 16, 16, grow)]);
        McPart[] Legs() =>
        [
            new McPart("right_leg", new Vector3(-1.9f, 12, 0), [new McBox(-2, 0, -2, 4, 12, 4, 0, 16, grow)]),
            new McPart("left_leg", new Vector3(1.9f, 12, 0), [new McBox(-2, 0, -2, 4, 12, 4, 0, 16, grow, mirror: true)]),
        ];
        McPart[] parts = slot switch
        {
            0 => [new McPart("head", Vector3.zero, [new McBox(-4, -8, -4, 8, 8, 8, 0, 0, grow)])],
            1 =>
            [
                Body(),
                new McPart("right_arm", new Vector3(-5, 2, 0), [new McBox(-3, -2, -2, 4, 12, 4, 40, 16, grow)]),
                new McPart("left_arm", new Vector3(5, 2, 0), [new McBox(-1, -2, -2, 4, 12, 4, 40, 16, grow, mirror: true)]),
            ],
            2 => [Body(), .. Legs()],
            _ => Legs(),
        };
        return Models[key] = new McModelDef(texture, 64, 32, parts);
    }
}
