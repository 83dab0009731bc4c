// Stand-in for UnityEngine.UIElements' element tree (the real engine cannot be had here): VisualElement with
// children, classes, inline style, enabled state, event callbacks, manipulators and a scheduler. No layout
// pass and no renderer: layout and worldBound stay empty. Stand-in extras for the host: SimulateClick and
// SimulateHover.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public interface IPanel
    {
        VisualElement visualTree { get; }
    }

    public class VisualElement
    {
        readonly List<VisualElement> m_Children = new List<VisualElement>();
        readonly List<string> m_Classes = new List<string>();
        readonly List<(Type type, Action<EventBase> call)> m_Callbacks = new List<(Type, Action<EventBase>)>();
        internal readonly List<Clickable> m_Clickables = new List<Clickable>();
        VisualElement m_Parent;
        internal Panel m_OwnerPanel;
        Scheduler m_Scheduler;

        public string name { get; set; }
        public IStyle style { get; } = new InlineStyle();
        /// <summary>
        /// Only stored here: SimulateClick never reads it, while in Unity Ignore lets pointer
        /// events pass through the element.
        /// </summary>
        public PickingMode pickingMode { get; set; }
        public Rect layout { get; }
        public Rect worldBound { get; }

        /// <summary>The hierarchy parent (for ScrollView content, its content container).</summary>
        public VisualElement parent => m_Parent;

        /// <summary>Non-null exactly while this element sits under a panel's visualTree.</summary>
        public IPanel panel
        {
            get
            {
                var e = this;
                while (e.m_Parent != null) e = e.m_Parent;
                return e.m_OwnerPanel;
            }
        }

        /// <summary>Where Add, Insert, IndexOf, Clear and childCount act.</summary>
        public virtual VisualElement contentContainer => this;

        public int childCount => contentContainer == this ? m_Children.Count : contentContainer.childCount;

        public void Add(VisualElement child)
        {
            var c = contentContainer;
            if (c != this) { c.Add(child); return; }
            HierarchyInsert(m_Children.Count, child);
        }

        public void Insert(int index, VisualElement element)
        {
            var c = contentContainer;
            if (c != this) { c.Insert(index, element); return; }
            HierarchyInsert(index, element);
        }

        public int IndexOf(VisualElement element)
        {
            var c = contentContainer;
            return c != this ? c.IndexOf(element) : m_Children.IndexOf(element);
        }

        public void Clear()
        {
            var c = contentContainer;
            if (c != this) { c.Clear(); return; }
            foreach (var child in m_Children) child.m_Parent = null;
            m_Children.Clear();
        }

        public void RemoveFromHierarchy()
        {
            m_Parent?.m_Children.Remove(this);
            m_Parent = null;
        }

        /// <summary>True when child is a descendant of this element.</summary>
        public bool Contains(VisualElement child)
        {
            for (var e = child?.m_Parent; e != null; e = e.m_Parent)
                if (e == this) return true;
            return false;
        }

        internal void HierarchyInsert(int index, VisualElement child)
        {
            if (child == null) throw new ArgumentException("Cannot add null child");
            if (child == this || child.Contains(this)) throw new InvalidOperationException("Cannot add an element to itself or its descendant");
            child.RemoveFromHierarchy();
            m_Children.Insert(Math.Min(index, m_Children.Count), child);
            child.m_Parent = this;
        }

        internal IReadOnlyList<VisualElement> hierarchyChildren => m_Children;

        public void AddToClassList(string className)
        {
            if (!m_Classes.Contains(className)) m_Classes.Add(className);
        }

        public void RemoveFromClassList(string className) => m_Classes.Remove(className);
        public bool ClassListContains(string cls) => m_Classes.Contains(cls);
        public IEnumerable<string> GetClasses() => m_Classes.ToArray();

        public bool enabledSelf { get; private set; } = true;
        public bool enabledInHierarchy => enabledSelf && (m_Parent == null || m_Parent.enabledInHierarchy);
        public void SetEnabled(bool value) => enabledSelf = value;

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback) where TEventType : EventBase
        {
            // Every call adds an entry, so registering the same callback twice runs it twice per
            // event, whereas Unity ignores a repeated registration of the same callback for the
            // same phase.
            m_Callbacks.Add((typeof(TEventType), e => callback((TEventType)e)));
        }

        void Dispatch(EventBase evt)
        {
            foreach (var (type, call) in m_Callbacks.ToArray())
                if (type.IsInstanceOfType(evt)) call(evt);
        }

        public IVisualElementScheduler schedule => m_Scheduler ??= new Scheduler(this);

        /// <summary>
        /// Stand-in extra: clicks as a real pointer click would. The first element from this one up to the root
        /// that has click handlers (a Button's clicked, a Clickable) is clicked, unless it is disabled.
        /// </summary>
        public void SimulateClick()
        {
            for (var e = this; e != null; e = e.m_Parent)
            {
                var handlers = e.m_Clickables.FindAll(c => c.HasHandlers);
                if (handlers.Count == 0) continue;
                if (!e.enabledInHierarchy) return;
                foreach (var c in handlers) c.Invoke();
                return;
            }
        }

        /// <summary>
        /// Stand-in extra: the pointer moves onto this element: a PointerEnterEvent, then a PointerMoveEvent,
        /// reach it and each ancestor.
        /// </summary>
        public void SimulateHover()
        {
            var path = new List<VisualElement>();
            for (var e = this; e != null; e = e.m_Parent) path.Add(e);
            foreach (var e in path) e.Dispatch(new PointerEnterEvent());
            foreach (var e in path) e.Dispatch(new PointerMoveEvent());
        }

        // ---------- scheduler ----------

        static readonly List<ScheduledItem> s_Scheduled = new List<ScheduledItem>();

        static long NowMs => (long)(Time.unscaledTime * 1000.0);

        /// <summary>Runs the due items whose element is attached to the given panel.</summary>
        internal static void RunScheduled(Panel panel)
        {
            var now = NowMs;
            foreach (var item in s_Scheduled.ToArray())
            {
                if (!item.active || item.due > now || item.element.panel != panel) continue;
                if (item.interval < 0) item.Pause();
                else item.due = now + item.interval;
                try { item.action(); }
                catch (Exception ex) { Console.Error.WriteLine(ex); }
            }
        }

        sealed class Scheduler : IVisualElementScheduler
        {
            readonly VisualElement m_Element;
            public Scheduler(VisualElement element) { m_Element = element; }

            public IVisualElementScheduledItem Execute(Action timerUpdateEvent)
            {
                var item = new ScheduledItem { element = m_Element, action = timerUpdateEvent };
                item.ExecuteLater(0);
                return item;
            }
        }

        sealed class ScheduledItem : IVisualElementScheduledItem
        {
            public VisualElement element;
            public Action action;
            public long due, interval = -1;
            public bool active;

            public IVisualElementScheduledItem Every(long intervalMs)
            {
                interval = Math.Max(0, intervalMs);
                return this;
            }

            public void ExecuteLater(long delayMs)
            {
                due = NowMs + delayMs;
                if (active) return;
                active = true;
                s_Scheduled.Add(this);
            }

            public void Pause()
            {
                if (!active) return;
                active = false;
                s_Scheduled.Remove(this);
            }
        }

        sealed class InlineStyle : IStyle
        {
            public StyleLength width { get; set; }
            public StyleLength height { get; set; }
            public StyleLength left { get; set; }
            public StyleLength top { get; set; }
            public StyleLength right { get; set; }
            public StyleLength bottom { get; set; }
            public StyleLength marginLeft { get; set; }
            public StyleLength marginRight { get; set; }
            public StyleLength marginTop { get; set; }
            public StyleLength marginBottom { get; set; }
            public StyleLength paddingLeft { get; set; }
            public StyleLength paddingRight { get; set; }
            public StyleLength paddingTop { get; set; }
            public StyleLength paddingBottom { get; set; }
            public StyleLength minWidth { get; set; }
            public StyleLength minHeight { get; set; }
            public StyleLength fontSize { get; set; }
            public StyleFloat flexGrow { get; set; }
            public StyleFloat flexShrink { get; set; }
            public StyleFloat opacity { get; set; }
            public StyleFloat borderLeftWidth { get; set; }
            public StyleFloat borderRightWidth { get; set; }
            public StyleFloat borderTopWidth { get; set; }
            public StyleFloat borderBottomWidth { get; set; }
            public StyleColor backgroundColor { get; set; }
            public StyleColor color { get; set; }
            public StyleColor borderLeftColor { get; set; }
            public StyleColor borderRightColor { get; set; }
            public StyleColor borderTopColor { get; set; }
            public StyleColor borderBottomColor { get; set; }
            public StyleEnum<Position> position { get; set; }
            public StyleEnum<Align> alignItems { get; set; }
            public StyleEnum<Align> alignSelf { get; set; }
            public StyleEnum<Justify> justifyContent { get; set; }
            public StyleEnum<FlexDirection> flexDirection { get; set; }
            public StyleEnum<Wrap> flexWrap { get; set; }
            public StyleEnum<DisplayStyle> display { get; set; }
            public StyleEnum<WhiteSpace> whiteSpace { get; set; }
            public StyleEnum<Overflow> overflow { get; set; }
            public StyleEnum<TextOverflow> textOverflow { get; set; }
            public StyleEnum<TextAnchor> unityTextAlign { get; set; }
            public StyleBackground backgroundImage { get; set; }
            public StyleBackgroundSize backgroundSize { get; set; }
        }
    }

    public static class UQueryExtensions
    {
        /// <summary>The first element of type T (subtypes match), and of that name if one is given, depth-first from e itself.</summary>
        public static T Q<T>(this VisualElement e, string name = null) where T : VisualElement
        {
            if (e is T t && (name == null || e.name == name)) return t;
            foreach (var child in e.hierarchyChildren)
            {
                var found = child.Q<T>(name);
                if (found != null) return found;
            }
            return null;
        }
    }

    public static class VisualElementExtensions
    {
        public static void AddManipulator(this VisualElement ele, IManipulator manipulator)
        {
            if (manipulator != null) manipulator.target = ele;
        }
    }
}
