// Host stand-in: Unity's UI Toolkit (namespace UnityEngine.UIElements), written from this plug-in's calls for its
// build and runs; not Unity's code. Elements form a real tree that Q/Query search by name and type; callbacks are
// stored and run when an event is sent to an element (trickle-down from the root, then the target, then bubbling up,
// honouring StopPropagation); fields raise ChangeEvent when their value changes; a ListView makes and binds one row per
// item and selects a row on a pointer press. Nothing is drawn and no layout is computed (layout rects stay empty).
// A VisualTreeAsset is built from a callback that fills a container, or parsed from a simple UXML text by FromUxml.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Composite controls (Foldout, ToggleButtonGroup, ListView) place their inner parts with
    /// AddDirect and name an inner element as contentContainer, so Add, Remove, Clear, Children,
    /// childCount and the indexer all work on that inner element, while Q and Query walk the
    /// element's own children and so also find those inner parts. SendEvent runs the callbacks at
    /// once and then calls AfterEvent on the target, which is how a Button turns a ClickEvent into
    /// clicked. A BaseField value setter sends its ChangeEvent through the same SendEvent, so
    /// value-changed callbacks have run before the setter returns. Pointer captures are kept in one
    /// static map that every element in the process shares.
    /// </summary>
    public enum DisplayStyle { Flex, None }
    public enum Position { Relative, Absolute }
    public enum LengthUnit { Pixel, Percent }
    public enum TrickleDown { NoTrickleDown, TrickleDown }
    public enum SelectionType { None, Single, Multiple }

    public struct Length
    {
        public float value { get; set; }
        public LengthUnit unit { get; set; }
        public Length(float value, LengthUnit unit = LengthUnit.Pixel) { this.value = value; this.unit = unit; }
        public override string ToString() => unit == LengthUnit.Percent ? value + "%" : value + "px";
    }
    public struct Translate
    {
        public Length x { get; }
        public Length y { get; }
        public Translate(Length x, Length y) { this.x = x; this.y = y; }
    }
    public struct StyleLength
    {
        public Length value { get; set; }
        public StyleLength(Length v) { value = v; }
        public static implicit operator StyleLength(Length v) => new StyleLength(v);
        public static implicit operator StyleLength(float v) => new StyleLength(new Length(v));
    }
    public struct StyleTranslate
    {
        public Translate value { get; set; }
        public StyleTranslate(Translate v) { value = v; }
        public static implicit operator StyleTranslate(Translate v) => new StyleTranslate(v);
    }
    public struct StyleColor
    {
        public Color value { get; set; }
        public StyleColor(Color v) { value = v; }
        public static implicit operator StyleColor(Color v) => new StyleColor(v);
    }
    public struct StyleFloat
    {
        public float value { get; set; }
        public StyleFloat(float v) { value = v; }
        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
    }
    public struct StyleEnum<T> where T : struct, IConvertible
    {
        public T value { get; set; }
        public StyleEnum(T v) { value = v; }
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
    }

    /// <summary>An element's inline style: each property keeps what is assigned to it.</summary>
    public interface IStyle
    {
        StyleEnum<DisplayStyle> display { get; set; }
        StyleEnum<Position> position { get; set; }
        StyleLength left { get; set; }
        StyleLength top { get; set; }
        StyleTranslate translate { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleFloat flexGrow { get; set; }
        StyleFloat flexShrink { get; set; }
    }
    sealed class InlineStyle : IStyle
    {
        public StyleEnum<DisplayStyle> display { get; set; }
        public StyleEnum<Position> position { get; set; }
        public StyleLength left { get; set; }
        public StyleLength top { get; set; }
        public StyleTranslate translate { get; set; }
        public StyleColor backgroundColor { get; set; }
        public StyleFloat flexGrow { get; set; }
        public StyleFloat flexShrink { get; set; } = 1f;
    }

    // ---- events ----

    public delegate void EventCallback<in TEventType>(TEventType evt);

    public abstract class EventBase
    {
        protected EventBase(bool bubbles, bool needsEnabledTarget) { this.bubbles = bubbles; this.needsEnabledTarget = needsEnabledTarget; }
        public bool bubbles { get; }
        internal bool needsEnabledTarget { get; }
        public VisualElement target { get; set; }
        public VisualElement currentTarget { get; internal set; }
        public bool isPropagationStopped { get; private set; }
        public bool isImmediatePropagationStopped { get; private set; }
        public void StopPropagation() => isPropagationStopped = true;
        public void StopImmediatePropagation() { isPropagationStopped = true; isImmediatePropagationStopped = true; }
    }
    public abstract class EventBase<T> : EventBase where T : EventBase<T>
    {
        protected EventBase(bool bubbles = true, bool needsEnabledTarget = false) : base(bubbles, needsEnabledTarget) { }
    }

    public abstract class PointerEventBase<T> : EventBase<T> where T : PointerEventBase<T>
    {
        protected PointerEventBase(bool bubbles = true) : base(bubbles, true) { }
        public int pointerId { get; set; }
        public int button { get; set; }
        public Vector3 position { get; set; }
        public bool altKey { get; set; }
    }
    public class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    public class PointerMoveEvent : PointerEventBase<PointerMoveEvent> { }
    public class PointerUpEvent : PointerEventBase<PointerUpEvent> { }
    public class ClickEvent : PointerEventBase<ClickEvent> { }
    public class MouseEnterEvent : EventBase<MouseEnterEvent> { public MouseEnterEvent() : base(false, true) { } }
    public class MouseLeaveEvent : EventBase<MouseLeaveEvent> { public MouseLeaveEvent() : base(false, true) { } }
    public class WheelEvent : EventBase<WheelEvent> { public WheelEvent() : base(true, true) { } public Vector3 delta { get; set; } }
    public class FocusInEvent : EventBase<FocusInEvent> { }
    public class FocusOutEvent : EventBase<FocusOutEvent> { }
    public class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public ChangeEvent(T previousValue, T newValue) { this.previousValue = previousValue; this.newValue = newValue; }
        public T previousValue { get; }
        public T newValue { get; }
    }

    // ---- elements ----

    public class VisualElement
    {
        readonly List<VisualElement> kids = new List<VisualElement>();
        readonly List<(Type type, Delegate callback, TrickleDown phase, Action<EventBase> run)> callbacks = new List<(Type, Delegate, TrickleDown, Action<EventBase>)>();
        static readonly Dictionary<int, VisualElement> pointerCaptures = new Dictionary<int, VisualElement>();

        public string name { get; set; }
        public object userData { get; set; }
        public IStyle style { get; } = new InlineStyle();
        public Rect layout => default;
        public VisualElement parent { get; private set; }
        public virtual VisualElement contentContainer => this;

        public bool enabledSelf { get; private set; } = true;
        public bool enabledInHierarchy => enabledSelf && (parent == null || parent.enabledInHierarchy);
        public void SetEnabled(bool value) => enabledSelf = value;

        public int childCount => contentContainer == this ? kids.Count : contentContainer.childCount;
        public VisualElement this[int index] => contentContainer == this ? kids[index] : contentContainer[index];
        public IEnumerable<VisualElement> Children() => contentContainer == this ? kids.ToList() : contentContainer.Children();
        public void Add(VisualElement child) { if (contentContainer == this) AddDirect(child); else contentContainer.Add(child); }
        public void Remove(VisualElement child) { if (contentContainer == this) { if (kids.Remove(child)) child.parent = null; } else contentContainer.Remove(child); }
        public void Clear() { if (contentContainer == this) { foreach (var k in kids) k.parent = null; kids.Clear(); } else contentContainer.Clear(); }
        /// <summary>Adds to this element's own children, bypassing contentContainer (the element's inner parts).</summary>
        internal void AddDirect(VisualElement child)
        {
            child.parent?.kids.Remove(child);
            child.parent = this;
            kids.Add(child);
        }

        IEnumerable<VisualElement> Descendants() { foreach (var k in kids) { yield return k; foreach (var d in k.Descendants()) yield return d; } }
        public T Q<T>(string name = null) where T : VisualElement => Query<T>(name).First();
        public VisualElement Q(string name = null) => Q<VisualElement>(name);
        public UQueryBuilder<T> Query<T>(string name = null) where T : VisualElement =>
            new UQueryBuilder<T>(Descendants().Prepend(this).OfType<T>().Where(e => name == null || e.name == name));
        public T GetFirstAncestorOfType<T>() where T : VisualElement { for (var p = parent; p != null; p = p.parent) if (p is T t) return t; return null; }

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>
        {
            if (!callbacks.Any(c => c.type == typeof(TEventType) && Equals(c.callback, callback) && c.phase == useTrickleDown))
                callbacks.Add((typeof(TEventType), callback, useTrickleDown, e => callback((TEventType)e)));
        }
        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>
            => callbacks.RemoveAll(c => c.type == typeof(TEventType) && Equals(c.callback, callback) && c.phase == useTrickleDown);

        /// <summary>Dispatches the event with this element as target: trickle-down callbacks from the root, the target's
        /// own callbacks, then (if the event bubbles) bubble-phase callbacks up to the root. Pointer-type events sent to a
        /// disabled element are dropped.</summary>
        public void SendEvent(EventBase e)
        {
            // Any element gets its event dispatched here at once, attached or not; Unity's
            // SendEvent does nothing for an element that is not attached to a panel.
            e.target ??= this;
            if (e.needsEnabledTarget && !e.target.enabledInHierarchy) return;
            var path = new List<VisualElement>();
            for (var p = e.target.parent; p != null; p = p.parent) path.Add(p);
            for (int i = path.Count - 1; i >= 0 && !e.isPropagationStopped; i--) path[i].Invoke(e, TrickleDown.TrickleDown);
            if (!e.isPropagationStopped) e.target.Invoke(e, null);
            if (e.bubbles) foreach (var p in path) { if (e.isPropagationStopped) break; p.Invoke(e, TrickleDown.NoTrickleDown); }
            e.currentTarget = null;
            e.target.AfterEvent(e);
        }
        void Invoke(EventBase e, TrickleDown? phase)
        {
            e.currentTarget = this;
            foreach (var c in callbacks.Where(c => c.type == e.GetType() && (phase == null || c.phase == phase)).ToList())
            {
                if (e.isImmediatePropagationStopped) return;
                c.run(e);
            }
        }
        /// <summary>What a control does itself once an event sent to it has been dispatched.</summary>
        internal virtual void AfterEvent(EventBase e) { }

        /// <summary>
        /// Capturing only records the owner here: no capture events are sent, and later pointer
        /// events still go to whatever element they are sent to, whereas Unity sends capture events
        /// and routes the captured pointer's events to the capturing element.
        /// </summary>
        public void CapturePointer(int pointerId) => pointerCaptures[pointerId] = this;
        public bool HasPointerCapture(int pointerId) => pointerCaptures.TryGetValue(pointerId, out var e) && e == this;
        public void ReleasePointer(int pointerId) { if (HasPointerCapture(pointerId)) pointerCaptures.Remove(pointerId); }

        public override string ToString() => GetType().Name + (string.IsNullOrEmpty(name) ? "" : " " + name);
    }

    public struct UQueryBuilder<T> where T : VisualElement
    {
        readonly IEnumerable<T> found;
        internal UQueryBuilder(IEnumerable<T> found) { this.found = found; }
        public T First() => found.FirstOrDefault();
        public List<T> ToList() => found.ToList();
    }

    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T newValue);
    }
    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (!(control is VisualElement element)) return false;
            element.RegisterCallback(callback);
            return true;
        }
    }

    public class TemplateContainer : VisualElement { }

    public class TextElement : VisualElement { public virtual string text { get; set; } = ""; }
    public class Label : TextElement { }
    public class Button : TextElement
    {
        public event Action clicked;
        /// <summary>
        /// clicked fires only after a ClickEvent whose target is the button itself; Unity's button
        /// raises clicked from its Clickable manipulator on a pointer press and release over it,
        /// not from a ClickEvent.
        /// </summary>
        internal override void AfterEvent(EventBase e) { if (e is ClickEvent && enabledInHierarchy) clicked?.Invoke(); }
    }

    /// <summary>A control holding a value: assigning a different value raises a ChangeEvent on the control.</summary>
    public class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType>
    {
        TValueType current;
        public string label { get; set; }
        public virtual TValueType value
        {
            get => current;
            set
            {
                if (EqualityComparer<TValueType>.Default.Equals(current, value)) return;
                var previous = current;
                SetValueWithoutNotify(value);
                SendEvent(new ChangeEvent<TValueType>(previous, value));
            }
        }
        public virtual void SetValueWithoutNotify(TValueType newValue) => current = newValue;
    }

    public class TextField : BaseField<string>
    {
        public TextField() => SetValueWithoutNotify("");
        public bool isPasswordField { get; set; }
        public int cursorIndex { get; set; }
    }
    public class FloatField : BaseField<float> { }
    public class Toggle : BaseField<bool> { public string text { get; set; } }

    /// <summary>The value is one of the choices (or anything assigned); index is its position in the choices, -1 if absent.</summary>
    public class DropdownField : BaseField<string>
    {
        public List<string> choices { get; set; } = new List<string>();
        public int index
        {
            get => choices == null || value == null ? -1 : choices.IndexOf(value);
            set => this.value = choices != null && value >= 0 && value < choices.Count ? choices[value] : null;
        }
    }

    /// <summary>A header toggle and a content container; value is the open state and hides the content when false.</summary>
    public class Foldout : BaseField<bool>
    {
        readonly Toggle toggle = new Toggle { name = "unity-checkmark" };
        readonly VisualElement content = new VisualElement { name = "unity-content" };
        public Foldout() { AddDirect(toggle); AddDirect(content); SetValueWithoutNotify(true); }
        public override VisualElement contentContainer => content;
        public string text { get => toggle.text; set => toggle.text = value; }
        public override void SetValueWithoutNotify(bool newValue)
        {
            base.SetValueWithoutNotify(newValue);
            toggle.SetValueWithoutNotify(newValue);
            content.style.display = newValue ? DisplayStyle.Flex : DisplayStyle.None;
        }
    }

    public struct ToggleButtonGroupState : IEquatable<ToggleButtonGroupState>
    {
        ulong bits;
        public int length { get; }
        public ToggleButtonGroupState(ulong optionsBitMask, int length) { bits = optionsBitMask; this.length = length; }
        public bool this[int index]
        {
            get { Check(index); return (bits & (1UL << index)) != 0; }
            set { Check(index); bits = value ? bits | (1UL << index) : bits & ~(1UL << index); }
        }
        void Check(int index) { if (index < 0 || index >= length) throw new ArgumentOutOfRangeException(nameof(index)); }
        public bool Equals(ToggleButtonGroupState o) => bits == o.bits && length == o.length;
        public override bool Equals(object o) => o is ToggleButtonGroupState s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(bits, length);
    }

    /// <summary>Buttons in a container; a click on one that reaches the group selects that button alone.</summary>
    public class ToggleButtonGroup : BaseField<ToggleButtonGroupState>
    {
        readonly VisualElement buttons = new VisualElement { name = "unity-toggle-button-group__container" };
        public ToggleButtonGroup()
        {
            AddDirect(buttons);
            RegisterCallback<ClickEvent>(OnClick);
        }
        public override VisualElement contentContainer => buttons;
        public override ToggleButtonGroupState value
        {
            get { var v = base.value; return v.length == buttons.childCount ? v : new ToggleButtonGroupState(0, buttons.childCount); }
            set => base.value = value;
        }
        void OnClick(ClickEvent e)
        {
            for (var el = e.target; el != null && el != this; el = el.parent)
            {
                if (el.parent != buttons) continue;
                var state = new ToggleButtonGroupState(0, buttons.childCount);
                state[buttons.Children().ToList().IndexOf(el)] = true;
                value = state;
                return;
            }
        }
    }

    /// <summary>A scroll bar: value is kept between lowValue and highValue; its thumb is the child named "unity-dragger".</summary>
    public class Scroller : VisualElement
    {
        float current;
        public Scroller() { AddDirect(new VisualElement { name = "unity-dragger" }); }
        public float lowValue { get; set; }
        public float highValue { get; set; }
        public float value { get => current; set => current = Mathf.Clamp(value, Mathf.Min(lowValue, highValue), Mathf.Max(lowValue, highValue)); }
    }

    /// <summary>Makes and binds one row per item of itemsSource (no virtualisation). A pointer press on a row selects it.</summary>
    public class ListView : VisualElement
    {
        readonly VisualElement rows = new VisualElement { name = "unity-content-container" };
        readonly List<int> selection = new List<int>();
        IList source;

        public ListView()
        {
            AddDirect(rows);
            AddDirect(new Scroller { name = "unity-vertical-scroller" });
            RegisterCallback<PointerDownEvent>(OnPointerDown);
        }
        public override VisualElement contentContainer => rows;
        public SelectionType selectionType { get; set; } = SelectionType.Single;
        public Func<VisualElement> makeItem { get; set; }
        public Action<VisualElement, int> bindItem { get; set; }
        public IList itemsSource { get => source; set { source = value; selection.Clear(); Rebuild(); } }
        public event Action<IEnumerable<object>> selectionChanged;

        public int selectedIndex
        {
            get => selection.Count > 0 ? selection[0] : -1;
            set => SetSelection(value < 0 ? new int[0] : new[] { value }, true);
        }
        public void SetSelectionWithoutNotify(IEnumerable<int> indices) => SetSelection(indices, false);
        void SetSelection(IEnumerable<int> indices, bool notify)
        {
            var valid = indices.Where(i => source != null && i >= 0 && i < source.Count).Distinct().ToList();
            if (selectionType == SelectionType.None) valid.Clear();
            else if (selectionType == SelectionType.Single && valid.Count > 1) valid = valid.Take(1).ToList();
            if (valid.SequenceEqual(selection)) return;
            selection.Clear();
            selection.AddRange(valid);
            if (notify) selectionChanged?.Invoke(selection.Select(i => source[i]).ToList());
        }

        public void Rebuild()
        {
            rows.Clear();
            if (source == null || makeItem == null) return;
            for (int i = 0; i < source.Count; i++) rows.Add(makeItem());
            RefreshItems();
        }
        public void RefreshItems()
        {
            if (source == null || makeItem == null) return;
            if (rows.childCount != source.Count) { Rebuild(); return; }
            for (int i = 0; i < source.Count; i++) RefreshItem(i);
        }
        public void RefreshItem(int index) { if (bindItem != null && index >= 0 && index < rows.childCount) bindItem(rows[index], index); }

        void OnPointerDown(PointerDownEvent e)
        {
            for (var el = e.target; el != null && el != this; el = el.parent)
                if (el.parent == rows) { selectedIndex = rows.Children().ToList().IndexOf(el); return; }
        }
    }

    // ---- assets and document ----

    public class ThemeStyleSheet : Object { }
    public class PanelSettings : Object { public ThemeStyleSheet themeStyleSheet { get; set; } }

    /// <summary>A layout template: each Instantiate builds a fresh tree by running the build callback on a new container.</summary>
    public class VisualTreeAsset : Object
    {
        readonly Action<VisualElement> build;
        public VisualTreeAsset(Action<VisualElement> build) { this.build = build; }
        public TemplateContainer Instantiate() => CloneTree();
        public TemplateContainer CloneTree() { var root = new TemplateContainer(); CloneInto(root); return root; }
        internal void CloneInto(VisualElement target) => build?.Invoke(target);

        static readonly Dictionary<string, Func<VisualElement>> uxmlTypes = new Dictionary<string, Func<VisualElement>>
        {
            ["VisualElement"] = () => new VisualElement(), ["TemplateContainer"] = () => new TemplateContainer(),
            ["Label"] = () => new Label(), ["Button"] = () => new Button(), ["TextField"] = () => new TextField(),
            ["FloatField"] = () => new FloatField(), ["Toggle"] = () => new Toggle(), ["DropdownField"] = () => new DropdownField(),
            ["Foldout"] = () => new Foldout(), ["ToggleButtonGroup"] = () => new ToggleButtonGroup(), ["ListView"] = () => new ListView(),
            ["Scroller"] = () => new Scroller(),
        };

        /// <summary>Reads a UXML document: every element under the root becomes the control of its local name (unknown
        /// ones a plain VisualElement; Style and Template elements are skipped), with the attributes name, text, label,
        /// value (text, float or bool fields), choices (comma-separated) and index applied.</summary>
        public static VisualTreeAsset FromUxml(string xml)
        {
            var doc = XDocument.Parse(xml);
            return new VisualTreeAsset(target => { foreach (var x in doc.Root.Elements()) Build(x, target); });
        }
        static void Build(XElement x, VisualElement into)
        {
            var kind = x.Name.LocalName;
            if (kind == "Style" || kind == "Template") return;
            var e = uxmlTypes.TryGetValue(kind, out var make) ? make() : new VisualElement();
            string A(string n) => x.Attribute(n)?.Value;
            if (A("name") != null) e.name = A("name");
            if (A("text") != null) { if (e is TextElement t) t.text = A("text"); else if (e is Toggle tg) tg.text = A("text"); else if (e is Foldout f) f.text = A("text"); }
            SetLabel(e, A("label"));
            if (e is DropdownField d)
            {
                if (A("choices") != null) d.choices = A("choices").Split(',').Select(s => s.Trim()).ToList();
                if (int.TryParse(A("index"), out var i)) d.index = i;
            }
            if (A("value") != null)
            {
                if (e is TextField tf) tf.SetValueWithoutNotify(A("value"));
                else if (e is DropdownField dd) dd.SetValueWithoutNotify(A("value"));
                else if (e is FloatField ff && float.TryParse(A("value"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var fv)) ff.SetValueWithoutNotify(fv);
                else if (e is BaseField<bool> bf && bool.TryParse(A("value"), out var bv)) bf.SetValueWithoutNotify(bv);
            }
            into.Add(e);
            foreach (var child in x.Elements()) Build(child, e);
        }
        static void SetLabel(VisualElement e, string label)
        {
            if (label == null) return;
            switch (e) { case BaseField<string> s: s.label = label; break; case BaseField<float> f: f.label = label; break; case BaseField<bool> b: b.label = label; break; }
        }
    }

    /// <summary>Holds the root element; assigning a visualTreeAsset rebuilds the root's content from it.</summary>
    public class UIDocument : MonoBehaviour
    {
        VisualTreeAsset tree;
        readonly TemplateContainer root = new TemplateContainer();
        public PanelSettings panelSettings { get; set; }
        public float sortingOrder { get; set; }
        /// <summary>
        /// The root exists from construction and does not depend on the component being enabled; in
        /// Unity rootVisualElement is null until the document is enabled and has a panel.
        /// </summary>
        public VisualElement rootVisualElement => root;
        public VisualTreeAsset visualTreeAsset
        {
            get => tree;
            set { tree = value; root.Clear(); tree?.CloneInto(root); }
        }
    }
}
