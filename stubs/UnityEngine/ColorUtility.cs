// Stands in for the Unity engine's UnityEngine.ColorUtility.
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    /// <summary>
    /// Only parsing is offered here; Unity's ColorUtility also has ToHtmlStringRGB and
    /// ToHtmlStringRGBA.
    /// </summary>
    public static class ColorUtility
    {
        static readonly Dictionary<string, string> named = new Dictionary<string, string>
        {
            { "red", "#FF0000" }, { "cyan", "#00FFFF" }, { "blue", "#0000FF" }, { "darkblue", "#0000A0" },
            { "lightblue", "#ADD8E6" }, { "purple", "#800080" }, { "yellow", "#FFFF00" }, { "lime", "#00FF00" },
            { "fuchsia", "#FF00FF" }, { "white", "#FFFFFF" }, { "silver", "#C0C0C0" }, { "grey", "#808080" },
            { "black", "#000000" }, { "orange", "#FFA500" }, { "brown", "#A52A2A" }, { "maroon", "#800000" },
            { "green", "#008000" }, { "olive", "#808000" }, { "navy", "#000080" }, { "teal", "#008080" },
            { "aqua", "#00FFFF" }, { "magenta", "#FF00FF" },
        };

        /// <summary>
        /// Reads "#RGB", "#RRGGBB", "#RGBA", "#RRGGBBAA" (alpha defaults to opaque) or a colour name.
        /// On failure color is (0, 0, 0, 0).
        /// </summary>
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = new Color(0f, 0f, 0f, 0f);
            if (string.IsNullOrEmpty(htmlString))
                return false;
            string s = htmlString;
            if (s[0] != '#')
            {
                if (!named.TryGetValue(s.ToLowerInvariant(), out s))
                    return false;
            }
            s = s.Substring(1);
            if (s.Length == 3 || s.Length == 4)
            {
                string longForm = "";
                foreach (char ch in s)
                    longForm += new string(ch, 2);
                s = longForm;
            }
            if (s.Length == 6)
                s += "FF";
            uint value;
            if (s.Length != 8 || !uint.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value))
                return false;
            color = new Color32((byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value);
            return true;
        }
    }
}
