/*
 * Turns the config's comma-separated text into values without throwing: Pairs splits each part at
 * its first colon, Tiers and TierWords lay those pairs over eight default per-tier slots, F reads
 * floats and Names builds a set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Talretro.FoAP
{
    // The small format pieces of the config.
    internal static class Parse
    {
        public static float F(string s, float def)
        {
            float v;
            // Null, blank or unparsable text gives def; invariant culture makes "1.5" read the
            // same under any locale.
            return float.TryParse((s ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : def;
        }

        // "0:5,1:6" into eight values, one per tier
        public static float[] Tiers(string value, float def)
        {
            var o = new float[8];
            for (int i = 0; i < 8; i++) o[i] = def;
            foreach (var p in Pairs(value))
            {
                int t;
                // Keys that are not integers 0 to 7 are dropped, and a repeated tier takes its
                // last value, e.g. "2:5,2:7" gives 7.
                if (int.TryParse(p.Key, out t) && t >= 0 && t < 8) o[t] = F(p.Value, def);
            }
            return o;
        }

        // same form, but with a word per tier
        public static string[] TierWords(string value, string def)
        {
            var o = new string[8];
            for (int i = 0; i < 8; i++) o[i] = def;
            foreach (var p in Pairs(value))
            {
                int t;
                // An empty word keeps the default.
                if (int.TryParse(p.Key, out t) && t >= 0 && t < 8 && p.Value.Length > 0) o[t] = p.Value;
            }
            return o;
        }

        // "A:1,B:2" into pairs in order, blanks and empty parts skipped
        public static List<KeyValuePair<string, string>> Pairs(string value)
        {
            var o = new List<KeyValuePair<string, string>>();
            if (string.IsNullOrEmpty(value)) return o;
            foreach (var part in value.Split(','))
            {
                var p = part.Trim();
                if (p.Length == 0) continue;
                int i = p.IndexOf(':');
                // i > 0 drops parts without a colon or with an empty key like ":5"; "a:b:c" gives
                // key "a", value "b:c".
                if (i > 0) o.Add(new KeyValuePair<string, string>(p.Substring(0, i).Trim(), p.Substring(i + 1).Trim()));
            }
            return o;
        }

        public static HashSet<string> Names(string value)
        {
            var o = new HashSet<string>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(value)) return o;
            foreach (var part in value.Split(','))
            {
                var p = part.Trim();
                // Ordinal, so case-sensitive; duplicates collapse.
                if (p.Length > 0) o.Add(p);
            }
            return o;
        }
    }
}
