/*
 * Builds fixed box-and-part geometry for a set of mob models and holds plain data records for mob
 * drops and mob definitions. Each static builder returns a new McPart array: a tree of named
 * parts, each with a pivot, an optional rotation and McBox cuboids given as corner, size, texture
 * offset, inflate and mirror. The McModelDef fields pair one such array with a texture path and
 * two size numbers, and are filled in textual order when the class is first used. WithGlow
 * rewrites a part tree so that every part with boxes gains an inflated overlay child drawn with a
 * glowing texture. McDrop and McMobDef only store values, and McMobDef turns its Speed into a
 * per-second rate.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;

namespace MineCompany.Mobs;

/// <summary>
/// Every builder below is a pure function of constants, so the static fields can call them in any
/// order during type initialization.
/// </summary>
internal static class McMobModels
{
    /// <summary>
    /// Kept as a const so Wither() can read it while the static fields are still being initialized;
    /// it is used both as the ribcage rotation and to place the tail.
    /// </summary>
    internal const float WitherRibTilt = 0.204203521f;

    /// <summary>
    /// The head box spans y -8 to 0, the body 0 to 12 and the legs 12 to 24, so y grows toward the
    /// feet. The right arm box starts at -armWidth+1, so with the default width of 4 it spans x -3
    /// to 1 around its pivot, and the mirrored left arm spans -1 to 3. Depths are centred by
    /// halving them, e.g. -4/2f gives -2.
    /// </summary>
    static McPart[] Humanoid(int armWidth = 4, int armDepth = 4, int legWidth = 4, int legDepth = 4)
    {
        return
        [
            new McPart("head", Vector3.zero, [new McBox(-4, -8, -4, 8, 8, 8, 0, 0)],
                [
                    new McPart("hat", Vector3.zero,
                        [new McBox(-4, -8, -4, 8, 8, 8, 32, 0, 0.5f)])
                ]),
            new McPart("body", Vector3.zero, [new McBox(-4, 0, -2, 8, 12, 4, 16, 16)]),
            new McPart("right_arm", new Vector3(-5, 2, 0), [new McBox(-armWidth + 1, -2, -armDepth / 2f, armWidth, 12, armDepth, 40, 16)]),
            new McPart("left_arm", new Vector3(5, 2, 0), [new McBox(-1, -2, -armDepth / 2f, armWidth, 12, armDepth, 40, 16, mirror: true)]),
            new McPart("right_leg", new Vector3(-1.9f, 12, 0), [new McBox(-legWidth / 2f, 0, -legDepth / 2f, legWidth, 12, legDepth, 0, 16)]),
            new McPart("left_leg", new Vector3(1.9f, 12, 0), [new McBox(-legWidth / 2f, 0, -legDepth / 2f, legWidth, 12, legDepth, 0, 16, mirror: true)])
        ];
    }

    /// <summary>
    /// Uses the same head, hat and body as Humanoid, but its limbs are thin 2 by 2 boxes centred on
    /// their pivots. SkeletonModel and WitherSkeletonModel each call it, so each gets its own
    /// array.
    /// </summary>
    static McPart[] Skeleton()
    {
        return
        [
            new McPart("head", Vector3.zero, [new McBox(-4, -8, -4, 8, 8, 8, 0, 0)],
                [new McPart("hat", Vector3.zero, [new McBox(-4, -8, -4, 8, 8, 8, 32, 0, 0.5f)])]),
            new McPart("body", Vector3.zero, [new McBox(-4, 0, -2, 8, 12, 4, 16, 16)]),
            new McPart("right_arm", new Vector3(-5, 2, 0), [new McBox(-1, -2, -1, 2, 12, 2, 40, 16)]),
            new McPart("left_arm", new Vector3(5, 2, 0), [new McBox(-1, -2, -1, 2, 12, 2, 40, 16, mirror: true)]),
            new McPart("right_leg", new Vector3(-2, 12, 0), [new McBox(-1, 0, -1, 2, 12, 2, 0, 16)]),
            new McPart("left_leg", new Vector3(2, 12, 0), [new McBox(-1, 0, -1, 2, 12, 2, 0, 16, mirror: true)])
        ];
    }

    /// <summary>
    /// The head's eyes are a child part with the same box inflated by 0.02, so they sit just
    /// outside the head and take a separate glowing texture.
    /// </summary>
    static McPart[] Spider()
    {
        // All legs pivot at height 15. The side of the box is chosen by the sign of x, so each leg
        // reaches away from the body: at x -4 the box spans -15 to 1, and at x 4 the mirrored box
        // spans -1 to 15.
        McPart Leg(string name, float x, float z, float yRot, float zRot)
        {
            return new McPart(name, new Vector3(x, 15, z), [x < 0
                    ? new McBox(-15, -1, -1, 16, 2, 2, 18, 0)
                    : new McBox(-1, -1, -1, 16, 2, 2, 18, 0, mirror: true)],
                rotation: new Vector3(0, yRot, zRot));
        }

        return
        [
            new McPart("head", new Vector3(0, 15, -3), [new McBox(-4, -4, -8, 8, 8, 8, 32, 4)],
                [new McPart("eyes", Vector3.zero, [new McBox(-4, -4, -8, 8, 8, 8, 32, 4, 0.02f)],
                    texture: "entity/spider_eyes", glows: true)]),
            new McPart("body0", new Vector3(0, 15, 0), [new McBox(-3, -3, -3, 6, 6, 6, 0, 0)]),
            new McPart("body1", new Vector3(0, 15, 9), [new McBox(-5, -4, -6, 10, 8, 12, 0, 12)]),
            Leg("right_hind_leg", -4, 2, Mathf.PI / 4f, -Mathf.PI / 4f),
            Leg("left_hind_leg", 4, 2, -Mathf.PI / 4f, Mathf.PI / 4f),
            Leg("right_middle_hind_leg", -4, 1, Mathf.PI / 8f, -0.58119464f),
            Leg("left_middle_hind_leg", 4, 1, -Mathf.PI / 8f, 0.58119464f),
            Leg("right_middle_front_leg", -4, 0, -Mathf.PI / 8f, -0.58119464f),
            Leg("left_middle_front_leg", 4, 0, Mathf.PI / 8f, 0.58119464f),
            Leg("right_front_leg", -4, -1, -Mathf.PI / 4f, -Mathf.PI / 4f),
            Leg("left_front_leg", 4, -1, Mathf.PI / 4f, Mathf.PI / 4f)
        ];
    }

    /// <summary>
    /// The legs pivot at y 18 and are 6 tall, so they end at 24. The head and body share the pivot
    /// (0, 6, 0), so the head spans y -2 to 6 above the body's 6 to 18.
    /// </summary>
    static McPart[] Creeper()
    {
        McPart Leg(string name, float x, float z)
        {
            return new McPart(name, new Vector3(x, 18, z), [new McBox(-2, 0, -2, 4, 6, 4, 0, 16)]);
        }

        return
        [
            new McPart("head", new Vector3(0, 6, 0), [new McBox(-4, -8, -4, 8, 8, 8, 0, 0)]),
            new McPart("body", new Vector3(0, 6, 0), [new McBox(-4, 0, -2, 8, 12, 4, 16, 16)]),
            Leg("right_hind_leg", -2, 4),
            Leg("left_hind_leg", 2, 4),
            Leg("right_front_leg", -2, -4),
            Leg("left_front_leg", 2, -4)
        ];
    }

    static McPart[] Cow()
    {
        // The mirror flag is passed by position, so the zero before it has to stay in the inflate
        // slot.
        McPart Leg(string name, float x, float z, bool mirror)
        {
            return new McPart(name, new Vector3(x, 12, z), [new McBox(-2, 0, -2, 4, 12, 4, 0, 16, 0, mirror)]);
        }

        return
        [
            new McPart("head", new Vector3(0, 4, -8), [
                new McBox(-4, -4, -6, 8, 8, 6, 0, 0),
                new McBox(-3, 1, -7, 6, 3, 1, 1, 33),
                new McBox(-5, -5, -5, 1, 3, 1, 22, 0),
                new McBox(4, -5, -5, 1, 3, 1, 22, 0)
            ]),
            new McPart("body", new Vector3(0, 5, 2), [
                    new McBox(-6, -10, -7, 12, 18, 10, 18, 4),
                    new McBox(-2, 2, -8, 4, 6, 1, 52, 0)
                ],
                rotation: new Vector3(Mathf.PI / 2f, 0, 0)),
            Leg("right_hind_leg", -4, 7, false),
            Leg("left_hind_leg", 4, 7, true),
            Leg("right_front_leg", -4, -5, false),
            Leg("left_front_leg", 4, -5, true)
        ];
    }

    /// <summary>
    /// The hat is a chain of four nested parts, each smaller than the one before it (10, 7, 4 and 1
    /// wide). Each link adds its own small tilt, and the tilt grows with each step down the chain.
    /// </summary>
    static McPart[] Witch()
    {
        return
        [
            new McPart("head", Vector3.zero, [
                    new McBox(-4f, -10f, -4f, 8f, 10f, 8f, 0, 0)
                ],
                [
                    new McPart("hat", new Vector3(-5f, -10.03125f, -5f), [
                            new McBox(0f, 0f, 0f, 10f, 2f, 10f, 0, 64)
                        ],
                        [
                            new McPart("hat2", new Vector3(1.75f, -4f, 2f), [
                                    new McBox(0f, 0f, 0f, 7f, 4f, 7f, 0, 76)
                                ],
                                [
                                    new McPart("hat3", new Vector3(1.75f, -4f, 2f), [
                                            new McBox(0f, 0f, 0f, 4f, 4f, 4f, 0, 87)
                                        ],
                                        [
                                            new McPart("hat4", new Vector3(1.75f, -2f, 2f), [
                                                    new McBox(0f, 0f, 0f, 1f, 2f, 1f, 0, 95, 0.25f)
                                                ],
                                                rotation: new Vector3(-Mathf.PI / 15f, 0, Mathf.PI / 30f))
                                        ],
                                        new Vector3(-Mathf.PI / 30f, 0, Mathf.PI / 60f))
                                ],
                                new Vector3(-Mathf.PI / 60f, 0, Mathf.PI / 120f))
                        ]),
                    new McPart("nose", new Vector3(0f, -2f, 0f), [
                            new McBox(-1, -1, -6, 2, 4, 2, 24, 0)
                        ],
                        [
                            new McPart("mole", new Vector3(0, -2, 0), [
                                new McBox(0f, 3f, -6.75f, 1f, 1f, 1f, 0, 0, -0.25f)
                            ])
                        ])
                ]),
            new McPart("body", Vector3.zero, [new McBox(-4, 0, -3, 8, 12, 6, 16, 20)],
                [new McPart("jacket", Vector3.zero, [new McBox(-4, 0, -3, 8, 20, 6, 0, 38, 0.5f)])]),
            new McPart("arms", new Vector3(0, 3, -1), [
                    new McBox(-8, -2, -2, 4, 8, 4, 44, 22),
                    new McBox(4, -2, -2, 4, 8, 4, 44, 22, mirror: true),
                    new McBox(-4, 2, -2, 8, 4, 4, 40, 38)
                ],
                rotation: new Vector3(-0.75f, 0, 0)),
            new McPart("right_leg", new Vector3(-2, 12, 0), [new McBox(-2, 0, -2, 4, 12, 4, 0, 22)]),
            new McPart("left_leg", new Vector3(2, 12, 0), [new McBox(-2, 0, -2, 4, 12, 4, 0, 22, mirror: true)])
        ];
    }

    /// <summary>
    /// Its pivots are negative in y and its arms and legs are 30 tall, which raises the head and
    /// body well above a humanoid's.
    /// </summary>
    static McPart[] Enderman()
    {
        return
        [
            new McPart("head", new Vector3(0, -13, 0), [new McBox(-4, -8, -4, 8, 8, 8, 0, 0)],
                [
                    new McPart("hat", Vector3.zero, [new McBox(-4, -8, -4, 8, 8, 8, 0, 16, -0.5f)]),
                    new McPart("eyes", Vector3.zero, [new McBox(-4, -8, -4, 8, 8, 8, 0, 0, 0.02f)],
                        texture: "entity/enderman/enderman_eyes", glows: true)
                ]),
            new McPart("body", new Vector3(0, -14, 0), [new McBox(-4, 0, -2, 8, 12, 4, 32, 16)]),
            new McPart("right_arm", new Vector3(-5, -12, 0), [new McBox(-1, -2, -1, 2, 30, 2, 56, 0)]),
            new McPart("left_arm", new Vector3(5, -12, 0), [new McBox(-1, -2, -1, 2, 30, 2, 56, 0, mirror: true)]),
            new McPart("right_leg", new Vector3(-2, -5, 0), [new McBox(-1, 0, -1, 2, 30, 2, 56, 0)]),
            new McPart("left_leg", new Vector3(2, -5, 0), [new McBox(-1, 0, -1, 2, 30, 2, 56, 0, mirror: true)])
        ];
    }

    /// <summary>
    /// Recurses over p's children first, then appends the overlay last, so the overlay child copies
    /// only p's own boxes. Parts with no boxes, like the Warden's "bone", get no overlay. Each
    /// copied box keeps its corner, size, UV and mirror and adds inflate to its own value: a box at
    /// 0 with the default becomes 0.02. The result is a new part that reuses p's Boxes array.
    /// </summary>
    static McPart WithGlow(McPart p, string texture, float inflate = 0.02f)
    {
        // The overlay is placed at zero pivot with no children and no rotation, so it sits exactly
        // over its parent's boxes.
        var glow = new McPart(p.Name + "_glow", Vector3.zero,
            Array.ConvertAll(p.Boxes,
                b => new McBox(b.From.x, b.From.y, b.From.z, b.Size.x, b.Size.y, b.Size.z, b.U, b.V, b.Inflate + inflate,
                    b.Mirror)), null, Vector3.zero, texture, true);
        var children = new List<McPart>();
        foreach (var child in p.Children) children.Add(WithGlow(child, texture, inflate));
        if (p.Boxes.Length > 0) children.Add(glow);
        return new McPart(p.Name, p.Pivot, p.Boxes, children.ToArray(), p.Rotation, p.Texture, p.Glows);
    }

    static McPart[] Warden()
    {
        // The ribcage and tendril boxes have zero depth, so they are flat panels attached to the
        // body and head.
        var body = new McPart("body", new Vector3(0, -21, 0),
            [new McBox(-9, -13, -4, 18, 21, 11, 0, 0)],
            [
                new McPart("right_ribcage", new Vector3(-7, -2, -4),
                    [new McBox(-2, -11, -0.1f, 9, 21, 0, 90, 11)]),
                new McPart("left_ribcage", new Vector3(7, -2, -4),
                    [new McBox(-7, -11, -0.1f, 9, 21, 0, 90, 11, mirror: true)]),
                new McPart("head", new Vector3(0, -13, 0), [new McBox(-8, -16, -5, 16, 16, 10, 0, 32)],
                    [
                        new McPart("right_tendril", new Vector3(-8, -12, 0),
                            [new McBox(-16, -13, 0, 16, 16, 0, 52, 32)]),
                        new McPart("left_tendril", new Vector3(8, -12, 0),
                            [new McBox(0, -13, 0, 16, 16, 0, 58, 0)])
                    ]),
                new McPart("right_arm", new Vector3(-13, -13, 1), [new McBox(-4, 0, -4, 8, 28, 8, 44, 50)]),
                new McPart("left_arm", new Vector3(13, -13, 1), [new McBox(-4, 0, -4, 8, 28, 8, 0, 58)])
            ]);
        // The root has no boxes and only carries the offset of 24 for the body and legs.
        var root = new McPart("bone", new Vector3(0, 24, 0), [], [
            body,
            new McPart("right_leg", new Vector3(-5.9f, -13, 0), [new McBox(-3.1f, 0, -3, 6, 13, 6, 76, 48)]),
            new McPart("left_leg", new Vector3(5.9f, -13, 0), [new McBox(-2.9f, 0, -3, 6, 13, 6, 76, 76)])
        ]);
        // One call covers the whole tree because WithGlow recurses, so a single root comes back.
        return [WithGlow(root, "entity/warden/warden_bioluminescent_layer")];
    }

    static McPart[] Wither()
    {
        // Six separate top-level parts, each of which is wrapped by WithGlow on its own below.
        var root = new[]
        {
            new McPart("shoulders", Vector3.zero, [new McBox(-10, 3.9f, -0.5f, 20, 3, 3, 0, 16)]),
            new McPart("ribcage", new Vector3(-2, 6.9f, -0.5f), [
                new McBox(0, 0, 0, 3, 10, 3, 0, 22),
                new McBox(-4, 1.5f, 0.5f, 11, 2, 2, 24, 22),
                new McBox(-4, 4, 0.5f, 11, 2, 2, 24, 22),
                new McBox(-4, 6.5f, 0.5f, 11, 2, 2, 24, 22)
            ], rotation: new Vector3(WitherRibTilt, 0, 0)),
            new McPart("tail", new Vector3(-2, 6.9f + Mathf.Cos(WitherRibTilt) * 10, -0.5f + Mathf.Sin(WitherRibTilt) * 10),
                [new McBox(0, 0, 0, 3, 6, 3, 12, 22)], rotation: new Vector3(0.83252203f, 0, 0)),
            new McPart("center_head", Vector3.zero, [new McBox(-4, -4, -4, 8, 8, 8, 0, 0)]),
            new McPart("right_head", new Vector3(-8, 4, 0), [new McBox(-4, -4, -4, 6, 6, 6, 32, 0)]),
            new McPart("left_head", new Vector3(10, 4, 0), [new McBox(-4, -4, -4, 6, 6, 6, 32, 0)])
        };
        // The overlay inflate here is 0.5, much larger than the 0.02 default, so the armor layer
        // sits clearly outside the body.
        return Array.ConvertAll(root, p => WithGlow(p, "entity/wither/wither_armor", 0.5f));
    }

    /// <summary>
    /// Unlike the Witch, the inflated 20-tall coat box shares the body part instead of being a
    /// child.
    /// </summary>
    static McPart[] Pillager()
    {
        return
        [
            new McPart("head", Vector3.zero, [new McBox(-4, -10, -4, 8, 10, 8, 0, 0)],
                [new McPart("nose", new Vector3(0, -2, 0), [new McBox(-1, -1, -6, 2, 4, 2, 24, 0)])]),
            new McPart("body", Vector3.zero, [new McBox(-4, 0, -3, 8, 12, 6, 16, 20), new McBox(-4, 0, -3, 8, 20, 6, 0, 38, 0.5f)]),
            new McPart("right_arm", new Vector3(-5, 2, 0), [new McBox(-3, -2, -2, 4, 12, 4, 40, 46)]),
            new McPart("left_arm", new Vector3(5, 2, 0), [new McBox(-1, -2, -2, 4, 12, 4, 40, 46, mirror: true)]),
            new McPart("right_leg", new Vector3(-2, 12, 0), [new McBox(-2, 0, -2, 4, 12, 4, 0, 22)]),
            new McPart("left_leg", new Vector3(2, 12, 0), [new McBox(-2, 0, -2, 4, 12, 4, 0, 22, mirror: true)])
        ];
    }

    /// <summary>
    /// Humanoid is called with its defaults, so every limb is 4 by 4.
    /// </summary>
    internal static readonly McModelDef ZombieModel = new("entity/zombie/zombie", 64, 64, Humanoid());

    internal static readonly McModelDef SkeletonModel =
        new("entity/skeleton/skeleton", 64, 32, Skeleton());

    internal static readonly McModelDef WitherSkeletonModel =
        new("entity/skeleton/wither_skeleton", 64, 32, Skeleton());

    internal static readonly McModelDef SpiderModel = new("entity/spider/spider", 64, 32, Spider());
    internal static readonly McModelDef CreeperModel = new("entity/creeper/creeper", 64, 32, Creeper());
    internal static readonly McModelDef CowModel = new("entity/cow/temperate_cow", 64, 64, Cow());
    internal static readonly McModelDef WitchModel = new("entity/witch", 64, 128, Witch());
    internal static readonly McModelDef EndermanModel = new("entity/enderman/enderman", 64, 32, Enderman());
    internal static readonly McModelDef WardenModel = new("entity/warden/warden", 128, 128, Warden());
    internal static readonly McModelDef WitherModel = new("entity/wither/wither", 64, 64, Wither());

    /// <summary>
    /// Uses the same geometry as BlueWitherSkullModel; the two differ only in texture path.
    /// </summary>
    internal static readonly McModelDef WitherSkullModel = new("entity/wither/wither", 64, 64,
        [new McPart("skull", new Vector3(0, 24, 0), [new McBox(-4, -4, -4, 8, 8, 8, 0, 35)])]);

    internal static readonly McModelDef BlueWitherSkullModel = new("entity/wither/wither_invulnerable", 64, 64,
        [new McPart("skull", new Vector3(0, 24, 0), [new McBox(-4, -4, -4, 8, 8, 8, 0, 35)])]);

    internal static readonly McModelDef PillagerModel =
        new("entity/illager/pillager", 64, 64, Pillager());

    /// <summary>
    /// The flag's pivot at y -44 and height of 40 put it between -44 and -4, hanging from the bar
    /// at -32 to -30. The pole runs from -30 to 12.
    /// </summary>
    internal static readonly McModelDef OminousBannerModel = new("gen/ominous_banner", 64, 64,
    [
        new McPart("pole", Vector3.zero, [new McBox(-1, -30, -1, 2, 42, 2, 44, 0)]),
        new McPart("bar", Vector3.zero, [new McBox(-10, -32, -1, 20, 2, 2, 0, 42)]),
        new McPart("flag", new Vector3(0, -44, 0), [new McBox(-10, 0, -2, 20, 40, 1, 0, 0)])
    ]);
}

/// <summary>
/// Primary-constructor values are copied into readonly fields, so a drop cannot change after it is
/// built. Chance defaults to 1 and PlayerKill to false.
/// </summary>
internal readonly struct McDrop(string id, int min, int max, float chance = 1, bool playerKill = false,
    string burnt = "")
{
    internal readonly string Id = id, Burnt = burnt;
    internal readonly int Min = min, Max = max;
    internal readonly float Chance = chance;
    internal readonly bool PlayerKill = playerKill;
}

/// <summary>
/// A mutable bag of settings filled in by whoever creates it. Model has no default object and must
/// be assigned before it is read. Moons has no initializer and starts null.
/// </summary>
internal sealed class McMobDef
{
    internal string Id = "", Name = "", Sounds = "";
    /// <summary>
    /// Defaults to McMob; it stores a Type rather than an instance.
    /// </summary>
    internal Type Behaviour = typeof(McMob);
    internal McModelDef Model = null!;
    internal float Health = 20, Speed = 0.23f, Armor;
    internal float AttackDamage, FollowRange = 16, Width = 0.6f, Height = 1.95f, EyeHeight = 1.74f;
    internal bool Undead, BurnsInDaylight, FireImmune;
    internal float KnockbackResistance;
    internal string AmbientSound = "say", HurtSound = "hurt", DeathSound = "death";
    internal float StepVolume = 0.15f;
    internal McDrop[] Drops = [];
    internal string[] Moons;
    internal float PowerLevel = 1;
    internal int MaxCount = 4;
    internal bool Interactable;
    /// <summary>
    /// All three weights default to 0.
    /// </summary>
    internal int InsideWeight, OutsideWeight, DaytimeWeight;
    internal bool NightOnly;

    /// <summary>
    /// Grows with the square of Speed. With the default of 0.23: 0.23² = 0.0529, the
    /// 0.21600002/0.216 ratio leaves it near 0.0529, /0.454 gives about 0.1165, and ×20 gives about
    /// 2.33.
    /// </summary>
    internal float BlocksPerSecond => Speed * Speed * 0.21600002f / 0.216f / 0.454f * 20f;
}
