/*
 * Checks the sound bank mod against a temporary data folder. The fixture writes nine empty banks
 * and an exclusions file, points dataPath at them, and runs EnterPoint once while capturing the
 * console. Each test then triggers the game's load, unload or quit calls and compares the bank
 * names parsed from the captured log. Because the mod keeps its loaded banks and rules for the
 * whole run, each test first reloads through UnloadBanksChunk. The tests also restore any file or
 * path they change.
 */
using System;
using System.IO;
using System.Linq;
using Kingmaker.Modding;
using Kingmaker.Sound;
using UnityEngine;
using WokelessWrathSoundBankMod;
using Xunit;

// The mods and the stand-in keep their state in statics, and these tests read the console.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A game data folder with banks and an exclusions file, loaded once through EnterPoint: the mod keeps
/// what it loaded and its exclusions for the whole run.
/// </summary>
public sealed class SoundBankFolder : IDisposable
{
    /// <summary>
    /// A new GUID per run keeps parallel or leftover folders apart.
    /// </summary>
    public readonly string Root = Path.Combine(Path.GetTempPath(), "soundbanks-" + Guid.NewGuid().ToString("N"));
    public readonly string Banks;
    public readonly string EnterPointLog;

    public SoundBankFolder()
    {
        Banks = Path.Combine(Root, "Data", "StreamingAssets", "Audio", "GeneratedSoundBanks", "Windows");
        Directory.CreateDirectory(Banks);
        foreach (var name in new[] { "Music", "init", "CMP_Intro", "pc_Voice", "Ambience", "Skip", "Old_1", "Old_2", "Init2" })
            File.WriteAllText(Path.Combine(Banks, name + ".bnk"), "");
        // Only two of these five lines are expected to count as rules, so the comment, the blank
        // line and the lone star are not counted.
        File.WriteAllLines(Path.Combine(Banks, "CustomBankExclusions.txt"), new[] { "# comment", "", "*", "Skip.bnk", "Old_*" });
        // This has to be set before EnterPoint, which scans below dataPath.
        Application.dataPath = Root + "/Data";
        EnterPointLog = SoundBankTests.Capture(() => Main.EnterPoint(new OwlcatModification()));
    }

    public void Dispose() => Directory.Delete(Root, true);
}

public class SoundBankTests : IClassFixture<SoundBankFolder>
{
    private static readonly string[] ModBanks = { "Ambience", "Init2", "Music" };
    private readonly SoundBankFolder folder;

    public SoundBankTests(SoundBankFolder folder)
    {
        this.folder = folder;
        // Whatever ran before, the mod unloads what it loaded and loads the folder again.
        Capture(() => new AudioFilePackagesSettings().UnloadBanksChunk());
    }

    /// <summary>
    /// Console.Out is swapped and restored in finally even if the action throws; Debug writes to
    /// the console, so the mod's log lands here.
    /// </summary>
    internal static string Capture(Action action)
    {
        var console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try { action(); }
        finally { Console.SetOut(console); }
        return log.ToString();
    }

    /// <summary>
    /// Returns the trimmed text after the marker on each line that holds it; Trim also drops a
    /// trailing \r.
    /// </summary>
    private static string[] Banks(string log, string what) =>
        log.Split('\n').Where(l => l.Contains(what)).Select(l => l.Substring(l.IndexOf(what) + what.Length).Trim()).ToArray();

    [Fact]
    public void LoadsEveryBankButTheExcludedInNameOrderAndAgainWhenTheGameLoadsOrUnloads()
    {
        Assert.Equal(ModBanks, Banks(folder.EnterPointLog, "Loaded custom bank: "));
        // The first set must contain the second, so other banks may be loaded too, but all three
        // of the mod's banks must be.
        Assert.Subset(AkBankManager.LoadedBanks.ToHashSet(), ModBanks.ToHashSet());

        var added = Path.Combine(folder.Banks, "Added.bnk");
        File.WriteAllText(added, "");
        try
        {
            // Only the new bank loads, because the three that are already loaded are not loaded
            // again.
            var log = Capture(() => new AudioFilePackagesSettings().LoadBanksChunk());
            Assert.Equal(new[] { "Added" }, Banks(log, "Loaded custom bank: "));

            log = Capture(() => new AudioFilePackagesSettings().UnloadBanksChunk());
            // Unloading and reloading logs all four banks in name order, with Added first.
            Assert.Equal(new[] { "Added" }.Concat(ModBanks), Banks(log, "Loaded custom bank: "));
        }
        finally { File.Delete(added); }
    }

    [Fact]
    public void ExclusionRulesComeFromTheFileReadOnce()
    {
        // Excluded banks are expected in case-insensitive name order; init is skipped while Init2
        // loads.
        Assert.Equal(new[] { "CMP_Intro", "init", "Old_1", "Old_2", "pc_Voice", "Skip" },
            Banks(folder.EnterPointLog, "Skipping excluded bank: "));
        Assert.Contains("Loaded 2 custom exclusion rule(s)", folder.EnterPointLog);

        var file = Path.Combine(folder.Banks, "CustomBankExclusions.txt");
        var rules = File.ReadAllText(file);
        // With the file now excluding Music, Music still loads, which shows the rules were read
        // only at EnterPoint.
        File.WriteAllText(file, "Music");
        try
        {
            var log = Capture(() => new AudioFilePackagesSettings().UnloadBanksChunk());
            Assert.Equal(ModBanks, Banks(log, "Loaded custom bank: "));
        }
        finally { File.WriteAllText(file, rules); }
    }

    [Fact]
    public void QuittingUnloadsOnlyTheBanksTheModLoaded()
    {
        // A bank that the mod did not load must survive quitting.
        AkBankManager.LoadBank("GameBank", false, false);
        try
        {
            var log = Capture(Application.Quit);

            Assert.Equal(ModBanks, Banks(log, "Unloaded custom bank: "));
            Assert.Empty(AkBankManager.LoadedBanks.Intersect(ModBanks));
            Assert.Contains("GameBank", AkBankManager.LoadedBanks);
        }
        finally { AkBankManager.UnloadBank("GameBank"); }
    }

    [Fact]
    public void AMissingFolderWarnsAndABankAlreadyLoadedIsNotLoadedAgain()
    {
        var log = Capture(() => new AudioFilePackagesSettings().LoadBanksChunk());
        Assert.Empty(Banks(log, "Loaded custom bank: "));
        Assert.Contains("LoadedNow=0, TotalLoadedByMod=3", log);

        // dataPath is restored in finally so that later tests find the folder again.
        Application.dataPath = folder.Root + "/Missing";
        try
        {
            log = Capture(() => new AudioFilePackagesSettings().LoadBanksChunk());
            Assert.Contains("Banks dir not found", log);
            Assert.DoesNotContain("Scan complete", log);
        }
        finally { Application.dataPath = folder.Root + "/Data"; }
    }
}
