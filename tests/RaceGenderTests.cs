/*
 * Checks the race and gender patch on SelectVariation by sampling it many times. The constructor
 * unpatches, applies the mod, and builds one bucket of six variations that is shared by two units,
 * plus a distribution with weights for elf and dwarf only. The tests count the picks by variation,
 * compare the frequencies with the weights, confirm that the unpatched first pick comes back when
 * no bucket, distribution or weight applies, and check that requirement and race filters still
 * hold.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Kingmaker.Blueprints;
using Kingmaker.Blueprints.Classes;
using Kingmaker.Modding;
using Kingmaker.UnitLogic.Customization;
using WW_RaceGenderDist;
using Xunit;

public class RaceGenderTests
{
    private readonly BlueprintUnit unit = new BlueprintUnit();
    /// <summary>
    /// Races and variations are compared by reference, so each needs its own instance.
    /// </summary>
    private readonly BlueprintRace elf = new BlueprintRace(), dwarf = new BlueprintRace(), orc = new BlueprintRace();
    private readonly UnitCustomizationVariation orcMale, elfMale, elfFemale1, elfFemale2, dwarfMale, dwarfFemale;
    private readonly UnitCustomizationPreset preset = new UnitCustomizationPreset();

    private class NotMale : ICustomizationRequirements
    {
        public bool FitsRequirements(UnitCustomizationVariation variation) => variation.Gender != Gender.Male;
    }

    /// <summary>
    /// xUnit builds a new instance for every test, so each test starts with a fresh preset and one
    /// patch.
    /// </summary>
    public RaceGenderTests()
    {
        new Harmony("tests").Unpatch(
            AccessTools.Method(typeof(UnitCustomizationPreset), "SelectVariation"), HarmonyPatchType.All, "*");
        Main.EnterPoint(new OwlcatModification());

        // The orc has no entry in the distribution, and comes first: it is the unpatched pick.
        orcMale = Variation(orc, Gender.Male);
        elfMale = Variation(elf, Gender.Male);
        elfFemale1 = Variation(elf, Gender.Female);
        elfFemale2 = Variation(elf, Gender.Female);
        dwarfMale = Variation(dwarf, Gender.Male);
        dwarfFemale = Variation(dwarf, Gender.Female);
        // The other unit comes first, so the bucket has to be found by membership and not by its
        // first unit.
        preset.UnitVariations.Add(new UnitVariations
        {
            Units = { new BlueprintUnit(), unit },
            Variations = { orcMale, elfMale, elfFemale1, elfFemale2, dwarfMale, dwarfFemale },
        });
        // With these numbers, race base times gender weight times modifier gives elf male 1×1×1=1,
        // elf female 1×0.5×2=1, dwarf male 2×1×1=2 and dwarf female 2×0.5×0=0.
        preset.Distribution = new RaceGenderDistribution
        {
            MaleBaseWeight = 1,
            FemaleBaseWeight = 0.5f,
            Races =
            {
                new RaceEntry { Race = elf, BaseWeight = 1, MaleModifier = 1, FemaleModifier = 2 },
                new RaceEntry { Race = dwarf, BaseWeight = 2, MaleModifier = 1, FemaleModifier = 0 },
            },
        };
    }

    private static UnitCustomizationVariation Variation(BlueprintRace race, Gender gender) =>
        new UnitCustomizationVariation { Race = race, Gender = gender };

    /// <summary>
    /// A null pick becomes a new variation so that GroupBy has a key; counts are keyed by
    /// reference.
    /// </summary>
    private Dictionary<UnitCustomizationVariation, int> Select(
        int times, BlueprintUnit forUnit, ICustomizationRequirements requirements = null, BlueprintRace race = null) =>
        Enumerable.Range(0, times)
            .Select(_ => preset.SelectVariation(forUnit, requirements, race) ?? new UnitCustomizationVariation())
            .GroupBy(v => v).ToDictionary(g => g.Key, g => g.Count());

    [Fact]
    public void SelectVariationIsWeightedByRaceAndGender()
    {
        // Weights: elf male 1, each elf female 1, dwarf male 2, dwarf female 0, orc none.
        var counts = Select(5000, unit);

        // The dwarf female, with weight 0, and the orc, with no entry, must never come back.
        Assert.Equal(new[] { elfMale, elfFemale1, elfFemale2, dwarfMale }.ToHashSet(), counts.Keys.ToHashSet());
        // The weights total 5, so 5000 picks expect about 1000 for each weight of 1 and 2000 for
        // the dwarf male.
        Assert.InRange(counts[elfMale], 800, 1200);
        Assert.InRange(counts[elfFemale1], 800, 1200);
        Assert.InRange(counts[elfFemale2], 800, 1200);
        Assert.InRange(counts[dwarfMale], 1750, 2250);
    }

    [Fact]
    public void TheUnpatchedPickStandsWithoutDistributionBucketOrWeight()
    {
        // A unit that is in no bucket gets null even with the patch.
        Assert.Null(preset.SelectVariation(new BlueprintUnit(), null, null));

        // With every race weight zero, the pick falls back to the first variation.
        foreach (var entry in preset.Distribution.Races) entry.BaseWeight = 0;
        Assert.Equal(new[] { orcMale }, Select(50, unit).Keys);

        preset.Distribution = null;
        Assert.Equal(new[] { orcMale }, Select(50, unit).Keys);
    }

    [Fact]
    public void OnlyVariationsThatFitTheRequirementsAndTheRaceComeBack()
    {
        // The filters are expected to apply before weighting; the dwarf female fits NotMale but
        // never comes back because of its zero weight.
        Assert.Equal(new[] { elfFemale1, elfFemale2 }.ToHashSet(), Select(200, unit, new NotMale()).Keys.ToHashSet());
        Assert.Equal(new[] { dwarfMale }, Select(200, unit, null, dwarf).Keys);
        Assert.Equal(new[] { elfFemale1, elfFemale2 }.ToHashSet(), Select(200, unit, new NotMale(), elf).Keys.ToHashSet());
    }
}
