using System.Reflection;
using RalveVan.Audio;
using RalveVan.UI;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UIElements;

namespace RalveVan.Coop;

/// <summary>
/// Adds a MULTIPLAYER item to the main-menu wall. It is styled like NEW GAME
/// (or SETTINGS, if NEW GAME is missing), registered as a menu item and
/// inserted just above that item once BuildUI has run.
/// </summary>
[HarmonyPatch(typeof(MainMenuController), "BuildUI")]
internal static class MainMenuBuildUiPatch
{
    /// <summary>
    /// The name also marks an existing injection.
    /// </summary>
    const string ButtonName = "MultiplayerBtn";

    /// <summary>The last menu root we were handed.</summary>
    internal static VisualElement LastMenuRoot;

    /// <summary>
    /// Runs after BuildUI. Any exception is logged and swallowed, so the stock menu still works.
    /// </summary>
    static void Postfix(MainMenuController __instance)
    {
        try { Inject(__instance); }
        catch (System.Exception ex) { CoopPlugin.Log.LogError("[menu] multiplayer button injection failed: " + ex); }
    }

    static void Inject(MainMenuController menu)
    {
        var root = menu.Root;
        if (root == null) return;
        LastMenuRoot = root;
        // If BuildUI runs again on a root that already has the button, nothing is added twice.
        if (root.Q<Button>(ButtonName) != null) return;

        var newGame = root.Q<Button>("NewGameBtn");
        var settings = root.Q<Button>("SettingsBtn");
        var template = newGame ?? settings;
        // With no template or parent, the menu is left without the entry.
        if (template == null || template.parent == null) return;

        // The text stays empty because the labels below carry the content.
        var btn = new Button { name = ButtonName, text = "" };

        // Same classes as its neighbours, so the stock hover/press treatment applies.
        foreach (var cls in template.GetClasses()) btn.AddToClassList(cls);

        // Size it exactly like them — otherwise flex-grow stretches this one row tall.
        btn.style.width = template.style.width;
        // Only inline values on the template are copied; stylesheet rules reach the button through
        // the copied classes.
        btn.style.height = template.style.height;
        btn.style.marginLeft = template.style.marginLeft;
        btn.style.marginRight = template.style.marginRight;
        btn.style.marginTop = template.style.marginTop;
        btn.style.marginBottom = template.style.marginBottom;
        btn.style.alignSelf = template.style.alignSelf;
        btn.style.flexGrow = template.style.flexGrow;

        btn.RemoveFromClassList("menu-item--on");     // ours must never start lit
        btn.AddToClassList("menu-item");
        btn.AddToClassList("sfx-owns-hover");

        // The subtitle's right padding grows with its length, offsetting the
        // trailing letter spacing so the text stays centred.
        const string sub = "STEAM CO-OP · " + CoopPlugin.BuildLabel;
        var title = new Label("MULTIPLAYER") { pickingMode = PickingMode.Ignore };
        title.AddToClassList("menu-item__title");
        var subLabel = new Label(sub) { pickingMode = PickingMode.Ignore };
        subLabel.AddToClassList("menu-item__sub");
        // "STEAM CO-OP · MP BUILD 20" is 25 characters, giving (25 - 1) * 2 = 48 px.
        subLabel.style.paddingRight = Mathf.Max(0, sub.Length - 1) * 2f;
        btn.Add(title);
        btn.Add(subLabel);

        var slab = new SlabFrame
        {
            Notch = 20f,
            Stroke = 3f,
            StrokeColor = MetaUi.Orange,
            FillColor = MetaUi.Hex(0x38234A),
            TintColor = Color.clear
        };
        slab.Behind(btn);
        // The slab starts hidden.
        slab.style.display = DisplayStyle.None;

        RegisterItem(menu, btn, slab);
        WireHover(menu, btn);

        // Inserting at the template's own index pushes the template down one place.
        int at = template.parent.IndexOf(template);   // just above the template item
        template.parent.Insert(at, btn);

        btn.clicked += () => MultiplayerLobby.Open(menu.Root);

        if (CoopPlugin.Cfg.DebugOpenLobbyOnMenu.Value)
        {
            // A 1200 ms delay.
            menu.Root.schedule.Execute(() => MultiplayerLobby.Open(menu.Root)).ExecuteLater(1200);
        }

        CoopPlugin.Log.LogInfo("[menu] MULTIPLAYER entry injected.");
    }

    static void RegisterItem(MainMenuController menu, Button button, SlabFrame slab)
    {
        // RegisterItem runs before the insert, so if it throws the whole injection aborts and no
        // button appears. If the field is missing, the button is added but never registered as a
        // menu item.
        var itemsField = AccessTools.Field(typeof(MainMenuController), "_items");
        if (itemsField == null) return;
        var items = itemsField.GetValue(menu) as System.Collections.IList;
        if (items == null) return;

        // The item type is the list's first generic argument, and it needs a (Button, SlabFrame)
        // constructor.
        var itemType = itemsField.FieldType.GetGenericArguments()[0];
        var item = System.Activator.CreateInstance(itemType, new object[] { button, slab });
        items.Add(item);
    }

    static void WireHover(MainMenuController menu, Button button)
    {
        var select = AccessTools.Method(typeof(MainMenuController), "SelectItem");
        if (select == null) return;

        void Hover()
        {
            // This keeps repeated PointerMove events from reselecting and replaying the hover
            // sound.
            if (button.ClassListContains("menu-item--on")) return;   // already current
            select.Invoke(menu, new object[] { button });
            try { Sfx.Play("button_hover", 0f); } catch { }
        }

        button.RegisterCallback<PointerEnterEvent>(_ => Hover());
        // PointerMove reselects the button after the selection has moved elsewhere while the
        // pointer stayed over it.
        button.RegisterCallback<PointerMoveEvent>(_ => Hover());
    }
}
