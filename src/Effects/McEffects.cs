/*
 * Keeps the local player's status effects in static state (Local, AbsorptionHp) and caches other
 * players' effects (Remote), with one MonoBehaviour instance created per HUD start. Give,
 * GiveSeconds and Remove change Local and mark the instance dirty. Update then ticks timers and
 * periodic damage or healing, scales movement, and sends the effect set through McNet when it is
 * dirty or every 3 s. LateUpdate applies the visual side: the night-vision light, a darkness
 * exposure volume, and hiding the models of invisible teammates. Remote lists arrive through
 * OnRemoteEffects and are read only through their EndTime, so stale entries lapse without a new
 * message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using MineCompany.Armor;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace MineCompany.Effects
{
    /// <summary>The local player's status effects: every minecraft effect behavior lives here. Effect
    /// changes apply on the acting client and travel to everyone else through McNet messages.</summary>
    internal class McEffects : MonoBehaviour
    {
        /// <summary>
        /// The absorption pool is in game HP. While Absorption is active, TickLocal ends the effect
        /// once this reaches zero or below.
        /// </summary>
        internal static float AbsorptionHp;

        /// <summary>
        /// Lets static methods reach per-instance state such as _dirty. It is null before the first
        /// Create.
        /// </summary>
        private static McEffects _instance;
        /// <summary>
        /// Holds the Time.time at which the next keep-alive broadcast is due.
        /// </summary>
        private float _rebroadcastAt;
        private bool _dirty;
        /// <summary>
        /// Makes ClearAll run only on the frame the player becomes dead, not on every dead frame.
        /// </summary>
        private bool _wasDead;

        /// <summary>
        /// Info indexes this table directly, so any McEffect missing from it throws
        /// KeyNotFoundException. Invulnerable is built by hand: its icon is outside mob_effect/ and
        /// its colour is white.
        /// </summary>
        private static readonly Dictionary<McEffect, McEffectInfo> Infos = new Dictionary<McEffect, McEffectInfo>
        {
            [McEffect.Speed] = Make(McEffect.Speed, "Speed", "speed", 0x33EBFF, true),
            [McEffect.Slowness] = Make(McEffect.Slowness, "Slowness", "slowness", 0x8BAFE0, false),
            [McEffect.Strength] = Make(McEffect.Strength, "Strength", "strength", 0xFFC700, true),
            [McEffect.InstantHealth] = Make(McEffect.InstantHealth, "Instant Health", "instant_health", 0xF82423, true, instant: true),
            [McEffect.InstantDamage] = Make(McEffect.InstantDamage, "Instant Damage", "instant_damage", 0xA9656A, false, instant: true),
            [McEffect.JumpBoost] = Make(McEffect.JumpBoost, "Jump Boost", "jump_boost", 0xFDFF84, true),
            [McEffect.Regeneration] = Make(McEffect.Regeneration, "Regeneration", "regeneration", 0xCD5CAB, true),
            [McEffect.Resistance] = Make(McEffect.Resistance, "Resistance", "resistance", 0x9146F0, true),
            [McEffect.FireResistance] = Make(McEffect.FireResistance, "Fire Resistance", "fire_resistance", 0xFF9900, true),
            [McEffect.WaterBreathing] = Make(McEffect.WaterBreathing, "Water Breathing", "water_breathing", 0x98DAC0, true),
            [McEffect.Invisibility] = Make(McEffect.Invisibility, "Invisibility", "invisibility", 0xF6F6F6, true),
            [McEffect.NightVision] = Make(McEffect.NightVision, "Night Vision", "night_vision", 0xC2FF66, true),
            [McEffect.Weakness] = Make(McEffect.Weakness, "Weakness", "weakness", 0x484D48, false),
            [McEffect.Poison] = Make(McEffect.Poison, "Poison", "poison", 0x87A363, false),
            [McEffect.Wither] = Make(McEffect.Wither, "Wither", "wither", 0x736156, false),
            [McEffect.Darkness] = Make(McEffect.Darkness, "Darkness", "darkness", 0x292721, false),
            [McEffect.SlowFalling] = Make(McEffect.SlowFalling, "Slow Falling", "slow_falling", 0xF3CFB9, true),
            [McEffect.Absorption] = Make(McEffect.Absorption, "Absorption", "absorption", 0x2552A5, true),
            [McEffect.Invulnerable] = new McEffectInfo { Id = McEffect.Invulnerable, Name = "Invulnerable", Icon = "item/milk_bucket", Color = Color.white, Beneficial = true },
        };

        /// <summary>
        /// Unpacks a 0xRRGGBB integer into channels from 0 to 1. For example, 0xFFC700 becomes (1,
        /// 199/255, 0).
        /// </summary>
        private static McEffectInfo Make(McEffect id, string name, string icon, int rgb, bool good, bool instant = false) =>
            new McEffectInfo { Id = id, Name = name, Icon = "mob_effect/" + icon, Beneficial = good, Instant = instant,
                               Color = new Color(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f) };

        internal static McEffectInfo Info(McEffect e) => Infos[e];

        /// <summary>Game HP per minecraft damage point, taken from the config.</summary>
        internal static float HpPerMc => McConfig.PlayerHpPerMcDamage.Value;
        /// <summary>
        /// This is null when there is no network manager or no local player yet, and every caller
        /// checks for that.
        /// </summary>
        private static PlayerControllerB Me => GameNetworkManager.Instance?.localPlayerController;

        /// <summary>Local effects by id.</summary>
        internal static readonly Dictionary<McEffect, ActiveEffect> Local = new Dictionary<McEffect, ActiveEffect>();

        /// <summary>Effects other players are currently broadcasting, keyed by clientId.</summary>
        internal static readonly Dictionary<int, List<RemoteEffect>> Remote = new Dictionary<int, List<RemoteEffect>>();

        /// <summary>Night vision light multipliers and range.</summary>
        internal static float NightVisionIntensity = 3f;
        internal static float NightVisionIntensityInside = 6f;
        internal static float NightVisionRange = 45f;

        /// <summary>Called once per round from the HUD creation patch.</summary>
        internal static void Create()
        {
            // The previous instance's OnDestroy restores hidden renderers. Clearing the static
            // state stops effects from one round leaking into the next.
            if (_instance != null) Destroy(_instance.gameObject);
            Local.Clear();
            Remote.Clear();
            AbsorptionHp = 0;
            _instance = new GameObject("McEffects").AddComponent<McEffects>();
        }

        // ----- Queries ---------------------------------------------------

        /// <summary>Minecraft effect level: 0 = absent, 1 = I, 2 = II...</summary>
        internal static int Level(McEffect e) => Local.TryGetValue(e, out ActiveEffect a) ? a.Amplifier + 1 : 0;

        /// <summary>
        /// Has reports presence only, while Level also reports strength.
        /// </summary>
        internal static bool Has(McEffect e) => Local.ContainsKey(e);

        /// <summary>Has the effect per the synced cache (this client's own effects are always exact).</summary>
        internal static bool HasEffect(PlayerControllerB p, McEffect e)
        {
            // The local player is answered from Local. Others are answered from the last broadcast
            // list, and entries whose EndTime has passed are ignored.
            if (p == null) return false;
            if (p == Me) return Has(e);
            return Remote.TryGetValue((int)p.playerClientId, out List<RemoteEffect> list)
                   && list.Any(r => r.Id == e && r.EndTime > Time.time);
        }

        internal static bool IsInvisible(PlayerControllerB p) => HasEffect(p, McEffect.Invisibility);

        /// <summary>Strength adds 3 per level, Weakness takes 4 per level.</summary>
        internal static float AttackBonus => 3f * Level(McEffect.Strength) - 4f * Level(McEffect.Weakness);

        // ----- Applying --------------------------------------------------

        /// <summary>Applies one stack. Instant effects act once; the rest last for the stack's duration.
        /// The optional factor scales the amount or duration.</summary>
        internal static void Give(McEffectStack s, float factor = 1)
        {
            PlayerControllerB me = Me;
            if (me == null || me.isPlayerDead) return;
            McEffectInfo info = Info(s.Effect);
            if (info.Instant)
            {
                // Instant potions ignore the dose duration.
                if (s.Effect == McEffect.InstantHealth) Heal((4 << s.Amplifier) * factor * HpPerMc);
                else Hurt((6 << s.Amplifier) * factor * HpPerMc, playSfx: true);
                return;
            }
            GiveSeconds(s.Effect, s.Amplifier, Seconds(s) * factor);
        }

        /// <summary>Duration in seconds from the stack's ticks. Durations of a minute or more get the
        /// configurable duration multiplier; Invulnerable is exempt.</summary>
        internal static float Seconds(McEffectStack s)
        {
            // Ticks convert at 20 per second. The multiplier applies only from 60 s up. For
            // example, 3600 ticks is 180 s, which becomes 90 s at multiplier 0.5, while 900 ticks
            // stays 45 s. The 0.01 floor keeps a zero or negative setting from erasing the
            // duration.
            float sec = s.Ticks / 20f;
            return s.Effect == McEffect.Invulnerable || sec < 60 ? sec
                : sec * Mathf.Max(0.01f, McConfig.EffectDurationMultiplier.Value);
        }

        /// <summary>Grants effect time in seconds. A new time for an existing effect only replaces the
        /// running one if it is stronger or longer, minecraft style.</summary>
        private static void GiveSeconds(McEffect effect, int amplifier, float seconds)
        {
            // Durations under one second, including ones shrunk by factor, are dropped.
            if (seconds < 1) return;
            if (Local.TryGetValue(effect, out ActiveEffect cur))
            {
                if (amplifier > cur.Amplifier || (amplifier == cur.Amplifier && seconds > cur.Remaining))
                {
                    cur.Amplifier = amplifier;
                    cur.Remaining = cur.Total = seconds;
                }
                else return;
            }
            else Local[effect] = new ActiveEffect { Id = effect, Amplifier = amplifier, Remaining = seconds, Total = seconds };
            // The pool is raised to at least 4 points per level and never lowered. Amplifier 1
            // with HpPerMc 5 gives 40. This only runs when the effect was added or replaced.
            if (effect == McEffect.Absorption)
                AbsorptionHp = Mathf.Max(AbsorptionHp, 4f * (amplifier + 1) * HpPerMc);
            MarkDirty();
        }

        internal static void GiveAll(IEnumerable<McEffectStack> stacks, float factor = 1)
        { foreach (McEffectStack s in stacks) Give(s, factor); }

        internal static void ClearAll()
        {
            Local.Clear();
            AbsorptionHp = 0;
            MarkDirty();
        }

        internal static void Remove(McEffect e)
        {
            // Removing an absent effect returns early, so it triggers no broadcast.
            if (!Local.Remove(e)) return;
            if (e == McEffect.Absorption) AbsorptionHp = 0;
            MarkDirty();
        }

        private static void MarkDirty()
        {
            if (_instance != null) _instance._dirty = true;
        }

        /// <summary>Heals through the game's pool and clears critical condition at the vanilla threshold.
        /// Called from Regeneration and Instant Health.</summary>
        internal static void Heal(float hp)
        {
            PlayerControllerB me = Me;
            if (me == null || me.isPlayerDead || hp <= 0) return;
            // Fractional heals are rounded, and health stays within 0 to 100.
            me.health = Mathf.Clamp(me.health + Mathf.RoundToInt(hp), 0, 100);
            // Vanilla behavior: critical condition lasts until health reaches 20 points.
            if (me.criticallyInjured && me.health >= 20)
                me.MakeCriticallyInjured(false);
            HUDManager.Instance.UpdateHealthUI(me.health, hideHealthNumber: false);
            HUDManager.Instance.SetCracksOnVisor(me.health);
        }

        /// <summary>Applies minecraft damage to the local player; with cannotKill it never takes the
        /// player below 5 health.</summary>
        internal static void Hurt(float hp, bool playSfx, bool cannotKill = false)
        {
            PlayerControllerB me = Me;
            if (me == null || me.isPlayerDead) return;
            // Damage is at least 1. With cannotKill it is capped at health minus 5, so a player at
            // 7 health taking 4 loses 2, and at 5 or less takes nothing.
            int dmg = Mathf.Max(1, Mathf.RoundToInt(hp));
            if (cannotKill) dmg = Mathf.Min(dmg, me.health - 5);
            if (dmg <= 0) return;
            // The finally block clears Magic even if DamagePlayer throws, so the flag covers only
            // this call.
            Magic = true;
            try { me.DamagePlayer(dmg, playSfx, true); }
            finally { Magic = false; }
        }

        /// <summary>Set while minecraft damage is being applied.</summary>
        internal static bool Magic;

        // ----- Tick loop and movement -----------------------------------

        private void Update()
        {
            McNet.EnsureRegistered();
            PlayerControllerB me = Me;
            if (me == null) return;
            if (me.isPlayerDead)
            {
                // ClearAll marks the instance dirty, so the now-empty set is still broadcast on
                // this frame.
                if (!_wasDead && Local.Count > 0) ClearAll();
                _wasDead = true;
            }
            else
            {
                _wasDead = false;
                TickLocal(me);
            }

            // This runs even while dead, so the speed and jump overrides are restored once Local
            // is empty.
            ApplyMovement(me);
            // Keep-alive so late joiners (and any missed packets) are covered.
            if (_dirty || (Local.Count > 0 && Time.time >= _rebroadcastAt))
            {
                _dirty = false;
                _rebroadcastAt = Time.time + 3.0f;
                McNet.SendEffects(me, Local.Values);
            }
            SpawnPlayerParticles();
        }

        private void LateUpdate()
        {
            PlayerControllerB me = Me;
            if (me == null) return;
            ApplyNightVision(me);
            ApplyDarkness();
            HideInvisiblePlayers(me);
        }

        private static void ApplyDarkness()
        {
            // Minecraft pulses darkness with the game clock (phase = gameTime * 0.025) and eases it
            // in and out over 22 ticks.
            float strength = 0;
            if (Local.TryGetValue(McEffect.Darkness, out ActiveEffect darkness))
            {
                // The ease is the smaller of elapsed ticks and remaining ticks, divided by 22.
                // Half a second in gives 10/22 ≈ 0.45. The cosine pulse has a 4 s period with its
                // negative half clamped to 0, so full strength ranges from 0.55 to 1.
                float ticks = (darkness.Total - darkness.Remaining) * 20;
                float ease = Mathf.Clamp01(Mathf.Min(ticks, darkness.Remaining * 20) / 22f);
                float pulse = Mathf.Max(0, Mathf.Cos(Time.time * 20 * Mathf.PI * 0.025f));
                strength = ease * (0.55f + 0.45f * pulse);
            }

            // The volume is made only once darkness first appears. It is static and kept with
            // DontDestroyOnLoad, so it survives later Create calls. Priority 1000 lets its
            // exposure override win over lower-priority volumes.
            if (_darkVolume == null)
            {
                if (strength <= 0) return;
                GameObject go = new GameObject("McDarkness");
                DontDestroyOnLoad(go);
                _darkVolume = go.AddComponent<Volume>();
                _darkVolume.isGlobal = true;
                _darkVolume.priority = 1000;
                VolumeProfile profile = ScriptableObject.CreateInstance<VolumeProfile>();
                _darkExposure = profile.Add<ColorAdjustments>(true);
                _darkExposure.postExposure.overrideState = true;
                _darkVolume.sharedProfile = profile;
            }
            // Without darkness the volume stays in place with weight 0. Full strength sets post
            // exposure to -4.
            _darkVolume.weight = strength > 0 ? 1 : 0;
            if (_darkExposure != null) _darkExposure.postExposure.value = -4f * strength;
        }

        /// <summary>Expires timers, applies ticking damage and healing, and ends absorption once its pool is used up.</summary>
        private static void TickLocal(PlayerControllerB me)
        {
            if (Local.Count == 0) return;
            float dt = Time.deltaTime;
            List<McEffect> expired = null;
            foreach (ActiveEffect a in Local.Values)
            {
                a.Remaining -= dt;
                if (a.Id == McEffect.Regeneration || a.Id == McEffect.Poison || a.Id == McEffect.Wither)
                {
                    // Intervals are in game ticks and halve per amplifier level: Regeneration 50,
                    // Poison 25 and Wither 40. Poison II therefore fires every 12 ticks, about 0.6
                    // s, and the Max keeps the interval at least 1.
                    int interval = Mathf.Max(1, (a.Id == McEffect.Regeneration ? 50 : a.Id == McEffect.Poison ? 25 : 40) >> a.Amplifier);
                    a.TickAccumulator += dt * 20f;
                    // The accumulator keeps its remainder, and the loop can fire several times in
                    // one slow frame.
                    while (a.TickAccumulator >= interval)
                    {
                        a.TickAccumulator -= interval;
                        if (a.Id == McEffect.Regeneration) Heal(HpPerMc);
                        else Hurt(HpPerMc, playSfx: true, cannotKill: a.Id == McEffect.Poison);
                    }
                }
                // Expired ids are collected and removed after the loop, because removing from a
                // Dictionary while enumerating it throws.
                if (a.Remaining <= 0) (expired ?? (expired = new List<McEffect>())).Add(a.Id);
            }
            // Absorption ends once its pool is used up.
            if (Local.TryGetValue(McEffect.Absorption, out _) && AbsorptionHp <= 0)
                (expired ?? (expired = new List<McEffect>())).Add(McEffect.Absorption);
            if (expired != null) foreach (McEffect e in expired) Remove(e);
        }

        /// <summary>
        /// These hold the last values written to the player. NaN means no override is active.
        /// </summary>
        private float _setSpeed = float.NaN, _setJump = float.NaN;
        private float _baseSpeed, _baseJump;

        private void ApplyMovement(PlayerControllerB me)
        {
            // Minecraft multiplies a flat base: Speed adds 20% per level, Slowness 15% per level.
            float multiplier = Mathf.Max(0, 1f + 0.2f * Level(McEffect.Speed) - 0.15f * Level(McEffect.Slowness));
            // When the player's speed differs from the last value written, something else has
            // changed it, so that value becomes the new base. Against NaN the comparison is always
            // false, so the base is refreshed every frame while no override is active.
            if (!Mathf.Approximately(me.movementSpeed, _setSpeed)) _baseSpeed = me.movementSpeed;
            if (!Mathf.Approximately(multiplier, 1)) me.movementSpeed = _setSpeed = _baseSpeed * multiplier;
            else if (!float.IsNaN(_setSpeed)) { me.movementSpeed = _baseSpeed; _setSpeed = float.NaN; }

            // Minecraft Jump Boost: +0.1 block of jump height per level on top of the 0.42 base.
            int level = Level(McEffect.JumpBoost);
            if (!Mathf.Approximately(me.jumpForce, _setJump)) _baseJump = me.jumpForce;
            // Jump Boost II scales the base by (0.42 + 0.2) / 0.42 ≈ 1.48.
            if (level > 0) me.jumpForce = _setJump = _baseJump * (0.42f + 0.1f * level) / 0.42f;
            else if (!float.IsNaN(_setJump)) { me.jumpForce = _baseJump; _setJump = float.NaN; }
        }

        // ----- Night Vision ---------------------------------------------

        private HDAdditionalLightData _nightLight;
        private float _nightBaseIntensity, _nightBaseRange;
        private bool _nightBoosted;

        private void ApplyNightVision(PlayerControllerB me)
        {
            if (me.nightVision == null) return;
            if (_nightLight == null)
            {
                // If the night-vision object has no HDAdditionalLightData, this method does
                // nothing on every frame until one is found.
                _nightLight = me.nightVision.GetComponent<HDAdditionalLightData>();
                if (_nightLight == null) return;
                _nightBaseIntensity = _nightLight.intensity;
                _nightBaseRange = me.nightVision.range;
            }

            if (Local.TryGetValue(McEffect.NightVision, out ActiveEffect nv) && !me.isPlayerDead)
            {
                // Blink over the last 10 seconds like in minecraft.
                float fade = nv.Remaining > 10 ? 1f : 0.7f + 0.3f * Mathf.Sin(nv.Remaining * 20 * Mathf.PI * 0.2f);
                me.nightVision.enabled = true;
                // The base intensity is floored at 1 before the multiplier. A dim base inside the
                // factory therefore still gives 1 × 6 = 6.
                _nightLight.intensity = Mathf.Max(_nightBaseIntensity, 1f)
                                        * (me.isInsideFactory ? NightVisionIntensityInside : NightVisionIntensity) * fade;
                me.nightVision.range = NightVisionRange;
                _nightBoosted = true;
            }
            else if (_nightBoosted)
            {
                _nightBoosted = false;
                _nightLight.intensity = _nightBaseIntensity;
                me.nightVision.range = _nightBaseRange;
                me.nightVision.enabled = me.isInsideFactory;
            }
        }

        // ----- Invisibility -----------------------------------------------

        /// <summary>Meshes currently hidden for each invisible teammate.</summary>
        private readonly Dictionary<int, Renderer[]> _hiddenPlayers = new Dictionary<int, Renderer[]>();

        private void HideInvisiblePlayers(PlayerControllerB me)
        {
            // This runs every LateUpdate, but renderers change only when a player's invisible
            // state differs from what _hiddenPlayers records.
            foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
            {
                if (p == null || p == me) continue;
                int id = (int)p.playerClientId;
                bool invisible = !p.isPlayerDead && IsInvisible(p);
                bool hidden = _hiddenPlayers.TryGetValue(id, out Renderer[] saved);
                if (invisible && !hidden)
                {
                    // Only the player-model renderers: leave held items and armor pieces alone.
                    saved = p.thisPlayerBody.GetComponentsInChildren<Renderer>(true)
                             .Where(r => r.GetComponentInParent<GrabbableObject>() == null && r.GetComponent<McArmorPart>() == null)
                             .ToArray();
                    // The saved array lets the same renderers be restored later, even if the
                    // player's children change meanwhile.
                    _hiddenPlayers[id] = saved;
                    foreach (Renderer r in saved) r.forceRenderingOff = true;
                    if (p.usernameCanvas != null) p.usernameCanvas.enabled = false;
                }
                else if (!invisible && hidden)
                {
                    // Saved renderers may have been destroyed since they were hidden, hence the
                    // null check.
                    foreach (Renderer r in saved) if (r != null) r.forceRenderingOff = false;
                    if (p.usernameCanvas != null) p.usernameCanvas.enabled = true;
                    _hiddenPlayers.Remove(id);
                }
            }
        }

        private void OnDestroy()
        {
            // Create destroys this object each round, so this turns hidden teammates' models back
            // on.
            foreach (Renderer[] saved in _hiddenPlayers.Values)
                foreach (Renderer r in saved) if (r != null) r.forceRenderingOff = false;
        }

        // ----- Player auras ----------------------------------------------

        private float _particleTicks;

        /// <summary>Minecraft renders swirls around entities that hold visible effects; invisible players
        /// get them less often.</summary>
        private void SpawnPlayerParticles()
        {
            // Work advances in 20 Hz ticks, and the fraction carries over. At 60 fps a tick
            // arrives about every third frame, and each tick gives a 1-in-4 spawn chance, or
            // 1-in-15 for invisible players.
            _particleTicks += Time.deltaTime * 20f;
            int ticks = Mathf.FloorToInt(_particleTicks);
            _particleTicks -= ticks;
            if (ticks <= 0) return;
            PlayerControllerB me = Me;
            foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
            {
                if (p == null || p.isPlayerDead || !p.isPlayerControlled) continue;
                List<UnityEngine.Color> colors = ParticleColors(p, me);
                if (colors.Count == 0) continue;
                int denom = IsInvisible(p) ? 15 : 4;
                for (int i = 0; i < ticks; i++)
                {
                    if (UnityEngine.Random.Range(0, denom) != 0) continue;
                    // Positions fall in a box 0.6 × BlockSize wide centred on the player, from the
                    // feet up to 2.5 above.
                    float half = 0.6f * McConfig.BlockSize.Value;
                    float height = 2.5f;
                    Vector3 pos = p.transform.position + new Vector3(half * (UnityEngine.Random.value - 0.5f),
                                                                     height * UnityEngine.Random.value,
                                                                     half * (UnityEngine.Random.value - 0.5f));
                    // Keep swirls out of the first-person view by its fixed 0.7m radius.
                    if (p == me && Vector3.Distance(pos, p.gameplayCamera.transform.position) < 0.7f) continue;
                    // Picking a random colour per particle mixes the colours of all active
                    // effects.
                    McParticles.Swirl(pos, colors[UnityEngine.Random.Range(0, colors.Count)]);
                }
            }
        }

        /// <summary>
        /// This one buffer is reused, so each list ParticleColors returns is overwritten by the
        /// next call.
        /// </summary>
        private static readonly List<UnityEngine.Color> ColorBuffer = new List<UnityEngine.Color>();

        private static List<UnityEngine.Color> ParticleColors(PlayerControllerB p, PlayerControllerB me)
        {
            ColorBuffer.Clear();
            if (p == me)
            {
                foreach (ActiveEffect a in Local.Values)
                    if (a.Id != McEffect.Invulnerable) ColorBuffer.Add(Info(a.Id).Color);
            }
            else if (Remote.TryGetValue((int)p.playerClientId, out List<RemoteEffect> list))
            {
                foreach (RemoteEffect r in list)
                    if (r.EndTime > Time.time && r.Id != McEffect.Invulnerable) ColorBuffer.Add(Info(r.Id).Color);
            }
            return ColorBuffer;
        }

        // ----- Remote state -----------------------------------------------

        /// <summary>Console helper: grants an effect on the local player ("Poison", level, seconds).</summary>
        internal static string DevGive(string effect, int amplifier, float seconds)
        {
            // Effect names are parsed case-insensitively. Instant effects get one 1-tick stack,
            // and seconds is ignored. Others skip Seconds, so no duration multiplier applies, but
            // the 1 s minimum and the replacement rule still do.
            if (!Enum.TryParse(effect, true, out McEffect id)) return "unknown effect " + effect;
            if (Info(id).Instant) Give(new McEffectStack(id, amplifier, 1));
            else GiveSeconds(id, amplifier, seconds);
            return DevState();
        }

        internal static string DevState()
        {
            PlayerControllerB me = Me;
            string fx = string.Join(",", Local.Values.Select(a => $"{a.Id}:{a.Amplifier}:{a.Remaining:0.0}"));
            string remote = string.Join(";", Remote.Select(kv => kv.Key + "=" +
                string.Join(",", kv.Value.Where(r => r.EndTime > Time.time).Select(r => $"{r.Id}:{r.Amplifier}"))));
            // The fx and remote strings are built before the player check, but they are only
            // returned when a player exists.
            if (me == null) return "no player";
            return $"hp={me.health} crit={me.criticallyInjured} absorb={AbsorptionHp:0} speed={me.movementSpeed:0.00} jump={me.jumpForce:0.00} " +
                   $"nv={me.nightVision.enabled}/{me.nightVision.range:0} fx=[{fx}] remote=[{remote}] particles={McParticles.Alive}";
        }

        /// <summary>Incoming effect state from another player's client.</summary>
        internal static void OnRemoteEffects(int playerId, List<RemoteEffect> effects)
        {
            PlayerControllerB me = Me;
            // Echoes of this client's own broadcast are ignored. Any other player's list is
            // replaced wholesale with the received instance.
            if (me != null && (int)me.playerClientId == playerId) return;
            Remote[playerId] = effects;
        }

        // ----- Local lifecycle --------------------------------------------
        [HarmonyPatch(typeof(HUDManager), "Start")]
        private static class CreateOnHud
        {
            /// <summary>
            /// McEffects is created first so that its static state is reset before the HUDs that
            /// read it are built.
            /// </summary>
            private static void Postfix(HUDManager __instance)
            {
                McEffects.Create();
                McEffectHud.Create(__instance);
                McArmorWatch.Create();
                McInventoryHud.Create(__instance);
            }
        }

        /// <summary>
        /// These are static, so the darkness volume outlives each McEffects instance and is shared
        /// by all of them.
        /// </summary>
        private static Volume _darkVolume;
        private static ColorAdjustments _darkExposure;
    }
}
