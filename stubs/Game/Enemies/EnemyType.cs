// Stand-in for Lethal Company (the game's own classes): EnemyType, the data of one kind of enemy, and its enums.
using System;
using UnityEngine;

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;

    // spawning
    public float PowerLevel = 1f;
    public int MaxCount = 1;
    public AnimationCurve probabilityCurve;
    public AnimationCurve numberSpawnedFalloff;
    public bool useNumberSpawnedFalloff;
    public int spawnInGroupsOf = 1;
    public bool isOutsideEnemy;
    public bool isDaytimeEnemy;

    // life and death
    public bool canDie = true;
    public bool canBeDestroyed = true;
    public bool destroyOnDeath;
    public bool canBeStunned = true;
    public float stunTimeMultiplier = 1f;

    // movement and size
    public float doorSpeedMultiplier = 1f;
    public NavSizeLimit SizeLimit;
    public EnemySize EnemySize;
    public EnemyWaterType WaterType;
    public float pushPlayerForce;
    public float pushPlayerDistance;

    // audio and animation
    public float timeToPlayAudio;
    public float loudnessMultiplier = 1f;
    public MiscAnimation[] miscAnimations;
    public AudioClip[] audioClips;
}

public enum EnemySize
{
    Tiny,
    Medium,
    Giant
}

public enum NavSizeLimit
{
    NoLimit,
    MediumSpaces,
    SmallSpaces
}

public enum EnemyWaterType
{
    Normal,
    Floating,
    Swimming
}

// An animation an enemy plays on a player; the plug-in's types list none.
[Serializable]
public class MiscAnimation
{
}

[Serializable]
public class EnemyBehaviourState
{
    public string name;
    public string parameterString;
}
