// Stand-in for Unity's automatic IMGUI layout (GUILayout, GUILayoutOption, GUILayoutUtility).
// As in Unity, the Layout event records every group and control with its wanted size; the layout is
// then solved once (widths, wrapped heights, positions, stretching and flexible space) and the later
// events of the frame (Repaint, mouse, keys) get the solved rects back in the same call order.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GUILayoutOption
    {
        internal enum Type { fixedWidth, fixedHeight, minWidth, maxWidth, minHeight, maxHeight, stretchWidth, stretchHeight }
        internal readonly Type type;
        internal readonly float value;
        internal GUILayoutOption(Type type, float value) { this.type = type; this.value = value; }
    }

    public class GUILayout
    {
        static GUIContent C(string text) => new GUIContent(text);
        static GUIContent C(Texture image) => new GUIContent(image);

        // ---- options ----
        public static GUILayoutOption Width(float width) => new GUILayoutOption(GUILayoutOption.Type.fixedWidth, width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(GUILayoutOption.Type.fixedHeight, height);
        public static GUILayoutOption MinWidth(float minWidth) => new GUILayoutOption(GUILayoutOption.Type.minWidth, minWidth);
        public static GUILayoutOption MaxWidth(float maxWidth) => new GUILayoutOption(GUILayoutOption.Type.maxWidth, maxWidth);
        public static GUILayoutOption MinHeight(float minHeight) => new GUILayoutOption(GUILayoutOption.Type.minHeight, minHeight);
        public static GUILayoutOption MaxHeight(float maxHeight) => new GUILayoutOption(GUILayoutOption.Type.maxHeight, maxHeight);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption(GUILayoutOption.Type.stretchWidth, expand ? 1 : 0);
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption(GUILayoutOption.Type.stretchHeight, expand ? 1 : 0);

        // ---- contrôles ----
        public static void Label(string text, params GUILayoutOption[] options) => Label(C(text), GUI.skin.label, options);
        public static void Label(Texture image, params GUILayoutOption[] options) => Label(C(image), GUI.skin.label, options);
        public static void Label(GUIContent content, params GUILayoutOption[] options) => Label(content, GUI.skin.label, options);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Label(C(text), style, options);
        public static void Label(Texture image, GUIStyle style, params GUILayoutOption[] options) => Label(C(image), style, options);
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
            => GUI.Label(GUILayoutUtility.GetRect(content, style, options), content, style);

        public static void Box(string text, params GUILayoutOption[] options) => Box(C(text), GUI.skin.box, options);
        public static void Box(Texture image, params GUILayoutOption[] options) => Box(C(image), GUI.skin.box, options);
        public static void Box(GUIContent content, params GUILayoutOption[] options) => Box(content, GUI.skin.box, options);
        public static void Box(string text, GUIStyle style, params GUILayoutOption[] options) => Box(C(text), style, options);
        public static void Box(Texture image, GUIStyle style, params GUILayoutOption[] options) => Box(C(image), style, options);
        public static void Box(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
            => GUI.Box(GUILayoutUtility.GetRect(content, style, options), content, style);

        public static bool Button(string text, params GUILayoutOption[] options) => Button(C(text), GUI.skin.button, options);
        public static bool Button(Texture image, params GUILayoutOption[] options) => Button(C(image), GUI.skin.button, options);
        public static bool Button(GUIContent content, params GUILayoutOption[] options) => Button(content, GUI.skin.button, options);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => Button(C(text), style, options);
        public static bool Button(Texture image, GUIStyle style, params GUILayoutOption[] options) => Button(C(image), style, options);
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
            => GUI.Button(GUILayoutUtility.GetRect(content, style, options), content, style);

        public static bool RepeatButton(string text, params GUILayoutOption[] options) => RepeatButton(C(text), GUI.skin.button, options);
        public static bool RepeatButton(GUIContent content, params GUILayoutOption[] options) => RepeatButton(content, GUI.skin.button, options);
        public static bool RepeatButton(string text, GUIStyle style, params GUILayoutOption[] options) => RepeatButton(C(text), style, options);
        public static bool RepeatButton(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
            => GUI.RepeatButton(GUILayoutUtility.GetRect(content, style, options), content, style);

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => Toggle(value, C(text), GUI.skin.toggle, options);
        public static bool Toggle(bool value, Texture image, params GUILayoutOption[] options) => Toggle(value, C(image), GUI.skin.toggle, options);
        public static bool Toggle(bool value, GUIContent content, params GUILayoutOption[] options) => Toggle(value, content, GUI.skin.toggle, options);
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) => Toggle(value, C(text), style, options);
        public static bool Toggle(bool value, Texture image, GUIStyle style, params GUILayoutOption[] options) => Toggle(value, C(image), style, options);
        public static bool Toggle(bool value, GUIContent content, GUIStyle style, params GUILayoutOption[] options)
            => GUI.Toggle(GUILayoutUtility.GetRect(content, style, options), value, content, style);

        public static string TextField(string text, params GUILayoutOption[] options) => TextField(text, -1, GUI.skin.textField, options);
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) => TextField(text, maxLength, GUI.skin.textField, options);
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) => TextField(text, -1, style, options);
        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options)
            => GUI.TextField(GUILayoutUtility.GetRect(C(text), style, options), text, maxLength, style);

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
            => HorizontalSlider(value, leftValue, rightValue, GUI.skin.horizontalSlider, GUI.skin.horizontalSliderThumb, options);
        public static float HorizontalSlider(float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb, params GUILayoutOption[] options)
            => GUI.HorizontalSlider(GUILayoutUtility.GetRect(C("mmmm"), slider, options), value, leftValue, rightValue, slider, thumb);

        public static float VerticalSlider(float value, float topValue, float bottomValue, params GUILayoutOption[] options)
            => VerticalSlider(value, topValue, bottomValue, GUI.skin.verticalSlider, GUI.skin.verticalSliderThumb, options);
        public static float VerticalSlider(float value, float topValue, float bottomValue, GUIStyle slider, GUIStyle thumb, params GUILayoutOption[] options)
            => GUI.VerticalSlider(GUILayoutUtility.GetRect(C("\n\n\n"), slider, options), value, topValue, bottomValue, slider, thumb);

        // ---- espaces ----
        public static void Space(float pixels) => GUILayoutUtility.Space(pixels);
        public static void FlexibleSpace() => GUILayoutUtility.Flexible();

        // ---- groupes ----
        public static void BeginHorizontal(params GUILayoutOption[] options) => GUILayoutUtility.BeginGroup(false, GUIStyle.none, options);
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) => GUILayoutUtility.BeginGroup(false, style, options);
        /// <summary>
        /// The text is ignored and nothing is drawn for the group, here as in the other overloads
        /// of BeginHorizontal that take a style or content, where the style only gives padding and
        /// margin; Unity draws the style, with the content, as the group's background during
        /// Repaint.
        /// </summary>
        public static void BeginHorizontal(string text, GUIStyle style, params GUILayoutOption[] options) => GUILayoutUtility.BeginGroup(false, style, options);
        public static void BeginHorizontal(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUILayoutUtility.BeginGroup(false, style, options);
        public static void EndHorizontal() => GUILayoutUtility.EndGroup();

        public static void BeginVertical(params GUILayoutOption[] options) => GUILayoutUtility.BeginGroup(true, GUIStyle.none, options);
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => GUILayoutUtility.BeginGroup(true, style, options);
        /// <summary>
        /// The text is ignored and nothing is drawn for the group, here as in the other overloads
        /// of BeginVertical that take a style or content, where the style only gives padding; Unity
        /// draws the style, with the content, as the group's background during Repaint.
        /// </summary>
        public static void BeginVertical(string text, GUIStyle style, params GUILayoutOption[] options) => GUILayoutUtility.BeginGroup(true, style, options);
        public static void BeginVertical(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUILayoutUtility.BeginGroup(true, style, options);
        public static void EndVertical() => GUILayoutUtility.EndGroup();

        public static void BeginArea(Rect screenRect) => GUILayoutUtility.BeginArea(screenRect, GUIStyle.none);
        /// <summary>
        /// In every BeginArea overload the text, image or content is dropped, no background is
        /// drawn and the style only sets the root's padding; Unity draws the style and content as a
        /// box over screenRect.
        /// </summary>
        public static void BeginArea(Rect screenRect, string text) => GUILayoutUtility.BeginArea(screenRect, GUIStyle.none);
        public static void BeginArea(Rect screenRect, Texture image) => GUILayoutUtility.BeginArea(screenRect, GUIStyle.none);
        public static void BeginArea(Rect screenRect, GUIContent content) => GUILayoutUtility.BeginArea(screenRect, GUIStyle.none);
        public static void BeginArea(Rect screenRect, GUIStyle style) => GUILayoutUtility.BeginArea(screenRect, style);
        public static void BeginArea(Rect screenRect, string text, GUIStyle style) => GUILayoutUtility.BeginArea(screenRect, style);
        public static void BeginArea(Rect screenRect, Texture image, GUIStyle style) => GUILayoutUtility.BeginArea(screenRect, style);
        public static void BeginArea(Rect screenRect, GUIContent content, GUIStyle style) => GUILayoutUtility.BeginArea(screenRect, style);
        public static void EndArea() => GUILayoutUtility.EndArea();

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
            => GUILayoutUtility.BeginScroll(scrollPosition, false, false, GUI.skin.verticalScrollbar, GUI.skin.scrollView, options);
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, params GUILayoutOption[] options)
            => GUILayoutUtility.BeginScroll(scrollPosition, alwaysShowHorizontal, alwaysShowVertical, GUI.skin.verticalScrollbar, GUI.skin.scrollView, options);
        /// <summary>
        /// The horizontalScrollbar argument is ignored here and in the other overloads that take
        /// it, and BeginScroll never reads alwaysShowHorizontal, so room is never kept for a
        /// horizontal bar; Unity uses both to lay out and draw a horizontal scrollbar.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, params GUILayoutOption[] options)
            => GUILayoutUtility.BeginScroll(scrollPosition, false, false, verticalScrollbar, GUI.skin.scrollView, options);
        public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle style)
            => GUILayoutUtility.BeginScroll(scrollPosition, false, false, GUI.skin.verticalScrollbar, style, new GUILayoutOption[0]);
        public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle style, params GUILayoutOption[] options)
            => GUILayoutUtility.BeginScroll(scrollPosition, false, false, GUI.skin.verticalScrollbar, style, options);
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, params GUILayoutOption[] options)
            => GUILayoutUtility.BeginScroll(scrollPosition, alwaysShowHorizontal, alwaysShowVertical, verticalScrollbar, GUI.skin.scrollView, options);
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, GUIStyle background, params GUILayoutOption[] options)
            => GUILayoutUtility.BeginScroll(scrollPosition, alwaysShowHorizontal, alwaysShowVertical, verticalScrollbar, background, options);
        public static void EndScrollView() => GUILayoutUtility.EndScroll();
    }

    public class GUILayoutUtility
    {
        const float Big = 100000f;

        /// <summary>Une entrée de mise en page : un contrôle, un espace, un groupe ou une vue défilante.</summary>
        internal class Entry
        {
            public float minW, maxW, minH, maxH;
            public bool stretchW, stretchH;
            public bool fixedW, fixedH;
            public RectOffset margin = new RectOffset();
            public Rect rect = new Rect(0f, 0f, 1f, 1f);
            public GUIStyle style;
            public GUIContent content;   // pour la hauteur des textes à la ligne

            public void Apply(GUILayoutOption[] options)
            {
                if (options == null) return;
                foreach (var o in options)
                {
                    if (o == null) continue;
                    switch (o.type)
                    {
                        case GUILayoutOption.Type.fixedWidth: minW = maxW = o.value; stretchW = false; fixedW = true; break;
                        case GUILayoutOption.Type.fixedHeight: minH = maxH = o.value; stretchH = false; fixedH = true; break;
                        case GUILayoutOption.Type.minWidth: minW = o.value; if (maxW < minW) maxW = minW; break;
                        case GUILayoutOption.Type.maxWidth: maxW = o.value; if (minW > maxW) minW = maxW; fixedW = true; break;
                        case GUILayoutOption.Type.minHeight: minH = o.value; if (maxH < minH) maxH = minH; break;
                        case GUILayoutOption.Type.maxHeight: maxH = o.value; if (minH > maxH) minH = maxH; fixedH = true; break;
                        case GUILayoutOption.Type.stretchWidth: stretchW = o.value != 0f; break;
                        case GUILayoutOption.Type.stretchHeight: stretchH = o.value != 0f; break;
                    }
                }
            }

            public virtual void CalcWidth() { }
            public virtual void SetWidth(float x, float w) { rect.x = x; rect.width = w; }
            public virtual void CalcHeight()
            {
                if (style != null && content != null && style.wordWrap && !fixedH)
                {
                    minH = maxH = style.CalcHeight(content, rect.width);
                }
            }
            public virtual void SetHeight(float y, float h) { rect.y = y; rect.height = h; }
        }

        internal class Group : Entry
        {
            public bool vertical;
            public bool isScroll;
            public readonly List<Entry> children = new List<Entry>();
            public int cursor;
            public RectOffset padding = new RectOffset();
            public Group content;           // contenu d'une vue défilante
            public bool showVertical;       // barre verticale réservée
            public float scrollbarWidth = 15f;
            public bool computed;

            // Écart entre deux enfants voisins : la plus grande de leurs marges.
            float Gap(int i) => i == 0 ? Lead(children[0]) : Mathf.Max(Trail(children[i - 1]), Lead(children[i]));
            float Lead(Entry e) => vertical ? e.margin.top : e.margin.left;
            float Trail(Entry e) => vertical ? e.margin.bottom : e.margin.right;

            public override void CalcWidth()
            {
                if (isScroll)
                {
                    content.CalcWidth();
                    if (!fixedW) { minW = 0f; maxW = Big; }
                    return;
                }
                float min = 0f, max = 0f;
                for (int i = 0; i < children.Count; i++)
                {
                    var c = children[i];
                    c.CalcWidth();
                    if (vertical)
                    {
                        min = Mathf.Max(min, c.minW + c.margin.horizontal);
                        max = Mathf.Max(max, c.maxW + c.margin.horizontal);
                    }
                    else
                    {
                        float g = Gap(i);
                        min += c.minW + g; max += c.maxW + g;
                    }
                }
                if (!vertical && children.Count > 0) { float t = Trail(children[children.Count - 1]); min += t; max += t; }
                if (!fixedW)
                {
                    minW = Mathf.Max(minW, min + padding.horizontal);
                    maxW = Mathf.Max(minW, Mathf.Min(Big, max + padding.horizontal));
                }
            }

            public override void SetWidth(float x, float w)
            {
                base.SetWidth(x, w);
                if (isScroll)
                {
                    content.SetWidth(0f, Mathf.Max(content.minW, w - (showVertical ? scrollbarWidth : 0f)));
                    return;
                }
                float inner = w - padding.horizontal;
                float left = x + padding.left;
                if (vertical)
                {
                    foreach (var c in children)
                    {
                        float avail = inner - c.margin.horizontal;
                        float cw = c.stretchW ? Mathf.Max(avail, c.minW) : Mathf.Clamp(avail, c.minW, Mathf.Max(c.minW, c.maxW));
                        c.SetWidth(left + c.margin.left, cw);
                    }
                    return;
                }
                float used = 0f; int stretchers = 0;
                for (int i = 0; i < children.Count; i++) { used += children[i].minW + Gap(i); if (children[i].stretchW) stretchers++; }
                if (children.Count > 0) used += Trail(children[children.Count - 1]);
                float extra = inner - used;
                float px = left;
                for (int i = 0; i < children.Count; i++)
                {
                    var c = children[i];
                    px += Gap(i);
                    float cw = c.minW;
                    if (extra > 0f)
                    {
                        if (stretchers > 0) { if (c.stretchW) cw += extra / stretchers; }
                        else cw = Mathf.Min(c.maxW, c.minW + extra / children.Count);
                    }
                    c.SetWidth(px, cw);
                    px += cw;
                }
            }

            public override void CalcHeight()
            {
                if (isScroll)
                {
                    content.CalcHeight();
                    if (!fixedH) { minH = 0f; maxH = Big; }
                    return;
                }
                float min = 0f, max = 0f;
                for (int i = 0; i < children.Count; i++)
                {
                    var c = children[i];
                    c.CalcHeight();
                    if (!vertical)
                    {
                        min = Mathf.Max(min, c.minH + c.margin.vertical);
                        max = Mathf.Max(max, c.maxH + c.margin.vertical);
                    }
                    else
                    {
                        float g = Gap(i);
                        min += c.minH + g; max += c.maxH + g;
                    }
                }
                if (vertical && children.Count > 0) { float t = Trail(children[children.Count - 1]); min += t; max += t; }
                if (!fixedH)
                {
                    minH = min + padding.vertical;
                    maxH = Mathf.Max(minH, Mathf.Min(Big, max + padding.vertical));
                }
            }

            public override void SetHeight(float y, float h)
            {
                base.SetHeight(y, h);
                if (isScroll)
                {
                    content.SetHeight(0f, content.minH);
                    return;
                }
                float inner = h - padding.vertical;
                float top = y + padding.top;
                if (!vertical)
                {
                    foreach (var c in children)
                    {
                        float avail = inner - c.margin.vertical;
                        float ch = c.stretchH ? Mathf.Max(avail, c.minH) : c.minH;
                        c.SetHeight(top + c.margin.top, ch);
                    }
                    return;
                }
                float used = 0f; int stretchers = 0;
                for (int i = 0; i < children.Count; i++) { used += children[i].minH + Gap(i); if (children[i].stretchH) stretchers++; }
                if (children.Count > 0) used += Trail(children[children.Count - 1]);
                float extra = inner - used;
                float py = top;
                for (int i = 0; i < children.Count; i++)
                {
                    var c = children[i];
                    py += Gap(i);
                    float ch = c.minH;
                    if (extra > 0f && stretchers > 0 && c.stretchH) ch += extra / stretchers;
                    c.SetHeight(py, ch);
                    py += ch;
                }
            }

            /// <summary>Résout la mise en page d'une racine dans le rectangle donné (coordonnées locales).</summary>
            public void Solve(Rect area)
            {
                CalcWidth();
                SetWidth(area.x, area.width);
                CalcHeight();
                SetHeight(area.y, area.height);
                // Une vue défilante plus haute que sa fenêtre réserve la place de sa barre verticale.
                if (ReserveScrollbars(this))
                {
                    SetWidth(area.x, area.width);
                    CalcHeight();
                    SetHeight(area.y, area.height);
                }
                computed = true;
            }

            static bool ReserveScrollbars(Group g)
            {
                bool again = false;
                if (g.isScroll && !g.showVertical && g.content.minH > g.rect.height) { g.showVertical = true; again = true; }
                foreach (var c in g.isScroll ? g.content.children : g.children)
                    if (c is Group cg && ReserveScrollbars(cg)) again = true;
                return again;
            }
        }

        // Racines enregistrées à la passe Layout, relues dans le même ordre aux événements suivants.
        static readonly List<Group> roots = new List<Group>();
        static int rootCursor;
        static bool layoutPass;
        // Pile des groupes ouverts ; une fenêtre ouvre son propre niveau (null = racine implicite à créer).
        static readonly Stack<Stack<Group>> scopes = new Stack<Stack<Group>>();
        static readonly Stack<Rect> scopeRects = new Stack<Rect>();
        static Rect lastRect;

        internal static void BeginEvent(EventType type)
        {
            layoutPass = type == EventType.Layout;
            if (layoutPass) roots.Clear();
            rootCursor = 0;
            scopes.Clear();
            scopeRects.Clear();
        }

        static Stack<Group> Scope
        {
            get
            {
                GUIState.Ev();
                if (scopes.Count == 0)
                {
                    scopes.Push(new Stack<Group>());
                    scopeRects.Push(new Rect(0f, 0f, Screen.width, Screen.height));
                }
                return scopes.Peek();
            }
        }

        internal static void BeginWindow(Rect clientRect, GUIStyle style)
        {
            GUIState.Ev();
            scopes.Push(new Stack<Group>());
            RectOffset p = style?.padding ?? new RectOffset();
            scopeRects.Push(new Rect(p.left, p.top, clientRect.width - p.horizontal, clientRect.height - p.vertical));
        }

        internal static void EndWindow()
        {
            if (scopes.Count > 0) { scopes.Pop(); scopeRects.Pop(); }
        }

        /// <summary>Racine suivante : créée à la passe Layout, reprise (et résolue une fois dans area, en coordonnées locales) ensuite.</summary>
        static Group NextRoot(Rect area, GUIStyle style)
        {
            Group g;
            if (layoutPass)
            {
                g = new Group { vertical = true, padding = Pad(style) };
                roots.Add(g);
            }
            else
            {
                g = rootCursor < roots.Count ? roots[rootCursor] : new Group { vertical = true, computed = true };
                rootCursor++;
                if (!g.computed) g.Solve(area);
                g.cursor = 0;
            }
            return g;
        }

        static RectOffset Pad(GUIStyle s) => s?.padding == null ? new RectOffset() : new RectOffset(s.padding.left, s.padding.right, s.padding.top, s.padding.bottom);
        static RectOffset Mar(GUIStyle s) => s?.margin == null ? new RectOffset() : new RectOffset(s.margin.left, s.margin.right, s.margin.top, s.margin.bottom);

        /// <summary>Groupe ouvert courant ; à défaut la racine implicite de l'écran ou de la fenêtre.</summary>
        static Group Current
        {
            get
            {
                var scope = Scope;
                if (scope.Count == 0)
                {
                    Rect r = scopeRects.Peek();
                    scope.Push(NextRoot(r, null));
                }
                return scope.Peek();
            }
        }

        // Entrée suivante du groupe courant : ajoutée à la passe Layout, relue sinon (null si l'ordre diffère).
        static T Next<T>(T fresh) where T : Entry
        {
            Group g = Current;
            if (layoutPass) { g.children.Add(fresh); return fresh; }
            // When the call order differs from the Layout pass, the entry is skipped and null is
            // returned, so Take hands back the dummy rect (0, 0, 1, 1); Unity throws an
            // ArgumentException about getting a control's position in a group with too few
            // controls.
            if (g.cursor < g.children.Count && g.children[g.cursor] is T e) { g.cursor++; return e; }
            g.cursor++;
            return null;
        }

        public static Rect GetRect(GUIContent content, GUIStyle style) => GetRect(content, style, null);
        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            style ??= GUIStyle.none;
            var e = new Entry { style = style, content = content, margin = Mar(style) };
            if (layoutPass)
            {
                Vector2 size = style.CalcSize(content ?? GUIContent.none);
                style.CalcMinMaxWidth(content ?? GUIContent.none, out float min, out float max);
                e.minW = min; e.maxW = Mathf.Max(min, max);
                e.minH = e.maxH = size.y;
                e.stretchW = style.stretchWidth && style.fixedWidth <= 0f;
                e.stretchH = style.stretchHeight && style.fixedHeight <= 0f;
                e.fixedW = style.fixedWidth > 0f;
                e.fixedH = style.fixedHeight > 0f || !style.wordWrap;
                e.Apply(options);
            }
            return Take(e);
        }

        public static Rect GetRect(float width, float height) => GetRect(width, width, height, height, GUIStyle.none, null);
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => GetRect(width, width, height, height, GUIStyle.none, options);
        public static Rect GetRect(float width, float height, GUIStyle style) => GetRect(width, width, height, height, style, null);
        public static Rect GetRect(float width, float height, GUIStyle style, params GUILayoutOption[] options) => GetRect(width, width, height, height, style, options);
        public static Rect GetRect(float minWidth, float maxWidth, float minHeight, float maxHeight) => GetRect(minWidth, maxWidth, minHeight, maxHeight, GUIStyle.none, null);
        public static Rect GetRect(float minWidth, float maxWidth, float minHeight, float maxHeight, params GUILayoutOption[] options) => GetRect(minWidth, maxWidth, minHeight, maxHeight, GUIStyle.none, options);
        public static Rect GetRect(float minWidth, float maxWidth, float minHeight, float maxHeight, GUIStyle style) => GetRect(minWidth, maxWidth, minHeight, maxHeight, style, null);
        public static Rect GetRect(float minWidth, float maxWidth, float minHeight, float maxHeight, GUIStyle style, params GUILayoutOption[] options)
        {
            var e = new Entry { margin = Mar(style), minW = minWidth, maxW = Mathf.Max(minWidth, maxWidth), minH = minHeight, maxH = Mathf.Max(minHeight, maxHeight), fixedH = true };
            e.Apply(options);
            return Take(e);
        }

        static Rect Take(Entry fresh)
        {
            Entry e = Next(fresh);
            lastRect = layoutPass || e == null ? new Rect(0f, 0f, 1f, 1f) : e.rect;
            return lastRect;
        }

        public static Rect GetLastRect() => lastRect;

        internal static void Space(float pixels)
        {
            bool vertical = Current.vertical;
            var e = new Entry { fixedW = true, fixedH = true };
            if (vertical) { e.minH = e.maxH = pixels; } else { e.minW = e.maxW = pixels; }
            Next(e);
        }

        internal static void Flexible()
        {
            bool vertical = Current.vertical;
            var e = new Entry { fixedW = true, fixedH = true };
            if (vertical) { e.stretchH = true; e.maxH = Big; } else { e.stretchW = true; e.maxW = Big; }
            Next(e);
        }

        internal static void BeginGroup(bool vertical, GUIStyle style, GUILayoutOption[] options)
        {
            var fresh = new Group
            {
                vertical = vertical, padding = Pad(style), margin = Mar(style), style = style,
                stretchW = style == null || style.stretchWidth, stretchH = style != null && style.stretchHeight,
            };
            if (layoutPass) fresh.Apply(options);
            // A group that does not match the Layout pass is replaced by a new, empty, unsolved
            // group, so everything inside it gets dummy rects; Unity reports the mismatch as an
            // error.
            Group g = Next(fresh) ?? new Group { vertical = vertical };
            g.cursor = 0;
            Scope.Push(g);
        }

        internal static void EndGroup()
        {
            var scope = Scope;
            // Ending a group with none open does nothing here; Unity logs an error that
            // BeginLayoutGroup must be called first.
            if (scope.Count > 0) scope.Pop();
        }

        internal static void BeginArea(Rect screenRect, GUIStyle style)
        {
            GUIState.PushClip(screenRect.position);
            Group g = NextRoot(new Rect(0f, 0f, screenRect.width, screenRect.height), style);
            Scope.Push(g);
        }

        internal static void EndArea()
        {
            var scope = Scope;
            if (scope.Count > 0) scope.Pop();
            GUIState.PopClip();
        }

        internal static Vector2 BeginScroll(Vector2 scroll, bool alwaysH, bool alwaysV, GUIStyle vScrollbar, GUIStyle background, GUILayoutOption[] options)
        {
            var fresh = new Group
            {
                isScroll = true, stretchW = true, stretchH = true, showVertical = alwaysV,
                scrollbarWidth = vScrollbar != null && vScrollbar.fixedWidth > 0f ? vScrollbar.fixedWidth + vScrollbar.margin.horizontal : 15f,
                margin = Mar(background), content = new Group { vertical = true, padding = Pad(background) },
            };
            if (layoutPass) fresh.Apply(options);
            Group g = Next(fresh);
            if (g == null || g.content == null) g = new Group { isScroll = true, content = new Group { vertical = true } };
            // The position changes only through GUI.ScrollWheel, and no scrollbar is drawn or
            // handled; Unity draws the scroll view's background and scrollbars and lets the bars
            // be dragged.
            if (!layoutPass)
            {
                Vector2 view = g.rect.size - new Vector2(g.showVertical ? g.scrollbarWidth : 0f, 0f);
                scroll = GUI.ScrollWheel(new Rect(g.rect.position, view), scroll, g.content.rect.size);
            }
            GUIState.PushClip(g.rect.position - scroll);
            g.content.cursor = 0;
            Scope.Push(g.content);
            return scroll;
        }

        internal static void EndScroll()
        {
            var scope = Scope;
            if (scope.Count > 0) scope.Pop();
            GUIState.PopClip();
        }
    }
}
