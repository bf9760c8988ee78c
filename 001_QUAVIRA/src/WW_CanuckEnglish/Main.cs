/*
 * Rewrites every string in the game's current localization pack from American to Canadian spelling
 * once localization has finished loading. EnterPoint, or a Loader instance, applies the Harmony
 * patches in this assembly. The postfix on LocalizationManager.WaitForInit then reads the pack's
 * private string dictionary by reflection and writes each rewritten text back through PutString.
 * For each string, {g|...} opening tags, color and align rich-text tags and listed skip tokens are
 * swapped for numbered keys. The whole-term spelling rules then run over what is left, and the
 * three key maps are expanded back. The rule list and skip list are built once, when the patch
 * class is first initialised, and are shared by every string.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using Kingmaker.Localization;
using Kingmaker.Modding;
using QUAVIRA.Shared;
using HarmonyLib;
using UnityEngine;

namespace WW_CanuckEnglish
{
    public static class Main
    {
        /// <summary>
        /// Kept in a static field so the Harmony instance created at entry stays reachable after
        /// EnterPoint returns.
        /// </summary>
        private static Harmony _harmony;

        /// <summary>
        /// The game's mod loader finds the method to call through this attribute; the mod argument
        /// itself is not used here.
        /// </summary>
        [OwlcatModificationEnterPoint]
        public static void EnterPoint(OwlcatModification mod)
        {
            // Logged before the Harmony instance exists, so it shows the entry point was reached
            // even if patching later throws.
            Debug.Log("[WW_CanuckEnglish] Entering OwlcatModification…");
            _harmony = new Harmony("galvivio.ww_canuckenglish");
            // Applies every [HarmonyPatch] class in this assembly, including Patch_WaitForInit
            // below; if patching throws, the success line after it is never logged.
            _harmony.PatchAll(Assembly.GetExecutingAssembly());
            Debug.Log("[WW_CanuckEnglish] Canadian-English post-processor loaded!");
        }
    }

    public class Loader
    {
        /// <summary>
        /// Builds a separate Harmony instance under its own id and applies patches through the
        /// parameterless PatchAll, which Harmony resolves to the calling assembly, this one.
        /// </summary>
        public Loader() => new Harmony("QUAVIRA.CanuckEnglish").PatchAll();
    }

    /// <summary>
    /// Harmony attaches the method named Postfix below to run after WaitForInit returns; the target
    /// is named by string, so it is looked up by reflection when patching.
    /// </summary>
    [HarmonyPatch(typeof(LocalizationManager), "WaitForInit")]
    internal static class Patch_WaitForInit
    {
        /// <summary>
        /// Keys match case-sensitively and only as whole terms, so each inflected and each
        /// capitalised form needs its own entry: "color" does not change "colorful" or "COLOR". A
        /// repeated key makes this collection initializer throw during type initialisation.
        /// </summary>
        private static readonly Dictionary<string,string> Map = new Dictionary<string,string>
        {
            { "ardor","ardour" }, { "Ardor","Ardour" },
            { "armor","armour" }, { "Armor","Armour" },
            { "armors","armours" }, { "Armors","Armours" },
            { "armored","armoured" }, { "Armored","Armoured" },
            { "unarmored","unarmoured" }, { "Unarmored","Unarmoured" },
            { "armorer","armourer" }, { "Armorer","Armourer" },
            { "armorers","armourers" }, { "Armorers","Armourers" },
            { "armory","armoury" }, { "Armory","Armoury" },
            { "armories","armouries" }, { "Armories","Armouries" },
            { "behavior","behaviour" }, { "Behavior","Behaviour" },
            { "behaviors","behaviours" }, { "Behaviors","Behaviours" },
            { "behavioral","behavioural" }, { "Behavioral","Behavioural" },
            { "Canceling","Cancelling" }, { "canceling","cancelling" },
            { "Canceled","Cancelled" }, { "canceled","cancelled" },
            { "caliber","calibre" }, { "Caliber","Calibre" },
            { "candor","candour" }, { "Candor","Candour" },
            { "counselor","counsellor" }, { "Counselor","Counsellor" },
            { "center","centre" }, { "Center","Centre" },
            { "centers","centres" }, { "Centers","Centres" },
            { "centered","centred" }, { "Centered","Centred" },
            { "clamor","clamour" }, { "Clamor","Clamour" },
            { "clamored","clamoured" }, { "Clamored","Clamoured" },
            { "clamoring","clamouring" }, { "Clamoring","Clamouring" },
            { "color","colour" }, { "Color","Colour" },
            { "colors","colours" }, { "Colors","Colours" },
            { "colored","coloured" }, { "Colored","Coloured" },
            { "colorful","colourful" }, { "Colorful","Colourful" },
            { "colorless","colourless" }, { "Colorless","Colourless" },
            { "coloration","colouration" }, { "Coloration","Colouration" },
            { "decolorization","decolourisation" }, { "Decolorization","Decolourisation" },
            { "defense","defence" }, { "Defense","Defence" },
            { "defenses","defences" }, { "Defenses","Defences" },
            { "defenseless","defenceless" }, { "Defenseless","Defenceless" },
            { "defenselessness","defencelessness" }, { "Defenselessness","Defencelessness" },
            { "offense","offence" }, { "Offense","Offence" },
            { "offenses","offences" }, { "Offenses","Offences" },
            { "demeanor","demeanour" }, { "Demeanor","Demeanour" },
            { "discolored","discoloured" }, { "Discolored","Discoloured" },
            { "disfavor","disfavour" }, { "Disfavor","Disfavour" },
            { "dishonor","dishonour" }, { "Dishonor","Dishonour" },
            { "dishonors","dishonours" }, { "Dishonors","Dishonours" },
            { "dishonored","dishonoured" }, { "Dishonored","Dishonoured" },
            { "dishonoring","dishonouring" }, { "Dishonoring","Dishonouring" },
            { "dishonorable","dishonourable" }, { "Dishonorable","Dishonourable" },
            { "dishonorably","dishonourably" }, { "Dishonorably","Dishonourably" },
            { "endeavor","endeavour" }, { "Endeavor","Endeavour" },
            { "endeavors","endeavours" }, { "Endeavors","Endeavours" },
            { "endeavored","endeavoured" }, { "Endeavored","Endeavoured" },
            { "favor","favour" }, { "Favor","Favour" },
            { "favors","favours" }, { "Favors","Favours" },
            { "favoring","favouring" }, { "Favoring","Favouring" },
            { "favored","favoured" }, { "Favored","Favoured" },
            { "favorable","favourable" }, { "Favorable","Favourable" },
            { "favorably","favourably" }, { "Favorably","Favourably" },
            { "favoritism","favouritism" }, { "Favoritism","Favouritism" },
            { "favorite","favourite" }, { "Favorite","Favourite" },
            { "favorites","favourites" }, { "Favorites","Favourites" },
            { "fiber","fibre" }, { "Fiber","Fibre" },
            { "fibers","fibres" }, { "Fibers","Fibres" },
            { "flavor","flavour" }, { "Flavor","Flavour" },
            { "flavorful","flavourful" }, { "Flavorful","Flavourful" },
            { "flavors","flavours" }, { "Flavors","Flavours" },
            { "flavorless","flavourless" }, { "Flavorless","Flavourless" },
            { "fulfill","fulfil" }, { "Fulfill","Fulfil" },
            { "fulfills","fulfils" }, { "Fulfills","Fulfils" },
            { "fulfillment","fulfilment" }, { "Fulfillment","Fulfilment" },
            { "gray","grey" }, { "Gray","Grey" },
            { "grayish","greyish" }, { "Grayish","Greyish" },
            { "graying","greying" }, { "Graying","Greying" },
            { "grayness","greyness" }, { "Grayness","Greyness" },
            { "harbor","harbour" }, { "Harbor","Harbour" },
            { "harbors","harbours" }, { "Harbors","Harbours" },
            { "harbored","harboured" }, { "Harbored","Harboured" },
            { "harboring","harbouring" }, { "Harboring","Harbouring" },
            { "honor","honour" }, { "Honor","Honour" },
            { "honors","honours" }, { "Honors","Honours" },
            { "honored","honoured" }, { "Honored","Honoured" },
            { "honorably","honourably" }, { "Honorably","Honourably" },
            { "honorable","honourable" }, { "Honorable","Honourable" },
            { "honoring","honouring" }, { "Honoring","Honouring" },
            { "humor","humour" }, { "Humor","Humour" },
            { "humors","humours" }, { "Humors","Humours" },
            { "humorous","humourous" }, { "Humorous","Humourous" },
            { "humorless","humourless" }, { "Humorless","Humourless" },
            { "instill","instil" }, { "Instill","Instil" },
            { "instills","instils" }, { "Instills","Instils" },
            { "labor","labour" }, { "Labor","Labour" },
            { "labors","labours" }, { "Labors","Labours" },
            { "labored","laboured" }, { "Labored","Laboured" },
            { "laborer","labourer" }, { "Laborer","Labourer" },
            { "laboring","labouring" }, { "Laboring","Labouring" },
            { "laboriously","labouriously" }, { "Laboriously","Labouriously" },
            { "liters","litres" }, { "Liters","Litres" },
            { "maneuver","manoeuvre" }, { "Maneuver","Manoeuvre" },
            { "maneuvers","manoeuvres" }, { "Maneuvers","Manoeuvres" },
            { "maneuvering","manoeuvring" }, { "Maneuvering","Manoeuvring" },
            { "maneuverable","manoeuvrable" }, { "Maneuverable","Manoeuvrable" },
            { "maneuverability","manoeuvrability" }, { "Maneuverability","Manoeuvrability" },
            { "outmaneuvered","outmanoeuvred" }, { "Outmaneuvered","Outmanoeuvred" },
            { "outmaneuver","outmanoeuvre" }, { "Outmaneuver","Outmanoeuvre" },
            { "meager","meagre" }, { "Meager","Meagre" },
            { "mold","mould" }, { "Mold","Mould" },
            { "molds","moulds" }, { "Molds","Moulds" },
            { "molded","moulded" }, { "Molded","Moulded" },
            { "molding","moulding" }, { "Molding","Moulding" },
            { "moldering","mouldering" }, { "Moldering","Mouldering" },
            { "moldy","mouldy" }, { "Moldy","Mouldy" },
            { "moldblood","mouldbloom" }, { "Moldblood","Mouldbloom" },
            { "moldbloom","mouldbloom" }, { "Moldbloom","Mouldbloom" },
            { "multicolored","multicoloured" }, { "Multicolored","Multicoloured" },
            { "odor","odour" }, { "Odor","Odour" },
            { "odors","odours" }, { "Odors","Odours" },
            { "parlor","parlour" }, { "Parlor","Parlour" },
            { "plow","plough" }, { "Plow","Plough" },
            { "plows","ploughs" }, { "Plows","Ploughs" },
            { "plowed","ploughed" }, { "Plowed","Ploughed" },
            { "plowing","ploughing" }, { "Plowing","Ploughing" },
            { "plowman","ploughman" }, { "Plowman","Ploughman" },
            { "pretense","pretence" }, { "Pretense","Pretence" },
            { "rigor","rigour" }, { "Rigor","Rigour" },
            { "rigors","rigours" }, { "Rigors","Rigours" },
            { "rumor","rumour" }, { "Rumor","Rumour" },
            { "rumors","rumours" }, { "Rumors","Rumours" },
            { "rumored","rumoured" }, { "Rumored","Rumoured" },
            { "saber","sabre" }, { "Saber","Sabre" },
            { "sabers","sabres" }, { "Sabers","Sabres" },
            { "savor","savour" }, { "Savor","Savour" },
            { "savors","savours" }, { "Savors","Savours" },
            { "savored","savoured" }, { "Savored","Savoured" },
            { "savoring","savouring" }, { "Savoring","Savouring" },
            { "savory","savoury" }, { "Savory","Savoury" },
            { "smolder","smoulder" }, { "Smolder","Smoulder" },
            { "smolders","smoulders" }, { "Smolders","Smoulders" },
            { "smoldering","smouldering" }, { "Smoldering","Smouldering" },
            { "somber","sombre" }, { "Somber","Sombre" },
            { "somberly","sombrely" }, { "Somberly","Sombrely" },
            { "splendor","splendour" }, { "Splendor","Splendour" },
            { "sulfur","sulphur" }, { "Sulfur","Sulphur" },
            { "sulfurous","sulphurous" }, { "Sulfurous","Sulphurous" },
            { "theater","theatre" }, { "Theater","Theatre" },
            { "theaters","theatres" }, { "Theaters","Theatres" },
            { "traveler","traveller" }, { "Traveler","Traveller" },
            { "travelers","travellers" }, { "Travelers","Travellers" },
            { "traveled","travelled" }, { "Traveled","Travelled" },
            { "traveling","travelling" }, { "Traveling","Travelling" },
            { "untraveled","untravelled" }, { "Untraveled","Untravelled" },
            { "unfavorable","unfavourable" }, { "Unfavorable","Unfavourable" },
            { "unsavory","unsavoury" }, { "Unsavory","Unsavoury" },
            { "valor","valour" }, { "Valor","Valour" },
            { "valorous","valourous" }, { "Valorous","Valourous" },
            { "vapor","vapour" }, { "Vapor","Vapour" },
            { "vapors","vapours" }, { "Vapors","Vapours" },
            { "vaporizes","vapourises" }, { "Vaporizes","Vapourises" },
            { "vaporizing","vapourising" }, { "Vaporizing","Vapourising" },
            { "vigor","vigour" }, { "Vigor","Vigour" },
            { "sssavor","sssavour" },
        };

        /// <summary>
        /// Exact, case-sensitive substrings hidden from the spelling rules and put back unchanged
        /// afterwards; matching is by plain substring, so a token also protects the same letters
        /// inside any longer word.
        /// </summary>
        private static readonly HashSet<string> SkipTokens = new HashSet<string>
        {
            "AltarOfTheDarkHunter_PaddedArmor",
            "AltarOfTheDarkHunter_Shirt_MasochisticDefense",
            "Armor_Check_Penalty",
            "Armor_Class",
            "BuffBlizzardAbyssIcyArmor",
            "EvilDope_BandedArmor_",
            "SpellsEffortlessArmor",
            "SpellsMageArmor",
            "WesternAllies_Artefact_AmuletOfNatureArmor",
            "nArmor",
            "AeonAbilityCombatManeuversGaze",
            "Cemetery",
            "cemetery",
            "cemeteries",
            "chronometer",
            "clamorous",
            "ColorlessRemains_",
            "Combat_Maneuvers",
            "collaborate",
            "collaborated",
            "collaborating",
            "collaboration",
            "collaborator",
            "collaborators",
            "Elaborate",
            "elaborate",
            "Elaborately",
            "elaborating",
            "Evaporation",
            "evaporation",
            "evaporate",
            "evaporated",
            "evaporates",
            "Event_ForbiddenPractices_",
            "Fulfilled",
            "fulfilled",
            "fulfilling",
            "Honorary",
            "honorary",
            "HonorGuards",
            "honorific",
            "Honoreth",
            "honoreth",
            "Invigorated",
            "invigorated",
            "Invigorating",
            "invigorating",
            "Invigoration",
            "invigorates",
            "Reinvigorate",
            "reinvigorated",
            "InnocentDawn_HeavyFlail_ObliteratingLight",
            "InnocentDawn_LightShield_ObliteratingLight",
            "InnocentDawn_Scalemail_ObliteratingLight",
            "KellidTraditionsDefense",
            "LICENSE",
            "License",
            "license",
            "licenses",
            "Laboratory",
            "laboratory",
            "laboratories",
            "illiterate",
            "instilled",
            "instilling",
            "Literally",
            "literally",
            "literal",
            "Literature",
            "literature",
            "literary",
            "literate",
            "MasterOfManeuver",
            "Obliterate",
            "obliterate",
            "Obliteration",
            "obliteration",
            "obliterated",
            "obliterating",
            "Odorous",
            "odorous",
            "malodorous",
            "perimeter",
            "malpractice",
            "Practice",
            "practice",
            "practiced",
            "Practices",
            "practices",
            "practitioner",
            "Rigorous",
            "rigorously",
            "Saber_Dist32",
            "SpellsColorSpray",
            "SpellsDivineFavor",
            "SpellsEaglesSplendor",
            "SpellsMassEaglesSplendor",
            "SpellsScorchingRay",
            "SpellsWrackingRay",
            "sublicenseable",
            "sublicensed",
            "TotalDefense",
            "unfulfilled",
            "Valorous",
            "valorous",
            "vigorously",
            "nCanceling",
            "nFavored",
            "nFiber",
        };

        /// <summary>
        /// Built once from Map during type initialisation; static initializers run in textual
        /// order, so this must stay below Map or BuildRules would receive null.
        /// </summary>
        private static readonly List<(Regex, string)> Rules = Masking.BuildRules(Map);

        /// <summary>
        /// Private field read by reflection; if the lookup finds nothing this is null and Postfix
        /// changes no text.
        /// </summary>
        private static readonly FieldInfo StringsField =
            typeof(LocalizationPack).GetField("m_Strings", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Public PutString looked up by name and used to write each converted string back; a null
        /// here also makes Postfix return early.
        /// </summary>
        private static readonly MethodInfo PutString =
            typeof(LocalizationPack).GetMethod("PutString", BindingFlags.Instance | BindingFlags.Public);

        private static void Postfix()
        {
            var pack = LocalizationManager.CurrentPack;
            // With no current pack or either reflected member missing, the pass ends without
            // touching any text.
            if (pack == null || StringsField == null || PutString == null) return;

            // The field is read as a non-generic IDictionary; a value of any other type gives null
            // and the pass is skipped.
            var dict = StringsField.GetValue(pack) as IDictionary;
            if (dict == null) return;

            // Keys are copied into a list before any writes, so if PutString writes into this same
            // dictionary the loop is not enumerating it at that moment. Each key must be a string
            // or the cast throws.
            var keys = new List<string>();
            foreach (var k in dict.Keys) keys.Add((string)k);

            foreach (var k in keys)
            {
                // Text is read through GetText rather than from the dictionary value; null or
                // empty entries are skipped and not written back.
                var txt = pack.GetText(k, false);
                if (string.IsNullOrEmpty(txt)) continue;

                // Braces are masked first so the later passes cannot reach into {g|...} content.
                // Each pass uses its own key prefix (BP, CL, SK), so the three maps never
                // share a key.
                txt = MaskBlueprintBraces(txt, out var mapBlueprint);
                txt = MaskRichTags(txt, out var mapRich);
                // Skip tokens are searched only in text that has already lost its masked tags, so
                // a token is found only in what remains visible.
                txt = MaskSkipTokens(txt, out var mapSkip);
                // Rules run one after another over the whole string in longest-key-first order,
                // each replacing every whole-term match, so a later rule sees the output of the
                // earlier ones.
                foreach (var rule in Rules)
                    txt = rule.Item1.Replace(txt, rule.Item2);
                // Each map holds only keys made for this string, and the three prefixes differ, so
                // each key is replaced by exactly the text it hid.
                txt = Unmask(txt, mapBlueprint);
                txt = Unmask(txt, mapRich);
                txt = Unmask(txt, mapSkip);

                // Every non-empty key is written back, even when no rule changed its text.
                PutString.Invoke(pack, new object[] { k, txt });
            }
        }

        /// <summary>
        /// Behaves the same as Masking.Mask. Only the {g|...} opening tag is replaced, for example
        /// "{g|X}" becomes "\u001FBP0\u001F". Numbering restarts at 0 for every string.
        /// </summary>
        private static string MaskBlueprintBraces(string s, out Dictionary<string, string> map)
        {
            var dict = new Dictionary<string, string>();
            int i = 0;
            var t = Regex.Replace(s, @"\{g\|[^}]+}", m =>
            {
                string key = $"\u001FBP{i++}\u001F";
                dict[key] = m.Value;
                return key;
            });
            map = dict;
            return t;
        }

        /// <summary>
        /// Replaces Unity rich-text color and align tags, both opening and closing, with numbered
        /// keys. For example "&lt;color=#FF0000&gt;" becomes "\u001FCL0\u001F", so the "color" rule
        /// cannot turn it into "&lt;colour=...&gt;", while a word beside the tag still has its word
        /// boundary.
        /// </summary>
        private static string MaskRichTags(string s, out Dictionary<string, string> map)
        {
            var dict = new Dictionary<string, string>();
            int i = 0;
            // Matches color or align tags in any letter case, with or without a leading slash; the
            // \b after the name keeps longer names such as "<colorful>" unmatched, and [^>]* takes
            // everything up to the first ">".
            var rx = new Regex(@"<\/?(?:color|align)\b[^>]*>", RegexOptions.IgnoreCase);
            var t = rx.Replace(s, m =>
            {
                // Numbering restarts at 0 on every call; the trailing delimiter keeps CL1 from
                // matching inside CL10 when unmasked.
                string key = $"\u001FCL{i++}\u001F";
                dict[key] = m.Value;
                return key;
            });
            map = dict;
            return t;
        }

        /// <summary>
        /// Replaces each skip token found in the string with a numbered key and records the
        /// key-to-token pair; n counts only tokens actually found, so keys are numbered without
        /// gaps.
        /// </summary>
        private static string MaskSkipTokens(string s, out Dictionary<string, string> map)
        {
            map = new Dictionary<string, string>();
            int n = 0;
            // Tokens are tried in the HashSet's enumeration order, which is not defined. Where one
            // token contains another, such as "practice" and "malpractice", whichever runs first
            // claims the shared text, and unmasking gives back the same string either way.
            foreach (var tok in SkipTokens)
            {
                // Contains and Replace compare ordinally and case-sensitively, which is why
                // "Practice" and "practice" are separate entries; every occurrence of a found
                // token gets the same key.
                if (s.Contains(tok))
                {
                    // Tokens start and end with word characters, and so does the key, so the word
                    // around a token keeps its boundaries.
                    string key = $"__SK{n++}__";
                    // Example: "Armor_Class and Armor" becomes "__SK0__ and Armor", the rules turn
                    // the remaining word into "Armour", and unmasking gives "Armor_Class and
                    // Armour".
                    s = s.Replace(tok, key);
                    map[key] = tok;
                }
            }
            return s;
        }

        /// <summary>
        /// Plain ordinal replacement of each key by its saved text; the trailing delimiter on every
        /// key keeps a shorter key such as __SK1__ from matching inside __SK10__.
        /// </summary>
        private static string Unmask(string s, Dictionary<string, string> map)
        {
            foreach (var kv in map) s = s.Replace(kv.Key, kv.Value);
            return s;
        }
    }
}
