/*
 * Drives the QuickStack plugin the way a player would: hotkey presses over simulated frames,
 * clicks on the buttons it adds, and a pointer placed over grid cells. Each test gets a new
 * instance, whose constructor resets every setting, starts a fresh unpaused world with a Game
 * object and a local player, and clears the log. Helpers build items, chests that each start with
 * one $wood at cell 0,0, and an InventoryGui whose Awake runs only after its fields are filled.
 * Results are read from item counts, grid positions, the HUD's centre messages and the log. Some
 * tests reach into Sorter's static fields, and they put them back afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using QuickStack;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Type = ItemDrop.ItemData.ItemType;

public class QuickStackTests
{
    private readonly Plugin _plugin;
    private readonly Player _player;

    public QuickStackTests()
    {
        TestHost.Start(typeof(Plugin).Assembly);
        _plugin = TestHost.Plugin<Plugin>();
        // Every setting goes back to its default, so a value a test sets never leaks into the next
        // one.
        foreach (var e in _plugin.Config.Values) e.BoxedValue = e.DefaultValue;
        TestHost.NewWorld();
        // Unpauses because one test pauses the game, and hotkeys do nothing while paused.
        Game.Unpause();
        // Game.instance then exists, which the logout test calls.
        new GameObject("_Game", typeof(Game));
        _player = new GameObject("Player").AddComponent<Player>();
        Player.m_localPlayer = _player;
        // The frame runs the new objects' startup before the log is cleared.
        TestHost.Frames(1);
        TestHost.ClearLog();
    }

    // ---- the world ----

    private void Set(string section, string key, object value)
        => _plugin.Config[new ConfigDefinition(section, key)].BoxedValue = value;

    /// <summary>
    /// Defaults to a stack limit of 50 and the Material type, with no drop prefab.
    /// </summary>
    private static ItemDrop.ItemData Item(string name, int stack, int max = 50, Type type = Type.Material)
        => new ItemDrop.ItemData
        {
            m_stack = stack,
            m_shared = new ItemDrop.ItemData.SharedData { m_name = name, m_maxStackSize = max, m_itemType = type }
        };

    /// <summary>
    /// Writes the cell directly and appends to the item list, with no stacking, bounds checks or
    /// events. Two items can end up in one cell.
    /// </summary>
    private static ItemDrop.ItemData Put(Inventory inv, ItemDrop.ItemData item, int x, int y)
    {
        item.m_gridPos = new Vector2i(x, y);
        inv.GetAllItems().Add(item);
        return item;
    }

    private static Vector2i Cell(int x, int y) => new Vector2i(x, y);

    // A chest as the game builds it: net view, collider, container; it holds one wood.
    private static Container Chest(string name, Vector3 pos, Transform parent = null)
    {
        var go = new GameObject(name);
        // worldPositionStays false keeps local values, and the position is set right after anyway.
        if (parent != null) go.transform.SetParent(parent, false);
        go.transform.position = pos;
        // A chest under a parent gets no ZNetView of its own, as with the cart chest below.
        if (parent == null) go.AddComponent<ZNetView>();
        go.AddComponent<BoxCollider>();
        var c = go.AddComponent<Container>();
        // This one wood is the baseline: a count of 11 means ten were moved in, and 1 means none
        // were.
        Put(c.GetInventory(), Item("$wood", 1), 0, 0);
        return c;
    }

    private static int Wood(Container c) => c.GetInventory().CountItems("$wood");

    private static void Press(KeyCode key)
    {
        // The key is held for one frame and released on the next, so one Press spans two frames.
        Input.SetKey(key, true);
        TestHost.Frames(1);
        Input.SetKey(key, false);
        TestHost.Frames(1);
    }

    private static List<string> Centre()
        => MessageHud.instance.m_shown.Where(m => m.type == MessageHud.MessageType.Center).Select(m => m.text).ToList();

    private static RectTransform Rect(string name, Transform parent, Vector2 size, Vector2 pos)
    {
        var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        if (parent != null) rt.SetParent(parent, false);
        rt.sizeDelta = size;
        rt.anchoredPosition = pos;
        return rt;
    }

    private static TMP_Text Label(string name, RectTransform parent, Vector2 pos)
        => Rect(name, parent, new Vector2(60, 30), pos).gameObject.AddComponent<TextMeshProUGUI>();

    // The inventory screen: player panel with armor/weight labels and grid, container panel with
    // the place-stacks button (its StackAll call and gamepad hint); Awake runs once it is filled.
    private static InventoryGui Gui(bool placeStacks = true)
    {
        var root = new GameObject("InventoryGui", typeof(RectTransform));
        root.SetActive(false);
        var screen = (RectTransform)root.transform;
        screen.sizeDelta = new Vector2(1920, 1080);
        var gui = root.AddComponent<InventoryGui>();
        gui.m_player = Rect("Player", screen, new Vector2(600, 400), new Vector2(0, -100));
        gui.m_armor = Label("Armor", gui.m_player, new Vector2(-100, -170));
        gui.m_armor.color = new Color(0.5f, 0.6f, 0.7f, 0.4f);
        gui.m_weight = Label("Weight", gui.m_player, new Vector2(100, -170));
        RectTransform grid = Rect("PlayerGrid", gui.m_player, new Vector2(560, 280), new Vector2(0, 40));
        gui.m_playerGrid = grid.gameObject.AddComponent<InventoryGrid>();
        gui.m_playerGrid.m_gridRoot = grid;
        gui.m_playerGrid.m_elementPrefab = Rect("Element", null, new Vector2(64, 64), Vector2.zero).gameObject;
        gui.m_container = Rect("Container", screen, new Vector2(600, 300), new Vector2(0, 300));
        if (placeStacks)
        {
            RectTransform b = Rect("StackAll", gui.m_container, new Vector2(80, 30), new Vector2(200, 50));
            gui.m_stackAllButton = b.gameObject.AddComponent<Button>();
            // Wired as a persistent listener so clones of the button carry it. The button test
            // counts it on a clone.
            gui.m_stackAllButton.onClick.AddPersistentListener(gui, "OnStackAll");
            Label("Text", b, Vector2.zero);
            // The gamepad hint child lets tests check that clones drop it and the original keeps
            // it.
            Rect("Hint", b, new Vector2(20, 20), Vector2.zero).gameObject.AddComponent<UIGamePad>();
        }
        root.SetActive(true);
        TestHost.Frames(1);
        return gui;
    }

    // Opens the inventory and puts the pointer on the player grid's cell x,y.
    private RectTransform Hover(InventoryGui gui, int x, int y)
    {
        Inventory inv = _player.GetInventory();
        // Show(null) opens the inventory without a container.
        gui.Show(null);
        gui.m_playerGrid.UpdateInventory(inv, _player, null);
        // Grid elements are children in row-major order, so cell (5,2) is child 2 x width + 5.
        var element = (RectTransform)gui.m_playerGrid.m_gridRoot.GetChild(y * inv.GetWidth() + x);
        var corners = new Vector3[4];
        element.GetWorldCorners(corners);
        // GetWorldCorners gives bottom-left first and top-right third, so their midpoint is the
        // cell's centre.
        Input.mousePosition = (corners[0] + corners[2]) * 0.5f;
        return element;
    }

    private static void Near(Vector2 expected, Vector2 actual)
        => Assert.True((expected - actual).magnitude < 0.01f, $"expected {expected}, got {actual}");

    // ---- jobs ----

    [Fact]
    public void QuickStackKeyMovesMatchingItemsIntoContainersInRadius()
    {
        Inventory inv = _player.GetInventory();
        Put(inv, Item("$wood", 10), 0, 1);
        Put(inv, Item("$stone", 5), 1, 1);
        // The near chest at 3 m is inside the default 10 m radius, and the far one at 30 m is
        // outside it.
        Container near = Chest("piece_chest_wood", new Vector3(3, 0, 0));
        Container far = Chest("piece_chest_wood", new Vector3(30, 0, 0));

        Press(KeyCode.G);

        Assert.Equal(11, Wood(near));
        Assert.Equal(1, Wood(far));
        Assert.Equal(0, inv.CountItems("$wood"));
        // Stone stays because no chest in range holds stone. Only kinds a container already has
        // are moved.
        Assert.Equal(5, inv.CountItems("$stone"));
        // The counts read as: containers that received something, out of containers found.
        Assert.Contains("10 items into 1 of 1 container within 10 m", Centre());
        Assert.True(TestHost.Logged("Quick stack: 10 items into 1 of 1 container within 10 m"));
    }

    [Fact]
    public void HotkeyWithAChestOpenStacksIntoThatChestOnly()
    {
        // With a chest open, only that chest counts. The other chest 3 m away is in range but
        // untouched.
        Set("1 - Quick Stack", "HotkeyOpenChestOnly", true);
        InventoryGui gui = Gui();
        Put(_player.GetInventory(), Item("$wood", 10), 0, 1);
        Container open = Chest("piece_chest_wood", new Vector3(3, 0, 0));
        Container other = Chest("piece_chest_wood", new Vector3(-3, 0, 0));
        gui.Show(open);

        Press(KeyCode.G);

        Assert.Equal(11, Wood(open));
        Assert.Equal(1, Wood(other));
        Assert.Contains("10 items into the open container", Centre());
    }

    [Fact]
    public void ExcludedVehiclesTombstonesAndLockedContainersAreSkipped()
    {
        Localization.instance.AddWord("piece_chestreinforced", "Reinforced chest");
        // Exclusions match three ways: the prefab name without "(Clone)", the raw $ token, and the
        // localized name regardless of case ("reinforced chest" against "Reinforced chest").
        Set("1 - Quick Stack", "Excluded", "piece_chest_blackmetal, $piece_chestprivate,reinforced chest");
        Put(_player.GetInventory(), Item("$wood", 10), 0, 1);
        Container ok = Chest("piece_chest_wood", new Vector3(2, 0, 0));
        var skipped = new List<Container>
        {
            Chest("piece_chest_blackmetal(Clone)", new Vector3(0, 0, 2)),
            Chest("raw", new Vector3(0, 0, -2)),
            Chest("localized", new Vector3(2, 0, 2)),
            Chest("tomb", new Vector3(4, 0, -4)),
            Chest("inUse", new Vector3(-4, 0, -4)),
            Chest("private", new Vector3(-2, 0, 4)),
            Chest("warded", new Vector3(-6, 0, 0)),
        };
        skipped[1].m_name = "$piece_chestprivate";
        skipped[2].m_name = "$piece_chestreinforced";
        skipped[3].gameObject.AddComponent<TombStone>();
        skipped[4].SetInUse(true);
        skipped[5].m_privacy = Container.PrivacySetting.Private;
        var ward = new GameObject("Ward").AddComponent<PrivateArea>();
        ward.transform.position = new Vector3(-6, 0, 0);
        // The ward's 1 m radius covers only the chest placed at its centre.
        ward.m_radius = 1f;
        var cartGo = new GameObject("Cart", typeof(ZNetView), typeof(Vagon));
        cartGo.transform.position = new Vector3(-4, 0, 4);
        Container cart = Chest("Container", new Vector3(-4, 0, 4), cartGo.transform);
        // The cart chest is parented to the Vagon's object and uses that object's ZNetView.
        cart.m_wagon = cartGo.GetComponent<Vagon>();

        Press(KeyCode.G);

        Assert.Equal(11, Wood(ok));
        Assert.All(skipped.Append(cart), c => Assert.Equal(1, Wood(c)));
        // The skipped chests and the cart are not counted among the containers found.
        Assert.Contains("10 items into 1 of 1 container within 10 m (3 locked)", Centre());

        Set("1 - Quick Stack", "IncludeVehicles", true);
        Put(_player.GetInventory(), Item("$wood", 5), 0, 1);
        Press(KeyCode.G);
        // Once vehicles are included, the cart is found as a second container. The 5 new wood land
        // in ok or the cart: 11 + 1 + 5 = 17 between them.
        Assert.Equal(17, Wood(ok) + Wood(cart));
        Assert.Contains("5 items into 1 of 2 containers within 10 m (3 locked)", Centre());
    }

    [Fact]
    public void ReportComesWhenEveryContainerAnsweredOrAfterThreeSeconds()
    {
        Put(_player.GetInventory(), Item("$wood", 10), 0, 1);
        Container ok = Chest("piece_chest_wood", new Vector3(2, 0, 0));
        Container silent = Chest("piece_chest_wood", new Vector3(-2, 0, 0));
        // Owned by a peer that never answers.
        silent.GetComponent<ZNetView>().GetZDO().SetOwnerInternal(42L);

        // The answering chest is filled at once, but the report waits on the silent owner.
        Press(KeyCode.G);
        Assert.Equal(11, Wood(ok));
        Assert.Empty(Centre());
        Assert.False(TestHost.Logged("Quick stack:"));

        // Moves the clock 3 s forward so the run stops waiting and reports the missing answer.
        UnityEngine.EngineLoop.Run(3f);
        Assert.Contains("10 items into 1 of 2 containers within 10 m (1 no answer)", Centre());
        Assert.True(TestHost.Logged("Quick stack: 10 items into 1 of 2 containers within 10 m (1 no answer)"));
    }

    [Fact]
    public void RunWithoutContainersReportsAtOnceWhenShowMessageIsOn()
    {
        // With messages off, a run that finds no containers shows nothing.
        Set("1 - Quick Stack", "ShowMessage", false);
        Press(KeyCode.G);
        Assert.Empty(Centre());

        Set("1 - Quick Stack", "ShowMessage", true);
        Input.SetKey(KeyCode.G, true);
        TestHost.Frames(1);
        Input.SetKey(KeyCode.G, false);
        // Checked before the key-up frame, which shows that a run with no containers reports right
        // away.
        Assert.Equal(new[] { "No containers within 10 m" }, Centre());
    }

    [Fact]
    public void SortOrdersTheBagMergesStacksAndLeavesHotbarAndEquippedItems()
    {
        Inventory inv = _player.GetInventory();
        var axe = Put(inv, Item("$axe", 1, 1, Type.OneHandedWeapon), 0, 0);
        var sword = Put(inv, Item("$sword", 1, 1, Type.OneHandedWeapon), 3, 3);
        _player.EquipItem(sword);
        var club = Put(inv, Item("$club", 1, 1, Type.OneHandedWeapon), 6, 3);
        var goodClub = Put(inv, Item("$club", 1, 1, Type.OneHandedWeapon), 1, 3);
        goodClub.m_quality = 3;
        var mead = Put(inv, Item("$mead", 3, 10, Type.Consumable), 7, 1);
        var stone = Put(inv, Item("$stone", 5), 0, 1);
        var wood30 = Put(inv, Item("$wood", 30), 2, 2);
        var wood20 = Put(inv, Item("$wood", 20), 4, 2);
        var wood10 = Put(inv, Item("$wood", 10), 5, 3);

        // Row 0 is left alone, so the axe keeps (0,0), and the equipped sword keeps its cell. The
        // sort fills from (0,1).
        Press(KeyCode.H);

        Assert.Equal(Cell(0, 0), axe.m_gridPos);
        Assert.Equal(Cell(3, 3), sword.m_gridPos);
        // Weapons (better quality first), consumables, materials by name; 60 wood in 50 + 10.
        Assert.Equal(new[] { Cell(0, 1), Cell(1, 1), Cell(2, 1), Cell(3, 1), Cell(4, 1), Cell(5, 1) },
            new[] { goodClub, club, mead, stone, wood30, wood20 }.Select(i => i.m_gridPos));
        Assert.Equal(new[] { 50, 10 }, new[] { wood30.m_stack, wood20.m_stack });
        Assert.DoesNotContain(wood10, inv.GetAllItems());
        // Only the equipped sword counts as kept in place. The row-0 axe does not.
        Assert.Contains("Inventory sorted (1 kept in place)", Centre());
    }

    [Fact]
    public void ChestButtonAndKeySortTheOpenChest()
    {
        InventoryGui gui = Gui();
        Container chest = Chest("piece_chest_wood", new Vector3(2, 0, 0));
        Inventory ci = chest.GetInventory();
        var wood = ci.GetAllItems()[0];
        var stone = Put(ci, Item("$stone", 5), 1, 1);
        var mine = Put(_player.GetInventory(), Item("$wood", 1), 5, 2);
        gui.Show(chest);

        // With a chest open, H sorts the chest from row 0 ($stone before $wood) and leaves the
        // player's items alone.
        Press(KeyCode.H);
        Assert.Equal(new[] { Cell(0, 0), Cell(1, 0) }, new[] { stone, wood }.Select(i => i.m_gridPos));
        Assert.Equal(Cell(5, 2), mine.m_gridPos);
        Assert.Contains("Chest sorted", Centre());

        wood.m_gridPos = Cell(2, 1);
        stone.m_gridPos = Cell(1, 1);
        // The chest Sort button gives the same result as the key.
        gui.m_container.Find("QuickStackChestSortButton").GetComponent<Button>().onClick.Invoke();
        Assert.Equal(new[] { Cell(0, 0), Cell(1, 0) }, new[] { stone, wood }.Select(i => i.m_gridPos));
    }

    [Fact]
    public void RowsBelowEquipmentAndQuickSlotsVisibleRowsAreLeftAlone()
    {
        Inventory inv = _player.GetInventory();
        inv.m_height = 6;
        var low = Put(inv, Item("$wood", 5), 0, 5);
        System.Type sorter = typeof(Plugin).Assembly.GetType("QuickStack.Sorter");
        // _eaqsLooked appears to cache whether the row count was looked up. Setting it to false
        // makes the next sort look again.
        FieldInfo looked = sorter.GetField("_eaqsLooked", BindingFlags.NonPublic | BindingFlags.Static);
        FieldInfo rows = sorter.GetField("_eaqsVisibleRows", BindingFlags.NonPublic | BindingFlags.Static);
        try
        {
            looked.SetValue(null, false);
            Press(KeyCode.H);
            // With no visible-row limit, the wood in row 5 is sorted up to (0,1).
            Assert.Equal(Cell(0, 1), low.m_gridPos);

            low.m_gridPos = Cell(0, 5);
            Assembly.Load("EquipmentAndQuickSlots").GetType("EquipmentAndQuickSlots.Slots")
                .GetProperty("VisibleRows").SetValue(null, 4);
            looked.SetValue(null, false);
            Press(KeyCode.H);
            Assert.Equal(Cell(0, 5), low.m_gridPos);
        }
        finally
        {
            // The other tests run without the other mod.
            looked.SetValue(null, true);
            // Clearing the cached row count lifts the limit for later tests.
            rows.SetValue(null, null);
        }
    }

    [Fact]
    public void ButtonsAreClonesOfPlaceStacksWithItsStackAllCallSilenced()
    {
        InventoryGui gui = Gui();
        Transform qs = gui.m_player.Find("QuickStackButton");
        Transform sort = gui.m_player.Find("QuickStackSortButton");
        Assert.NotNull(qs);
        Assert.NotNull(gui.m_container.Find("QuickStackChestSortButton"));
        // The Quick Stack button is second to last, just before the Sort button added after it.
        Assert.Same(qs, gui.m_player.GetChild(gui.m_player.childCount - 2));
        // The clones lose the gamepad hint, and the place-stacks button keeps its own.
        Assert.Null(qs.GetComponentInChildren<UIGamePad>(true));
        Assert.NotNull(gui.m_stackAllButton.GetComponentInChildren<UIGamePad>(true));

        Container chest = Chest("piece_chest_wood", new Vector3(2, 0, 0));
        var wood = Put(_player.GetInventory(), Item("$wood", 10), 5, 2);
        gui.Show(chest);
        // The clone still carries the StackAll call, switched off.
        Assert.Equal(1, sort.GetComponent<Button>().onClick.GetPersistentEventCount());
        sort.GetComponent<Button>().onClick.Invoke();
        // Sort orders the player's bag but does not stack into the open chest, which still has 1
        // wood. The StackAll listener it still carries stays silent.
        Assert.Equal(Cell(0, 1), wood.m_gridPos);
        Assert.Equal(1, Wood(chest));

        gui.m_stackAllButton.onClick.Invoke();
        // The original button still stacks: 1 + 10 = 11.
        Assert.Equal(11, Wood(chest));
    }

    [Fact]
    public void WithoutPlaceStacksButtonAWarningAndNoButtons()
    {
        InventoryGui gui = Gui(placeStacks: false);
        Assert.True(TestHost.Logged("[Warning] Place Stacks button or inventory panel not found; no Quick Stack button."));
        Assert.Null(gui.m_player.Find("QuickStackButton"));
        // A later settings change does not build the buttons that startup skipped.
        Set("4 - Buttons", "ButtonSize", 50f);
        Assert.Null(gui.m_player.Find("QuickStackSortButton"));
    }

    [Fact]
    public void ButtonPlacementSizeLabelColourAndVisibilityFollowTheSettingsLive()
    {
        InventoryGui gui = Gui();
        var qs = (RectTransform)gui.m_player.Find("QuickStackButton");
        var sort = (RectTransform)gui.m_player.Find("QuickStackSortButton");
        var chest = (RectTransform)gui.m_container.Find("QuickStackChestSortButton");
        TMP_Text label = qs.GetComponentInChildren<TMP_Text>(true);
        // Midway between armor and weight; Sort 40 + 4 below; chest Sort 4 right of place stacks.
        Near(new Vector2(0, -170), qs.anchoredPosition);
        Near(new Vector2(0, -214), sort.anchoredPosition);
        Near(new Vector2(264, 50), chest.anchoredPosition);
        Near(new Vector2(40, 40), qs.sizeDelta);
        Assert.Equal("QS", label.text);
        Assert.Equal(20f, label.fontSizeMax);
        Assert.Equal("Sort", chest.GetComponentInChildren<TMP_Text>(true).text);
        // The label takes the armor label's colour with alpha raised from 0.4 to 1.
        Assert.Equal(new Color(0.5f, 0.6f, 0.7f, 1f), label.color);

        Set("4 - Buttons", "ButtonSize", 50f);
        Set("4 - Buttons", "ButtonOffset", new Vector2(5, 6));
        Set("4 - Buttons", "ChestSortNudge", new Vector2(1, 2));
        Set("4 - Buttons", "ButtonLabel", "Stack");
        Set("4 - Buttons", "TextColor", "FF0000");
        Set("4 - Buttons", "ShowSortButton", false);
        // Offset (5,6) added to (0,-170) gives (5,-164).
        Near(new Vector2(5, -164), qs.anchoredPosition);
        Near(new Vector2(50, 50), qs.sizeDelta);
        // With size 50 and a (1,2) nudge: 200 + 40 + 4 + 25 + 1 = 270, and 50 + 2 = 52.
        Near(new Vector2(270, 52), chest.anchoredPosition);
        Assert.Equal("Stack", label.text);
        Assert.Equal(Color.red, label.color);
        Assert.False(sort.gameObject.activeSelf);
        Assert.True(qs.gameObject.activeSelf);

        // Hex is accepted with or without a leading #.
        Set("4 - Buttons", "TextColor", "#00FF00");
        Assert.Equal(Color.green, label.color);
        Set("4 - Buttons", "TextColor", "not a colour");
        // Text that cannot be read as a colour falls back to the armor-derived colour.
        Assert.Equal(new Color(0.5f, 0.6f, 0.7f, 1f), label.color);
    }

    [Fact]
    public void HotkeysDoNothingWhileTypingPausedDeadOrTeleporting()
    {
        // Each window starts inactive, so a blocker is only in effect while its on action has run.
        GameObject Window(string name)
        {
            var w = new GameObject(name);
            w.SetActive(false);
            return w;
        }
        var chat = new GameObject("Chat").AddComponent<Chat>();
        chat.m_chatWindow = Window("ChatWindow");
        var console = new GameObject("Console").AddComponent<Console>();
        console.m_chatWindow = Window("ConsoleWindow");
        var text = new GameObject("TextInput").AddComponent<TextInput>();
        text.m_panel = Window("TextPanel");
        var menu = new GameObject("Menu").AddComponent<Menu>();
        menu.m_root = Window("MenuRoot").transform;
        var map = new GameObject("Minimap").AddComponent<Minimap>();
        map.m_nameInput = Window("PinName");
        Player dead = new GameObject("DeadPlayer").AddComponent<Player>();
        dead.SetHealth(0f);
        Container chest = Chest("piece_chest_wood", new Vector3(2, 0, 0));
        var wood = Put(_player.GetInventory(), Item("$wood", 10), 5, 2);
        // Each entry switches one blocking state on and then restores it: an open chat, console,
        // text input, menu or map pin name box, a pause, a dead local player, or teleporting.
        var blockers = new (Action on, Action off)[]
        {
            (() => chat.m_chatWindow.SetActive(true), () => chat.m_chatWindow.SetActive(false)),
            (() => console.m_chatWindow.SetActive(true), () => console.m_chatWindow.SetActive(false)),
            (() => text.m_panel.SetActive(true), () => text.m_panel.SetActive(false)),
            (() => menu.m_root.gameObject.SetActive(true), () => menu.m_root.gameObject.SetActive(false)),
            (() => map.m_nameInput.SetActive(true), () => map.m_nameInput.SetActive(false)),
            (Game.Pause, Game.Unpause),
            (() => Player.m_localPlayer = dead, () => Player.m_localPlayer = _player),
            (() => _player.m_teleporting = true, () => _player.m_teleporting = false),
        };

        foreach (var (on, off) in blockers)
        {
            foreach (KeyCode key in new[] { KeyCode.G, KeyCode.H })
            {
                on();
                Press(key);
                off();
            }
            // After both keys under each blocker, nothing was stacked or moved.
            Assert.Equal(1, Wood(chest));
            Assert.Equal(Cell(5, 2), wood.m_gridPos);
        }

        // With every blocker off, the same keys work, which shows the checks above were not empty.
        Press(KeyCode.H);
        Assert.Equal(Cell(0, 1), wood.m_gridPos);
        Press(KeyCode.G);
        Assert.Equal(11, Wood(chest));
    }

    [Fact]
    public void LockedItemKeepsItsCellThroughASortAndShowsItsMarker()
    {
        InventoryGui gui = Gui();
        Inventory inv = _player.GetInventory();
        var wood = Put(inv, Item("$wood", 10), 5, 2);
        var stone = Put(inv, Item("$stone", 5), 7, 3);
        RectTransform element = Hover(gui, 5, 2);

        // L locks the item under the pointer and shows a QuickStackLock marker in that grid cell.
        Press(KeyCode.L);
        Transform marker = element.Find("QuickStackLock");
        Assert.True(marker.gameObject.activeSelf);
        Press(KeyCode.H);
        Assert.Equal(Cell(5, 2), wood.m_gridPos);
        // The locked wood keeps (5,2) while the stone is sorted to (0,1).
        Assert.Equal(Cell(0, 1), stone.m_gridPos);
        Assert.Contains("Inventory sorted (1 kept in place)", Centre());

        Press(KeyCode.L);
        Assert.False(marker.gameObject.activeSelf);
        Press(KeyCode.H);
        // Unlocked, the wood sorts after $stone.
        Assert.Equal(new[] { Cell(0, 1), Cell(1, 1) }, new[] { stone, wood }.Select(i => i.m_gridPos));
    }

    // ---- rules ----

    [Fact]
    public void LockEnabledOffSortsLockedItemsAndHidesTheirMarkers()
    {
        InventoryGui gui = Gui();
        Inventory inv = _player.GetInventory();
        var wood = Put(inv, Item("$wood", 10), 5, 2);
        RectTransform element = Hover(gui, 5, 2);
        Press(KeyCode.L);

        // Turning locks off makes sorts ignore them and hides the markers.
        Set("3 - Lock", "Enabled", false);
        Press(KeyCode.H);
        Assert.Equal(Cell(0, 1), wood.m_gridPos);
        Assert.False(element.Find("QuickStackLock").gameObject.activeSelf);
        Set("3 - Lock", "Enabled", true);
        wood.m_gridPos = Cell(5, 2);
        Press(KeyCode.H);
        // The lock was kept while locks were off, so turning them back on makes it hold again.
        Assert.Equal(Cell(5, 2), wood.m_gridPos);
    }

    [Fact]
    public void AQuickStackWhileARunWaitsIsIgnored()
    {
        Put(_player.GetInventory(), Item("$wood", 10), 0, 1);
        Container silent = Chest("piece_chest_wood", new Vector3(-2, 0, 0));
        silent.GetComponent<ZNetView>().GetZDO().SetOwnerInternal(42L);
        // The first run is still waiting on the silent owner.
        Press(KeyCode.G);

        Container late = Chest("piece_chest_wood", new Vector3(2, 0, 0));
        Press(KeyCode.G);
        // A second press during the wait is ignored, even for the chest now in range.
        Assert.Equal(1, Wood(late));

        // After the 3 s timeout the run ends, and the next press stacks normally.
        UnityEngine.EngineLoop.Run(3f);
        Press(KeyCode.G);
        Assert.Equal(11, Wood(late));
    }

    [Fact]
    public void LogoutEndsAWaitingRun()
    {
        Container silent = Chest("piece_chest_wood", new Vector3(-2, 0, 0));
        silent.GetComponent<ZNetView>().GetZDO().SetOwnerInternal(42L);
        Press(KeyCode.G);

        // Logging out ends the waiting run, so the new player's press stacks at once with no 3 s
        // wait.
        Game.instance.Logout();
        Player next = new GameObject("NextPlayer").AddComponent<Player>();
        Player.m_localPlayer = next;
        Put(next.GetInventory(), Item("$wood", 10), 0, 1);
        Container chest = Chest("piece_chest_wood", new Vector3(2, 0, 0));
        Press(KeyCode.G);
        Assert.Equal(11, Wood(chest));
    }

    [Fact]
    public void TheLockSurvivesSavingTheInventory()
    {
        InventoryGui gui = Gui();
        Inventory inv = _player.GetInventory();
        var drop = new GameObject("Wood").AddComponent<ItemDrop>();
        drop.m_itemData = Item("$wood", 1);
        drop.m_itemData.m_dropPrefab = drop.gameObject;
        // The drop prefab is registered so Inventory.Load can rebuild the item from the saved
        // data.
        ObjectDB.instance.m_items.Add(drop.gameObject);
        Put(inv, drop.m_itemData.Clone(), 5, 2);
        Hover(gui, 5, 2);
        Press(KeyCode.L);

        var saved = new ZPackage();
        inv.Save(saved);
        inv.Load(new ZPackage(saved.GetArray()));
        Press(KeyCode.H);
        // The item is read back from the inventory instead of from an old reference. The lock
        // keeps it at (5,2) after the save and load.
        Assert.Equal(Cell(5, 2), inv.GetAllItems().Single().m_gridPos);
    }
}
