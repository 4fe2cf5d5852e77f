/*
 * Adds a one-slot container to the Longship's prow that holds only configured lantern items and
 * shows the stored lantern hanging on a chain from a bracket arm. A Harmony postfix on Ship.Awake
 * starts a coroutine that creates a child object carrying a HeadSlot, sized from the prow head's
 * mesh bounds when they are found. HeadSlot keeps its items as a serialized package on the ship's
 * ZDO. The owner saves on every change, and every client polls once a second to reload changes
 * made elsewhere. Opening goes through an RPC pair that hands ZDO ownership to the opener.
 * Prefixes on Inventory and Container leave every other container untouched, and LateUpdate places
 * the arm and steps the chain from its tip each frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ShipLantern
{
    /// <summary>
    /// Config entries are static so the patches and HeadSlot read live values; placement and chain
    /// values are read each frame, so edits apply without a restart.
    /// </summary>
    [BepInPlugin(Guid, "ShipLantern", Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Used as both the plugin id and the Harmony id.
        /// </summary>
        public const string Guid = "talretro.shiplantern";
        public const string Version = "0.3.4";
        public static Plugin Instance;
        public static BepInEx.Logging.ManualLogSource Log;
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<string> AcceptedItems;
        public static ConfigEntry<bool> ShowArm;
        public static ConfigEntry<float> ArmYaw, ArmPitch, LinkSpacing;
        public static ConfigEntry<float> OffsetX, OffsetY, OffsetZ, VisualScale, LightRangeMultiplier;
        public static ConfigEntry<float> Gravity, Damping, IdleSway, BackLimit, Smoothing;
        public static ConfigEntry<int> ChainLinks;
        public static ConfigEntry<bool> LogBounds;

        private void Awake()
        {
            Instance = this; Log = Logger;
            // Needed on server and clients because the items live on the ship's ZDO and the open
            // request is handled by the ZDO owner.
            Enabled = Config.Bind("1 General", "Enabled", true, "Adds a one-slot lantern mount to the Longship's front head. Needed on server AND clients.");
            AcceptedItems = Config.Bind("1 General", "AcceptedItems", "Lantern", "Comma-separated item prefab names the mount accepts (e.g. Lantern,Lantern_DN,Lantern_hooded).");
            OffsetX = Config.Bind("2 Placement", "AnchorX", 0f, new ConfigDescription("Move the arm's root (the chain hangs from its tip) sideways (ship local, metres). Client-side; changes apply live.", new AcceptableValueRange<float>(-1.0f, 1.0f)));
            OffsetY = Config.Bind("2 Placement", "AnchorY", 0.416f, new ConfigDescription("Move the arm's root up/down (ship local, metres).", new AcceptableValueRange<float>(-1.0f, 1.5f)));
            OffsetZ = Config.Bind("2 Placement", "AnchorZ", -0.73f, new ConfigDescription("Move the arm's root (and with it the chain) forward/back (ship local, metres).", new AcceptableValueRange<float>(-1.5f, 1.5f)));
            VisualScale = Config.Bind("2 Placement", "Scale", 0.7f, new ConfigDescription("Size of the chain and lantern (1 = size of the wall-mounted Dverger lantern).", new AcceptableValueRange<float>(0.2f, 2.0f)));
            ChainLinks = Config.Bind("3 Chain", "ChainLinks", 6, new ConfigDescription("Number of chain links.", new AcceptableValueRange<int>(1, 12)));
            ShowArm = Config.Bind("2 Placement", "ShowArm", true, "Show the lantern's holder arm (the 'tongue') that the chain hangs from.");
            ArmYaw = Config.Bind("2 Placement", "ArmYaw", 90f, new ConfigDescription("Direction the arm points, degrees around the vertical axis (ship local). 90 = straight forward out of the mouth, 0 = to the left, 180 = to the right.", new AcceptableValueRange<float>(-180f, 180f)));
            ArmPitch = Config.Bind("2 Placement", "ArmPitch", -15.55f, new ConfigDescription("Tilt the arm: positive = tip up, negative = tip down (degrees). The chain follows the tip.", new AcceptableValueRange<float>(-90f, 90f)));
            LinkSpacing = Config.Bind("3 Chain", "LinkSpacing", 0.74f, new ConfigDescription("How far apart the links sit, as a fraction of link height (below 1 = links overlap/interlock).", new AcceptableValueRange<float>(0.4f, 1.1f)));
            Gravity = Config.Bind("3 Chain", "Gravity", 3.0f, new ConfigDescription("Gravity multiplier for the swinging (higher = snappier swing).", new AcceptableValueRange<float>(0, 3f)));
            Damping = Config.Bind("3 Chain", "Damping", 0.8f, new ConfigDescription("Swing damping per second (0 = swings forever, higher = settles faster).", new AcceptableValueRange<float>(0, 5f)));
            IdleSway = Config.Bind("3 Chain", "IdleSway", 0.0f, new ConfigDescription("Small constant sea-breeze sway (m/s2), so the lantern is never perfectly still.", new AcceptableValueRange<float>(0, 2f)));
            Smoothing = Config.Bind("3 Chain", "Smoothing", 0.045f, new ConfigDescription("Seconds over which the lantern's hanging point is smoothed before the swing is worked out. Higher = calmer lantern that follows the ship's rocking more slowly, 0 = follows every jolt (jittery).", new AcceptableValueRange<float>(0f, 0.3f)));
            BackLimit = Config.Bind("3 Chain", "BackLimit", 0.6f, new ConfigDescription("How far (metres) the chain may swing back past the hanging point towards the ship's head before it is stopped.", new AcceptableValueRange<float>(0, 1.0f)));
            LightRangeMultiplier = Config.Bind("2 Placement", "LightRangeMultiplier", 2.0f, new ConfigDescription("Multiplier on the lantern light range.", new AcceptableValueRange<float>(0, 5f)));
            LogBounds = Config.Bind("9 Debug", "LogHeadBounds", false, "Debug: log the ship head mesh bounds, the visual changes and the chain build for every ship (helps tuning the placement).");
            // Every entry is bound before this check, so the config file is complete even when
            // disabled; when disabled nothing is patched and ships get no mount.
            if (!Enabled.Value) return;
            var h = new Harmony(Guid);
            h.PatchAll(typeof(Patches));
            PatchInventory(h);
            Logger.LogInfo("ShipLantern " + Version + " loaded");
        }

        /// <summary>
        /// The Inventory methods are patched by hand because overloads must be picked by explicit
        /// parameter types.
        /// </summary>
        private static void PatchInventory(Harmony h)
        {
            var pre = new HarmonyMethod(typeof(Patches).GetMethod("InvBlockBool"));
            var item = typeof(ItemDrop.ItemData);
            MethodInfo[] ms = {
                AccessTools.Method(typeof(Inventory), "CanAddItem", new Type[]{item, typeof(int)}),
                AccessTools.Method(typeof(Inventory), "AddItem", new Type[]{item}),
                AccessTools.Method(typeof(Inventory), "AddItem", new Type[]{item, typeof(Vector2i)}),
                AccessTools.Method(typeof(Inventory), "AddItem", new Type[]{item, typeof(int), typeof(int), typeof(int), typeof(bool)})
            };
            foreach (var m in ms)
            {
                // A missing target is logged and skipped, so the other filters still apply and
                // only that add path goes unfiltered.
                if (m == null) { Log.LogError("Inventory patch target missing - filter incomplete"); continue; }
                h.Patch(m, prefix: pre);
            }
        }

        /// <summary>
        /// Splits and trims the list on each call, so edits to AcceptedItems apply at once; e.g.
        /// "Lantern, lantern_dn" accepts Lantern_DN but not Lantern_hooded.
        /// </summary>
        public static bool Accepts(ItemDrop.ItemData item)
        {
            if (item == null) return false;
            // An item without a drop prefab is matched by an empty name, which never passes the
            // Length > 0 test, so it is refused.
            string n = item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
            return AcceptedItems.Value.Split(',').Select(s => s.Trim()).Any(s => s.Length > 0 && string.Equals(s, n, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Harmony patches for the lantern mount: only our HeadSlot container
    /// instances are affected, every other container behaves exactly as vanilla.
    /// </summary>
    public static class Patches
    {
        /// <summary>
        /// Shared prefix for all patched Inventory methods; it reads the ItemData argument by its
        /// parameter name "item".
        /// </summary>
        public static bool InvBlockBool(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // Only inventories registered by a live HeadSlot are filtered; all others run the
            // original method.
            if (!HeadSlot.Inventories.Contains(__instance)) return true;
            if (Plugin.Accepts(item)) return true;
            // A refused item makes the check or add return false and the original is skipped, so
            // callers treat it as not fitting.
            __result = false; return false;
        }

        [HarmonyPatch(typeof(Ship), "Awake"), HarmonyPostfix]
        private static void ShipAwake(Ship __instance)
        {
            // The coroutine runs on the ship itself, so it stops if the ship is destroyed before
            // it resumes.
            __instance.StartCoroutine(HeadSlot.Attach(__instance));
        }

        [HarmonyPatch(typeof(Container), "TakeAll"), HarmonyPrefix]
        private static bool TakeAll(Container __instance, Humanoid character, ref bool __result)
        {
            // Mounts use their own take-all because the base method is not run for them.
            if (!(__instance is HeadSlot slot)) return true;
            __result = slot.DoTakeAll(character);
            return false;
        }

        [HarmonyPatch(typeof(Container), "StackAll"), HarmonyPrefix]
        private static bool StackAll(Container __instance) { return !(__instance is HeadSlot); }

        [HarmonyPatch(typeof(Container), "SetInUse"), HarmonyPrefix]
        private static bool SetInUse(Container __instance, bool inUse)
        {
            // The in-use flag is routed to SetUse, which only the ZDO owner applies.
            if (!(__instance is HeadSlot slot)) return true;
            slot.SetUse(inUse);
            return false;
        }

        [HarmonyPatch(typeof(Container), "UpdateUseVisual"), HarmonyPrefix]
        private static bool UpdateUseVisual(Container __instance) { return !(__instance is HeadSlot); }
    }

    /// <summary>
    /// A Container subclass that reuses the base container GUI by filling the base class's private
    /// fields through reflection, while doing its own storage, ownership and visuals.
    /// </summary>
    public class HeadSlot : Container, Hoverable, Interactable
    {
        /// <summary>
        /// Every live mount's inventory; added in Awake and removed in OnDestroy. This set is how
        /// the inventory prefix tells mounts apart from other containers.
        /// </summary>
        public static readonly HashSet<Inventory> Inventories = new HashSet<Inventory>();
        /// <summary>
        /// Items are stored under the stable hash of this key, so changing the string makes
        /// existing saved contents unreadable.
        /// </summary>
        private const string Key = "talretro_shiplantern_items";
        private static readonly int KeyHash = Key.GetStableHashCode();
        /// <summary>
        /// Private base fields written so base Container code and the GUI see this mount's view,
        /// inventory and in-use state.
        /// </summary>
        private static readonly FieldInfo fNview = AccessTools.Field(typeof(Container), "m_nview");
        private static readonly FieldInfo fInv = AccessTools.Field(typeof(Container), "m_inventory");
        private static readonly FieldInfo fInUse = AccessTools.Field(typeof(Container), "m_inUse");

        private ZNetView nv;
        private Inventory inv;
        /// <summary>
        /// Starts at a value no real revision is expected to match, so the first non-forced Load
        /// reads the data.
        /// </summary>
        private uint lastRev = uint.MaxValue;
        private bool loading;
        private GameObject visual;
        /// <summary>
        /// Prefab name of the lantern now displayed, "" for none; UpdateVisual compares against it
        /// to skip needless rebuilds.
        /// </summary>
        private string shown = "";
        /// <summary>
        /// Lantern anchor relative to the slot object, in ship-local axes, because the slot's local
        /// rotation is left at identity.
        /// </summary>
        private Vector3 visOffset;
        private ChainSim chain;
        private Tongue tongue;
        /// <summary>
        /// Makes the arm build run at most once, even when it fails or finds nothing.
        /// </summary>
        private bool tongueTried;

        /// <summary>
        /// Yields one frame before reading the ZDO, then acts only for the Longship prefab. It also
        /// returns when a mount already exists, so a ship never gets two.
        /// </summary>
        public static IEnumerator Attach(Ship ship)
        {
            yield return null;
            if (ship == null) yield break;
            var n = ship.GetComponent<ZNetView>();
            if (n == null || n.GetZDO() == null) yield break;
            if (n.GetZDO().GetPrefab() != "VikingShip".GetStableHashCode()) yield break; // not the Longship
            if (ship.GetComponentInChildren<HeadSlot>(true) != null) yield break;

            // Ship-local fallbacks in metres, used when no head mesh is found.
            var bow = new Vector3(0f, 3.3f, 10.7f);
            var local = new Vector3(0f, 3.4f, 11.6f);
            var size = new Vector3(0.9f, 1.2f, 1.2f);
            var clickBase = new Vector3(0f, 3.84f, 11.1f);
            // With bounds of, say, min.y 2.9, size (0.6, 1.6, ...) and max.z 11.8: local y = 2.9 +
            // 0.72 = 3.62 and z = 12.05, size = (1.1, 1.1, 1.2), and the click box centre has y =
            // 2.9 + 0.6 + 0.55 = 4.05 and z = 11.55.
            Bounds? b = HeadBounds(ship);
            if (b.HasValue)
            {
                Bounds bb = b.Value;
                bow = bb.center;
                local = new Vector3(bb.center.x, bb.min.y + bb.size.y * 0.45f, bb.max.z + 0.25f);
                size = new Vector3(Mathf.Max(0.9f, bb.size.x + 0.5f), bb.size.y - 0.5f, 1.2f);
                clickBase = new Vector3(bb.center.x, bb.min.y + 0.6f + size.y * 0.5f, bb.max.z - 0.25f);
            }

            // The first ordinary container on the ship supplies the layer and inventory
            // background; without one, the piece_nonsolid layer is used.
            var template = ship.GetComponentsInChildren<Container>(true).FirstOrDefault(c => !(c is HeadSlot));
            var go = new GameObject("ShipLantern_HeadSlot");
            // The object stays inactive while components are added, so HeadSlot.Awake is deferred
            // until SetActive(true), after m_bkg and the other fields are set.
            go.SetActive(false);
            go.transform.SetParent(ship.transform, false);
            go.transform.localPosition = bow;
            go.layer = template != null ? template.gameObject.layer : LayerMask.NameToLayer("piece_nonsolid");
            var col = go.AddComponent<BoxCollider>();
            col.isTrigger = true;
            col.size = size;
            // The collider centre is local to the object placed at bow, hence the subtraction.
            col.center = clickBase - bow;
            var c = go.AddComponent<HeadSlot>();
            c.visOffset = local - bow;
            c.m_name = "Lantern mount";
            c.m_width = 1; c.m_height = 1;
            c.m_checkGuardStone = false;
            if (template != null) c.m_bkg = template.m_bkg;
            go.SetActive(true);
        }

        /// <summary>Mesh extents of the ship's prow head in ship-local space, or null.</summary>
        private static Bounds? HeadBounds(Ship ship)
        {
            // Any exception yields null, so Attach falls back to the defaults.
            try
            {
                Bounds? total = null;
                foreach (var name in new[] { "visual/hull_new/skull_head", "visual/hull_new/dragon_head", "visual/unused/dragon_head" })
                {
                    // Each head path is tried under a "ship/" child first, then directly under the
                    // ship.
                    Transform t = ship.transform.Find("ship/" + name) ?? ship.transform.Find(name);
                    if (t == null) continue;
                    var mf = t.GetComponent<MeshFilter>();
                    if (mf == null || mf.sharedMesh == null) continue;
                    Bounds lb = mf.sharedMesh.bounds;
                    Bounds wb = default; bool first = true;
                    // All eight corners go through the head's and the ship's transforms, so a
                    // rotated or scaled head still gives a correct axis-aligned box in ship space.
                    for (int i = 0; i < 8; i++)
                    {
                        // Bits 0, 1 and 2 of i choose the sign of the x, y and z extents; e.g. i =
                        // 5 gives (+x, -y, +z).
                        var corner = lb.center + Vector3.Scale(lb.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                        Vector3 p = ship.transform.InverseTransformPoint(t.TransformPoint(corner));
                        if (first) { wb = new Bounds(p, Vector3.zero); first = false; }
                        else wb.Encapsulate(p);
                    }
                    if (Plugin.LogBounds.Value) Plugin.Log.LogInfo("Head '" + name + "' bounds in ship space: min " + wb.min.ToString("F2") + " max " + wb.max.ToString("F2"));
                    // Only the first head found is kept; heads later in the list are only logged.
                    if (!total.HasValue) total = wb;
                }
                return total;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Head bounds failed: " + e.Message); return null; }
        }

        /// <summary>
        /// Finds the ship's ZNetView, creates and registers the 1x1 inventory, wires it into the
        /// base class and RPCs, loads stored contents, then polls every second.
        /// </summary>
        private void Awake()
        {
            nv = GetComponentInParent<ZNetView>();
            // Without a ZDO it returns early, leaving inv null and starting no polling.
            if (nv == null || nv.GetZDO() == null) return;
            inv = new Inventory("Lantern mount", m_bkg, 1, 1);
            Inventories.Add(inv);
            // Every inventory change, including those from Load, goes through OnInvChanged.
            inv.m_onChanged += OnInvChanged;
            fNview.SetValue(this, nv);
            fInv.SetValue(this, inv);
            // These names must match those used in Interact and RPC_RequestOpen.
            nv.Register<long>("PHL_RequestOpen", RPC_RequestOpen);
            nv.Register<bool>("PHL_OpenResponse", RPC_OpenResponse);
            Load(true);
            InvokeRepeating("Poll", 1f, 1f);
        }

        /// <summary>
        /// Removing the inventory keeps the static set from holding inventories of destroyed ships.
        /// </summary>
        private void OnDestroy() { if (inv != null) Inventories.Remove(inv); }

        /// <summary>The lantern's root: the point where the arm meets the ship (the only fixed point).</summary>
        private Vector3 Root()
        {
            // Adds the live Anchor offsets to visOffset and converts to world space on each call,
            // so the root follows the moving ship.
            return transform.TransformPoint(visOffset + new Vector3(Plugin.OffsetX.Value, Plugin.OffsetY.Value, Plugin.OffsetZ.Value));
        }

        /// <summary>The chain's fixed top point: the arm's tip, or the root when there is no arm.</summary>
        private Vector3 Tip()
        {
            Vector3 root = Root();
            if (tongue == null) return root;
            // Place also moves, scales and shows or hides the arm, so each call to Tip keeps the
            // arm in place; the ship's transform supplies the rotation.
            return tongue.Place(root, transform.parent != null ? transform.parent : transform);
        }

        private void LateUpdate()
        {
            // The arm is built lazily once ZNetScene exists, since its mesh comes from a scene
            // prefab, and never on a batch-mode server.
            if (tongue == null && !Application.isBatchMode && !tongueTried && ZNetScene.instance != null)
            {
                tongueTried = true;
                try { tongue = Tongue.Build(transform); } catch (Exception e) { Plugin.Log.LogWarning("Tongue: " + e.Message); }
            }
            if (tongue == null && chain == null) return;
            // Tip runs even when no lantern is stored, so the empty arm still follows the ship.
            Vector3 tip = Tip();
            // The chain is stepped only while a lantern visual exists.
            if (chain != null && visual != null) chain.Step(Time.deltaTime, tip);
        }

        public string GetHoverName() { return m_name; }

        public string GetHoverText()
        {
            // "$" tokens are resolved by Localize.
            string s = m_name + (inv != null && inv.NrOfItems() == 0 ? " ( $piece_container_empty )" : "");
            s += "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open";
            return Localization.instance.Localize(s);
        }

        public bool Interact(Humanoid character, bool hold, bool alt)
        {
            // Holding the key does nothing; the request goes out by RPC, and only the ZDO owner
            // acts on it, since RPC_RequestOpen returns otherwise.
            if (hold || nv == null) return false;
            nv.InvokeRPC("PHL_RequestOpen", global::Game.instance.GetPlayerProfile().GetPlayerID());
            return true;
        }

        /// <summary>Ownership is handed to the opener so the container GUI works for them.</summary>
        private void RPC_RequestOpen(long sender, long playerID)
        {
            // Only the current owner can grant; if the mount is already open it refuses.
            if (!nv.IsOwner()) return;
            if ((bool)fInUse.GetValue(this))
            {
                nv.InvokeRPC(sender, "PHL_OpenResponse", new object[] { false });
                return;
            }
            // The requester is sent the current ZDO before ownership moves to them and before the
            // grant, so they open with the latest contents and become the one who saves.
            ZDOMan.instance.ForceSendZDO(sender, nv.GetZDO().m_uid);
            nv.GetZDO().SetOwner(sender);
            nv.InvokeRPC(sender, "PHL_OpenResponse", new object[] { true });
        }

        private void RPC_OpenResponse(long sender, bool granted)
        {
            var player = Player.m_localPlayer;
            if (player == null) return;
            // Opens the base container GUI on this mount.
            if (granted) InventoryGui.instance.Show(this, 1);
            else player.Message(MessageHud.MessageType.Center, "$msg_inuse", 0, null);
        }

        public void SetUse(bool inUse)
        {
            // Only the owner records the in-use flag, which RPC_RequestOpen and Load read.
            if (nv == null || !nv.IsOwner()) return;
            fInUse.SetValue(this, inUse);
        }

        /// <summary>Moves the mount's contents into the taker's inventory where they fit.</summary>
        public bool DoTakeAll(Humanoid who)
        {
            // Iterates over a copy because moving items removes them from inv; items that don't
            // fit stay in the mount, and it still returns true.
            if (inv == null || who == null) return false;
            var target = who.GetInventory();
            foreach (var item in inv.GetAllItems().ToList())
            {
                if (target.CanAddItem(item, item.m_stack)) target.MoveItemToThis(inv, item);
            }
            return true;
        }

        private void OnInvChanged()
        {
            // inv.Load fires m_onChanged; the flag keeps a load from being saved straight back to
            // the ZDO. Load updates the visual itself afterwards.
            if (loading) return;
            // Every client refreshes its visual, but only the owner writes the change back to the
            // ZDO.
            UpdateVisual();
            if (nv == null || !nv.IsOwner()) return;
            Save();
        }

        private void Save()
        {
            var pkg = new ZPackage();
            inv.Save(pkg);
            // The new revision is recorded so the next Poll does not reload this client's own
            // save.
            nv.GetZDO().Set(KeyHash, pkg.GetArray());
            lastRev = nv.GetZDO().DataRevision;
        }

        private void Poll()
        {
            if (nv == null || !nv.IsValid()) return;
            Load(false);
        }

        private void Load(bool force)
        {
            var z = nv.GetZDO();
            // Unforced loads run only when the ZDO revision has changed since the last save or
            // load.
            if (!force && z.DataRevision == lastRev) return;
            if (!force && (bool)fInUse.GetValue(this)) return; // never rebuild the grid under an open UI
            lastRev = z.DataRevision;
            byte[] data = z.GetByteArray(KeyHash, null);
            // With no stored data the inventory is left as it is and only the visual is refreshed.
            if (data == null) { UpdateVisual(); return; }
            loading = true;
            try { inv.Load(new ZPackage(data)); }
            finally { loading = false; }
            UpdateVisual();
        }

        /// <summary>
        /// Debug listing of a transform tree down to depth 4, with each level indented two more
        /// spaces, showing active state, scale and component types.
        /// </summary>
        private static void DumpTree(Transform t, int d)
        {
            if (d > 4) return;
            Plugin.Log.LogInfo(new string(' ', d * 2) + t.name + " active=" + t.gameObject.activeSelf + " scale=" + t.localScale.ToString("F2") + " [" + string.Join(" ", t.GetComponents<Component>().Where(c => c != null && !(c is Transform)).Select(c => c.GetType().Name).ToArray()) + "]");
            for (int i = 0; i < t.childCount; i++) DumpTree(t.GetChild(i), d + 1);
        }

        private void UpdateVisual()
        {
            try
            {
                string want = "";
                // Only the first item's prefab name decides the visual, and the chain is rebuilt
                // only when that name changes; e.g. swapping Lantern for Lantern_DN destroys the
                // old chain and builds a new one.
                var item = inv.GetAllItems().FirstOrDefault();
                if (item != null && item.m_dropPrefab != null) want = item.m_dropPrefab.name;
                if (want == shown) return;
                if (Plugin.LogBounds.Value) Plugin.Log.LogInfo("UpdateVisual: want='" + want + "' batch=" + Application.isBatchMode);
                shown = want;
                // Destroying the visual also drops the chain, so LateUpdate stops stepping it.
                if (visual != null) { UnityEngine.Object.Destroy(visual); visual = null; chain = null; }
                if (want == "") return;
                // shown was already updated, so a batch-mode server does not retry on every
                // change.
                if (Application.isBatchMode) return; // dedicated server has no renderers/audio
                visual = new GameObject("LanternVisual");
                visual.transform.SetParent(transform, false);
                chain = ChainSim.Build(visual, transform.parent != null ? transform.parent : transform);
                // When the build fails, shown keeps the new name, so no retry happens until the
                // item changes.
                if (chain == null) { UnityEngine.Object.Destroy(visual); visual = null; return; }
                // Places the new chain at the current tip at once, so it does not appear at the
                // origin for a frame.
                chain.Step(0f, Tip());
            }
            catch (Exception e) { Plugin.Log.LogWarning("UpdateVisual: " + e); }
        }
    }

    /// <summary>The lantern's tongue: the wall-mounted lantern bracket arm (mesh LanternBroken.019 from
    /// dvergrprops_lantern). The chain hangs from its tip.</summary>
    public class Tongue
    {
        private Transform arm;
        private float tipDx, tipDy;

        /// <summary>
        /// Copies the bracket mesh and its material out of the scene prefab, preferring the
        /// renderer at New/default and otherwise using the first renderer found.
        /// </summary>
        public static Tongue Build(Transform parent)
        {
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("dvergrprops_lantern") : null;
            if (prefab == null) { Plugin.Log.LogWarning("dvergrprops_lantern prefab not found (tongue)"); return null; }
            MeshFilter bar = null;
            foreach (var f in prefab.GetComponentsInChildren<MeshFilter>(true))
                if (f.sharedMesh != null && f.sharedMesh.name.StartsWith("LanternBroken.019")) { bar = f; break; }
            if (bar == null) { Plugin.Log.LogWarning("arm mesh LanternBroken.019 not found"); return null; }
            Material mat = null;
            var newOb = prefab.transform.Find("New");
            if (newOb != null && newOb.Find("default") != null)
            {
                var mr = newOb.Find("default").GetComponent<MeshRenderer>();
                if (mr != null) mat = mr.sharedMaterial;
            }
            if (mat == null) { var mr = prefab.GetComponentInChildren<MeshRenderer>(true); if (mr != null) mat = mr.sharedMaterial; }

            // The wall end of the arm is taken at max.x, centred in y and z.
            var b = bar.sharedMesh.bounds; // local: x running down the arm (max.x = wall end)
            var wall = new Vector3(b.max.x, b.center.y, b.center.z);
            var go = new GameObject("LanternArm");
            go.transform.SetParent(parent, false);
            var child = new GameObject("m");
            child.transform.SetParent(go.transform, false);
            // Shifting the mesh by -wall puts the wall end at the arm's pivot, so placing the arm
            // at the root attaches it there.
            child.transform.localPosition = -wall;
            child.AddComponent<MeshFilter>().sharedMesh = bar.sharedMesh;
            child.AddComponent<MeshRenderer>().sharedMaterial = mat;
            // the chain hangs from the tip at (-0.875, 0.2) in mesh space, taken relative to the wall end
            return new Tongue { arm = go.transform, tipDx = -0.875f - wall.x, tipDy = 0.2f - wall.y };
        }

        /// <summary>
        /// Poses the arm at the root each call and returns the chain's top point.
        /// </summary>
        public Vector3 Place(Vector3 root, Transform ship)
        {
            bool show = Plugin.ShowArm.Value;
            if (arm.gameObject.activeSelf != show) arm.gameObject.SetActive(show);
            float s = Plugin.VisualScale.Value;
            arm.localScale = Vector3.one * s;
            arm.position = root;
            // Yaw turns the arm around the ship's up axis, and pitch is applied about local Z. At
            // yaw 90 the arm's -x direction points along ship +z, and a positive pitch raises the
            // tip.
            arm.rotation = ship.rotation * Quaternion.Euler(0, Plugin.ArmYaw.Value, 0) * Quaternion.Euler(0, 0, -Plugin.ArmPitch.Value);
            // With the arm hidden, the chain hangs straight from the root.
            if (!show) return root;
            // The tip offset is scaled with the arm and rotated with it, so changes to Scale,
            // ArmYaw or ArmPitch move the chain's top point too.
            return root + arm.rotation * (new Vector3(tipDx, tipDy, 0f) * s);
        }
    }
}
