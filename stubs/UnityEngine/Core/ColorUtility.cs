// Stand-in for Unity's UnityEngine.ColorUtility (HTML colour strings).
using System;
using System.Globalization;

namespace UnityEngine
{
    public static class ColorUtility
    {
        static readonly (string name, Color32 c)[] named =
        {
            ("red", new Color32(255, 0, 0, 255)), ("cyan", new Color32(0, 255, 255, 255)), ("blue", new Color32(0, 0, 255, 255)),
            ("darkblue", new Color32(0, 0, 160, 255)), ("lightblue", new Color32(173, 216, 230, 255)), ("purple", new Color32(128, 0, 128, 255)),
            ("yellow", new Color32(255, 255, 0, 255)), ("lime", new Color32(0, 255, 0, 255)), ("fuchsia", new Color32(255, 0, 255, 255)),
            ("white", new Color32(255, 255, 255, 255)), ("silver", new Color32(192, 192, 192, 255)), ("grey", new Color32(128, 128, 128, 255)),
            ("black", new Color32(0, 0, 0, 255)), ("orange", new Color32(255, 165, 0, 255)), ("brown", new Color32(165, 42, 42, 255)),
            ("maroon", new Color32(128, 0, 0, 255)), ("green", new Color32(0, 128, 0, 255)), ("olive", new Color32(128, 128, 0, 255)),
            ("navy", new Color32(0, 0, 128, 255)), ("teal", new Color32(0, 128, 128, 255)), ("aqua", new Color32(0, 255, 255, 255)),
            ("magenta", new Color32(255, 0, 255, 255)),
        };

        // Formats acceptés : #RGB, #RRGGBB, #RGBA, #RRGGBBAA et les noms de couleur usuels.
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = new Color(0f, 0f, 0f, 1f);
            if (string.IsNullOrEmpty(htmlString)) return false;
            string s = htmlString.Trim();
            if (s[0] != '#')
            {
                foreach (var (n, c) in named)
                    if (string.Equals(n, s, StringComparison.OrdinalIgnoreCase)) { color = c; return true; }
                return false;
            }
            s = s.Substring(1);
            foreach (char ch in s) if (!Uri.IsHexDigit(ch)) return false;
            if (s.Length == 3 || s.Length == 4)
            {
                string e = "";
                foreach (char ch in s) e += new string(ch, 2);
                s = e;
            }
            if (s.Length != 6 && s.Length != 8) return false;
            byte P(int i) => byte.Parse(s.Substring(i, 2), NumberStyles.HexNumber);
            color = new Color32(P(0), P(2), P(4), s.Length == 8 ? P(6) : (byte)255);
            return true;
        }
        public static string ToHtmlStringRGB(Color color)
        {
            Color32 c = color;
            return $"{c.r:X2}{c.g:X2}{c.b:X2}";
        }
        public static string ToHtmlStringRGBA(Color color)
        {
            Color32 c = color;
            return $"{c.r:X2}{c.g:X2}{c.b:X2}{c.a:X2}";
        }
    }
}
