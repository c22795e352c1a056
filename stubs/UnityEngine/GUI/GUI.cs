// Stand-in for Unity's immediate-mode GUI (GUI, GUIUtility). Nothing is drawn: controls read
// Event.current (a click inside a button's rect makes it return true, a drag moves a slider,
// DragWindow moves a window) and keep GUI state (colors, matrix, skin, focus). Groups, windows,
// areas and scroll views shift Event.current.mousePosition into their own coordinates, and
// GUI.matrix maps it as Unity does, so callers can hit-test in GUI space.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>État partagé des passes GUI : événement en cours, pile de découpes, identifiants de contrôles.</summary>
    internal static class GUIState
    {
        static Event lastEvent;
        static EventType lastType;
        static int lastFrame = -1;
        static int idCounter;

        // Décalages des groupes ouverts (fenêtres, groupes, zones, vues défilantes), du plus ancien au plus récent.
        static readonly List<Vector2> clips = new List<Vector2>();
        internal static readonly Dictionary<string, int> names = new Dictionary<string, int>();
        internal static string nextName;

        /// <summary>Événement courant, après avoir remis l'état à zéro s'il s'agit d'un nouvel événement.</summary>
        internal static Event Ev()
        {
            Event e = Event.current;
            if (e == null) return null;
            int frame = Time.frameCount;
            if (e != lastEvent || frame != lastFrame || (e.type != lastType && e.type != EventType.Used))
            {
                // Un passage interrompu (ExitGUI, exception) rend à l'événement précédent sa souris.
                if (lastEvent != null && clips.Count > 0) lastEvent.mousePosition += ClipOffset;
                lastEvent = e; lastFrame = frame; lastType = e.type;
                idCounter = 0;
                clips.Clear();
                // Comme Unity au début de chaque OnGUI : matrice identité, drapeau changed baissé.
                GUI.ResetForEvent();
                nextName = null;
                GUILayoutUtility.BeginEvent(e.type);
            }
            return e;
        }

        internal static int NextId() { Ev(); return ++idCounter; }

        internal static Vector2 ClipOffset
        {
            get { Vector2 o = Vector2.zero; foreach (var c in clips) o += c; return o; }
        }

        internal static void PushClip(Vector2 offset)
        {
            Event e = Ev();
            clips.Add(offset);
            if (e != null) e.mousePosition -= offset;
        }

        internal static void PopClip()
        {
            Event e = Ev();
            if (clips.Count == 0) return;
            Vector2 offset = clips[clips.Count - 1];
            clips.RemoveAt(clips.Count - 1);
            if (e != null) e.mousePosition += offset;
        }

        /// <summary>Recalcule la souris de l'événement quand GUI.matrix change (écran = M * (local + découpe)).</summary>
        internal static void MatrixChanged(Matrix4x4 before, Matrix4x4 after)
        {
            Event e = Event.current;
            if (e == null) return;
            Vector2 clip = ClipOffset;
            Vector3 screen = before.MultiplyPoint3x4(e.mousePosition + clip);
            Vector3 local = after.inverse.MultiplyPoint3x4(screen);
            e.mousePosition = new Vector2(local.x, local.y) - clip;
        }

        internal static bool IsMouseInside(Event e, Rect r) => r.Contains(e.mousePosition);
    }

    public class GUI
    {
        public delegate void WindowFunction(int id);

        static Matrix4x4 s_Matrix = Matrix4x4.identity;
        static GUISkin s_Skin;
        static int dragWindow = -1;
        static readonly Stack<int> windowIds = new Stack<int>();
        static readonly Stack<Rect> windowRects = new Stack<Rect>();
        static Vector2 dragFrom;
        static readonly Dictionary<int, Vector2> windowMoves = new Dictionary<int, Vector2>();

        public static Color color = Color.white;
        public static Color backgroundColor = Color.white;
        public static Color contentColor = Color.white;
        public static bool enabled = true;
        public static bool changed;
        public static int depth;
        public static string tooltip = "";

        internal static void ResetForEvent() { s_Matrix = Matrix4x4.identity; changed = false; }

        public static GUISkin skin
        {
            get => s_Skin ??= new GUISkin();
            set => s_Skin = value;
        }

        public static Matrix4x4 matrix
        {
            get => s_Matrix;
            set { Matrix4x4 before = s_Matrix; s_Matrix = value; GUIState.MatrixChanged(before, value); }
        }

        static GUIContent C(string text) => new GUIContent(text);
        static GUIContent C(Texture image) => new GUIContent(image);

        static void Tip(Rect r, GUIContent content)
        {
            Event e = GUIState.Ev();
            if (e != null && content != null && !string.IsNullOrEmpty(content.tooltip) && r.Contains(e.mousePosition)) tooltip = content.tooltip;
        }

        // ---- texte et cadres : rien n'est dessiné ----
        public static void Label(Rect position, string text) => Label(position, C(text), skin.label);
        public static void Label(Rect position, Texture image) => Label(position, C(image), skin.label);
        public static void Label(Rect position, GUIContent content) => Label(position, content, skin.label);
        public static void Label(Rect position, string text, GUIStyle style) => Label(position, C(text), style);
        public static void Label(Rect position, Texture image, GUIStyle style) => Label(position, C(image), style);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Tip(position, content);

        public static void Box(Rect position, string text) => Box(position, C(text), skin.box);
        public static void Box(Rect position, Texture image) => Box(position, C(image), skin.box);
        public static void Box(Rect position, GUIContent content) => Box(position, content, skin.box);
        public static void Box(Rect position, string text, GUIStyle style) => Box(position, C(text), style);
        public static void Box(Rect position, Texture image, GUIStyle style) => Box(position, C(image), style);
        public static void Box(Rect position, GUIContent content, GUIStyle style) => Tip(position, content);

        // ---- textures : rien n'est enregistré ----
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, float borderWidth, float borderRadius) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, Vector4 borderWidths, float borderRadius) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, Vector4 borderWidths, Vector4 borderRadiuses) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) { }

        // ---- boutons ----
        public static bool Button(Rect position, string text) => Button(position, C(text), skin.button);
        public static bool Button(Rect position, Texture image) => Button(position, C(image), skin.button);
        public static bool Button(Rect position, GUIContent content) => Button(position, content, skin.button);
        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, C(text), style);
        public static bool Button(Rect position, Texture image, GUIStyle style) => Button(position, C(image), style);
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            Tip(position, content);
            return DoButton(position, GUIUtility.GetControlID(FocusType.Passive, position), false);
        }

        public static bool RepeatButton(Rect position, string text) => RepeatButton(position, C(text), skin.button);
        public static bool RepeatButton(Rect position, Texture image) => RepeatButton(position, C(image), skin.button);
        public static bool RepeatButton(Rect position, GUIContent content) => RepeatButton(position, content, skin.button);
        public static bool RepeatButton(Rect position, string text, GUIStyle style) => RepeatButton(position, C(text), style);
        public static bool RepeatButton(Rect position, Texture image, GUIStyle style) => RepeatButton(position, C(image), style);
        public static bool RepeatButton(Rect position, GUIContent content, GUIStyle style)
            => DoButton(position, GUIUtility.GetControlID(FocusType.Passive, position), true);

        /// <summary>
        /// Clic : l'appui dans le rectangle prend le contrôle, le relâchement dans le rectangle rend vrai
        /// (aussi sans appui vu, pour un hôte qui n'envoie que le relâchement). L'événement est consommé.
        /// </summary>
        internal static bool DoButton(Rect r, int id, bool repeat)
        {
            Event e = GUIState.Ev();
            if (e == null || !enabled) return false;
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (r.Contains(e.mousePosition))
                    {
                        GUIUtility.hotControl = id;
                        e.Use();
                        return repeat;
                    }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id || (GUIUtility.hotControl == 0 && r.Contains(e.mousePosition)))
                    {
                        GUIUtility.hotControl = 0;
                        if (r.Contains(e.mousePosition) && !repeat)
                        {
                            e.Use();
                            changed = true;
                            return true;
                        }
                        e.Use();
                    }
                    break;
                case EventType.MouseDrag:
                case EventType.Repaint:
                    if (repeat && GUIUtility.hotControl == id && r.Contains(e.mousePosition)) return true;
                    break;
            }
            return false;
        }

        public static bool Toggle(Rect position, bool value, string text) => Toggle(position, value, C(text), skin.toggle);
        public static bool Toggle(Rect position, bool value, Texture image) => Toggle(position, value, C(image), skin.toggle);
        public static bool Toggle(Rect position, bool value, GUIContent content) => Toggle(position, value, content, skin.toggle);
        public static bool Toggle(Rect position, bool value, string text, GUIStyle style) => Toggle(position, value, C(text), style);
        public static bool Toggle(Rect position, bool value, Texture image, GUIStyle style) => Toggle(position, value, C(image), style);
        public static bool Toggle(Rect position, bool value, GUIContent content, GUIStyle style)
        {
            Tip(position, content);
            return DoButton(position, GUIUtility.GetControlID(FocusType.Passive, position), false) ? !value : value;
        }

        // ---- curseurs ----
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
            => HorizontalSlider(position, value, leftValue, rightValue, skin.horizontalSlider, skin.horizontalSliderThumb);
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb)
            => Slider(position, value, 0f, leftValue, rightValue, slider, thumb, true, 0);
        public static float VerticalSlider(Rect position, float value, float topValue, float bottomValue)
            => VerticalSlider(position, value, topValue, bottomValue, skin.verticalSlider, skin.verticalSliderThumb);
        public static float VerticalSlider(Rect position, float value, float topValue, float bottomValue, GUIStyle slider, GUIStyle thumb)
            => Slider(position, value, 0f, topValue, bottomValue, slider, thumb, false, 0);

        public static float Slider(Rect position, float value, float size, float start, float end, GUIStyle slider, GUIStyle thumb, bool horiz, int id)
        {
            if (id == 0) id = GUIUtility.GetControlID(FocusType.Passive, position);
            Event e = GUIState.Ev();
            if (e == null || !enabled) return value;
            bool grab = e.type == EventType.MouseDown && position.Contains(e.mousePosition);
            bool drag = e.type == EventType.MouseDrag && GUIUtility.hotControl == id;
            if (grab || drag)
            {
                if (grab) GUIUtility.hotControl = id;
                float thumbSize = horiz ? (thumb != null && thumb.fixedWidth > 0f ? thumb.fixedWidth : 12f)
                                        : (thumb != null && thumb.fixedHeight > 0f ? thumb.fixedHeight : 12f);
                float span = (horiz ? position.width : position.height) - thumbSize;
                float p = horiz ? e.mousePosition.x - position.x : e.mousePosition.y - position.y;
                float t = span > 0f ? Mathf.Clamp01((p - thumbSize * 0.5f) / span) : 0f;
                float nv = start + (end - start) * t;
                if (nv != value) { value = nv; changed = true; }
                e.Use();
            }
            else if (e.type == EventType.MouseUp && GUIUtility.hotControl == id)
            {
                GUIUtility.hotControl = 0;
                e.Use();
            }
            return value;
        }

        // ---- champ de texte : frappe simple au clavier quand il a le focus ----
        public static string TextField(Rect position, string text) => TextField(position, text, -1, skin.textField);
        public static string TextField(Rect position, string text, int maxLength) => TextField(position, text, maxLength, skin.textField);
        public static string TextField(Rect position, string text, GUIStyle style) => TextField(position, text, -1, style);
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            int id = GUIUtility.GetControlID(FocusType.Keyboard, position);
            text ??= "";
            Event e = GUIState.Ev();
            if (e == null || !enabled) return text;
            if (e.type == EventType.MouseDown)
            {
                if (position.Contains(e.mousePosition)) { GUIUtility.keyboardControl = id; e.Use(); }
                else if (GUIUtility.keyboardControl == id) GUIUtility.keyboardControl = 0;
            }
            else if (e.type == EventType.KeyDown && GUIUtility.keyboardControl == id)
            {
                string before = text;
                if (e.keyCode == KeyCode.Backspace) { if (text.Length > 0) text = text.Substring(0, text.Length - 1); }
                else if (e.character >= ' ' && (maxLength < 0 || text.Length < maxLength)) text += e.character;
                if (text != before) changed = true;
                e.Use();
            }
            return text;
        }

        // ---- focus ----
        public static void SetNextControlName(string name) => GUIState.nextName = name;
        public static void FocusControl(string name)
        {
            GUIUtility.keyboardControl = name != null && GUIState.names.TryGetValue(name, out int id) ? id : 0;
        }
        public static string GetNameOfFocusedControl()
        {
            foreach (var kv in GUIState.names) if (kv.Value == GUIUtility.keyboardControl && kv.Value != 0) return kv.Key;
            return "";
        }

        // ---- groupes et vues défilantes ----
        public static void BeginGroup(Rect position) => GUIState.PushClip(position.position);
        public static void BeginGroup(Rect position, string text) => BeginGroup(position);
        public static void BeginGroup(Rect position, Texture image) => BeginGroup(position);
        public static void BeginGroup(Rect position, GUIContent content) => BeginGroup(position);
        public static void BeginGroup(Rect position, GUIStyle style) => BeginGroup(position);
        public static void BeginGroup(Rect position, string text, GUIStyle style) => BeginGroup(position);
        public static void BeginGroup(Rect position, Texture image, GUIStyle style) => BeginGroup(position);
        public static void BeginGroup(Rect position, GUIContent content, GUIStyle style) => BeginGroup(position);
        public static void EndGroup() => GUIState.PopClip();

        public static void BeginClip(Rect position) => GUIState.PushClip(position.position);
        public static void EndClip() => GUIState.PopClip();

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
            => BeginScrollView(position, scrollPosition, viewRect, false, false, skin.horizontalScrollbar, skin.verticalScrollbar, skin.scrollView);
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical)
            => BeginScrollView(position, scrollPosition, viewRect, alwaysShowHorizontal, alwaysShowVertical, skin.horizontalScrollbar, skin.verticalScrollbar, skin.scrollView);
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar)
            => BeginScrollView(position, scrollPosition, viewRect, false, false, horizontalScrollbar, verticalScrollbar, skin.scrollView);
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar)
            => BeginScrollView(position, scrollPosition, viewRect, alwaysShowHorizontal, alwaysShowVertical, horizontalScrollbar, verticalScrollbar, skin.scrollView);

        /// <summary>La molette dans la vue la fait défiler (bornée par la taille du contenu) ; le contenu est décalé de -scroll.</summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical,
            GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, GUIStyle background)
        {
            scrollPosition = ScrollWheel(position, scrollPosition, viewRect.size);
            GUIState.PushClip(position.position - scrollPosition - viewRect.position);
            return scrollPosition;
        }

        internal static Vector2 ScrollWheel(Rect position, Vector2 scroll, Vector2 content)
        {
            Event e = GUIState.Ev();
            if (e != null && enabled && e.type == EventType.ScrollWheel && position.Contains(e.mousePosition))
            {
                scroll += e.delta * 20f;
                e.Use();
            }
            scroll.x = Mathf.Clamp(scroll.x, 0f, Mathf.Max(0f, content.x - position.width));
            scroll.y = Mathf.Clamp(scroll.y, 0f, Mathf.Max(0f, content.y - position.height));
            return scroll;
        }

        public static void EndScrollView() => GUIState.PopClip();
        public static void EndScrollView(bool handleScrollWheel) => GUIState.PopClip();

        // ---- fenêtres : la fonction est appelée tout de suite, une fois, avec son identifiant ----
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text) => Window(id, clientRect, func, C(text), skin.window);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, Texture image) => Window(id, clientRect, func, C(image), skin.window);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content) => Window(id, clientRect, func, content, skin.window);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style) => Window(id, clientRect, func, C(text), style);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, Texture image, GUIStyle style) => Window(id, clientRect, func, C(image), style);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent title, GUIStyle style)
        {
            if (GUIState.Ev() == null || func == null) return clientRect;
            GUIState.PushClip(clientRect.position);
            windowIds.Push(id);
            windowRects.Push(clientRect);
            GUILayoutUtility.BeginWindow(clientRect, style);
            try { func(id); }
            finally
            {
                GUILayoutUtility.EndWindow();
                windowIds.Pop();
                windowRects.Pop();
                GUIState.PopClip();
            }
            if (windowMoves.TryGetValue(id, out Vector2 move))
            {
                windowMoves.Remove(id);
                clientRect.position += move;
            }
            return clientRect;
        }

        public static Rect ModalWindow(int id, Rect clientRect, WindowFunction func, string text) => Window(id, clientRect, func, text);
        public static Rect ModalWindow(int id, Rect clientRect, WindowFunction func, GUIContent content) => Window(id, clientRect, func, content);
        public static Rect ModalWindow(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style) => Window(id, clientRect, func, text, style);
        public static Rect ModalWindow(int id, Rect clientRect, WindowFunction func, GUIContent content, GUIStyle style) => Window(id, clientRect, func, content, style);

        public static void DragWindow() => DragWindow(new Rect(0f, 0f, 10000f, 10000f));

        /// <summary>Appui dans la zone, puis glissé : la fenêtre en cours suit la souris (position relue à chaque glissé).</summary>
        public static void DragWindow(Rect position)
        {
            Event e = GUIState.Ev();
            if (e == null || windowIds.Count == 0 || !enabled) return;
            int id = windowIds.Peek();
            // Souris dans le repère du parent de la fenêtre.
            Vector2 outer = e.mousePosition + windowRects.Peek().position;
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (position.Contains(e.mousePosition)) { dragWindow = id; dragFrom = outer; e.Use(); }
                    break;
                case EventType.MouseDrag:
                    if (dragWindow == id)
                    {
                        windowMoves[id] = (windowMoves.TryGetValue(id, out Vector2 m) ? m : Vector2.zero) + (outer - dragFrom);
                        dragFrom = outer;
                        e.Use();
                    }
                    break;
                case EventType.MouseUp:
                    if (dragWindow == id) { dragWindow = -1; e.Use(); }
                    break;
            }
        }

        public static void FocusWindow(int windowID) { }
        public static void UnfocusWindow() { }
        public static void BringWindowToFront(int windowID) { }
        public static void BringWindowToBack(int windowID) { }
    }

    public class GUIUtility
    {
        public static int hotControl;
        static int s_Keyboard;
        public static int keyboardControl { get => s_Keyboard; set => s_Keyboard = value; }
        public static bool hasModalWindow => false;
        public static string systemCopyBuffer = "";

        public static int GetControlID(FocusType focus) => GetControlID(0, focus);
        public static int GetControlID(int hint, FocusType focus) => GetControlID(hint, focus, new Rect());
        public static int GetControlID(FocusType focus, Rect position) => GetControlID(0, focus, position);
        public static int GetControlID(GUIContent contents, FocusType focus) => GetControlID(0, focus);
        public static int GetControlID(GUIContent contents, FocusType focus, Rect position) => GetControlID(0, focus, position);
        public static int GetControlID(int hint, FocusType focus, Rect position)
        {
            int id = GUIState.NextId();
            if (GUIState.nextName != null)
            {
                GUIState.names[GUIState.nextName] = id;
                GUIState.nextName = null;
            }
            return id;
        }

        public static void ExitGUI() => throw new ExitGUIException();

        public static Vector2 GUIToScreenPoint(Vector2 guiPoint)
        {
            Vector3 p = GUI.matrix.MultiplyPoint3x4(guiPoint + GUIState.ClipOffset);
            return new Vector2(p.x, p.y);
        }

        public static Vector2 ScreenToGUIPoint(Vector2 screenPoint)
        {
            Vector3 p = GUI.matrix.inverse.MultiplyPoint3x4(screenPoint);
            return new Vector2(p.x, p.y) - GUIState.ClipOffset;
        }

        public static Rect GUIToScreenRect(Rect guiRect)
        {
            Vector2 a = GUIToScreenPoint(guiRect.min), b = GUIToScreenPoint(guiRect.max);
            return Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
        }

        public static Rect ScreenToGUIRect(Rect screenRect)
        {
            Vector2 a = ScreenToGUIPoint(screenRect.min), b = ScreenToGUIPoint(screenRect.max);
            return Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
        }

        /// <summary>Tourne le GUI de angle degrés autour d'un point GUI : GUI.matrix = M * T(p) * R * T(-p).</summary>
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Vector3 p = pivotPoint + GUIState.ClipOffset;
            GUI.matrix = GUI.matrix * Matrix4x4.TRS(p, Quaternion.Euler(0f, 0f, angle), Vector3.one) * Matrix4x4.Translate(-p);
        }

        /// <summary>Met le GUI à l'échelle autour d'un point GUI : GUI.matrix = M * T(p) * S * T(-p).</summary>
        public static void ScaleAroundPivot(Vector2 scale, Vector2 pivotPoint)
        {
            Vector3 p = pivotPoint + GUIState.ClipOffset;
            GUI.matrix = GUI.matrix * Matrix4x4.TRS(p, Quaternion.identity, new Vector3(scale.x, scale.y, 1f)) * Matrix4x4.Translate(-p);
        }
    }
}
