/*
 * Harmony patches that make the local player's active effects change incoming damage, cancel some
 * deaths and slow falls, and hide invisible players from enemy and turret sight. The DamagePlayer
 * prefix converts damage into effect units through HpPerMc, passes it through armour, resistance,
 * enchantments and absorption, then writes the result back or skips the original call. The Update
 * prefix stores the fall values in static fields, and the postfix of the same Update scales how
 * far they dropped, so the two must run as a pair. The sight postfixes let the game's own checks
 * run first, then filter or replace their results.
 */
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using MineCompany.Armor;

namespace MineCompany.Effects
{
    /// Applies the local player's potion effects to damage, death and falling.
    [HarmonyPatch(typeof(PlayerControllerB))]
    internal static class PlayerEffectPatches
    {
        /// <summary>
        /// If the network manager instance is null, the right side is null, so no real player
        /// counts as the local one.
        /// </summary>
        private static bool IsMe(PlayerControllerB p) =>
            p == GameNetworkManager.Instance?.localPlayerController;

        /// Runs only on the client that owns the player.
        [HarmonyPatch(nameof(PlayerControllerB.DamagePlayer))]
        [HarmonyPrefix]
        private static bool DamagePlayer(PlayerControllerB __instance, ref int damageNumber,
            CauseOfDeath causeOfDeath, bool fallDamage)
        {
            // Returning true lets the original run unchanged for other players' controllers,
            // non-owners and dead players.
            if (!__instance.IsOwner || !IsMe(__instance) || __instance.isPlayerDead) return true;
            // Returning false from a Harmony prefix skips the original DamagePlayer, so the hit is
            // ignored entirely.
            if (McEffects.Has(McEffect.Invulnerable)) return false;
            if (causeOfDeath == CauseOfDeath.Burning && McEffects.Has(McEffect.FireResistance)) return false;
            if (fallDamage || causeOfDeath == CauseOfDeath.Gravity)
                if (McEffects.Has(McEffect.SlowFalling)) return false;

            float hp = damageNumber;
            // HpPerMc is clamped to at least 0.01 so the divisions below never use zero or a
            // negative; with 20 damage and per 2, armour and enchantments see 10 units and their
            // result is multiplied back by 2.
            float per = Mathf.Max(0.01f, McEffects.HpPerMc);
            // Magic damage skips the worn armour; resistance and enchantments still apply.
            if (!McEffects.Magic)
                hp = McArmor.AfterArmor(__instance, hp / per, causeOfDeath, fallDamage) * per;
            // Each resistance level removes 20 percent and level 5 or more removes all of it; at
            // level 2, 30 damage becomes 18.
            int level = McEffects.Level(McEffect.Resistance);
            if (level > 0) hp *= Mathf.Max(0, 1 - 0.2f * level);
            hp = McArmor.AfterEnchantments(__instance, hp / per, causeOfDeath, fallDamage) * per;
            // The absorption pool is drained first: pool 5 against 12 damage leaves pool 0 and 7
            // damage, while pool 20 against 12 leaves pool 8 and 0 damage.
            if (McEffects.AbsorptionHp > 0f && hp > 0f)
            {
                float soak = Mathf.Min(McEffects.AbsorptionHp, hp);
                McEffects.AbsorptionHp -= soak;
                hp -= soak;
            }
            // Rounds to the nearest integer, so 0.4 becomes 0; a result of 0 or less skips the
            // original so no hit is applied.
            damageNumber = Mathf.RoundToInt(hp);
            return damageNumber > 0;
        }

        [HarmonyPatch(nameof(PlayerControllerB.KillPlayer))]
        [HarmonyPrefix]
        private static bool KillPlayer(PlayerControllerB __instance, CauseOfDeath causeOfDeath)
        {
            // Same guard as DamagePlayer, so only the local owner's living controller is affected.
            if (!__instance.IsOwner || !IsMe(__instance) || __instance.isPlayerDead) return true;
            // Each of these three checks cancels only the cause that matches its effect.
            if (causeOfDeath == CauseOfDeath.Burning && McEffects.Has(McEffect.FireResistance)) return false;
            if (causeOfDeath == CauseOfDeath.Drowning && McEffects.Has(McEffect.WaterBreathing)) return false;
            if (causeOfDeath == CauseOfDeath.Gravity && McEffects.Has(McEffect.SlowFalling)) return false;
            // Invulnerability outlasts blasts, gunshots, electrocution and fire.
            if (McEffects.Has(McEffect.Invulnerable) && causeOfDeath is
                CauseOfDeath.Blast or CauseOfDeath.Gunshots or CauseOfDeath.Electrocution or CauseOfDeath.Burning)
                return false;
            // Any other cause, or no matching effect, lets the game kill the player.
            return true;
        }

        // Slow falling: whatever fall an Update builds up is cut to an eighth,
        // and no fall damage is taken.
        private static float _fallBefore;
        /// <summary>
        /// UpdatePrefix writes both snapshots and UpdatePostfix reads them in the same Update call,
        /// so they only hold the local player's values between those two calls.
        /// </summary>
        private static float _fallUncappedBefore;

        [HarmonyPatch("Update")]
        [HarmonyPrefix]
        private static void UpdatePrefix(PlayerControllerB __instance)
        {
            // The snapshot is taken before the original Update changes the fall values.
            if (!IsMe(__instance)) return;
            _fallBefore = __instance.fallValue;
            _fallUncappedBefore = __instance.fallValueUncapped;
            // Water breathing keeps the drowning timer full.
            if (McEffects.Has(McEffect.WaterBreathing) && StartOfRound.Instance != null)
                StartOfRound.Instance.drowningTimer = 1f;
        }

        [HarmonyPatch("Update")]
        [HarmonyPostfix]
        private static void UpdatePostfix(PlayerControllerB __instance)
        {
            // Without slow falling the snapshots are ignored and the game's fall values stand.
            if (!IsMe(__instance) || !McEffects.Has(McEffect.SlowFalling)) return;
            const float slow = 8f;
            // Only a drop that starts at zero or below is scaled: before -2 and after -10 gives -2
            // + (-8) / 8 = -3, while rises and resets pass through untouched.
            if (__instance.fallValue < _fallBefore && _fallBefore <= 0)
                __instance.fallValue = _fallBefore + (__instance.fallValue - _fallBefore) / slow;
            if (__instance.fallValueUncapped < _fallUncappedBefore && _fallUncappedBefore <= 0)
                __instance.fallValueUncapped = _fallUncappedBefore + (__instance.fallValueUncapped - _fallUncappedBefore) / slow;
            // And every hit that does land is felt as nothing.
            __instance.takingFallDamage = false;
        }
    }

    /// Enemies do not see invisible players, unless the player's camera is within
    /// SeeInvisibleWithin of the enemy's eye.
    [HarmonyPatch(typeof(EnemyAI))]
    internal static class EnemySightPatches
    {
        /// <summary>
        /// Measured in world units from the player's camera to the enemy's eye.
        /// </summary>
        internal const float SeeInvisibleWithin = 2f;

        /// <summary>
        /// A null player is never hidden, so postfixes given a null result leave it unchanged.
        /// </summary>
        private static bool Hidden(PlayerControllerB p, Vector3 eye) =>
            p != null && McEffects.IsInvisible(p)
            && Vector3.Distance(p.gameplayCamera.transform.position, eye) > SeeInvisibleWithin;

        /// <summary>
        /// Falls back to the enemy's own position when it has no eye transform.
        /// </summary>
        private static Vector3 Eye(EnemyAI e) => e.eye != null ? e.eye.position : e.transform.position;

        [HarmonyPatch(nameof(EnemyAI.CheckLineOfSightForPosition))]
        [HarmonyPostfix]
        private static void LineOfSightForPosition(EnemyAI __instance, Vector3 objectPosition,
            Transform overrideEye, ref bool __result)
        {
            // Only a positive result is revisited; a blocked sight stays blocked.
            if (!__result) return;
            var eye = overrideEye != null ? overrideEye.position : Eye(__instance);
            foreach (var p in StartOfRound.Instance.allPlayerScripts)
            {
                if (p == null || !McEffects.IsInvisible(p)) continue;
                // The position counts as this player's when it lies within 0.3 of either the
                // camera or the body, so a point 0.5 away from both is skipped.
                if (Vector3.Distance(objectPosition, p.gameplayCamera.transform.position) >= 0.3f
                    && Vector3.Distance(objectPosition, p.transform.position) >= 0.3f)
                    continue;  // it was not this player it found the sight of
                // One hidden player at the position is enough to report no sight.
                if (Hidden(p, eye)) { __result = false; break; }
            }
        }

        [HarmonyPatch(nameof(EnemyAI.CheckLineOfSightForPlayer))]
        [HarmonyPostfix]
        private static void LineOfSightForPlayer(EnemyAI __instance, float width, int range, int proximityAwareness,
            ref PlayerControllerB __result)
        {
            // The game's pick is replaced only when that player is hidden; Visible then returns
            // the nearest player the enemy can still see, or null.
            if (!Hidden(__result, Eye(__instance))) return;
            __result = Visible(__instance, width, range, proximityAwareness);
        }

        [HarmonyPatch(nameof(EnemyAI.CheckLineOfSightForClosestPlayer))]
        [HarmonyPostfix]
        private static void LineOfSightForClosestPlayer(EnemyAI __instance, float width, int range,
            int proximityAwareness, ref PlayerControllerB __result)
        {
            // Visible always keeps the nearest match, so the same call fits the closest-player
            // check.
            if (!Hidden(__result, Eye(__instance))) return;
            __result = Visible(__instance, width, range, proximityAwareness);
        }

        [HarmonyPatch(nameof(EnemyAI.GetAllPlayersInLineOfSight))]
        [HarmonyPostfix]
        private static void AllPlayersInLineOfSight(EnemyAI __instance, Transform eyeObject,
            ref PlayerControllerB[] __result)
        {
            if (__result == null) return;
            var eye = eyeObject != null ? eyeObject.position : Eye(__instance);
            // If no one is hidden, the game's array is kept as it is.
            if (!System.Linq.Enumerable.Any(__result, p => Hidden(p, eye))) return;
            var left = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(__result, p => !Hidden(p, eye)));
            // A filter that leaves no players yields null rather than an empty array.
            __result = left.Length != 0 ? left : null;
        }

        /// <summary>
        /// The parameter types select which overload is patched.
        /// </summary>
        [HarmonyPatch(nameof(EnemyAI.GetAllPlayersInLineOfSightNonAlloc),
            typeof(PlayerControllerB[]), typeof(float), typeof(int), typeof(Transform), typeof(float), typeof(int))]
        [HarmonyPostfix]
        private static void AllPlayersInLineOfSightNonAlloc(EnemyAI __instance,
            PlayerControllerB[] playersArray, Transform eyeObject, ref int __result)
        {
            var eye = eyeObject != null ? eyeObject.position : Eye(__instance);
            int kept = 0;
            // Compacts the visible entries to the front in place; with a count of 3 and [A, hidden
            // B, C], the array becomes [A, C, null] and the count 2. Both loops stop at the array
            // length.
            for (int i = 0; i < __result && i < playersArray.Length; i++)
                if (!Hidden(playersArray[i], eye))
                    playersArray[kept++] = playersArray[i];
            for (int i = kept; i < __result && i < playersArray.Length; i++)
                playersArray[i] = null;
            __result = kept;
        }

        /// <summary>
        /// Rebuilds a sight check over all players: it skips uncontrolled, dead and hidden players,
        /// then applies range, view angle and a blocking linecast, and keeps the closest survivor.
        /// </summary>
        private static PlayerControllerB Visible(EnemyAI e, float width, int range, int proximity)
        {
            var eye = Eye(e);
            PlayerControllerB best = null;
            float bestDist = float.MaxValue;
            foreach (var p in StartOfRound.Instance.allPlayerScripts)
            {
                if (p == null || !p.isPlayerControlled || p.isPlayerDead || Hidden(p, eye)) continue;
                var pos = p.gameplayCamera.transform.position;
                float dist = Vector3.Distance(pos, eye);
                if (dist >= range) continue;
                var aim = e.eye != null ? e.eye.forward : e.transform.forward;
                // Inside the proximity distance the angle limit is waived unless proximity is -1;
                // with width 45, angle 90, proximity 5 and distance 3, the player still passes.
                if ((Vector3.Angle(aim, pos - eye) >= width && !(proximity != -1 && dist < proximity))
                    || Physics.Linecast(eye, pos, StartOfRound.Instance.collidersAndRoomMaskAndDefault,
                        QueryTriggerInteraction.Ignore)
                    || dist >= bestDist)
                    continue;
                bestDist = dist;
                best = p;
            }
            return best;
        }
    }

    /// <summary>
    /// The turret measures from the player's body to the turret's position, not from camera to eye,
    /// against the same distance limit.
    /// </summary>
    [HarmonyPatch(typeof(Turret), nameof(Turret.CheckForPlayersInLineOfSight))]
    internal static class TurretSightPatch
    {
        private static void Postfix(Turret __instance, ref PlayerControllerB __result)
        {
            if (__result != null && McEffects.IsInvisible(__result)
                && Vector3.Distance(__result.transform.position, __instance.transform.position)
                    > EnemySightPatches.SeeInvisibleWithin)
                __result = null;
        }
    }
}
