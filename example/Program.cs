// Plays the game's part and no more: loads the three mods, then calls what the game would call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Kingmaker.Blueprints;
using Kingmaker.Blueprints.Classes;
using Kingmaker.Localization;
using Kingmaker.Modding;
using Kingmaker.Sound;
using Kingmaker.UnitLogic.Customization;
using UnityEngine;

internal static class Program
{
    private static int Main(string[] args)
    {
        // The program takes exactly the game folder; any other argument count prints usage and
        // exits with 2.
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: Example.exe <game folder>");
            return 2;
        }
        var folder = Path.GetFullPath(args[0]);
        // The mods read dataPath, so it must be set, with forward slashes and the Data subfolder,
        // before the entry points run.
        Application.dataPath = folder.Replace('\\', '/') + "/Data";

        // strings.txt: one entry a line, the key, a tab, the text.
        var keys = new List<string>();
        var strings = Path.Combine(folder, "strings.txt");
        if (File.Exists(strings))
        {
            LocalizationManager.CurrentPack = new LocalizationPack();
            foreach (var line in File.ReadAllLines(strings).Where(l => l.Length > 0))
            {
                // A limit of 2 keeps tabs inside the text; a line with no tab gets empty text. A
                // duplicate key overwrites the text but is printed twice.
                var entry = line.Split(new[] { '\t' }, 2);
                keys.Add(entry[0]);
                LocalizationManager.CurrentPack.PutString(entry[0], entry.Length > 1 ? entry[1] : "");
            }
        }

        // All three mods load, each with a new mod object, before any of the calls they act on.
        WW_CanuckEnglish.Main.EnterPoint(new OwlcatModification());
        WokelessWrathSoundBankMod.Main.EnterPoint(new OwlcatModification());
        WW_RaceGenderDist.Main.EnterPoint(new OwlcatModification());

        // After the spelling mod's entry point, WaitForInit rewrites the current pack, so the loop
        // prints the rewritten texts; unknown keys print empty without a warning.
        LocalizationManager.WaitForInit();
        foreach (var key in keys)
            Console.WriteLine(key + "\t" + LocalizationManager.CurrentPack.GetText(key, false));

        // The sound bank mod acts on both calls, loading its banks each time.
        var settings = new AudioFilePackagesSettings();
        settings.LoadBanksChunk();
        settings.UnloadBanksChunk();

        var preset = Path.Combine(folder, "preset.txt");
        if (File.Exists(preset)) SelectVariations(preset);

        // Quit raises the quitting event, on which the sound bank mod unloads its banks.
        Application.Quit();
        return 0;
    }

    /// <summary>
    /// preset.txt, one a line: "male W", "female W", "race NAME BASE MALEMOD FEMALEMOD" (a distribution
    /// entry), "variation NAME Male|Female" (a variation of the one unit). No race line, no distribution.
    /// </summary>
    private static void SelectVariations(string file)
    {
        var races = new Dictionary<string, BlueprintRace>();
        // A race is created on first mention and reused by name, so race and variation lines refer
        // to one object, which matters because races are matched by reference.
        BlueprintRace Race(string name) => races.TryGetValue(name, out var race) ? race : races[name] = new BlueprintRace();
        // The invariant culture makes "0.5" parse in any locale; a malformed number throws.
        float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        var unit = new BlueprintUnit();
        var bucket = new UnitVariations { Units = { unit } };
        var preset = new UnitCustomizationPreset { UnitVariations = { bucket } };
        var distribution = new RaceGenderDistribution();
        foreach (var line in File.ReadAllLines(file))
        {
            // Words are split on whitespace without empties; a line with too few words throws, and
            // an unknown first word is ignored.
            var w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) continue;
            if (w[0] == "male") distribution.MaleBaseWeight = Number(w[1]);
            else if (w[0] == "female") distribution.FemaleBaseWeight = Number(w[1]);
            else if (w[0] == "race")
                distribution.Races.Add(new RaceEntry
                    { Race = Race(w[1]), BaseWeight = Number(w[2]), MaleModifier = Number(w[3]), FemaleModifier = Number(w[4]) });
            else if (w[0] == "variation")
                bucket.Variations.Add(new UnitCustomizationVariation
                    { Race = Race(w[1]), Gender = (Gender)Enum.Parse(typeof(Gender), w[2]) });
        }
        // Without a race line, weight lines alone leave the preset with no distribution.
        if (distribution.Races.Count > 0) preset.Distribution = distribution;

        string Label(UnitCustomizationVariation v) =>
            v == null ? "none" : races.First(r => r.Value == v.Race).Key + " " + v.Gender;
        var picks = Enumerable.Range(0, 1000).Select(_ => Label(preset.SelectVariation(unit, null, null))).ToList();
        // Variations of the same race and gender share a label, so two "elf Female" variations
        // print once with their combined count.
        foreach (var label in bucket.Variations.Select(Label).Distinct())
            Console.WriteLine(label + "\t" + picks.Count(p => p == label));
        // "none" appears only when a pick was null, for example when preset.txt has no variation
        // lines.
        if (picks.Contains("none")) Console.WriteLine("none\t" + picks.Count(p => p == "none"));
    }
}
