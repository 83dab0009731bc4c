// Stand-in for UnityEngine.UIElements' controls, events, manipulators and scheduler interfaces (the real
// engine cannot be had here): TextElement, Label, Button, Image, ScrollView, Clickable, pointer events.
using System;

namespace UnityEngine.UIElements
{
    public class TextElement : VisualElement
    {
        public virtual string text { get; set; } = string.Empty;
    }

    public class Label : TextElement
    {
        public Label() : this(string.Empty) { }
        public Label(string text) { this.text = text; }
    }

    public class Button : TextElement
    {
        readonly Clickable m_Clickable = new Clickable(null);

        /// <summary>
        /// Unlike Unity, whose Button constructor adds the unity-button and unity-text-element USS
        /// classes, this one adds no class, so ClassListContains is false for both.
        /// </summary>
        public Button() { this.AddManipulator(m_Clickable); }

        public event Action clicked
        {
            add => m_Clickable.clicked += value;
            remove => m_Clickable.clicked -= value;
        }
    }

    public class Image : VisualElement
    {
        public Texture image { get; set; }
    }

    public enum ScrollViewMode { Vertical, Horizontal, VerticalAndHorizontal }
    public enum ScrollerVisibility { Auto, AlwaysVisible, Hidden }
    public enum PickingMode { Position, Ignore }

    public class ScrollView : VisualElement
    {
        readonly VisualElement m_Content = new VisualElement { name = "unity-content-container" };

        public ScrollView() : this(ScrollViewMode.Vertical) { }

        public ScrollView(ScrollViewMode scrollViewMode)
        {
            mode = scrollViewMode;
            HierarchyInsert(0, m_Content);
        }

        public ScrollViewMode mode { get; set; }
        public override VisualElement contentContainer => m_Content;
        public Vector2 scrollOffset { get; set; }
        public ScrollerVisibility horizontalScrollerVisibility { get; set; }
        public ScrollerVisibility verticalScrollerVisibility { get; set; }
    }

    public interface IManipulator
    {
        VisualElement target { get; set; }
    }

    /// <summary>Calls its handlers when its target is clicked (here: through VisualElement.SimulateClick).</summary>
    public class Clickable : IManipulator
    {
        VisualElement m_Target;

        public Clickable(Action handler) { clicked = handler; }

        public event Action clicked;

        public VisualElement target
        {
            get => m_Target;
            set
            {
                m_Target?.m_Clickables.Remove(this);
                m_Target = value;
                m_Target?.m_Clickables.Add(this);
            }
        }

        internal bool HasHandlers => clicked != null;
        internal void Invoke() => clicked?.Invoke();
    }

    public abstract class EventBase { }
    public class PointerEnterEvent : EventBase { }
    public class PointerMoveEvent : EventBase { }
    public delegate void EventCallback<in TEventType>(TEventType evt);

    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action timerUpdateEvent);
    }

    public interface IVisualElementScheduledItem
    {
        /// <summary>Repeats the item every intervalMs after its first run (0: every panel tick).</summary>
        IVisualElementScheduledItem Every(long intervalMs);
        /// <summary>Cancels any pending run and runs the item delayMs from now.</summary>
        void ExecuteLater(long delayMs);
        void Pause();
    }
}
