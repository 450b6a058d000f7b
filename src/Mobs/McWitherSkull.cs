/*
 * Moves a wither skull each frame and reports what it strikes. Spawn builds the model, blue when
 * dangerous, and sets the direction and inertia. Update adds velocity in 20-per-second ticks,
 * sphere-casts along the frame's movement and stops at the nearest solid surface, living enemy or
 * living player. Hit removes the skull, and only the server's copy passes the impact to the owning
 * wither. A skull also expires after eight seconds or when its owner is gone.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace MineCompany.Mobs;

/// <summary>Wither skull: 0.1 block/tick, 0.15 block cast radius.</summary>
public class McWitherSkull : MonoBehaviour
{
    private McWither _owner = null!;
    private Vector3 _dir;
    private Vector3 _velocity;
    private float _inertia;
    private float _life;
    private float _tickClock;
    private bool _real;

    internal static void Spawn(McWither owner, Vector3 from, Vector3 dir, bool dangerous, bool real)
    {
        var go = new GameObject("mc_wither_skull");
        go.transform.position = from;
        var renderers = new List<Renderer>();
        McMobModel.Build(dangerous ? McMobModels.BlueWitherSkullModel : McMobModels.WitherSkullModel, go.transform,
            0, renderers);
        foreach (var r in renderers) r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        var skull = go.AddComponent<McWitherSkull>();
        skull._owner = owner;
        skull._dir = dir.normalized;
        // Each tick velocity becomes (v + 0.1·dir)·inertia and settles at 0.1·i/(1−i) blocks per
        // tick: 1.9 for 0.95, but only 0.27 for the dangerous 0.73.
        skull._inertia = dangerous ? 0.73f : 0.95f;
        skull._real = real;
        go.transform.rotation = Quaternion.LookRotation(skull._dir);
    }

    private void Update()
    {
        _life += Time.deltaTime;
        if (_life > 8f || _owner == null) { Destroy(gameObject); return; }

        float block = McConfig.BlockSize.Value;
        _tickClock += Time.deltaTime * 20f;
        // Runs whole ticks to catch up, so a 0.1-second frame applies two velocity steps.
        while (_tickClock >= 1f)
        {
            _tickClock -= 1f;
            _velocity = (_velocity + _dir * 0.1f) * _inertia;
        }
        // Movement is scaled by the fraction of a tick this frame covers.
        Vector3 moveVec = _velocity * block * (Time.deltaTime * 20f);
        Vector3 from = transform.position;
        var hits = Physics.SphereCastAll(from, 0.15f * block, moveVec.normalized, moveVec.magnitude,
            1084754248,
            QueryTriggerInteraction.Collide);
        // Sorted by distance so the nearest qualifying hit wins.
        System.Array.Sort(hits, (x, y) => x.distance.CompareTo(y.distance));
        foreach (var hit in hits)
        {
            // The owning wither's own colliders never stop its skulls.
            if (hit.transform.IsChildOf(_owner.transform)) continue;
            int layer = hit.transform.gameObject.layer;
            // Hits already overlapping at the start report a zero point, so the cast origin is
            // used instead.
            Vector3 at = hit.point == Vector3.zero ? from : hit.point;
            if (layer == 8 || layer == 11)
            {
                // On layers 8 and 11 only non-trigger colliders stop the skull, and the impact is
                // set 0.1 units back along its path.
                if (!hit.collider.isTrigger) { Hit(at - moveVec.normalized * 0.1f); return; }
                continue;
            }
            var collision = hit.transform.GetComponent<EnemyAICollisionDetect>();
            // Dead enemies are passed over.
            if (collision != null && collision.mainScript != null && !collision.mainScript.isEnemyDead)
            {
                Hit(at, mob: collision.mainScript as McMob);
                return;
            }
            var player = hit.transform.GetComponent<PlayerControllerB>();
            if (player != null && !player.isPlayerDead) { Hit(at, player: player); return; }
        }
        transform.position = from + moveVec;
        transform.Rotate(Vector3.forward, 360f * Time.deltaTime, Space.Self);
    }

    private void Hit(Vector3 at, PlayerControllerB? player = null, McMob? mob = null)
    {
        // Destroy takes effect at frame end, so the component is also disabled.
        Destroy(gameObject);
        enabled = false;
        // Only the server's real copy reports, so each shot lands once despite every client having
        // a skull.
        if (_real && _owner != null && _owner.IsServer) _owner.SkullHit(at, player, mob);
    }
}
