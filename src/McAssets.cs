/*
 * Loads Minecraft textures, sprites and sounds from an assets folder beside the plugin, and builds
 * some textures at runtime from other textures. It also binds the mod's BepInEx settings. Init
 * must run first to set Root; before that, every path is resolved relative to an empty root.
 * Texture, Sprite, Sound and Sounds each cache their result per key, failures included, so a
 * missing file is warned about once and not looked up again. Keys starting with "gen/" call back
 * into Texture for their source images, so those sources are cached as well.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace MineCompany
{
    internal static class McAssets
    {
        /// <summary>
        /// Stays empty until Init runs; Path.Combine with an empty root gives relative paths such
        /// as "textures/x.png".
        /// </summary>
        internal static string Root = "";
        /// <summary>
        /// Keys are paths under the assets folder without an extension. A stored null (or an empty
        /// array in ClipGroups) marks a failed load, and TryGetValue returns it without retrying.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> Textures = new();
        private static readonly Dictionary<string, Sprite> Sprites = new();
        private static readonly Dictionary<string, AudioClip> Clips = new();
        private static readonly Dictionary<string, AudioClip[]> ClipGroups = new();

        internal static void Init(string pluginDir)
        {
            // A missing folder is only logged, so later lookups still run and fall through to
            // their own missing-file warnings and null results.
            Root = System.IO.Path.Combine(pluginDir, "assets");
            if (!System.IO.Directory.Exists(Root))
                Logger.LogError("Minecraft assets folder is missing: " + Root);
        }

        /// <summary>
        /// A key such as "item/apple" maps to Root/textures/item/apple.png. The result can be null,
        /// and callers must handle that.
        /// </summary>
        internal static Texture2D Texture(string key)
        {
            if (Textures.TryGetValue(key, out var cached)) return cached;
            Texture2D tex = null;
            string path = System.IO.Path.Combine(Root, "textures", key + ".png");
            // Generated keys are checked before the disk, so a "gen/" key never reads the computed
            // path even if such a file exists.
            if (key.StartsWith("gen/"))
            {
                tex = Generate(key);
            }
            else if (System.IO.File.Exists(path))
            {
                // The 2x2 size is a placeholder that LoadImage replaces with the image's real
                // size. Point filtering keeps pixel art sharp, and clamping stops edge texels from
                // bleeding across.
                tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                tex.LoadImage(System.IO.File.ReadAllBytes(path));
                tex.filterMode = FilterMode.Point;
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.name = "mc_" + key.Replace('/', '_');
            }
            else
            {
                Logger.LogWarning("Missing texture " + path);
            }
            // The null from a missing file or a failed generation is cached too, so the warning
            // appears once per key.
            Textures[key] = tex;
            return tex;
        }

        // Textures built at runtime: mob heads, the ominous banner, animation frames and tinted potions.
        private static Texture2D Generate(string key)
        {
            // The three named generators are checked first; any other "gen/" key is treated as a
            // tinted item.
            if (key.StartsWith("gen/face/"))
                return Face(key.Substring("gen/face/".Length), key);
            if (key == "gen/ominous_banner")
                return OminousBanner(key);
            if (key.StartsWith("gen/frame/"))
                return Frame(key);

            // The expected shape is "gen/<item>/<hex>". For example, "gen/potion/FF0000" splits
            // into three parts, tints the overlay red and places it under item/potion. Any other
            // shape, or an unparsable colour, returns null.
            var parts = key.Split('/');
            if (parts.Length != 3 || !ColorUtility.TryParseHtmlString("#" + parts[2], out var color))
                return null;
            var baseTex = Texture("item/" + parts[1]);
            var overlayTex = Texture("item/potion_overlay");
            // A missing base gives null. A missing or differently sized overlay gives the untinted
            // base texture, which is then cached under the generated key as well.
            if (baseTex == null || overlayTex == null || baseTex.width != overlayTex.width || baseTex.height != overlayTex.height)
                return baseTex;

            var basePx = baseTex.GetPixels();
            var ovlPx = overlayTex.GetPixels();
            var outPx = new Color[basePx.Length];
            for (int i = 0; i < outPx.Length; i++)
            {
                // Only the overlay's colour is tinted, by multiplying each channel by the parsed
                // colour; its alpha is kept.
                var o = new Color(ovlPx[i].r * color.r, ovlPx[i].g * color.g, ovlPx[i].b * color.b, ovlPx[i].a);
                // The base is composited over the tinted overlay: out alpha = base alpha + overlay
                // alpha × (1 − base alpha). An opaque base pixel keeps its own colour. A
                // transparent base pixel shows the tinted overlay. Colour is divided by the output
                // alpha to undo the weighting, and the a <= 0 case avoids dividing by zero.
                float a = basePx[i].a + o.a * (1f - basePx[i].a);
                outPx[i] = a <= 0 ? Color.clear : new Color(
                    (basePx[i].r * basePx[i].a + o.r * o.a * (1f - basePx[i].a)) / a,
                    (basePx[i].g * basePx[i].a + o.g * o.a * (1f - basePx[i].a)) / a,
                    (basePx[i].b * basePx[i].a + o.b * o.a * (1f - basePx[i].a)) / a, a);
            }
            var tex = new Texture2D(baseTex.width, baseTex.height, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                name = "mc_" + key.Replace('/', '_'),
            };
            tex.SetPixels(outPx);
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Cuts the 8×8 face from a skin laid out on a 64-pixel-wide grid, where the face starts at
        /// texel (8, 8) from the top-left. It doubles each texel into a 16×16 icon. The scale s =
        /// width / 64 lets a 128-wide skin read every second texel.
        /// </summary>
        private static Texture2D Face(string entityTexture, string key)
        {
            var skin = Texture(entityTexture);
            if (skin == null) return null;
            int s = skin.width / 64;
            var tex = new Texture2D(16, 16, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                name = "mc_" + key.Replace('/', '_'),
            };
            // Output y is flipped because skin rows count from the top while GetPixel counts from
            // the bottom. At y = 15, the top output row, (15 − 15) / 2 = 0 reads skin row 8 from
            // the top, at height − 1 − 8s.
            for (int y = 0; y < 16; y++)
                for (int x = 0; x < 16; x++)
                    tex.SetPixel(x, y, skin.GetPixel((8 + x / 2) * s, skin.height - 1 - (8 + (15 - y) / 2) * s));
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Starts from the banner_base pixels and paints each pattern mask on top in list order, so
        /// later entries cover earlier ones. This is why "border" appears twice with different dyes
        /// and why the order matters.
        /// </summary>
        private static Texture2D OminousBanner(string key)
        {
            var baseTex = Texture("entity/banner_base");
            if (baseTex == null) return null;
            var outPx = baseTex.GetPixels();
            var patterns = new (string name, int rgb)[]
            {
                ("base", 0xF9FFFE), ("rhombus", 0x169C9C),
                ("stripe_bottom", 0x9D9D97), ("stripe_center", 0x474F52),
                ("border", 0x9D9D97), ("stripe_middle", 0x1D1D21),
                ("half_horizontal", 0x9D9D97), ("circle", 0x9D9D97),
                ("border", 0x1D1D21),
            };
            foreach (var (name, rgb) in patterns)
            {
                var mask = Texture("entity/banner/" + name);
                // A mask that is missing or a different size is skipped silently, and the banner
                // is built from the layers that remain.
                if (mask == null || mask.width != baseTex.width || mask.height != baseTex.height)
                    continue;
                var m = mask.GetPixels();
                // Unpacks 0xRRGGBB into 0–1 channels. For example, 0x169C9C gives r = 22/255 ≈
                // 0.086 and g = b = 156/255 ≈ 0.612.
                var dye = new Color((rgb >> 16 & 255) / 255f, (rgb >> 8 & 255) / 255f, (rgb & 255) / 255f);
                for (int i = 0; i < outPx.Length; i++)
                {
                    // The mask's alpha is its coverage. Fully transparent texels leave the pixel
                    // as it is, and partial coverage blends toward the dyed mask colour.
                    float a = m[i].a;
                    if (a <= 0) continue;
                    var layered = new Color(m[i].r * dye.r, m[i].g * dye.g, m[i].b * dye.b);
                    // Taking the larger alpha means a layer can make a pixel more opaque but never
                    // less.
                    outPx[i] = new Color(
                        Mathf.Lerp(outPx[i].r, layered.r, a),
                        Mathf.Lerp(outPx[i].g, layered.g, a),
                        Mathf.Lerp(outPx[i].b, layered.b, a),
                        Mathf.Max(outPx[i].a, a));
                }
            }
            var tex = new Texture2D(baseTex.width, baseTex.height, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                name = "mc_" + key.Replace('/', '_'),
            };
            tex.SetPixels(outPx);
            tex.Apply();
            return tex;
        }
        /// <summary>
        /// Takes one frame from a vertical animation strip. For "gen/frame/a/b/3", the atlas key is
        /// "a/b" and the frame is 3. LastIndexOf lets the atlas key itself contain slashes.
        /// </summary>
        private static Texture2D Frame(string key)
        {
            var atlasAndFrame = key.Substring("gen/frame/".Length);
            int slash = atlasAndFrame.LastIndexOf('/');
            // A key with no frame number, or a number that fails to parse, gives null.
            if (slash < 0 || !int.TryParse(atlasAndFrame.Substring(slash + 1), out var frame)) return null;
            var atlas = Texture(atlasAndFrame.Substring(0, slash));
            if (atlas == null) return null;
            // Frames are square and as wide as the atlas, so a 16×64 atlas holds 4 frames. Max(1,
            // …) keeps a strip shorter than its width usable as a single frame.
            int n = atlas.width;
            int frames = Mathf.Max(1, atlas.height / n);
            // Wraps any index, negatives included, into range. With 4 frames, −1 → (−1 % 4 + 4) %
            // 4 = 3 and 5 → 1.
            frame = (frame % frames + frames) % frames;
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                name = "mc_" + key.Replace('/', '_'),
            };
            // Atlases stack frames vertically with frame 0 on top, but unity uv is bottom-up.
            tex.SetPixels(atlas.GetPixels(0, atlas.height - (frame + 1) * n, n, n));
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Builds the sprite from the whole texture with a centred pivot. Pixels-per-unit equal to
        /// the width makes the sprite one unit wide at any resolution.
        /// </summary>
        internal static Sprite Sprite(string key)
        {
            if (Sprites.TryGetValue(key, out var cached)) return cached;
            var t = Texture(key);
            // A null texture gives a null sprite, and that null is cached here as well.
            var s = t == null ? null : UnityEngine.Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f), t.width);
            Sprites[key] = s;
            return s;
        }

        internal static AudioClip Sound(string key)
        {
            if (Clips.TryGetValue(key, out var cached)) return cached;
            AudioClip clip = null;
            // A key such as "x/y" maps to Root/sounds/x/y.ogg. Only Ogg Vorbis files are looked
            // for.
            string path = System.IO.Path.Combine(Root, "sounds", key + ".ogg");
            if (System.IO.File.Exists(path))
            {
                using var req = UnityWebRequestMultimedia.GetAudioClip("file:///" + path.Replace('\\', '/'), AudioType.OGGVORBIS);
                var op = req.SendWebRequest();
                // Spins until the request finishes, so this blocks the calling thread for the
                // whole load. That is why Preload exists, to take the cost ahead of the first
                // play.
                while (!op.isDone) { }
                if (req.result == UnityWebRequest.Result.Success)
                {
                    clip = DownloadHandlerAudioClip.GetContent(req);
                    clip.name = "mc_" + key.Replace('/', '_');
                }
                else
                {
                    Logger.LogWarning("Could not load sound " + path + ": " + req.error);
                }
            }
            else
            {
                Logger.LogWarning("Missing sound " + path);
            }
            // Decode failures and missing files are both cached as null, so each is logged once.
            Clips[key] = clip;
            return clip;
        }

        // key1, key2, ... in one folder - a random variant is picked each time.
        internal static AudioClip[] Sounds(string key)
        {
            if (ClipGroups.TryGetValue(key, out var cached)) return cached;
            var found = new List<AudioClip>();
            // Probes key1 up to key15 and stops at the first number with no file, so with key1 and
            // key3 only key1 is used. A file that fails to decode is skipped without ending the
            // probe.
            for (int i = 1; i < 16; i++)
            {
                if (!System.IO.File.Exists(System.IO.Path.Combine(Root, "sounds", key + i + ".ogg"))) break;
                var clip = Sound(key + i);
                if (clip != null) found.Add(clip);
            }
            // The unnumbered key is a fallback used only when no numbered variant loaded.
            if (found.Count == 0 && System.IO.File.Exists(System.IO.Path.Combine(Root, "sounds", key + ".ogg")))
            {
                var clip = Sound(key);
                if (clip != null) found.Add(clip);
            }
            // An empty array is cached for keys with no usable sound, and Play treats that as
            // silence.
            var arr = found.ToArray();
            ClipGroups[key] = arr;
            return arr;
        }

        // Minecraft varies the pitch of every sound on play.
        internal static void Play(AudioSource src, string key, float volume = 1f)
        {
            if (src == null) return;
            var clips = Sounds(key);
            if (clips.Length == 0) return;
            // The pitch is set on the shared source and stays there until the next Play changes
            // it. The integer Range below excludes its upper bound, so the index stays in range.
            src.pitch = UnityEngine.Random.Range(0.9f, 1.1f);
            src.PlayOneShot(clips[UnityEngine.Random.Range(0, clips.Length)], volume);
        }

        // Loads the sounds ahead of their first play.
        internal static void Preload(IEnumerable<string> soundKeys)
        {
            // Distinct only skips repeated keys in one call; the per-key caches already make
            // repeat loads cheap.
            foreach (var k in soundKeys.Distinct()) Sounds(k);
        }
    }

    /// <summary>
    /// The entries stay null until Bind runs, so they must not be read before the plugin binds the
    /// config.
    /// </summary>
    internal static class McConfig
    {
        internal static ConfigEntry<float> McDamagePerEnemyHp;
        internal static ConfigEntry<float> PlayerHpPerMcDamage;
        internal static ConfigEntry<float> LootWeightMultiplier;
        internal static ConfigEntry<float> PriceMultiplier;
        internal static ConfigEntry<float> EnchantedLootChance;
        internal static ConfigEntry<float> BlockSize;
        internal static ConfigEntry<bool> FriendlyFire;
        internal static ConfigEntry<string> UndeadEnemies;
        internal static ConfigEntry<string> ArthropodEnemies;
        internal static ConfigEntry<bool> Crosshair;
        internal static ConfigEntry<float> CrosshairScale;
        internal static ConfigEntry<float> EffectDurationMultiplier;
        internal static ConfigEntry<float> InsideOreMultiplier;
        internal static ConfigEntry<float> SurfaceOreMultiplier;
        internal static ConfigEntry<string> DebrisMoons;
        internal static ConfigEntry<float> FurnaceSecondsPerItem;
        internal static ConfigEntry<float> MaterialValueMultiplier;
        internal static ConfigEntry<string> MobDifficulty;
        internal static ConfigEntry<float> MobSpawnMultiplier;
        internal static ConfigEntry<string> DisabledMobs;

        /// <summary>
        /// Each Bind call takes a section, a key, a default and a description. If the config file
        /// already holds a value for that entry, that value is used instead of the default.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            // With the default of 4, a weapon dealing 8 Minecraft damage removes 2 enemy HP.
            McDamagePerEnemyHp = cfg.Bind("Balance", "McDamagePerEnemyHp", 4f,
                "How much Minecraft damage removes one HP of a Lethal Company enemy (a shovel hit = 1 HP). Lower = stronger weapons.");
            PlayerHpPerMcDamage = cfg.Bind("Balance", "PlayerHpPerMcDamage", 5f,
                "Player HP removed per point of Minecraft damage (20 MC health = 100 LC health, so 5).");
            LootWeightMultiplier = cfg.Bind("Balance", "LootWeightMultiplier", 0.5f,
                "Multiplier for how often Minecraft items appear as scrap. 1 = the table in the mod, 0 = never.");
            PriceMultiplier = cfg.Bind("Balance", "PriceMultiplier", 1f,
                "Multiplier for all Minecraft store prices.");
            EnchantedLootChance = cfg.Bind("Balance", "EnchantedLootChance", 0.35f,
                "Chance that a found tool or weapon is enchanted.");
            BlockSize = cfg.Bind("Balance", "BlockSize", 1.39f,
                "Size of one Minecraft block in game units (player is 2.5 units tall, 1.8 blocks in Minecraft). Scales arrow speed and gravity.");
            FriendlyFire = cfg.Bind("Balance", "FriendlyFire", true,
                "Minecraft weapons and arrows can hurt other players (vanilla shovels can).");
            // These settings and the two that follow hold comma-separated name fragments in a
            // single string, not lists.
            UndeadEnemies = cfg.Bind("Enchantments", "UndeadEnemies",
                "masked,girl,zombie,skeleton,wither", "Enemy name fragments that Smite deals extra damage to.");
            ArthropodEnemies = cfg.Bind("Enchantments", "ArthropodEnemies",
                "spider,bug,centipede,bees,locust,hornet", "Enemy name fragments that Bane of Arthropods deals extra damage to.");
            EffectDurationMultiplier = cfg.Bind("Effects", "EffectDurationMultiplier", 0.5f,
                "Durations of effects lasting a minute or more in Minecraft, relative to Minecraft (its 3-8 minute potions last most of a day here). Shorter effects (regeneration, poison, golden apple healing) and milk's 10 s of invulnerability keep Minecraft's time.");

            InsideOreMultiplier = cfg.Bind("Mining", "InsideOreMultiplier", 1f,
                "How many ore veins grow in the facility walls (deepslate ores), relative to the mod's table. 0 = none.");
            SurfaceOreMultiplier = cfg.Bind("Mining", "SurfaceOreMultiplier", 1f,
                "How many small ore veins stick out of the ground outside, relative to the mod's table. 0 = none.");
            DebrisMoons = cfg.Bind("Mining", "DebrisMoons", "Rend,Dine,Titan,Artifice,Embrion",
                "Moons (name fragments) whose facilities can hold ancient debris, the source of netherite.");
            FurnaceSecondsPerItem = cfg.Bind("Crafting", "FurnaceSecondsPerItem", 10f,
                "Seconds the ship's furnace takes per item (Minecraft: 10).");
            MaterialValueMultiplier = cfg.Bind("Crafting", "MaterialValueMultiplier", 1f,
                "Multiplier for the sell value of ores, ingots and diamonds.");

            // Stored as free text rather than an enum, so the value is whatever string the config
            // file holds.
            MobDifficulty = cfg.Bind("Mobs", "Difficulty", "Normal",
                "Minecraft difficulty for mob damage: Easy (min(d/2+1, d)), Normal, Hard (x1.5), Peaceful (no damage).");
            MobSpawnMultiplier = cfg.Bind("Mobs", "SpawnMultiplier", 1f,
                "How often Minecraft mobs are picked among a moon's enemies, relative to the mod's table. 0 = they never spawn on their own.");
            DisabledMobs = cfg.Bind("Mobs", "DisabledMobs", "",
                "Mobs that never spawn on moons on their own (comma-separated ids, e.g. warden,wither). Spawn eggs still work.");

            Crosshair = cfg.Bind("HUD", "Crosshair", true, "Show Minecraft's crosshair (inverts the colours behind it).");
            CrosshairScale = cfg.Bind("HUD", "CrosshairScale", 1f, "Crosshair size; 1 = Minecraft's GUI scale 4 at 1080p.");
        }
    }
}
