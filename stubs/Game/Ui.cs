// Stand-in for the game's own UI and input helpers (the game cannot be had here): the title menu
// (MainMenuController), the radar, MetaUi/MenuStyles/SlabFrame styling as plain elements and colours, the
// controller input (In) and pad navigation (PadNav), and Sfx. No art, fonts or audio: glyphs are null and
// Sfx.Play does nothing. In.PressPad and In.SetStick are stand-in extras for the host.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace RalveVan.UI
{
    /// <summary>The title menu: a column of items, one lit at a time; NEW GAME starts the first contract.</summary>
    public class MainMenuController : MonoBehaviour
    {
        private class Item
        {
            public readonly Button button;
            public readonly SlabFrame slab;

            public Item(Button button, SlabFrame slab)
            {
                this.button = button;
                this.slab = slab;
            }
        }

        public VisualElement Root;
        private readonly List<Item> _items = new List<Item>();

        private void Start() => BuildUI();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void BuildUI()
        {
            Root = new VisualElement { name = "MainMenu" };
            var wall = new VisualElement { name = "MenuWall" };
            wall.style.flexDirection = FlexDirection.Column;
            Root.Add(wall);
            AddItem(wall, "NewGameBtn", "NEW GAME", () =>
            {
                var first = StructureCatalog.I.Contracts.Count > 0 ? StructureCatalog.I.Contracts[0] : null;
                GetComponent<MainMenuBoot>()?.StartContract(first, false);
            });
            AddItem(wall, "SettingsBtn", "SETTINGS", null);
            Panel.Main?.visualTree.Add(Root);
            SelectItem(_items[0].button);
        }

        private void AddItem(VisualElement wall, string name, string text, System.Action click)
        {
            var button = new Button { name = name, text = text };
            button.AddToClassList("menu-item");
            button.style.height = 72f;
            button.style.marginBottom = 8f;
            var slab = new SlabFrame { Notch = 20f, Stroke = 3f, StrokeColor = MetaUi.Orange, FillColor = MetaUi.Hex(0x38234A) };
            slab.Behind(button);
            if (click != null) button.clicked += click;
            button.RegisterCallback<PointerEnterEvent>(_ => SelectItem(button));
            _items.Add(new Item(button, slab));
            wall.Add(button);
        }

        /// <summary>Lights the item of button ("menu-item--on", its slab shown) and unlights the rest.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SelectItem(Button button)
        {
            foreach (var item in _items)
            {
                bool on = item.button == button;
                if (on) item.button.AddToClassList("menu-item--on");
                else item.button.RemoveFromClassList("menu-item--on");
                item.slab.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
            }
        }

        private void OnDestroy() => Root?.RemoveFromHierarchy();
    }

    /// <summary>The mining scene's radar: the tiles it shows as destroyed.</summary>
    public class RadarController
    {
        private readonly HashSet<Vector2Int> _destroyed = new HashSet<Vector2Int>();

        public int DestroyedCount => _destroyed.Count;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTileDestroyed(int q, int r) => _destroyed.Add(new Vector2Int(q, r));
    }

    public static class MetaUi
    {
        public enum Face { UI, Mono, Display }

        public static readonly Color Orange = Hex(0xF4A438), OrangeTxt = Hex(0xFFB65C), Green = Hex(0x5BD16A), TealLt = Hex(0x7FE3D8);

        public static Color Hex(int rgb) => new Color((rgb >> 16 & 0xFF) / 255f, (rgb >> 8 & 0xFF) / 255f, (rgb & 0xFF) / 255f, 1f);

        /// <summary>A label in the given face (a class "meta-ui", "meta-mono" or "meta-display"), size and colour.</summary>
        public static Label Text(string text, Face face, float size, Color color, float spacing = 0f, bool wrap = false)
        {
            var label = new Label(text);
            label.AddToClassList("meta-" + face.ToString().ToLowerInvariant());
            label.style.fontSize = size;
            label.style.color = color;
            if (wrap) label.style.whiteSpace = WhiteSpace.Normal;
            return label;
        }

        /// <summary>Puts a SlabFrame behind el's content.</summary>
        public static void Slab(VisualElement el, Color c, bool outline, float notch, float stroke)
        {
            var slab = new SlabFrame { Notch = notch, Stroke = stroke };
            PaintSlab(slab, c, outline, 1f);
            slab.Behind(el);
        }

        public static void PaintSlab(SlabFrame s, Color c, bool outline, float strength)
        {
            s.StrokeColor = new Color(c.r, c.g, c.b, c.a * strength);
            s.FillColor = outline ? Color.clear : new Color(c.r, c.g, c.b, 0.15f * strength);
        }

        public static void AccentScroll(ScrollView s, Color track, Color thumb, Color thumbHot)
        {
            s.AddToClassList("accent-scroll");
            s.style.borderLeftColor = track;
            s.style.borderRightColor = thumb;
        }
    }

    public static class MenuStyles
    {
        public static readonly Color Dim = MetaUi.Hex(0x8A8A99), Dim2 = MetaUi.Hex(0x5A5A66), Light = MetaUi.Hex(0xE8E8F0), Crimson = MetaUi.Hex(0xE0414B);
    }

    /// <summary>The notched slab drawn behind menu items and panels; its colours are kept as its style.</summary>
    public class SlabFrame : VisualElement
    {
        public float Notch { get; set; }
        public float Stroke { get; set; }
        public Color StrokeColor { get => style.borderLeftColor.value; set => style.borderLeftColor = style.borderRightColor = style.borderTopColor = style.borderBottomColor = value; }
        public Color FillColor { get => style.backgroundColor.value; set => style.backgroundColor = value; }
        public Color TintColor { get; set; }

        public SlabFrame()
        {
            pickingMode = PickingMode.Ignore;
            style.position = Position.Absolute;
            style.left = style.top = style.right = style.bottom = 0f;
        }

        /// <summary>Puts the slab inside target, behind target's content.</summary>
        public void Behind(VisualElement target) => target.Insert(0, this);
    }

    public static class ConsoleBlur
    {
        /// <summary>Puts a dimmed full-size backdrop behind el's content.</summary>
        public static void Behind(VisualElement el)
        {
            var blur = new VisualElement { name = "console-blur", pickingMode = PickingMode.Ignore };
            blur.style.position = Position.Absolute;
            blur.style.left = blur.style.top = blur.style.right = blur.style.bottom = 0f;
            blur.style.backgroundColor = new Color(0f, 0f, 0f, 0.4f);
            el.Insert(0, blur);
        }
    }

    public static class StructureSilhouette
    {
        /// <summary>A square placeholder thumbnail in the colour of the structure's outer layer.</summary>
        public static VisualElement ThumbLazy(StructureDef def, float size)
        {
            if (def == null) return null;
            var thumb = new VisualElement { name = "thumb-" + def.id, pickingMode = PickingMode.Ignore };
            thumb.style.width = thumb.style.height = size;
            thumb.style.backgroundColor = LayerColour(def.bands != null && def.bands.Length > 0 ? def.bands[0].layer : StructureDef.Layer.Crust);
            return thumb;
        }

        public static Color LayerColour(StructureDef.Layer layer) => layer switch
        {
            StructureDef.Layer.Crust => MetaUi.Hex(0xB08A5A),
            StructureDef.Layer.Mantle => MetaUi.Hex(0xD0603A),
            _ => MetaUi.Hex(0xF2D15C),
        };
    }

    /// <summary>Controller and keyboard reads. Pad presses are latched per frame by a kept pump behaviour.</summary>
    public static class In
    {
        private static readonly HashSet<string> _pending = new HashSet<string>(), _down = new HashSet<string>();
        private static int _frame = -1;
        private static Vector2 _stick;
        private static Pump _pump;

        /// <summary>True once a pad has been used.</summary>
        public static bool PadLatched { get; private set; }
        public static bool PadLBDown => Down("lb");
        public static bool PadRBDown => Down("rb");
        internal static bool PadADown => Down("a");
        internal static bool PadBDown => Down("b");
        public static Vector2 PadRightStick => _stick;

        /// <summary>True on the frame the key is pressed (KeyCode read through Keyboard.current).</summary>
        public static bool KeyDown(KeyCode code)
        {
            string name = code == KeyCode.Return ? "Enter" : code.ToString().Replace("Alpha", "Digit");
            return System.Enum.TryParse(name, out Key key) && key != Key.None && Keyboard.current[key].wasPressedThisFrame;
        }

        /// <summary>Stand-in extra: pad button lb, rb, a or b reads as pressed during the next frame only.</summary>
        public static void PressPad(string button)
        {
            Sync();
            _pending.Add(button.ToLowerInvariant());
            PadLatched = true;
        }

        /// <summary>Stand-in extra: holds the right stick at (x, y) until set again.</summary>
        public static void SetStick(float x, float y)
        {
            Sync();
            _stick = new Vector2(x, y);
            if (Mathf.Abs(x) > 0.2f || Mathf.Abs(y) > 0.2f) PadLatched = true;
        }

        private static bool Down(string button)
        {
            Sync();
            return _down.Contains(button);
        }

        /// <summary>Once a frame: the presses made since the last frame become this frame's.</summary>
        private static void Sync()
        {
            if (_pump == null)
            {
                var go = new GameObject("GameInput");
                Object.DontDestroyOnLoad(go);
                _pump = go.AddComponent<Pump>();
            }
            if (_frame == Time.frameCount) return;
            _frame = Time.frameCount;
            _down.Clear();
            _down.UnionWith(_pending);
            _pending.Clear();
        }

        private sealed class Pump : MonoBehaviour
        {
            private void Update()
            {
                Sync();
                PadNav.Tick();
            }
        }
    }

    /// <summary>Pad navigation: the focused element, A to submit it, B to back out of the open modal.</summary>
    public static class PadNav
    {
        private sealed class Binding
        {
            public System.Action Submit, Focus;
        }

        private static readonly ConditionalWeakTable<VisualElement, Binding> _bindings = new ConditionalWeakTable<VisualElement, Binding>();
        private static readonly List<(VisualElement modal, System.Action back)> _modals = new List<(VisualElement, System.Action)>();
        private static readonly List<System.WeakReference<VisualElement>> _padOnly = new List<System.WeakReference<VisualElement>>();
        private static VisualElement _focus;

        public static bool Active => In.PadLatched;

        public static void Register(VisualElement el, System.Action submit, System.Action onFocus) =>
            _bindings.AddOrUpdate(el, new Binding { Submit = submit, Focus = onFocus });

        /// <summary>Moves the focus (class "pad-focus") to el and runs its focus action.</summary>
        public static void FocusOn(VisualElement el)
        {
            _focus?.RemoveFromClassList("pad-focus");
            _focus = el;
            el?.AddToClassList("pad-focus");
            if (el != null && _bindings.TryGetValue(el, out var b)) b.Focus?.Invoke();
        }

        public static void SetModalBack(VisualElement modal, System.Action back) => _modals.Add((modal, back));

        /// <summary>el shows only once a pad is in use.</summary>
        public static void PadOnly(VisualElement el)
        {
            if (Active) return;
            el.style.display = DisplayStyle.None;
            _padOnly.Add(new System.WeakReference<VisualElement>(el));
        }

        /// <summary>No glyph art here.</summary>
        public static Texture Glyph(string name) => null;

        internal static void Tick()
        {
            if (Active && _padOnly.Count > 0)
            {
                foreach (var w in _padOnly) if (w.TryGetTarget(out var el)) el.style.display = DisplayStyle.Flex;
                _padOnly.Clear();
            }
            _modals.RemoveAll(m => m.modal.panel == null);
            if (In.PadADown && _focus != null && _focus.panel != null && _bindings.TryGetValue(_focus, out var b))
                b.Submit?.Invoke();
            if (In.PadBDown && _modals.Count > 0)
                _modals[_modals.Count - 1].back?.Invoke();
        }
    }
}

namespace RalveVan.Audio
{
    /// <summary>Sound effects; there is no audio device here, so Play does nothing.</summary>
    public static class Sfx
    {
        public static void Play(string id, float delay) { }
    }
}
