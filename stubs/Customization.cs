// Stand-in for the game's unit customization: presets of variations, each of a race and a gender.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Kingmaker.Blueprints;
using Kingmaker.Blueprints.Classes;

namespace Kingmaker.Blueprints
{
    public class BlueprintUnit
    {
    }

    /// <summary>Any value other than Male counts as female.</summary>
    public enum Gender
    {
        Male,
        Female
    }
}

namespace Kingmaker.Blueprints.Classes
{
    public class BlueprintRace
    {
    }
}

namespace Kingmaker.UnitLogic.Customization
{
    public interface ICustomizationRequirements
    {
        bool FitsRequirements(UnitCustomizationVariation variation);
    }

    public class UnitCustomizationVariation
    {
        public BlueprintRace Race;
        public Gender Gender;
    }

    /// <summary>One bucket: the units that share a list of variations.</summary>
    public class UnitVariations
    {
        public List<BlueprintUnit> Units = new List<BlueprintUnit>();
        public List<UnitCustomizationVariation> Variations = new List<UnitCustomizationVariation>();
    }

    public class RaceEntry
    {
        public BlueprintRace Race;
        public float BaseWeight;
        public float MaleModifier;
        public float FemaleModifier;
    }

    public class RaceGenderDistribution
    {
        public List<RaceEntry> Races = new List<RaceEntry>();
        public float MaleBaseWeight;
        public float FemaleBaseWeight;
    }

    public class UnitCustomizationPreset
    {
        public RaceGenderDistribution Distribution;
        public List<UnitVariations> UnitVariations = new List<UnitVariations>();

        /// <summary>
        /// Patched by a mod. The first variation of the unit's bucket that fits the requirements and
        /// the race (either may be null), or null.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public UnitCustomizationVariation SelectVariation(
            BlueprintUnit unit, ICustomizationRequirements requirements, BlueprintRace race)
        {
            var bucket = UnitVariations.FirstOrDefault(b => b.Units.Contains(unit));
            return bucket?.Variations.FirstOrDefault(v =>
                (requirements == null || requirements.FitsRequirements(v)) && (race == null || v.Race == race));
        }
    }
}
