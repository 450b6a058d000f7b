/*
 * Relays potion effects, thrown potions, splashes, item placements, hand contents, armor snapshots
 * and armor wear between peers as Unity Netcode named messages. EnsureRegistered binds every
 * handler to the current session's messaging manager, and each send path calls it first. Effects,
 * throws and splashes start on a client and go to the host. The host checks that the sender owns
 * the player named in the payload, rewrites the cleaned values, forwards them to the other clients
 * and then applies them itself. Placement, hand and armor messages flow only from host to clients,
 * and wear reports flow only to the host.
 */
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using MineCompany.Armor;
using MineCompany.Items;
using MineCompany.World;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace MineCompany.Effects;

/// <summary>
/// Named-message networking for potion effects, thrown potions, placement, hand contents and armor.
/// Clients send to the host, which checks the sender and forwards the message to everyone else.
/// </summary>
internal static class McNet
{
    /// <summary>
    /// Each string is the key shared by the sender and the registered handler, so changing a name
    /// on one side stops that message type from being handled.
    /// </summary>
    private const string EffectsMsg = "sollavel.mc.effects";
    private const string ThrowMsg = "sollavel.mc.throw";
    private const string SplashMsg = "sollavel.mc.splash";
    private const string PlacedMsg = "sollavel.mc.placed";
    private const string HandMsg = "sollavel.mc.hand";     // "you are now holding these potions"
    private const string ArmorMsg = "sollavel.mc.armor";
    private const string ArmorRequestMsg = "sollavel.mc.armorreq";
    private const string ArmorWearMsg = "sollavel.mc.armorwear";

    /// <summary>
    /// Compared by reference in EnsureRegistered. A new session's manager differs from the stored
    /// one and triggers a fresh bind, while a repeat call within the same session returns before
    /// registering twice.
    /// </summary>
    private static CustomMessagingManager _registered;     // manager the handlers are bound to

    /// <summary>
    /// Register handlers on the CURRENT session's CustomMessagingManager. The manager is recreated per
    /// session, so re-bind whenever the manager changes.
    /// </summary>
    internal static void EnsureRegistered()
    {
        var mgr = NetworkManager.Singleton;
        // A manager that is not listening has no session yet, so it is treated like a missing
        // manager and nothing is bound.
        var messaging = mgr != null && mgr.IsListening ? mgr.CustomMessagingManager : null;
        if (messaging == null || messaging == _registered) return;
        _registered = messaging;
        messaging.RegisterNamedMessageHandler(EffectsMsg, OnEffects);
        messaging.RegisterNamedMessageHandler(ThrowMsg, OnThrow);
        messaging.RegisterNamedMessageHandler(SplashMsg, OnSplash);
        messaging.RegisterNamedMessageHandler(PlacedMsg, OnPlaced);
        messaging.RegisterNamedMessageHandler(HandMsg, OnHand);
        messaging.RegisterNamedMessageHandler(ArmorMsg, OnArmor);
        messaging.RegisterNamedMessageHandler(ArmorRequestMsg, OnArmorRequest);
        messaging.RegisterNamedMessageHandler(ArmorWearMsg, OnArmorWear);
        // A joiner only hears new state, so ask the host for the armor that is already worn.
        if (mgr != null && !mgr.IsServer) SendArmorRequest();
    }

    /// <summary>The controlled player belonging to this client id.</summary>
    private static PlayerControllerB PlayerOf(ulong clientId)
    {
        var start = StartOfRound.Instance;
        if (start == null) return null;
        // Only player-controlled slots can match, so an empty seat never answers for a client id;
        // returns null when no player matches or no round exists.
        return start.allPlayerScripts.FirstOrDefault(p =>
            p != null && p.isPlayerControlled && p.actualClientId == clientId);
    }

    /// <summary>Bounds-checked, null-safe lookup of a player by index.</summary>
    internal static PlayerControllerB PlayerById(int id)
    {
        // Takes an index into allPlayerScripts, not a network client id as PlayerOf does; returns
        // null for a missing round or an index outside the array.
        PlayerControllerB[] players = StartOfRound.Instance?.allPlayerScripts;
        return players == null || id < 0 || id >= players.Length ? null : players[id];
    }

    /// <summary>Re-broadcast from the host to everyone except the sender (who already applied it locally).</summary>
    private static void Forward(string name, ulong from, FastBufferWriter w)
    {
        var mgr = NetworkManager.Singleton;
        // Excludes the host and the original sender. For example, with clients 0 (host), 1, 2 and
        // 3 and a message from 2, it goes to 1 and 3; with only the host and the sender connected
        // the list is empty and nothing is sent.
        var to = mgr.ConnectedClientsIds.Where(id => id != NetworkManager.ServerClientId && id != from).ToList();
        if (to.Count > 0) mgr.CustomMessagingManager.SendNamedMessage(name, to, w, NetworkDelivery.ReliableSequenced);
    }

    /// <summary>Client → host → everyone else. The host forwards directly.</summary>
    private static void SendFromHere(string name, FastBufferWriter w)
    {
        var mgr = NetworkManager.Singleton;
        if (mgr == null || !mgr.IsListening) return;
        EnsureRegistered();
        // Passing ServerClientId as the origin on the host excludes only the host itself, so every
        // connected client receives the message.
        if (mgr.IsServer) Forward(name, NetworkManager.ServerClientId, w);
        else mgr.CustomMessagingManager.SendNamedMessage(name, NetworkManager.ServerClientId, w, NetworkDelivery.ReliableSequenced);
    }

    // ---------------------------------------------------------------- effects

    internal static void SendEffects(PlayerControllerB me, IEnumerable<ActiveEffect> effects)
    {
        // Expired effects are dropped and at most 32 are sent, matching the 32-entry cap on
        // receipt. The wire needs 2 header bytes plus 6 bytes per entry, which fits within the 8 +
        // 8n buffer.
        var list = effects.Where(e => e.Remaining > 0f).Take(32).ToList();
        using var w = new FastBufferWriter(8 + list.Count * 8, Allocator.Temp);
        WriteEffects(w, (int)me.playerClientId, list.Select(e => (e.Id, e.Amplifier, e.Remaining)));
        SendFromHere(EffectsMsg, w);
    }

    /// <summary>
    /// Layout: player byte, count byte, then per effect an id byte, an amplifier byte and remaining
    /// seconds as a float. The list is materialized first because the count must precede the
    /// entries.
    /// </summary>
    private static void WriteEffects(FastBufferWriter w, int playerId, IEnumerable<(McEffect, int, float)> list)
    {
        var items = list.ToArray();
        byte b = (byte)playerId;
        w.WriteValueSafe(in b);
        b = (byte)items.Length;
        w.WriteValueSafe(in b);
        foreach (var (id, amp, rem) in items)
        {
            b = (byte)id;
            w.WriteValueSafe(in b);
            // Clamping before the byte cast keeps large amplifiers from wrapping; 300 is sent as
            // 255 instead of 44.
            b = (byte)Mathf.Clamp(amp, 0, 255);
            w.WriteValueSafe(in b);
            w.WriteValueSafe(in rem);
        }
    }

    private static void OnEffects(ulong sender, FastBufferReader r)
    {
        r.ReadValueSafe(out byte playerId);
        r.ReadValueSafe(out byte count);
        var list = new List<(McEffect, int, float)>();
        // The i < 32 bound caps the loop even when the count byte claims up to 255 entries.
        for (int i = 0; i < count && i < 32; i++)
        {
            r.ReadValueSafe(out byte id);
            r.ReadValueSafe(out byte amp);
            r.ReadValueSafe(out float rem);
            // All three fields are read before the check, so skipping one bad entry keeps the
            // stream aligned for the rest. Surviving entries are capped at amplifier 9 and 3600
            // seconds; amplifier 200 with 9999 s becomes 9 and 3600.
            if (id > (byte)McEffect.SlowFalling || float.IsNaN(rem) || rem <= 0f) continue;
            // Clamped: a hostile client cannot wedge a remote player into permanent poison.
            list.Add(((McEffect)id, Mathf.Min(amp, 9), Mathf.Min(rem, 3600f)));
        }

        var mgr = NetworkManager.Singleton;
        if (mgr.IsServer)
        {
            // Only the owning client may set their own state.
            var owner = PlayerOf(sender);
            if (owner == null || (int)owner.playerClientId != playerId) return;
            // The host re-serializes from the cleaned list, so other clients receive the clamped
            // values rather than the sender's raw bytes.
            using var w = new FastBufferWriter(8 + list.Count * 8, Allocator.Temp);
            WriteEffects(w, playerId, list);
            Forward(EffectsMsg, sender, w);
        }
        // Remaining durations become expiry times on this peer's own clock. At Time.time 120, 30 s
        // remaining expires at 150, so peers do not need synchronized clocks. Runs on the host and
        // on every receiving client.
        McEffects.OnRemoteEffects(playerId, list.Select(e => new RemoteEffect(e.Item1, e.Item2, Time.time + e.Item3)).ToList());
    }

    // ---------------------------------------------------------------- thrown potions

    internal struct Throw
    {
        /// <summary>
        /// Thrower is a player index resolved through PlayerById, and Potion indexes McPotions.All.
        /// Each of these int fields travels as a single byte.
        /// </summary>
        public int Thrower;
        public int Potion;
        public int Variant;
        public Vector3 Origin;
        public Vector3 Velocity;
    }

    internal static void SendThrow(Throw t)
    {
        // Three bytes plus two Vector3 values (24 bytes) fit within 64.
        using var w = new FastBufferWriter(64, Allocator.Temp);
        Write(w, t);
        SendFromHere(ThrowMsg, w);
    }

    /// <summary>
    /// The field order here must match the read order in OnThrow.
    /// </summary>
    private static void Write(FastBufferWriter w, Throw t)
    {
        byte b = (byte)t.Thrower;
        w.WriteValueSafe(in b);
        b = (byte)t.Potion;
        w.WriteValueSafe(in b);
        b = (byte)t.Variant;
        w.WriteValueSafe(in b);
        w.WriteValueSafe(in t.Origin);
        w.WriteValueSafe(in t.Velocity);
    }

    private static void OnThrow(ulong sender, FastBufferReader r)
    {
        r.ReadValueSafe(out byte thrower);
        r.ReadValueSafe(out byte potion);
        r.ReadValueSafe(out byte variant);
        r.ReadValueSafe(out Vector3 origin);
        r.ReadValueSafe(out Vector3 velocity);
        // Built before validation so the host can forward it with a clamped velocity.
        var t = new Throw { Thrower = thrower, Potion = potion, Variant = variant, Origin = origin, Velocity = velocity };
        // Rejects unknown potion indices, variants above Strong, and non-finite origin or velocity
        // before anything is spawned.
        if (potion >= McPotions.All.Count || variant > (byte)PotionVariant.Strong || !Combat.IsFinite(origin) || !Combat.IsFinite(velocity)) return;

        var thrownBy = PlayerById(thrower);
        if (thrownBy == null) return;

        var mgr = NetworkManager.Singleton;
        if (mgr.IsServer)
        {
            // A throw may only originate at the thrower themselves, close to their camera.
            var owner = PlayerOf(sender);
            // The sender's controlled player must be the named thrower, and the origin must lie
            // within 3 units of that player's camera.
            if (owner != thrownBy || Vector3.Distance(origin, thrownBy.gameplayCamera.transform.position) > 3f) return;
            // Clamps the velocity to 5% over MaxSpeed, keeping its direction; with a MaxSpeed of
            // 20, a speed of 30 becomes 21. Both the forwarded copy and the host's own spawn use
            // the clamped value.
            t.Velocity = Vector3.ClampMagnitude(velocity, McThrownPotion.MaxSpeed * 1.05f);
            using var w = new FastBufferWriter(64, Allocator.Temp);
            Write(w, t);
            Forward(ThrowMsg, sender, w);
        }
        McThrownPotion.Spawn(t, false);
    }

    // ---------------------------------------------------------------- splash

    internal struct Splash
    {
        public int Thrower;
        public int Potion;
        public int Variant;
        public int DirectHit;     // -1: nobody
        public ulong DirectEnemy; // NetworkObjectId of the enemy hit
        public Vector3 Position;
    }

    internal static void SendSplash(Splash s)
    {
        using var w = new FastBufferWriter(64, Allocator.Temp);
        Write(w, s);
        SendFromHere(SplashMsg, w);
    }

    private static void Write(FastBufferWriter w, Splash s)
    {
        byte b = (byte)s.Thrower;
        w.WriteValueSafe(in b);
        b = (byte)s.Potion;
        w.WriteValueSafe(in b);
        b = (byte)s.Variant;
        w.WriteValueSafe(in b);
        // -1 is encoded as 255 and decoded back in OnSplash, so player index 255 cannot be sent as
        // a direct hit.
        b = (byte)(s.DirectHit < 0 ? 255 : s.DirectHit);
        w.WriteValueSafe(in b);
        w.WriteValueSafe(in s.DirectEnemy);
        w.WriteValueSafe(in s.Position);
    }

    private static void OnSplash(ulong sender, FastBufferReader r)
    {
        r.ReadValueSafe(out byte thrower);
        r.ReadValueSafe(out byte potion);
        r.ReadValueSafe(out byte variant);
        r.ReadValueSafe(out byte directHit);
        r.ReadValueSafe(out ulong directEnemy);
        r.ReadValueSafe(out Vector3 position);
        var s = new Splash
        {
            Thrower = thrower, Potion = potion, Variant = variant,
            DirectHit = directHit == 255 ? -1 : directHit, DirectEnemy = directEnemy, Position = position
        };
        // Same potion, variant and finiteness checks as throws, applied to the impact position.
        if (potion >= McPotions.All.Count || variant > (byte)PotionVariant.Strong || !Combat.IsFinite(position)) return;
        var thrownBy = PlayerById(thrower);
        if (thrownBy == null) return;

        var mgr = NetworkManager.Singleton;
        if (mgr.IsServer)
        {
            // Effects that are later broadcast as authoritative cannot be accepted from a client whose impact
            // happened somewhere they were not standing.
            var owner = PlayerOf(sender);
            // Distance is measured from the thrower's body rather than the camera, and the 80-unit
            // limit is far looser than the 3-unit throw check.
            if (owner != thrownBy || Vector3.Distance(position, thrownBy.transform.position) > 80f) return;
            using var w = new FastBufferWriter(64, Allocator.Temp);
            Write(w, s);
            Forward(SplashMsg, sender, w);
        }
        McThrownPotion.OnSplash(s);
    }

    // ---------------------------------------------------------------- world placement

    /// <summary>Host tells the clients where an item was placed.</summary>
    internal static void SendPlaced(ulong id, bool inShip, Vector3 position)
    {
        var mgr = NetworkManager.Singleton;
        // Calls on a client do nothing.
        if (mgr == null || !mgr.IsServer) return;   // host only
        EnsureRegistered();
        using var w = new FastBufferWriter(32, Allocator.Temp);
        w.WriteValueSafe(in id);
        w.WriteValueSafe(in inShip);
        w.WriteValueSafe(in position);
        // Using ServerClientId as the origin sends the placement to every client except the host.
        Forward(PlacedMsg, NetworkManager.ServerClientId, w);
    }

    private static void OnPlaced(ulong sender, FastBufferReader r)
    {
        // Drops placements from anyone but the server; the host never receives its own, because
        // Forward excludes it.
        if (sender != NetworkManager.ServerClientId) return;   // server → clients only
        r.ReadValueSafe(out ulong id);
        r.ReadValueSafe(out bool inShip);
        r.ReadValueSafe(out Vector3 position);
        // A non-finite position is ignored without any reply.
        if (Combat.IsFinite(position)) McSpawn.OnPlaced(id, inShip, position);
    }

    // ---------------------------------------------------------------- hand contents

    /// <summary>
    /// Tells one client what their hand now holds. Sent to the owner only.
    /// </summary>
    internal static void SendHand(ulong client, ulong take, int takeCount, ulong[] give)
    {
        EnsureRegistered();
        // Sent straight to one client id. The buffer holds 8 bytes for take, 4 for takeCount, 1
        // for the count and 8 per given id.
        using var w = new FastBufferWriter(24 + give.Length * 8, Allocator.Temp);
        w.WriteValueSafe(in take);
        w.WriteValueSafe(in takeCount);
        // Both the count byte and the loop stop at 16, so the count always equals the number of
        // ids written.
        byte n = (byte)Mathf.Min(give.Length, 16);
        w.WriteValueSafe(in n);
        for (int i = 0; i < give.Length && i < 16; i++) w.WriteValueSafe(in give[i]);
        NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage(HandMsg, client, w, NetworkDelivery.ReliableSequenced);
    }

    private static void OnHand(ulong sender, FastBufferReader r)
    {
        if (sender != NetworkManager.ServerClientId) return;
        r.ReadValueSafe(out ulong take);
        r.ReadValueSafe(out int takeCount);
        r.ReadValueSafe(out byte n);
        // The array is sized from the count byte sent by the server, which is at most 16 when
        // written by SendHand.
        var give = new ulong[n];
        for (int i = 0; i < n; i++) r.ReadValueSafe(out give[i]);
        McSpawn.OnHand(take, takeCount, give);
    }

    // ---------------------------------------------------------------- armor

    private static void WriteArmor(FastBufferWriter w, int playerId, ArmorPiece[] pieces)
    {
        // Layout: a player byte, then exactly four pieces, each Def, Ench and Damage, so pieces
        // needs at least four entries. Damage is clamped to 0..32767 so the short cast cannot
        // wrap.
        byte b = (byte)playerId;
        w.WriteValueSafe(in b);
        for (int i = 0; i < 4; i++)
        {
            w.WriteValueSafe(in pieces[i].Def);
            w.WriteValueSafe(in pieces[i].Ench);
            short d = (short)Mathf.Clamp(pieces[i].Damage, 0, short.MaxValue);
            w.WriteValueSafe(in d);
        }
    }

    internal static void SendArmor(int playerId, ArmorPiece[] pieces, ulong? onlyTo = null)
    {
        var mgr = NetworkManager.Singleton;
        if (mgr == null || !mgr.IsServer) return;
        EnsureRegistered();
        using var w = new FastBufferWriter(64, Allocator.Temp);
        WriteArmor(w, playerId, pieces);
        // With onlyTo set, the state goes to that client alone, and nothing is sent when the
        // target is the host itself. Without onlyTo, every client gets it.
        if (onlyTo is { } to) { if (to != NetworkManager.ServerClientId) mgr.CustomMessagingManager.SendNamedMessage(ArmorMsg, to, w, NetworkDelivery.ReliableSequenced); }
        else Forward(ArmorMsg, NetworkManager.ServerClientId, w);
    }

    private static void OnArmor(ulong sender, FastBufferReader r)
    {
        if (sender != NetworkManager.ServerClientId) return;
        r.ReadValueSafe(out byte playerId);
        // Per-piece reads must mirror WriteArmor's order and types, or later pieces decode from
        // shifted bytes.
        var pieces = new ArmorPiece[4];
        for (int i = 0; i < 4; i++)
        {
            r.ReadValueSafe(out short def);
            r.ReadValueSafe(out int ench);
            r.ReadValueSafe(out short dmg);
            pieces[i] = new ArmorPiece { Def = def, Ench = ench, Damage = dmg };
        }
        McArmor.OnArmor(playerId, pieces);
    }

    // Join-time snapshot request: the host answers with every worn set.
    private static void SendArmorRequest()
    {
        // The single zero byte carries no meaning; the handler uses only the sender id.
        using var w = new FastBufferWriter(4, Allocator.Temp);
        byte b = 0;
        w.WriteValueSafe(in b);
        NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage(ArmorRequestMsg, NetworkManager.ServerClientId, w, NetworkDelivery.ReliableSequenced);
    }

    private static void OnArmorRequest(ulong sender, FastBufferReader r)
    {
        if (!NetworkManager.Singleton.IsServer) return;
        // Replies only to the requester, with one message per entry in McArmor.Worn; an empty Worn
        // sends nothing.
        foreach (var seat in McArmor.Worn) SendArmor(seat.Key, seat.Value, onlyTo: sender);
    }

    // ---------------------------------------------------------------- wear

    /// <summary>Reports a player's armor wear to the host, which applies it.</summary>
    internal static void SendArmorWear(int playerId, int[] wear)
    {
        var mgr = NetworkManager.Singleton;
        if (mgr == null || !mgr.IsListening) return;
        // The host applies wear directly without messaging.
        if (mgr.IsServer) { McArmor.ServerWear(playerId, wear); return; }
        EnsureRegistered();
        using var w = new FastBufferWriter(16, Allocator.Temp);
        byte b = (byte)playerId;
        w.WriteValueSafe(in b);
        // Each of the four values is clamped to 0..1000 before the short cast, so 1500 is sent as
        // 1000 and -5 as 0; wear needs at least four entries.
        for (int i = 0; i < 4; i++) { short d = (short)Mathf.Clamp(wear[i], 0, 1000); w.WriteValueSafe(in d); }
        mgr.CustomMessagingManager.SendNamedMessage(ArmorWearMsg, NetworkManager.ServerClientId, w, NetworkDelivery.ReliableSequenced);
    }

    private static void OnArmorWear(ulong sender, FastBufferReader r)
    {
        if (!NetworkManager.Singleton.IsServer) return;
        r.ReadValueSafe(out byte playerId);
        var wear = new int[4];
        // The host clamps again on receipt, since the sender's bytes arrive unchecked.
        for (int i = 0; i < 4; i++) { r.ReadValueSafe(out short d); wear[i] = Mathf.Clamp(d, 0, 1000); }
        var owner = PlayerOf(sender);
        // Wear is applied only when the sender controls the named player; otherwise it is dropped.
        if (owner != null && (int)owner.playerClientId == playerId) McArmor.ServerWear(playerId, wear);
    }
}
