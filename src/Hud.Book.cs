using System.Text.RegularExpressions;
using UnityEngine;

namespace NorteRix
{
    /// <summary>
    /// Livret du pupitre : l'invite pres du livre, puis la lecture en double page (parchemin
    /// procedural, ecriture a la main ; les fiches de la Societe tapees a la machine).
    /// </summary>
    static partial class Hud
    {
        static readonly Regex sizePct = new Regex(@"<size=(\d+)%>");

        /// <summary>Invite quand on regarde le livre de pres (LoreBook.CanOpen).</summary>
        static void DrawBookPrompt(float w, float h)
        {
            if (!LoreBook.CanOpen || LoreBook.Reading) return;
            string msg = "E : lire le " + LoreStory.Title;
            float pw = Mathf.Min(w - 40f * s, MeasureText(msg, text).x + 70f * s);
            Pill(new Rect((w - pw) / 2f, h * 0.78f, pw, 38f * s), msg, new Color(1f, 0.86f, 0.55f));
        }

        /// <summary>Le livre ouvert prend l'ecran : deux pages de LoreStory par double page.</summary>
        static void DrawBook(float w, float h)
        {
            InitBook();
            float now = Time.unscaledTime;
            // Le livre monte et apparait en 0.3 s a l'ouverture.
            float open = Mathf.Clamp01((now - LoreBook.OpenedAt) / 0.3f);
            Tint(new Rect(0f, 0f, w, h), white, new Color(0.01f, 0.008f, 0.006f, 0.8f * open));

            // Deux pages au rapport du parchemin (256 x 340), centrees.
            float ph = Mathf.Min(h * 0.84f, (w * 0.92f / 2f) * 340f / 256f);
            float pw = ph * 256f / 340f;
            float y0 = Mathf.Round((h - ph) / 2f - 14f * s + (1f - open) * 40f * s);
            var left = new Rect(Mathf.Round(w / 2f - pw), y0, pw, ph);
            var right = new Rect(Mathf.Round(w / 2f), y0, pw, ph);
            GUI.color = new Color(0f, 0f, 0f, 0.5f * open);
            GUI.DrawTexture(new Rect(left.x + 8f * s, y0 + 10f * s, pw * 2f, ph), white);
            GUI.color = new Color(1f, 1f, 1f, open);
            GUI.DrawTexture(left, parchL);
            GUI.DrawTexture(right, parchR);
            // Le pli de la reliure.
            GUI.DrawTexture(new Rect(w / 2f - pw * 0.12f, y0, pw * 0.24f, ph), bookShade);

            int count = LoreStory.Pages.Length;
            int spread = Mathf.Clamp(LoreBook.Spread, 0, Mathf.Max(0, LoreBook.SpreadCount - 1));
            // Le texte revient en fondu apres un tour de page.
            float a = open * Mathf.Clamp01((now - LoreBook.TurnedAt) / 0.25f);
            for (int side = 0; side < 2; side++)
            {
                int i = spread * 2 + side;
                if (i < count) BookPage(side == 0 ? left : right, LoreStory.Pages[i], i, side == 0, a);
            }

            GUI.color = new Color(1f, 1f, 1f, open);
            bookHint.fontSize = Px(16f);
            GUI.Label(new Rect(0f, y0 + ph + 6f * s, w, 24f * s),
                LoreStory.Title + "   -   " + (spread + 1) + " / " + Mathf.Max(1, LoreBook.SpreadCount), bookHint);
            GUI.Label(new Rect(0f, y0 + ph + 28f * s, w, 24f * s),
                "Fleches, A / D ou clic : tourner les pages      E ou Echap : fermer", bookHint);
            GUI.color = Color.white;
        }

        // Une page : marges, fiche tapee si elle commence par LoreStory.Slip, numero en bas.
        static void BookPage(Rect page, string raw, int index, bool leftSide, float a)
        {
            bool slip = raw.Length > 0 && raw[0] == LoreStory.Slip;
            string body = slip ? raw.Substring(1) : raw;
            float mx = page.width * 0.11f, mt = page.height * 0.08f, mb = page.height * 0.1f;
            // Un peu plus de marge cote reliure.
            var area = new Rect(page.x + mx + (leftSide ? 0f : page.width * 0.03f), page.y + mt,
                page.width - 2f * mx - page.width * 0.03f, page.height - mt - mb);
            GUIStyle st = bookText;
            if (slip)
            {
                // Fiche blanche collee sur la page, legerement plus petite.
                var card = new Rect(area.x - mx * 0.45f, area.y - mt * 0.35f, area.width + mx * 0.9f, area.height + mt * 0.7f);
                GUI.color = new Color(0f, 0f, 0f, 0.25f * a);
                GUI.DrawTexture(new Rect(card.x + 3f * s, card.y + 4f * s, card.width, card.height), white);
                GUI.color = new Color(0.95f, 0.93f, 0.86f, a);
                GUI.DrawTexture(card, white);
                st = slipText;
            }
            // Taille de lettre a l'echelle de la page, reduite tant que le texte deborde.
            int size = Mathf.Max(10, Mathf.RoundToInt(page.height * 0.021f));
            string shown;
            for (; ; size--)
            {
                st.fontSize = size;
                shown = sizePct.Replace(body, mt2 => "<size=" + Mathf.RoundToInt(size * int.Parse(mt2.Groups[1].Value) / 100f) + ">");
                if (size <= 10 || st.CalcHeight(new GUIContent(shown), area.width) <= area.height) break;
            }
            GUI.color = new Color(1f, 1f, 1f, a);
            GUI.Label(area, shown, st);
            bookNum.fontSize = Mathf.Max(10, size - 2);
            GUI.Label(new Rect(page.x, page.yMax - mb * 0.85f, page.width, mb * 0.6f), "- " + (index + 1) + " -", bookNum);
            GUI.color = Color.white;
        }

        // Parchemins, pli, styles et police machine a ecrire (cherchee une seule fois).
        static void InitBook()
        {
            if (!parchL) parchL = Parchment(1207, true);
            if (!parchR) parchR = Parchment(1208, false);
            if (!bookShade)
            {
                // Ombre du pli : sombre au milieu, nulle sur les bords.
                const int n = 32;
                bookShade = new Texture2D(n, 1, TextureFormat.RGBA32, false)
                { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, hideFlags = HideFlags.HideAndDontSave };
                var px = new Color32[n];
                for (int x = 0; x < n; x++)
                {
                    float d = (x + 0.5f - n / 2f) / 6f;
                    px[x] = new Color32(26, 15, 8, (byte)(Mathf.Exp(-d * d) * 0.6f * 255f));
                }
                bookShade.SetPixels32(px);
                bookShade.Apply(false, true);
            }
            if (!typewriterSearched)
            {
                typewriterSearched = true;
                try { typewriter = Font.CreateDynamicFontFromOSFont(new[] { "Courier New", "Consolas", "Lucida Console", "Courier" }, 20); }
                catch (System.Exception e) { Plugin.Log.LogWarning($"Creature : police machine a ecrire indisponible ({e.Message})"); }
            }
            if (bookText == null)
            {
                Font hand = fontGothic ? fontGothic : fontDefault;
                bookText = new GUIStyle(GUI.skin.label) { wordWrap = true, richText = true, alignment = TextAnchor.UpperLeft, font = hand };
                bookText.normal.textColor = new Color(0.17f, 0.1f, 0.06f);
                slipText = new GUIStyle(bookText) { font = typewriter ? typewriter : hand };
                slipText.normal.textColor = new Color(0.08f, 0.08f, 0.1f);
                bookNum = new GUIStyle(bookText) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Italic, wordWrap = false };
                bookNum.normal.textColor = new Color(0.3f, 0.2f, 0.12f);
                bookHint = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, wordWrap = false };
                bookHint.normal.textColor = new Color(0.85f, 0.8f, 0.7f);
            }
        }
    }
}
