using System.Linq;
using UnityEngine;

namespace MineCompany.Mobs;

/// <summary>
/// Explosions.
///
/// The level can't be dug and its NavMesh is baked, so explosions leave no
/// craters. An explosion here is a burst of damage and a shove, scaled by
/// distance and by how much of the target the blast can see.
/// </summary>
internal static class McExplosion
{
    private static float Block => McConfig.BlockSize.Value;

    /// <summary>
    /// Server side: tells every client to play the explosion, then damages
    /// and pushes every other enemy in range.
    /// </summary>
    internal static void Explode(Vector3 center, float power, McMob source)
    {
        source.ExplosionClientRpc(center, power);
        // This loops over a copy, so changes to the list while enemies are hit don't disturb the
        // loop.
        foreach (var enemy in RoundManager.Instance.SpawnedEnemies.ToList())
        {
            if (enemy == null || enemy == source || enemy.isEnemyDead) continue;
            // Enemies that aren't McMob are treated as 1 block wide and 2 high.
            var width = enemy is McMob mc ? mc.Def.Width : 1f;
            var height = enemy is McMob m ? m.Def.Height : 2f;
            var (dmg, seen, push) = Impact(center, power, enemy.transform.position, width, height);
            // Impact returns zero damage only beyond the radius.
            if (dmg <= 0f) continue;

            if (enemy is McMob mob)
            {
                mob.Hurt(dmg, null, push, false, false, false);
                if (mob.agent != null)
                    mob.StartCoroutine(Combat.PushEnemy(mob, push * seen * 2.2f * Block));
            }
            else
            {
                // Other enemies take hits converted from the damage.
                var hits = Mathf.CeilToInt(dmg / Mathf.Max(0.01f, McConfig.McDamagePerEnemyHp.Value));
                enemy.HitEnemyOnLocalClient(hits, push, null, true, -1);
            }
        }
    }

    /// <summary>
    /// On every client: sound and particles, then damage and push for the
    /// local player from how close he really is.
    /// </summary>
    internal static void Local(Vector3 center, float power)
    {
        PlaySound(center);
        Effects.McParticles.Explosion(center);

        var me = GameNetworkManager.Instance?.localPlayerController;
        if (me == null || me.isPlayerDead) return;

        // The player is treated as a box 0.6 blocks wide and 1.8 high.
        var (dmg, seen, push) = Impact(center, power, me.transform.position, 0.6f, 1.8f);
        if (dmg <= 0f) return;
        var hp = Mathf.RoundToInt(McMobs.ScaleDamage(dmg) * McConfig.PlayerHpPerMcDamage.Value);   // HP before armor
        MineCompany.Logger.LogInfo($"Explosion {Vector3.Distance(me.transform.position, center) / Block:F2} blocks away: {dmg:F1} damage, {hp} HP before armor, push {seen:F2}");
        // Scaling and rounding can leave 0 HP, but the shove below still applies.
        if (hp > 0) me.DamagePlayer(hp, hasDamageSFX: true, callRPC: true, causeOfDeath: CauseOfDeath.Blast, force: push * seen * 30f);
        me.externalForceAutoFade += push * (seen * 20f * 0.5f * Block);
    }

    /* --------------------------------------------------------------------
     * radius = power * 2, seen = (1 - distance/radius) * exposure,
     * damage = (seen^2 + seen)/2 * 7 * radius + 1, where exposure is the share
     * of a grid of points on the target's box with a clear line to the blast.
     * ------------------------------------------------------------------ */

    internal static (float damage, float seen, Vector3 push) Impact(Vector3 center, float power, Vector3 feet, float width, float height)
    {
        var radius = power * 2f;
        // This is a fraction of the radius, so 3 blocks away at radius 6 gives 0.5.
        var distance = Vector3.Distance(feet, center) / Block / radius;
        if (distance > 1f) return (0f, 0f, default);

        // The push points from the blast to high up on the body.
        var mid = feet + Vector3.up * height * 0.85f * Block;
        var push = (mid - center).normalized;

        var seen = (1 - distance) * SeenPercent(center, feet, width, height);
        // Full exposure at radius 6 (power 3) gives (1+1)/2·7·6+1 = 43; at seen 0.5 it gives
        // 0.375·42+1 = 16.75. Inside the radius the result is never below 1.
        var damage = ((seen * seen + seen) / 2f * 7f * radius + 1f);
        return (damage, seen, push);
    }

    private static float SeenPercent(Vector3 center, Vector3 feet, float width, float height)
    {
        var a = 1f / (width * 2f + 1f);
        var b = 1f / (height * 2f + 1f);
        var c = a;
        // Centres the grid when the step doesn't divide 1 evenly. For width 0.6, a = 1/2.2 ≈
        // 0.4545, the points reach 0.909 and the shift is (1 − 0.909)/2 ≈ 0.045 blocks.
        var ex = (1 - Mathf.Floor(1f / a) * a) / 2f;
        var ey = (1 - Mathf.Floor(1f / c) * c) / 2f;

        var origin = center + Vector3.up * 0.1f * Block;
        var found = 0;
        var tried = 0;
        for (var x = 0f; x <= 1f; x += a)
        for (var y = 0f; y <= 1f; y += b)
        for (var z = 0f; z <= 1f; z += c)
        {
            var p = feet + new Vector3((x - 0.5f) * width + ex, y * height, (z - 0.5f) * width + ey) * Block;
            if (!Physics.Linecast(p, origin, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                found++;
            tried++;
        }
        // This guards the division when no sample point was tried.
        return tried == 0 ? 0f : (float)found / tried;
    }

    /// <summary>
    /// A random explosion clip at pitch (1 + (rand() - rand()) * 0.2) * 0.7.
    /// </summary>
    private static void PlaySound(Vector3 at)
    {
        var clips = McAssets.Sounds("random/explode");
        if (clips.Length == 0) return;
        var o = new GameObject("mc_explosion_sound");
        o.transform.position = at;
        var src = o.AddComponent<AudioSource>();
        src.spatialBlend = 1f;
        src.rolloffMode = AudioRolloffMode.Linear;
        src.minDistance = 2f;
        src.maxDistance = 64f * Block;
        src.outputAudioMixerGroup = McContent.SfxMixer();
        src.pitch = (1f + (Random.value - Random.value) * 0.2f) * 0.7f;
        var clip = clips[Random.Range(0, clips.Length)];
        src.PlayOneShot(clip);
        // At pitch 0.7 a 2 s clip plays for about 2.86 s. The extra 0.5 s keeps the tail from
        // being cut.
        Object.Destroy(o, clip.length / src.pitch + 0.5f);
    }
}
