using System.Text;
using System.Text.RegularExpressions;

namespace TrinketRebalance
{
    // Reshapes the trinket hover text. Everything is keyed off literal tokens from the game's own
    // tooltip text; if a shape does not match, the text is left untouched.
    internal static class TooltipLayout
    {
        // Marks where a stock block ends and the appended active block begins.
        private const string Marker = "\n$item_fulladrenaline: <color=orange>";

        // Unity rich-text styling for the two category titles.
        public const string PassiveColor = "#7FD67F";
        public const string ActiveColor = "#FFD24A";

        // Notes an unexpected tooltip shape once per session.
        private static bool s_noted;

        public static void NoteUnchanged(string raw)
        {
            if (s_noted) return;
            s_noted = true;
            Plugin.Log.LogWarning("Trinket tooltip layout: the game's tooltip text has an" +
                " unexpected shape, left as it is. Text: " + raw.Replace("\n", "\\n"));
        }

        public static string Apply(string raw)
        {
            // Null and empty text come back unchanged.
            if (string.IsNullOrEmpty(raw)) return raw;
            int cut = raw.IndexOf(Marker, System.StringComparison.Ordinal);
            bool passive = PassiveTitle.IsMatch(raw);
            // Both checks run on the whole text, so a passive title alone is enough to restyle.
            if (cut < 0 && !passive) return raw; // an unknown shape, left untouched

            string stock = cut >= 0 ? raw.Substring(0, cut) : raw;
            // The marker ends with an opening orange tag, so the active text starts inside that
            // colour.
            string active = cut >= 0 ? raw.Substring(cut + Marker.Length) : null;

            // Only the first title is replaced.
            if (passive) stock = PassiveTitle.Replace(stock, "<b><color=" + PassiveColor + ">PASSIVE</color></b>", 1);
            // With no active block, only the heading changes.
            if (active == null) return stock;
            string maxBar = null;
            // The max line moves from the stock block to the ACTIVE heading as its cost. The regex
            // also takes the line break after it, so no empty line is left behind.
            Match entry = MaxBar.Match(stock);
            if (entry.Success)
            {
                maxBar = entry.Groups[1].Value;
                stock = stock.Remove(entry.Index, entry.Length);
            }

            // Removing the trailing breaks leaves exactly one blank line before the heading.
            stock = stock.TrimEnd('\n', ' ');
            string trail = "";
            int colorClose = active.LastIndexOf("</color>", System.StringComparison.Ordinal);
            if (colorClose >= 0)
            {
                string outer = active.Substring(colorClose + "</color>".Length);
                // The marker's opening tag was cut off, so its closing tag is dropped too, but
                // only when nothing but whitespace follows it.
                if (outer.Trim().Length == 0) { active = active.Substring(0, colorClose); trail = outer; }
            }
            active = active.Trim('\n', ' ');
            // "$$" writes a literal "$". Three rows of " <color=orange>5</color>" become one row
            // "$inventory_blunt / $inventory_slash / $inventory_pierce: <color=orange>5</color>".
            active = Physical.Replace(active, "$$inventory_blunt / $$inventory_slash / $$inventory_pierce:$1");
            // "$se_ttl: <color=orange>10</color>" becomes "Duration: <color=orange>10s</color>".
            active = Duration.Replace(active, "Duration: <color=orange>$1s</color>");

            var sb = new StringBuilder(stock);
            sb.Append("\n\n<b><color=").Append(ActiveColor).Append(">ACTIVE</color></b>");
            if (!string.IsNullOrEmpty(maxBar))
                sb.Append(" <color=white>cost</color> <color=orange>").Append(maxBar).Append("</color>");
            sb.Append('\n').Append(active);
            if (trail.Length > 0 && trail.Trim().Length == 0) sb.Append(trail.TrimEnd('\n', ' '));
            // This runs over the whole text, stock block included. "$inventory_fire:
            // <color=orange>+10%</color>" becomes "$inventory_fire damage:
            // <color=orange>+10%</color>".
            return DamageLine.Replace(sb.ToString(), "$1 damage:$2");
        }

        // The stock title of a passive trinket, ending in "(passive)</color>".
        private static readonly Regex PassiveTitle = new Regex(
            @"<color=orange>[^<\n]*\(passive\)</color>", RegexOptions.Compiled);

        // The "$item_maxadrenaline" line, with the line break after it.
        private static readonly Regex MaxBar = new Regex(
            @"\$item_maxadrenaline: <color=orange>([^<]*)</color>[ \t]*\n?", RegexOptions.Compiled);

        // The effect duration line.
        private static readonly Regex Duration = new Regex(
            @"\$se_ttl: <color=orange>([^<\n]*)</color>", RegexOptions.Compiled);

        // Three physical rows with the same value collapse into one.
        private static readonly Regex Physical = new Regex(
            @"\$inventory_blunt:([^\n]*)\n\$inventory_slash:\1\n\$inventory_pierce:\1(?=\n|$)", RegexOptions.Compiled);

        // Damage rows with a percentage value get a "damage" label.
        private static readonly Regex DamageLine = new Regex(
            @"^(\$inventory_(?:blunt|slash|pierce|chop|pickaxe|fire|frost|lightning|poison|spirit)(?: / \$inventory_(?:blunt|slash|pierce|chop|pickaxe|fire|frost|lightning|poison|spirit))*):( <color=orange>[+-]?[\d.,]+%</color>)",
            RegexOptions.Compiled | RegexOptions.Multiline);
    }
}
