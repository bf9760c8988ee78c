using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace QUAVIRA.Shared
{
    /// <summary>
    /// Placeholder helpers: text is swapped out for numbered keys before rewriting and put back
    /// afterwards.
    /// </summary>
    internal static class Masking
    {
        public static string Mask(string s, out Dictionary<string,string> table)
        {
            var dict = new Dictionary<string, string>();
            int i = 0;
            // Each {g|...} opening tag becomes \u001FBP0\u001F, \u001FBP1\u001F, and so on, in order.
            // The delimiters are not word characters, so a word right beside the tag keeps its word
            // boundary, and the trailing one keeps BP1 from matching inside BP10 on unmask.
            string t = Regex.Replace(s, @"\{g\|[^}]+}", m => {
                string key = $"\u001FBP{i++}\u001F";
                dict[key] = m.Value;
                return key;
            });
            table = dict;
            return t;
        }

        public static string Unmask(string s, Dictionary<string,string> table)
        {
            foreach (var kv in table) s = s.Replace(kv.Key, kv.Value);
            return s;
        }

        public static List<(Regex, string)> BuildRules(Dictionary<string, string> map)
        {
            var rules = new List<(Regex, string)>();
            foreach (var kv in map)
            {
                // Whole term: no word character right before or after it, so a key that starts or
                // ends with punctuation (such as "Mr.") still matches before a space.
                var rx = new Regex(@"(?<!\w)" + Regex.Escape(kv.Key) + @"(?!\w)");
                rules.Add((rx, kv.Value));
            }
            // Longest pattern first. Every pattern has the same wrapping, so this orders by escaped
            // key length.
            rules.Sort((a, b) => b.Item1.ToString().Length.CompareTo(a.Item1.ToString().Length));
            return rules;
        }
    }
}
