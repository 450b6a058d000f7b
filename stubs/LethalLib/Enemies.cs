// Replacement for LethalLib (another mod): enemies added to the moons' spawn lists.
using LethalLib.StandIn;

namespace LethalLib.Modules
{
    public static class Enemies
    {
        public enum SpawnType
        {
            Inside,
            Outside,
            Daytime,
        }

        // levelOverrides: planet-name fragments (case-insensitive) of further levels, e.g. modded ones.
        public static void RegisterEnemy(EnemyType enemy, int rarity, Levels.LevelTypes levelFlags, SpawnType spawnType, string[] levelOverrides)
        {
            Registry.EnsurePatched();
            Registry.Enemies.Add(new Registry.EnemyEntry(enemy, rarity, levelFlags, spawnType, levelOverrides ?? new string[0]));
        }
    }
}
