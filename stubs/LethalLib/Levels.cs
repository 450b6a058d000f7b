// Replacement for LethalLib (another mod): the moons a registration applies to.
using System;

namespace LethalLib.Modules
{
    public static class Levels
    {
        // One flag per vanilla moon, named after its PlanetName without the number ("41 Experimentation").
        [Flags]
        public enum LevelTypes
        {
            None = 1 << 0,
            ExperimentationLevel = 1 << 1,
            AssuranceLevel = 1 << 2,
            VowLevel = 1 << 3,
            OffenseLevel = 1 << 4,
            MarchLevel = 1 << 5,
            AdamanceLevel = 1 << 6,
            RendLevel = 1 << 7,
            DineLevel = 1 << 8,
            TitanLevel = 1 << 9,
            ArtificeLevel = 1 << 10,
            EmbrionLevel = 1 << 11,
            Modded = 1 << 12,       // any other level
            All = ~0,
        }
    }
}
