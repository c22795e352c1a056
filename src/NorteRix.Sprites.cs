/*
 * Holds small pixel-art sprites as string arrays, with one string per pixel row and one character
 * per pixel. Pal turns each character into a 0xRRGGBB colour. The frames come in sets: a robot
 * with two walk frames and a carry frame, a robed figure with two stride frames and an attack
 * frame, a small robe icon, and a cross. Nothing in this code draws the grids. Code that reads
 * them must map each character through Pal, and it must handle '.' as transparent itself.
 */
using UnityEngine;

namespace NorteRix
{
    /// <summary>
    /// Tiny pixel-art sprites defined in code.
    /// Grid strings: a char IDs a palette entry; '.' means transparent.
    /// </summary>
    internal static class TutoSprites
    {
        /// <summary>
        /// Returns a 24-bit 0xRRGGBB value with the top byte zero, so it holds no alpha. For
        /// example, 'e' gives 0xFF3346, which is red 255, green 51 and blue 70. Lookups are
        /// case-sensitive, so 'r'/'R' and 'b'/'B' are separate entries.
        /// </summary>
        internal static uint Pal(char ch)
        {
            // Only the characters listed as cases have their own colour. Every other character,
            // '.' included, falls through to the default.
            switch (ch)
            {
                // Near-black outline that traces the edge of every sprite shape.
                case 'k': return 0x0D0B14; // dark outline / void
                case 'w': return 0xF2F2F2; // eye white
                case 'g': return 0x9AA0AD; // robot grey
                case 'd': return 0x50566A; // robot dark
                case 'v': return 0x9FF0FF; // visor glow
                // 'R' is the darker robe edge and 'r' the robe fill, so the pair gives the robed
                // figure its shading.
                case 'R': return 0x3A1430; // robe outline
                case 'r': return 0x5C2044; // robe
                case 'e': return 0xFF3346; // eyes
                case 'c': return 0xE8DCC8; // bone trim
                case 'o': return 0xFF9A2E; // orange spare
                case 'y': return 0xFFD84A; // yellow spare
                case 'p': return 0xFF9AB0; // pink spare
                // 'b' is the wood fill and 'B' its shade, and the Cross grid uses both.
                case 'b': return 0x8A5A2E; // wood
                case 'B': return 0x5A3618; // wood shade
                case 'G': return 0x4CFF7A; // green
                case 'l': return 0xA8D8FF; // light blue
                // Magenta marks any character with no case above. 'a' and 'A' in the robot frames
                // and '.' all land here, so an unmapped pixel stands out in bright pink.
                default: return 0xFF00FF;
            }
        }

        // ---------- Robot frames ----------
        internal static readonly string[] RobotA =
        {
            "..kkkkk..",
            ".kaaaaak.",
            "kaavvvaak",
            "kavvwvvak",
            "kaavvvaak",
            ".kaaaaak.",
            "..kkAkk..",
            ".kkaaakk.",
            "ka.aaa.ak",
            "ka.aaa.ak",
            "k..aaa..k",
            "...AAA...",
            "...k.k...",
            "...k.k...",
            "..kk.kk..",
        };

        /// <summary>
        /// Second robot walk frame. It matches RobotA except in the bottom three rows, where the
        /// legs are drawn spread apart instead of together, so switching between the two frames
        /// makes a stride.
        /// </summary>
        internal static readonly string[] RobotB =
        {
            "..kkkkk..",
            ".kaaaaak.",
            "kaavvvaak",
            "kavvwvvak",
            "kaavvvaak",
            ".kaaaaak.",
            "..kkAkk..",
            ".kkaaakk.",
            "ka.aaa.ak",
            "ka.aaa.ak",
            "k..aaa..k",
            "...AAA...",
            "..k...k..",
            "..k...k..",
            ".kk...kk.",
        };

        /// <summary>
        /// Robot frame used for carrying. The rows from the neck down change so that the right arm
        /// is raised ('k' and 'a' at the right edge) and the left arm no longer hangs beside the
        /// body. The legs stay the same as in RobotA.
        /// </summary>
        internal static readonly string[] RobotCarry =
        {
            "..kkkkk..",
            ".kaaaaak.",
            "kaavvvaak",
            "kavvwvvak",
            "kaavvvaak",
            ".kaaaaak.",
            "..kkAkk.k",
            ".kkaaakka",
            "...aaa.a.",
            "...aaa...",
            "...aaa...",
            "...AAA...",
            "...k.k...",
            "...k.k...",
            "..kk.kk..",
        };

        // ---------- Robed figure, two stride frames ----------
        internal static readonly string[] RobeA =
        {
            ".....kkkkk.....",
            "....kRRRRRk....",
            "...kRrrrrrRk...",
            "..kRrkkkkkrRk..",
            "..kRk.....kRk..",
            "..kRk.e.e.kRk..",
            "..kRk.....kRk..",
            "..kRrk...krRk..",
            ".kRRrrkkkrrRRk.",
            ".kRrrrrrrrrrRk.",
            "kRRrrrrrrrrrRRk",
            "kRrRrrrrrrrRrRk",
            "kRkRrrrrrrrRkRk",
            "kRkRrrrrrrrRkRk",
            "kRkRrrrrrrrRkRk",
            "kc.kRrrrrrRk.ck",
            "cc.kRrrrrrRk.cc",
            "c..kRrrrrrRk..c",
            "...kRrrrrrRk...",
            "..kRRrrrrrRRk..",
            "..kRrrrrrrrRk..",
            "..kRrrrrrrrRk..",
            ".kRRrrrrrrrRRk.",
            ".kRrrrrrrrrrRk.",
            ".kRrrrrrrrrrRk.",
            "kRRrRrrRrrRrRRk",
            "kRk.kRk.kRk.kRk",
            "k...k...k...k..",
        };

        /// <summary>
        /// Second stride frame for the robed figure. Every row matches RobeA except the last two,
        /// which are the same feet moved one column to the right, so alternating the two frames
        /// makes the hem look as if it shuffles.
        /// </summary>
        internal static readonly string[] RobeB =
        {
            ".....kkkkk.....",
            "....kRRRRRk....",
            "...kRrrrrrRk...",
            "..kRrkkkkkrRk..",
            "..kRk.....kRk..",
            "..kRk.e.e.kRk..",
            "..kRk.....kRk..",
            "..kRrk...krRk..",
            ".kRRrrkkkrrRRk.",
            ".kRrrrrrrrrrRk.",
            "kRRrrrrrrrrrRRk",
            "kRrRrrrrrrrRrRk",
            "kRkRrrrrrrrRkRk",
            "kRkRrrrrrrrRkRk",
            "kRkRrrrrrrrRkRk",
            "kc.kRrrrrrRk.ck",
            "cc.kRrrrrrRk.cc",
            "c..kRrrrrrRk..c",
            "...kRrrrrrRk...",
            "..kRRrrrrrRRk..",
            "..kRrrrrrrrRk..",
            "..kRrrrrrrrRk..",
            ".kRRrrrrrrrRRk.",
            ".kRrrrrrrrrrRk.",
            ".kRrrrrrrrrrRk.",
            "kRRrRrrRrrRrRRk",
            ".kRk.kRk.kRk.k.",
            "..k...k...k...k",
        };

        // ---------- Attack frame ----------
        internal static readonly string[] RobeAtk =
        {
            ".....kkkkk..c..",
            "....kRRRRRk.cc.",
            "...kRrrrrrRkkc.",
            "..kRrkkkkkrRkRk",
            "..kRk.....kRkRk",
            "..kRk.e.e.kRRk.",
            "..kRk.....kRk..",
            "..kRrk...krRk..",
            ".kRRrrkkkrrRk..",
            ".kRrrrrrrrrRk..",
            "kRRrrrrrrrrRk..",
            "kRrRrrrrrrrRk..",
            "kRkRrrrrrrrRk..",
            "kRkRrrrrrrrRk..",
            "kRkRrrrrrrrRk..",
            "kc.kRrrrrrRk...",
            "cc.kRrrrrrRk...",
            "c..kRrrrrrRk...",
            "...kRrrrrrRk...",
            "..kRRrrrrrRRk..",
            "..kRrrrrrrrRk..",
            "..kRrrrrrrrRk..",
            ".kRRrrrrrrrRRk.",
            ".kRrrrrrrrrrRk.",
            ".kRrrrrrrrrrRk.",
            "kRRrRrrRrrRrRRk",
            "kRk.kRk.kRk.kRk",
            "k...k...k...k..",
        };

        // ---------- Mini robe icon ----------
        internal static readonly string[] Mini =
        {
            "...kkk...",
            "..kRRRk..",
            ".kRkkkRk.",
            ".kRo.oRk.",
            ".kRk.kRk.",
            "..kRRRk..",
            ".kRrrrRk.",
            "kRrrrrrRk",
            "kcRrrrRck",
            "c.RrrrR.c",
            "..RrrrR..",
            ".kRrrrRk.",
            ".kRrRrRk.",
            "kRk.R.kRk",
            "k...k...k",
        };

        // ---------- Cross ----------
        internal static readonly string[] Cross =
        {
            "..kk..",
            ".kbbk.",
            ".kbbk.",
            "kbbbbk",
            "kBbbBk",
            ".kbbk.",
            ".kbbk.",
            ".kbbk.",
            ".kBBk.",
        };
    }
}
