using System.Collections.Generic;
using UnityEngine;

namespace MineCompany.Mobs;

// Classic Minecraft mob fire: a stack of flame cards alternating between the
// vanilla fire_0/fire_1 textures, each narrower, higher and further back,
// animated at 20 frames a second and turning to face the player like a billboard.
internal class McMobFire : MonoBehaviour
{
    private readonly List<(Transform card, MeshFilter filter, MeshRenderer renderer, int variant)> _cards = new();
    /// <summary>
    /// Starts at -1, outside 0..31, so the first LateUpdate always assigns meshes and materials.
    /// </summary>
    private int _frame = -1;
    private float _ticks;

    internal static McMobFire Create(Transform parent, float widthBlocks, float heightBlocks)
    {
        var holder = new GameObject("fire");
        holder.transform.SetParent(parent, worldPositionStays: false);
        var fire = holder.AddComponent<McMobFire>();

        var block = McConfig.BlockSize.Value;
        var size = widthBlocks * 1.4f;                          // vanilla scale is 1.4x the mob
        var cards = heightBlocks / size;
        // Example: width 0.6 and height 1.8 give size 0.84 and cards about 2.14. fwd then starts
        // at 0.26, and the loop makes five cards before cards drops below zero.
        float y = 0, xMul = 0.5f, fwd = 0.3f - (int)cards * 0.02f;
        // There are at most 12 cards. A height of zero or less makes none.
        for (var i = 0; cards > 0 && i < 12; i++)
        {
            var card = new GameObject("flame" + i);
            card.transform.SetParent(holder.transform, worldPositionStays: false);
            var width = xMul * 2f * size * block;
            var height = 1.4f * size * block;
            card.transform.localPosition = new Vector3(0, y * size * block + height * 0.5f, -fwd * size * block);
            card.transform.localScale = new Vector3(width / 0.64f, height / 0.64f, 0.2f);
            var filter = card.AddComponent<MeshFilter>();
            var renderer = card.AddComponent<MeshRenderer>();
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Even cards use fire_0 and odd cards use fire_1.
            fire._cards.Add((card.transform, filter, renderer, i % 2));

            cards -= 0.45f;
            y += 0.45f; xMul *= 0.9f; fwd += 0.03f;             // so narrow quads sit higher
        }
        return fire;
    }

    private void LateUpdate()
    {
        // Billboard: turn the quad stack to face the player (horizontally).
        var cam = GameNetworkManager.Instance?.localPlayerController?.gameplayCamera;
        if (cam != null)
        {
            var toCam = cam.transform.position - transform.position;
            toCam.y = 0;
            // Skipped when the camera is straight above or below, where LookRotation would get a
            // zero vector.
            if (toCam.sqrMagnitude > 1e-4f) transform.rotation = Quaternion.LookRotation(-toCam);
        }

        _ticks += Time.deltaTime * 20f;
        // At 20 ticks a second, the 32-frame loop repeats every 1.6 s.
        var frame = (int)_ticks % 32;
        // Meshes and materials are only swapped when the frame changes.
        if (frame == _frame) return;
        _frame = frame;
        foreach (var (_, filter, renderer, variant) in _cards)
        {
            var texture = $"gen/frame/block/fire_{variant}/{frame}";
            filter.sharedMesh = McModels.MeshFor(texture);
            renderer.sharedMaterial = McMobModel.GlowMaterial(texture);
        }
    }
}
