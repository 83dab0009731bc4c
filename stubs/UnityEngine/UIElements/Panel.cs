// Stand-in for a UnityEngine.UIElements panel (the real engine cannot be had here). Panel itself is a stand-in
// extra: the host creates Panel.Main, and each panel runs its elements' scheduled items once a frame from
// EngineLoop.AfterUpdate. Visible and FindVisible let the host print and pick what is on screen.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public class Panel : IPanel
    {
        /// <summary>The panel the game's menu is put on.</summary>
        public static Panel Main { get; set; }

        public VisualElement visualTree { get; }

        public Panel()
        {
            visualTree = new VisualElement { name = "rootVisualContainer", m_OwnerPanel = this };
            EngineLoop.AfterUpdate += () => VisualElement.RunScheduled(this);
        }

        /// <summary>Depth-first, the displayed elements with their depth below visualTree (display None hides a subtree).</summary>
        IEnumerable<(int depth, VisualElement el)> Walk()
        {
            var stack = new Stack<(int, VisualElement)>();
            stack.Push((0, visualTree));
            while (stack.Count > 0)
            {
                var (depth, el) = stack.Pop();
                if (el.style.display.value == DisplayStyle.None) continue;
                yield return (depth, el);
                var children = el.hierarchyChildren;
                for (var i = children.Count - 1; i >= 0; i--) stack.Push((depth + 1, children[i]));
            }
        }

        /// <summary>Stand-in extra: each displayed text element with a non-empty text, in tree order.</summary>
        public IEnumerable<(int depth, VisualElement el, string text)> Visible()
        {
            foreach (var (depth, el) in Walk())
                if (el is TextElement t && !string.IsNullOrEmpty(t.text)) yield return (depth, el, t.text);
        }

        /// <summary>Stand-in extra: the first displayed element whose name or text is nameOrText (case ignored).</summary>
        public VisualElement FindVisible(string nameOrText)
        {
            foreach (var (_, el) in Walk())
                if (string.Equals(el.name, nameOrText, StringComparison.OrdinalIgnoreCase)
                    || el is TextElement t && string.Equals(t.text, nameOrText, StringComparison.OrdinalIgnoreCase))
                    return el;
            return null;
        }
    }
}
