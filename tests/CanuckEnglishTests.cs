/*
 * Checks the spelling mod through its effect on the localization pack. Each test removes every
 * patch on WaitForInit, applies the mod again, fills a fresh current pack, runs WaitForInit and
 * compares what the pack holds afterwards. The assertions pin the expected rewriting: American
 * spellings turn British, markup tags pass through unchanged, only lowercase and capitalized whole
 * words change, and some listed words stay as they are. Because the patch is global, the tests
 * depend on that unpatch step coming first.
 */
using System.Linq;
using HarmonyLib;
using Kingmaker.Localization;
using Kingmaker.Modding;
using WW_CanuckEnglish;
using Xunit;

public class CanuckEnglishTests
{
    /// <summary>
    /// Looked up once and used both to remove patches and to read the patch owners.
    /// </summary>
    private static readonly System.Reflection.MethodInfo WaitForInitMethod =
        AccessTools.Method(typeof(LocalizationManager), "WaitForInit");

    // Starts from an unpatched game each time, so that each test sees only the patch it applies.
    private static void Unpatch() => new Harmony("tests").Unpatch(WaitForInitMethod, HarmonyPatchType.All, "*");

    // Fills a new current pack, one entry a text, then runs the game's WaitForInit and reads the pack back.
    private static string[] WaitForInit(params string[] texts)
    {
        var pack = new LocalizationPack();
        for (int i = 0; i < texts.Length; i++) pack.PutString("key" + i, texts[i]);
        // The pack must be current before WaitForInit runs, because the rewrite is expected on the
        // current pack.
        LocalizationManager.CurrentPack = pack;
        LocalizationManager.WaitForInit();
        return texts.Select((_, i) => pack.GetText("key" + i, false)).ToArray();
    }

    private static string Rewrite(string text)
    {
        // Unpatching first keeps patches from stacking when several tests call EnterPoint.
        Unpatch();
        Main.EnterPoint(new OwlcatModification());
        return WaitForInit(text)[0];
    }

    [Fact]
    public void EnterPointRewritesEveryEntryOfTheCurrentPack()
    {
        Unpatch();
        Main.EnterPoint(new OwlcatModification());

        Assert.Equal(
            new[] { "The grey horse has a favourite colour.", "", "Honour and valour in the centre." },
            WaitForInit("The gray horse has a favorite color.", "", "Honor and valor in the center."));
    }

    [Fact]
    public void LoaderAppliesThePatchUnderItsOwnId()
    {
        Unpatch();
        // Constructing a Loader alone is expected to patch, and under exactly one owner id.
        new Loader();

        Assert.Equal(new[] { "QUAVIRA.CanuckEnglish" }, Harmony.GetPatchInfo(WaitForInitMethod).Owners);
        Assert.Equal(new[] { "Armoured travellers", "" }, WaitForInit("Armored travelers", ""));
    }

    [Fact]
    public void TagsComeBackUnchangedAndTheWordsBesideThemAreRewritten()
    {
        Assert.Equal(
            "The {g|Encyclopedia:Armor}armour{/g} has a <color=#FF0000>grey</color> colour.",
            Rewrite("The {g|Encyclopedia:Armor}armor{/g} has a <color=#FF0000>gray</color> color."));
        // All eleven glossary tags in a row survive unchanged, while the words right after a tag,
        // Colour and odour, still change.
        Assert.Equal(
            "<ALIGN=center>Colour</ALIGN>{g|A}{g|B}{g|C}{g|D}{g|E}{g|F}{g|G}{g|H}{g|I}{g|J}{g|Color}odour",
            Rewrite("<ALIGN=center>Color</ALIGN>{g|A}{g|B}{g|C}{g|D}{g|E}{g|F}{g|G}{g|H}{g|I}{g|J}{g|Color}odor"));
    }

    [Fact]
    public void OnlyLowerAndCapitalizedWholeWordsChange()
    {
        // ARMOR stays because it is all caps; armor-plated changes its first part; Colorado and
        // disarmored stay because they are not whole words.
        Assert.Equal(
            "ARMOR Armour armour, armour-plated Colorado disarmored honours",
            Rewrite("ARMOR Armor armor, armor-plated Colorado disarmored honors"));
    }

    [Fact]
    public void SkipTokensComeBackUnchangedEvenInsideALongerWord()
    {
        // unfulfilled keeps its spelling while the standalone fulfill becomes fulfil.
        Assert.Equal(
            "valorous Valorous ColorlessRemains_Armor unfulfilled fulfil",
            Rewrite("valorous Valorous ColorlessRemains_Armor unfulfilled fulfill"));
    }
}
