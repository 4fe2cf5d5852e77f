/*
 * Tests the lantern mount that the plugin adds to a ship's prow. The mount is a 1×1 container slot
 * on the head mesh, attached one frame after the ship wakes. It takes only listed items, hands
 * ship ownership to whoever opens it, and saves its contents in the ship's ZDO. Holding a lantern,
 * it shows a lantern hanging on a chain from an arm. Every test starts from the constructor's
 * state: config at defaults, a new world with a game and inventory GUI, a local player, two item
 * prefabs and an empty log. NewShip builds the ship, Mount runs the frame that attaches the slot,
 * and the last test drives ChainMath alone.
 */
using System.Linq;
using HarmonyLib;
using ShipLantern;
using UnityEngine;
using Xunit;

public class LanternTests
{
    /// <summary>
    /// The local player: the opener in the interact tests and the inventory that take-all fills.
    /// </summary>
    private readonly Player _player;
    /// <summary>
    /// Given to the ship's chest so the test can see that the mount copies the chest's background
    /// sprite.
    /// </summary>
    private readonly Sprite _bkg = new Sprite();

    public LanternTests()
    {
        TestHost.Start(typeof(Plugin).Assembly);
        // Puts every config entry back to its default, so a setting that one test changes does not
        // carry into the next.
        foreach (var e in Plugin.Instance.Config.Values) e.BoxedValue = e.DefaultValue;
        // Visuals are only built outside batch mode, as NoVisualInBatchModeOrWithoutThePrefab
        // shows, so the tests start with batch mode off.
        Application.isBatchMode = false;
        TestHost.NewWorld();
        new GameObject("_Game", typeof(Game), typeof(InventoryGui));
        _player = new GameObject("Player").AddComponent<Player>();
        Player.m_localPlayer = _player;
        ItemPrefab("Lantern");
        ItemPrefab("SwordIron");
        // Clears the log so that log assertions see only what this test causes.
        TestHost.ClearLog();
    }

    private static void ItemPrefab(string name)
    {
        var go = new GameObject(name);
        // The drop prefab points back at its own object, so a cloned item still names its prefab;
        // the save test compares m_dropPrefab after reloading.
        go.AddComponent<ItemDrop>().m_itemData.m_dropPrefab = go;
        ObjectDB.instance.m_items.Add(go);
    }

    private static ItemDrop.ItemData Item(string name)
        => ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData.Clone();

    private static GameObject Child(Transform parent, string path)
    {
        // Walks the path one name at a time, reusing a child of that name or making a new one.
        // "Broken/b011" and "Broken/b013" therefore share one "Broken" parent, and
        // "visual/hull_new/skull_head" makes three nested objects.
        foreach (string name in path.Split('/'))
        {
            Transform t = parent.Find(name) ?? new GameObject(name).transform;
            t.SetParent(parent, false);
            parent = t;
        }
        return parent.gameObject;
    }

    /// <summary>
    /// Only the mesh name and bounds are set; the mount and the visual code read nothing else from
    /// these meshes.
    /// </summary>
    private static Mesh Mesh(string name, Vector3 center, Vector3 size) => new Mesh { name = name, bounds = new Bounds(center, size) };

    // A ship as the game builds it: net view, prow head mesh (ship space y 3..4, z 10.65..11.35),
    // a chest, then the Ship component, whose Awake starts the mount.
    private static Ship NewShip(string prefab = "VikingShip")
    {
        var go = new GameObject(prefab);
        // A position and a 30° yaw that are not the identity, so the placement checks have to work
        // in ship space rather than world space.
        go.transform.position = new Vector3(5f, 0f, -3f);
        go.transform.rotation = Quaternion.Euler(0f, 30f, 0f);
        go.AddComponent<ZNetView>();
        GameObject head = Child(go.transform, "visual/hull_new/skull_head");
        // The head sits at y 3, z 11 in the ship, and its mesh bounds are centred 0.5 above that.
        head.transform.localPosition = new Vector3(0f, 3f, 11f);
        head.AddComponent<MeshFilter>().sharedMesh = Mesh("skull", new Vector3(0f, 0.5f, 0f), new Vector3(0.6f, 1f, 0.7f));
        GameObject chest = Child(go.transform, "chest");
        // The chest is on the piece layer, which the mount takes over for its own object.
        chest.layer = LayerMask.NameToLayer("piece");
        chest.AddComponent<Container>();
        return go.AddComponent<Ship>();
    }

    private HeadSlot Mount(Ship ship)
    {
        // The chest's background is set before the frame that builds the mount, because the mount
        // copies it when it is created.
        ship.GetComponentInChildren<Container>(true).m_bkg = _bkg;
        TestHost.Frames(1);
        // Null when no mount was made, as for a Karve or with the plugin disabled.
        return ship.GetComponentInChildren<HeadSlot>(true);
    }

    private HeadSlot Mount() => Mount(NewShip());

    // The dvergr lantern prefab's parts: blank meshes with bounds, a material, light and flare.
    private static void LanternPrefab()
    {
        var prefab = new GameObject("dvergrprops_lantern");
        prefab.SetActive(false);
        // The material is named after its shader; the visual test expects the body's material to
        // carry that name.
        var mat = new Material(new Shader("lantern_mat"));
        void Part(string path, Mesh mesh)
        {
            GameObject go = Child(prefab.transform, path);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
        }
        // These parts are what the visual code picks by mesh name: the chain test finds 016, 014
        // and 011 as links and 013 as the body.
        Part("Broken/b011", Mesh("LanternBroken.011", Vector3.zero, new Vector3(0.1f, 0.12f, 0.1f)));
        Part("Broken/b013", Mesh("LanternBroken.013", Vector3.zero, new Vector3(0.3f, 0.5f, 0.3f)));
        Part("Broken/b014", Mesh("LanternBroken.014", Vector3.zero, new Vector3(0.1f, 0.2f, 0.1f)));
        Part("Broken/b016", Mesh("LanternBroken.016", Vector3.zero, new Vector3(0.1f, 0.15f, 0.1f)));
        Part("Broken/b019", Mesh("LanternBroken.019", new Vector3(-0.4f, 0.1f, 0f), new Vector3(1.2f, 0.2f, 0.1f)));
        Part("New/default", Mesh("lantern", Vector3.zero, Vector3.one));
        // A range of 3 on the prefab's light; the mounted lantern's light is expected at 6, twice
        // that.
        Child(prefab.transform, "New/Point Light").AddComponent<Light>().range = 3f;
        Child(prefab.transform, "New/flare");
        // Registered in the net scene so the plugin can find the prefab by name. Without this step
        // it logs a warning and builds no visual.
        ZNetScene.instance.AddPrefab(prefab);
    }

    private static void Near(Vector3 want, Vector3 got, float tolerance = 1e-3f)
        => Assert.True((want - got).magnitude < tolerance, $"want {want.ToString("F3")}, got {got.ToString("F3")}");

    [Fact]
    public void LongshipGetsAMountOnItsHeadOneFrameAfterAwake()
    {
        Ship ship = NewShip();
        // Nothing is attached during Awake itself; the mount only appears after the next frame.
        Assert.Null(ship.GetComponentInChildren<HeadSlot>(true));
        HeadSlot slot = Mount(ship);

        Assert.Equal("ShipLantern_HeadSlot", slot.name);
        Assert.Same(ship.transform, slot.transform.parent);
        // The head object sits at (0, 3, 11) and its bounds centre is 0.5 above that, so the slot
        // lands at the head's centre (0, 3.5, 11) in ship space.
        Near(new Vector3(0f, 3.5f, 11f), slot.transform.localPosition);
        Assert.Equal(LayerMask.NameToLayer("piece"), slot.gameObject.layer);
        var col = slot.GetComponent<BoxCollider>();
        Assert.True(col.isTrigger);
        Near(new Vector3(1.1f, 0.5f, 1.2f), col.size);
        Near(new Vector3(0f, 0.35f, 0.1f), col.center);
        Assert.Equal("Lantern mount", slot.m_name);
        Assert.Same(_bkg, slot.m_bkg);
        Inventory inv = slot.GetInventory();
        Assert.Equal((1, 1), (inv.GetWidth(), inv.GetHeight()));
        // The slot's inventory is listed in the static HeadSlot.Inventories, which the item filter
        // checks.
        Assert.Contains(inv, HeadSlot.Inventories);

        TestHost.Frames(3);
        // Three more frames still leave one mount, so a ship is never given a second one.
        Assert.Single(ship.GetComponentsInChildren<HeadSlot>(true));
        // A ship prefab named Karve gets no mount, so Mount returns null.
        Assert.Null(Mount(NewShip("Karve")));
    }

    [Fact]
    public void HoverAndOpenHandOwnershipToTheOpener()
    {
        HeadSlot slot = Mount();
        // With the word for "empty" added, the hover text shows the localized state and the use
        // key prompt.
        Localization.instance.AddWord("piece_container_empty", "empty");
        Assert.Equal("Lantern mount ( empty )\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open", ((Hoverable)slot).GetHoverText());
        Assert.Equal("Lantern mount", ((Hoverable)slot).GetHoverName());

        ZDO zdo = slot.GetComponentInParent<ZNetView>().GetZDO();
        // Opening shows the inventory GUI and force-sends the ship's ZDO so that its state goes
        // out at once.
        Assert.True(((Interactable)slot).Interact(_player, false, false));
        Assert.True(InventoryGui.IsVisible());
        Assert.Contains(zdo.m_uid, ZDOMan.instance.m_forceSent);
        // Open: the next opener is refused, and the mount shows no lid.
        slot.m_open = new GameObject("lid");
        slot.m_open.SetActive(false);
        TestHost.Frames(1);
        // While the GUI is open, the lid object is not shown after a frame.
        Assert.False(slot.m_open.activeSelf);
        ((Interactable)slot).Interact(_player, false, false);
        // A second open while it is in use is refused with the centred in-use message.
        Assert.Equal((MessageHud.MessageType.Center, "$msg_inuse"), MessageHud.instance.m_shown.Last());

        // Closed: another peer's request moves the ship's ownership to that peer, who then
        // answers requests alone.
        InventoryGui.instance.Hide();
        // Cleared so the next check sees only the sends that the RPC causes.
        ZDOMan.instance.m_forceSent.Clear();
        var view = slot.GetComponentInParent<ZNetView>();
        // A request routed from peer 77 (argument 5) makes 77 the ZDO owner and force-sends that
        // one ZDO.
        view.HandleRoutedRPC(77L, "PHL_RequestOpen", 5L);
        Assert.Equal(77L, zdo.GetOwner());
        Assert.Equal(new[] { zdo.m_uid }, ZDOMan.instance.m_forceSent);
        view.HandleRoutedRPC(88L, "PHL_RequestOpen", 6L);
        // Peer 88 asks a view that no longer owns the ZDO, so ownership stays with 77.
        Assert.Equal(77L, zdo.GetOwner());
    }

    [Fact]
    public void OnlyAcceptedItemsGoIntoTheMount()
    {
        Inventory inv = Mount().GetInventory();
        ItemDrop.ItemData sword = Item("SwordIron");
        // The iron sword is refused by CanAddItem and by each AddItem overload, so nothing reaches
        // the slot.
        Assert.False(inv.CanAddItem(sword, 1));
        Assert.False(inv.AddItem(sword));
        Assert.False(inv.AddItem(sword, new Vector2i(0, 0)));
        Assert.False(inv.AddItem(sword, 1, 0, 0, true));
        Assert.Equal(0, inv.NrOfItems());

        Assert.True(inv.CanAddItem(Item("Lantern"), 1));
        Assert.True(inv.AddItem(Item("Lantern"), 1, 0, 0, true));
        Assert.Equal(1, inv.NrOfItems());
        // The filter holds only for mount inventories: the player's inventory still takes the
        // sword.
        Assert.True(_player.GetInventory().AddItem(sword));
    }

    [Fact]
    public void AcceptedItemsAreTrimmedIgnoreCaseAndEmptyEntriesMatchNothing()
    {
        // A list with spaces, an empty entry and lower case; "lantern" still matches the Lantern
        // item.
        Plugin.AcceptedItems.Value = "Torch, ,  lantern";
        Inventory inv = Mount().GetInventory();
        // An item with no prefab and a null item are both refused, so the empty entry matches
        // nothing.
        Assert.False(inv.CanAddItem(new ItemDrop.ItemData(), 1));
        Assert.False(inv.CanAddItem(null, 1));
        Assert.True(inv.CanAddItem(Item("Lantern"), 1));
    }

    [Fact]
    public void TakeAllMovesWhatFitsAndStackAllDoesNothing()
    {
        HeadSlot slot = Mount();
        Inventory inv = slot.GetInventory();
        // Lanterns can stack to 5, so the player's lantern has room for more.
        ObjectDB.instance.GetItemPrefab("Lantern").GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize = 5;
        inv.AddItem(Item("Lantern"));
        _player.GetInventory().AddItem(Item("Lantern"));
        // The ship's chest answers stack requests on the same net view; it holds lanterns too.
        slot.transform.parent.Find("chest").GetComponent<Container>().GetInventory().AddItem(Item("Lantern"));

        // StackAll plus a frame leaves the mount's lantern and the player's lantern at 1 each,
        // although both could stack.
        slot.StackAll();
        TestHost.Frames(1);
        Assert.Equal(1, inv.GetAllItems().Single().m_stack);
        Assert.Equal(1, _player.GetInventory().GetAllItems().Single().m_stack);

        // Take-all moves the mount's lantern onto the player's stack: 1 + 1 = 2.
        Assert.True(slot.TakeAll(_player));
        Assert.Equal(0, inv.NrOfItems());
        Assert.Equal(2, _player.GetInventory().GetAllItems().Single().m_stack);

        // An item that doesn't fit stays, and take-all still reports true.
        inv.AddItem(Item("Lantern"));
        // Fills the player's inventory with swords until AddItem fails.
        while (_player.GetInventory().AddItem(Item("SwordIron"))) { }
        // The player's lantern stack is raised to the maximum of 5, so the mount's lantern has
        // nowhere to go.
        _player.GetInventory().GetAllItems().First(i => i.m_stack == 2).m_stack = 5;
        Assert.True(slot.TakeAll(_player));
        Assert.Equal(1, inv.NrOfItems());
    }

    [Fact]
    public void ContentsAreSavedInTheShipZdoAndOtherViewsReloadThem()
    {
        HeadSlot slot = Mount();
        ZDO zdo = slot.GetComponentInParent<ZNetView>().GetZDO();
        // The next net view binds to this same ZDO, so the second ship is another view of the
        // first ship's data.
        ZNetView.m_initZDO = zdo;
        HeadSlot other = Mount(NewShip());
        Assert.Equal(0, other.GetInventory().NrOfItems());

        ItemDrop.ItemData lantern = Item("Lantern");
        lantern.m_durability = 42f;
        lantern.m_customData["lit"] = "on";
        slot.GetInventory().AddItem(lantern);
        // Adding the item writes the contents into the ship ZDO at once, as a byte array under the
        // plugin's key.
        Assert.NotNull(zdo.GetByteArray("talretro_shiplantern_items"));
        TestHost.Frames(20);
        // After 20 frames the other view has not reloaded yet; after 60 it has.
        Assert.Equal(0, other.GetInventory().NrOfItems());
        TestHost.Frames(40);
        ItemDrop.ItemData loaded = other.GetInventory().GetAllItems().Single();
        Assert.NotSame(lantern, loaded);
        // The reload makes a new item with the same prefab, durability and custom data.
        Assert.Equal((ObjectDB.instance.GetItemPrefab("Lantern"), 42f, "on"), (loaded.m_dropPrefab, loaded.m_durability, loaded.m_customData["lit"]));
        // The writer's own slot still holds one item, so the reload did not duplicate it there.
        Assert.Equal(1, slot.GetInventory().NrOfItems());
    }

    [Fact]
    public void ALanternShowsAChainedVisualWithAStrongerLight()
    {
        LanternPrefab();
        HeadSlot slot = Mount();
        slot.GetInventory().AddItem(Item("Lantern"));
        Transform visual = slot.transform.Find("LanternVisual");
        // Six links, then the body, in that order under the visual.
        Assert.Equal(new[] { "Link0", "Link1", "Link2", "Link3", "Link4", "Link5", "Body" },
            Enumerable.Range(0, visual.childCount).Select(i => visual.GetChild(i).name));
        // The first four links take the broken-lantern meshes 016, 014, 011 and 016 again.
        Assert.Equal(new[] { "LanternBroken.016", "LanternBroken.014", "LanternBroken.011", "LanternBroken.016" },
            Enumerable.Range(0, 4).Select(i => visual.Find("Link" + i).GetComponentInChildren<MeshFilter>().sharedMesh.name));
        Assert.Equal("LanternBroken.013", visual.Find("Body/m").GetComponent<MeshFilter>().sharedMesh.name);
        Assert.Equal("lantern_mat", visual.Find("Body/m").GetComponent<MeshRenderer>().sharedMaterial.name);
        // The body's light has range 6, double the 3 on the prefab's light.
        Assert.Equal(6f, visual.Find("Body/LanternLight").GetComponent<Light>().range);
        Assert.NotNull(visual.Find("Body/LanternFlare"));

        // Taking the lantern out drops the visual.
        slot.TakeAll(_player);
        TestHost.Frames(1);
        Assert.Null(slot.transform.Find("LanternVisual"));
    }

    [Fact]
    public void NoVisualInBatchModeOrWithoutThePrefab()
    {
        HeadSlot slot = Mount();
        slot.GetInventory().AddItem(Item("Lantern"));
        TestHost.Frames(1);
        // With the lantern prefab unregistered, adding a lantern builds nothing and logs a
        // warning.
        Assert.Null(slot.transform.Find("LanternVisual"));
        Assert.Contains("[Warning] dvergrprops_lantern prefab not found", TestHost.Log);

        LanternPrefab();
        // In batch mode, with the prefab present, neither the visual nor the arm is built.
        Application.isBatchMode = true;
        slot = Mount();
        slot.GetInventory().AddItem(Item("Lantern"));
        TestHost.Frames(1);
        Assert.Null(slot.transform.Find("LanternVisual"));
        Assert.Null(slot.transform.Find("LanternArm"));
    }

    [Fact]
    public void TheChainHangsFromTheTipAndSwingsBackUnderIt()
    {
        LanternPrefab();
        HeadSlot slot = Mount();
        // One frame first, so the arm exists before the lantern goes in.
        TestHost.Frames(1);
        Transform tip = slot.transform.Find("LanternArm/m");
        slot.GetInventory().AddItem(Item("Lantern"));
        // Placed at once (a zero step): straight below the arm's tip.
        Transform body = slot.transform.Find("LanternVisual/Body");
        // A point on the arm's tip, in the tip's own space; the body must hang below it in x and z
        // and over 0.3 m lower.
        Vector3 below = tip.TransformPoint(new Vector3(-0.875f, 0.2f, 0f));
        Near(new Vector3(below.x, body.position.y, below.z), body.position);
        Assert.True(body.position.y < below.y - 0.3f);

        Transform ship = slot.transform.parent;
        Vector3 rest = body.position;
        // Moves the ship 1 m along x in one go.
        ship.position += new Vector3(1f, 0f, 0f);
        TestHost.Frames(5);
        // Five frames later the body has moved less than 0.9 m, so the chain trails the ship.
        Assert.True(body.position.x < rest.x + 0.9f, "lags behind the jolt");
        TestHost.Frames(600);
        // After 600 frames it has settled 1 m from where it rested, within 2 cm.
        Near(rest + new Vector3(1f, 0f, 0f), body.position, 0.02f);
    }

    [Fact]
    public void TheArmIsBuiltOnceAndPlacedFromTheSettings()
    {
        LanternPrefab();
        HeadSlot slot = Mount();
        Plugin.OffsetX.Value = 0.2f;
        Plugin.ArmYaw.Value = 45f;
        Plugin.ArmPitch.Value = 10f;
        Plugin.VisualScale.Value = 1.2f;
        // Two frames, so the arm is placed again from the changed settings.
        TestHost.Frames(2);
        Transform arm = slot.transform.Find("LanternArm");
        // There is only one arm although the settings changed, so the arm is moved, not rebuilt.
        Assert.Single(slot.GetComponentsInChildren<Transform>(true), t => t.name == "LanternArm");
        // root: the head's lantern point (0.25 m before it, 45% up) plus the anchor offsets
        Vector3 root = slot.transform.TransformPoint(new Vector3(0f, -0.05f, 0.6f) + new Vector3(0.2f, 0.416f, -0.73f));
        Near(root, arm.position);
        Near(Vector3.one * 1.2f, arm.localScale);
        // The ship's rotation, then yaw 45° about y, then pitch about z with its sign flipped: a
        // pitch of 10 becomes −10°.
        Quaternion want = slot.transform.parent.rotation * Quaternion.Euler(0f, 45f, 0f) * Quaternion.Euler(0f, 0f, -10f);
        Assert.True(Quaternion.Angle(want, arm.rotation) < 0.1f);

        // With the arm hidden, the lantern hangs from the arm's root point instead, within 1 cm in
        // x and z.
        Plugin.ShowArm.Value = false;
        slot.GetInventory().AddItem(Item("Lantern"));
        TestHost.Frames(1);
        Assert.False(arm.gameObject.activeSelf);
        Vector3 body = slot.transform.Find("LanternVisual/Body").position;
        Near(new Vector3(root.x, body.y, root.z), body, 0.01f);
    }

    [Fact]
    public void EnabledOffPatchesNothingAndLogHeadBoundsLogs()
    {
        var harmony = new Harmony(Plugin.Guid);
        // Removes every patch under the plugin's id, so the check that follows sees only what the
        // new instance applies.
        harmony.UnpatchAll(Plugin.Guid);
        Plugin.Enabled.Value = false;
        // A plugin instance that starts with Enabled off patches nothing, attaches no mount and
        // logs no load message.
        new GameObject("off").AddComponent<Plugin>();
        Assert.Empty(Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid)));
        Assert.Null(Mount());
        Assert.False(TestHost.Logged("ShipLantern 0.3.4 loaded"));

        Plugin.Enabled.Value = true;
        Plugin.LogBounds.Value = true;
        new GameObject("on").AddComponent<Plugin>();
        Assert.True(TestHost.Logged("ShipLantern 0.3.4 loaded"));
        Assert.NotNull(Mount());
        // Head bounds logging prints the skull's bounds in ship space, the y 3..4 and z
        // 10.65..11.35 set up in NewShip.
        Assert.True(TestHost.Logged("Head 'visual/hull_new/skull_head' bounds in ship space: min (-0.30, 3.00, 10.65) max (0.30, 4.00, 11.35)"));
    }

    [Fact]
    public void ChainMathKeepsLengthsHonoursTheBackLimitAndResetsAfterAJump()
    {
        Matrix4x4 id = new GameObject("space").transform.localToWorldMatrix;
        // Four points joined by three 0.5 m segments, all starting at the origin.
        var cm = new ChainMath(4);
        cm.SegLen = new[] { 0.5f, 0.5f, 0.5f };
        cm.Reset(Vector3.zero);
        void Step(Vector3 anchor, float dt = 1f / 60f) => cm.Step(dt, anchor, id, id, Vector3.right, Vector3.forward, 0f, 1f, 0.8f, 0f, 0.2f, 0f, 8, 0.3f);

        // dt 0 moves nothing; the drawn chain is shifted onto the anchor.
        Step(new Vector3(0.3f, 0f, 0f), 0f);
        // The last point hangs 3 × 0.5 = 1.5 m straight down; the first point is drawn at the
        // anchor (0.3, 0, 0).
        Near(new Vector3(0f, -1.5f, 0f), cm.P[3]);
        Near(new Vector3(0.3f, 0f, 0f), cm.Render(0));

        // Thirty steps at 60 Hz, moving the anchor 0.05 m along z each step; the last anchor z is
        // 0.05 × 29 = 1.45.
        for (int i = 0; i < 30; i++) Step(new Vector3(0f, 0f, 0.05f * i));
        // Each segment stays within 2 cm of its 0.5 m length.
        for (int i = 0; i < 3; i++) Assert.InRange((cm.P[i + 1] - cm.P[i]).magnitude, 0.48f, 0.52f);
        Assert.All(cm.P, p => Assert.True(p.z >= 1.45f - 0.2f - 1e-3f, "behind the back limit: " + p.z));

        // A 10 m jump of the anchor resets the chain to hang straight under the new anchor.
        Step(new Vector3(10f, 0f, 0f));
        Near(new Vector3(10f, -1.5f, 0f), cm.P[3], 0.01f);
    }
}
