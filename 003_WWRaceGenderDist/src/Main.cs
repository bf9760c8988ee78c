/*
 * Reweights how a customization preset picks a unit's appearance variation, using the preset's
 * race/gender distribution. A Harmony prefix finds the preset's bucket for the unit, filters its
 * variations by the requirements and race passed in, and makes a weighted pick. The pick is stored
 * in static fields that the postfix reads to replace the original method's result. When nothing is
 * picked, the original result is kept. The entry point applies every patch in this assembly when
 * the mod loads.
 */
using HarmonyLib;
using Kingmaker.Blueprints;
using Kingmaker.Blueprints.Classes;
using Kingmaker.Modding;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Kingmaker.UnitLogic.Customization;

namespace WW_RaceGenderDist
{
    /// <summary>
    /// Weighted selection of customization variations using the preset's race/gender distribution.
    /// </summary>
    [HarmonyPatch]
    static class SelectVariation_WeightedPatch
    {
        /// <summary>
        /// Static fields carry the prefix's choice to the postfix of the same call, so they depend
        /// on the two running back to back.
        /// </summary>
        static bool _apply;
        static UnitCustomizationVariation _picked;

        /// <summary>
        /// Harmony calls this to find the method to patch, trying "SelectVariation" first and then
        /// "GetRandomVariation".
        /// </summary>
        static MethodBase TargetMethod()
        {
            System.Type t = typeof(UnitCustomizationPreset);
            return AccessTools.Method(t, "SelectVariation") ?? AccessTools.Method(t, "GetRandomVariation");
        }

        static void Prefix(
            UnitCustomizationPreset __instance,
            BlueprintUnit unit,
            ICustomizationRequirements requirements,
            BlueprintRace race)
        {
            // Reset on every call so a preset with no distribution or no matching bucket never
            // reuses an earlier pick.
            _apply = false;
            _picked = null;

            RaceGenderDistribution dist = __instance.Distribution;
            if (dist == null) return;

            // Find the bucket that lists this unit.
            UnitVariations bucket = __instance.UnitVariations.FirstOrDefault(b => b.Units.Contains(unit));
            if (bucket == null) return;

            IEnumerable<UnitCustomizationVariation> cand = bucket.Variations;
            // The filters are lazy Where clauses and run again each time PickByDistribution
            // enumerates cand.
            if (requirements != null)
                cand = cand.Where(v => requirements.FitsRequirements(v));
            if (race != null)
                cand = cand.Where(v => v.Race == race);

            _picked = PickByDistribution(dist, cand);
            _apply = _picked != null;
        }

        static void Postfix(ref UnitCustomizationVariation __result)
        {
            if (_apply && _picked != null) __result = _picked;
            // If _picked is null (all weights 0), vanilla result stands.
        }

        /// <summary>
        /// Weights each candidate by its race's base weight times the gender's base weight and modifier,
        /// rolls one, then picks randomly among the candidates of the same race and gender.
        /// </summary>
        static UnitCustomizationVariation PickByDistribution(
            RaceGenderDistribution dist,
            IEnumerable<UnitCustomizationVariation> cand)
        {
            var weights = new Dictionary<UnitCustomizationVariation, double>();
            foreach (UnitCustomizationVariation v in cand)
            {
                RaceEntry entry = dist.Races.FirstOrDefault(e => e.Race == v.Race);
                if (entry != null)
                {
                    // Example: BaseWeight 2, MaleBaseWeight 1, MaleModifier 0.5 gives 2 × 1 × 0.5
                    // = 1 for a male variation. Any gender other than Male takes the female
                    // factors.
                    double w = entry.BaseWeight * (v.Gender == Gender.Male
                        ? dist.MaleBaseWeight * entry.MaleModifier
                        : dist.FemaleBaseWeight * entry.FemaleModifier);
                    // Variations whose race has no entry, or whose weight is zero or negative,
                    // never enter the roll.
                    if (w > 0) weights[v] = w;
                }
            }

            if (weights.Count == 0) return null;
            double total = weights.Values.Sum();

            // Roll a candidate by weight.
            double r = Random.value * total;
            UnitCustomizationVariation firstPick = null;
            foreach (var kv in weights)
            {
                r -= kv.Value;
                if (r <= 0) { firstPick = kv.Key; break; }
            }
            // Covers rounding that leaves r slightly above zero after the last subtraction.
            if (firstPick == null) firstPick = weights.Keys.Last();

            // Candidates sharing a race and gender share one weight, so this picks uniformly among
            // them.
            List<UnitCustomizationVariation> sameRaceAndGender = cand
                .Where(v => v.Race == firstPick.Race && v.Gender == firstPick.Gender)
                .ToList();
            if (sameRaceAndGender.Count > 1)
                return sameRaceAndGender[Random.Range(0, sameRaceAndGender.Count)];
            return firstPick;
        }
    }

    public static class Main
    {
        [OwlcatModificationEnterPoint]
        public static void EnterPoint(OwlcatModification mod)
        {
            new Harmony("galvivio.ww_racegenderdist.lean").PatchAll(Assembly.GetExecutingAssembly());
            Debug.Log("[WW_RaceGenderDist] Lean race/gender weighting active!");
        }
    }
}
