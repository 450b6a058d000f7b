/*
 * Tracks timed status effects that splash potions leave on enemies, and separately draws stack
 * counts over the local player's hotbar slots. Splash reuses or attaches one effect component per
 * enemy, turns instant effects into direct damage and records timed ones with their level and
 * expiry. Each frame that component drops expired effects, ticks poison, rescales the navigation
 * agent's speed and emits colored particles, destroying itself once the enemy is gone or dead. The
 * HUD component rebuilds its labels whenever the number of slot icons changes.
 */
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using MineCompany.Items;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace MineCompany.Effects
{
    [DefaultExecutionOrder(10000)] // After vanilla code.
    internal class McEnemyEffects : MonoBehaviour
    {
        /// <summary>
        /// Per effect, the amplifier (zero-based) and the Time.time at which it ends.
        /// </summary>
        private readonly Dictionary<McEffect, (int Level, float Expires)> _effects = [];
        private EnemyAI _enemy;
        /// <summary>
        /// NaN means no speed override is active; otherwise it holds the speed last written to the
        /// agent.
        /// </summary>
        private float _setSpeed = float.NaN;
        private PlayerControllerB _poisoner;
        /// <summary>
        /// Fractional count of 20-per-second ticks toward the next poison period.
        /// </summary>
        private float _poisonTicks;
        private float _poisonHp; // Accumulates fractions of health to be dealt as poison damage.
        private float _baseSpeed;
        private float _particleTicks;
        private Collider _body;

        internal static void Splash(EnemyAI enemy, McEffectStack[] effects, float factor, PlayerControllerB thrower)
        {
            PlayerControllerB player = GameNetworkManager.Instance?.localPlayerController;
            bool undead = Combat.IsUndead(enemy);
            var component = enemy.GetComponent<McEnemyEffects>() ?? enemy.gameObject.AddComponent<McEnemyEffects>();
            component._enemy = enemy;
            foreach (McEffectStack effect in effects)
                if (McEffects.Info(effect.Effect).Instant)
                {
                    // The inequality flips the choice for undead: instant damage harms living
                    // enemies, any other instant effect harms undead. Only the thrower's own
                    // client deals the hit, so it lands once; amplifier 1 at factor 0.5 gives (6
                    // << 1) * 0.5 = 6.
                    bool harms = effect.Effect == McEffect.InstantDamage != undead;
                    if (harms && thrower != null && thrower == player)
                        component.Damage(player, (6 << effect.Amplifier) * factor);
                }
                else
                {
                    float duration = McEffects.Seconds(effect) * factor;
                    // Splashes that would last under one second after scaling are dropped.
                    if (duration < 1) continue;

                    float expires = Time.time + duration;
                    // A weaker effect never replaces a stronger running one, even if it would last
                    // longer; at equal level the later expiry wins.
                    if (!component._effects.TryGetValue(effect.Effect, out var ce)
                        || ce.Level < effect.Amplifier || (ce.Level == effect.Amplifier && ce.Expires < expires))
                    {
                        component._effects[effect.Effect] = (effect.Amplifier, expires);
                        if (effect.Effect == McEffect.Poison) component._poisoner = thrower; // Cumulative poison takes over kill credit.
                    }
                }
        }

        private void Damage(PlayerControllerB attacker, float mcDamage) // Absolute MC damage points, unlike poison.
        {
            var eacd = _enemy.GetComponentInChildren<EnemyAICollisionDetect>();
            if (eacd != null)
                Combat.HitEnemy(eacd, mcDamage, Vector3.up, attacker, true, false, true);
        }

        /// <summary>
        /// Amplifier 0 counts as level 1; absent or expired effects give 0.
        /// </summary>
        private int Level(McEffect e) => _effects.TryGetValue(e, out var ce) && ce.Expires > Time.time ? ce.Level + 1 : 0;

        private void Update()
        {
            // Expiration.
            if (_enemy == null || _enemy.isEnemyDead) { Destroy(this); return; }
            if (_effects.Count > 0)
            {
                // Keys are gathered first because removing from a dictionary while enumerating it
                // throws.
                List<McEffect> expired = null;
                foreach (var ce in _effects)
                    if (ce.Value.Expires <= Time.time)
                        (expired ??= []).Add(ce.Key);
                if (expired != null)
                    foreach (var e in expired)
                        _effects.Remove(e);
            }

            TickPoison();
            ApplySpeed();
            SpawnParticles();
        }

        private void TickPoison()
        {
            int level = Level(McEffect.Poison);
            PlayerControllerB player = GameNetworkManager.Instance?.localPlayerController;
            // Only the poisoner's client ticks damage, so other clients don't repeat the hits.
            if (level == 0 || _poisoner == null || _poisoner != player) return;

            _poisonTicks += Time.deltaTime * 20;
            // The period is 25 ticks (1.25 s) at level 1, 12 at level 2 and 6 at level 3, clamped
            // to at least 1 from level 6.
            int period = Mathf.Max(1, 25 >> (level - 1));
            while (_poisonTicks >= period)
            {
                _poisonTicks -= period;
                // Each period adds 1 / McDamagePerEnemyHp enemy HP; with a setting of 2, level 1
                // deals one HP every 2.5 s.
                _poisonHp += 1 / Mathf.Max(0.01f, McConfig.McDamagePerEnemyHp.Value);
            }

            // At most one HP lands per frame, and poison never takes an enemy's last point of
            // health.
            if (_poisonHp < 1 || _enemy.enemyHP <= 1) return;
            _poisonHp -= 1;
            var eacd = _enemy.GetComponentInChildren<EnemyAICollisionDetect>();
            if (eacd != null) ((IHittable)eacd).Hit(1, Vector3.up, player, false, 1);
        }

        private void ApplySpeed()
        {
            NavMeshAgent agent = _enemy.agent;
            // Only the owner drives the agent.
            if (agent == null || !_enemy.IsOwner) return;

            // Speed level 2 gives 1.4 and Slowness level 4 gives 0.4; the clamp stops strong
            // slowness from going negative.
            float speed = Mathf.Max(0, 1 + 0.2f * Level(McEffect.Speed) - 0.15f * Level(McEffect.Slowness));
            // A mismatch means other code changed the speed, so that value becomes the new base;
            // without this the multiplier would compound every frame.
            if (!Mathf.Approximately(agent.speed, _setSpeed)) _baseSpeed = agent.speed;
            if (!Mathf.Approximately(speed, 1))
                agent.speed = _setSpeed = _baseSpeed * speed;
            else if (!float.IsNaN(_setSpeed))
            {
                // Effects have ended, so the unscaled speed is restored once and the override
                // cleared.
                agent.speed = _baseSpeed;
                _setSpeed = float.NaN;
            }
        }

        private void SpawnParticles()
        {
            _particleTicks += Time.deltaTime * 20;
            // Whole ticks are spent and the remainder carried, giving 20 ticks a second regardless
            // of frame rate.
            int ticks = Mathf.FloorToInt(_particleTicks);
            _particleTicks -= ticks;
            if (_effects.Count == 0 || ticks <= 0) return;

            if (_body == null) _body = _enemy.GetComponentInChildren<EnemyAICollisionDetect>()?.GetComponent<Collider>();
            // Without a collider, a 1x2x1 box centered one unit above the enemy's position is
            // used.
            var volume = _body != null ? _body.bounds : new Bounds(_enemy.transform.position + Vector3.up, new Vector3(1, 2, 1));
            for (int i = 0; i < ticks; i++)
                if (Random.Range(0, 4) == 0)
                {
                    int index = Random.Range(0, _effects.Count);
                    // Walks the keys to reach the randomly chosen index, since a dictionary has no
                    // positional access.
                    foreach (var e in _effects.Keys)
                        if (index-- <= 0)
                        {
                            var where = new Vector3(Random.Range(volume.min.x, volume.max.x),
                                Random.Range(volume.min.y, volume.max.y), Random.Range(volume.min.z, volume.max.z));
                            McParticles.Swirl(where, McEffects.Info(e).Color);
                            break;
                        }
                }
        }

        private void OnDestroy()
        {
            // Puts back the base speed if an override was still active when the component is
            // removed.
            if (_enemy != null && _enemy.agent != null && !float.IsNaN(_setSpeed)) _enemy.agent.speed = _baseSpeed;
        }
    }

    internal class McInventoryHud : MonoBehaviour
    {
        private TMPro.TextMeshProUGUI[] _labels = [];

        internal static void Create(HUDManager hud)
        {
            new GameObject(nameof(McInventoryHud)).AddComponent<McInventoryHud>();
        }

        private void LateUpdate()
        {
            var hud = HUDManager.Instance;
            var player = GameNetworkManager.Instance?.localPlayerController;
            if (hud == null || player == null || hud.itemSlotIcons == null) return;

            var images = hud.itemSlotIcons;
            // Labels are keyed by slot index, so a change in slot count discards them all.
            if (_labels.Length != images.Length)
            {
                foreach (var old in _labels) if (old != null) Destroy(old.gameObject); // else their counts stay on screen
                _labels = new TMPro.TextMeshProUGUI[images.Length];
            }
            for (int i = 0; i < images.Length; i++) if (images[i] != null)
                {
                    // Each slot's label is created on first use and then reused.
                    var label = _labels[i] ??= MakeLabel(hud, images[i].rectTransform);
                    var item = i < player.ItemSlots.Length ? player.ItemSlots[i] : null;
                    // McStack shows its count and McAmmo its ammo; anything else counts as 0, and
                    // a count of 1 or less shows nothing.
                    int stack = item is McStack stacked ? stacked.Count : item is McAmmo ammo ? ammo.Ammo : 0;
                    label.text = stack > 1 ? stack.ToString() : "";
                }
        }

        private static TMPro.TextMeshProUGUI MakeLabel(HUDManager hud, RectTransform frame)
        {
            var obj = new GameObject("McStackCount", [typeof(RectTransform)]);
            obj.layer = frame.gameObject.layer;
            obj.transform.SetParent(frame, false);
            var rect = (RectTransform)obj.transform;
            // Pins the label to the slot frame's bottom-right corner.
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(1, 0);
            // A 40-unit-high slot gives a 40x20 box, a 16-point font and an inset of 2.4 left and
            // 1.6 up.
            float size = Mathf.Max(10, frame.rect.height);
            rect.sizeDelta = new Vector2(size, size * 0.5f);
            rect.anchoredPosition = new Vector2(-size * 0.06f, size * 0.04f);

            var label = obj.AddComponent<TMPro.TextMeshProUGUI>();
            // Borrows the font of the first control tip line; without one the label keeps its
            // default font.
            var font = hud.controlTipLines?.FirstOrDefault(x => x != null)?.font;
            if (font != null) label.font = font;
            label.fontSize = size * 0.4f;
            label.alignment = TMPro.TextAlignmentOptions.BottomRight;
            label.enableWordWrapping = false;
            label.raycastTarget = false;
            label.color = Color.white;
            label.outlineWidth = 0.25f;
            label.outlineColor = new Color32(0x28, 0x28, 0x28, 0xFF);
            return label;
        }
    }
}
