/*
 * Binds the plug-in's settings to the BepInEx config file, installs Harmony hooks into the game,
 * and polls the hotkeys once per frame. The settings live in internal static ConfigEntry fields,
 * so the rest of the assembly reads them without holding a reference to the plug-in. Awake fills
 * every field before it calls PatchAll, so no hook and no Update call can see an unbound entry.
 * Each frame, Update advances Stacker.Tick and then hands any pressed hotkey to its runner. The
 * Patches class sets a flag around the game's stack-response handler. StackAll results inside that
 * handler go to Stacker.OnMoved, and Stacker.OnResponse runs afterwards with the grant.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace QuickStack
{
    // Start: settings, hotkeys and the game hooks that drive Stacker, Sorter, QuickButton and the locks.
    [BepInPlugin(GUID, NAME, VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Serves as the plug-in id and, in Awake, as the Harmony id. BepInEx also names the
        /// plug-in's .cfg file after it, so changing it leaves saved settings behind in the old
        /// file.
        /// </summary>
        public const string GUID = "talretro.quickstack";
        public const string NAME = "QuickStack";
        public const string VERSION = "1.0.0";

        /// <summary>
        /// Assigned first thing in Awake and null before then.
        /// </summary>
        internal static ManualLogSource Log;

        // 1 - Quick Stack
        internal static ConfigEntry<KeyboardShortcut> StackKey;
        /// <summary>
        /// Read through EffectiveRadius, which returns the value already held inside the 1 to 50
        /// range.
        /// </summary>
        internal static ConfigEntry<float> Radius;
        /// <summary>
        /// Three separate entries that share one declaration. Each is bound on its own line in
        /// Awake.
        /// </summary>
        internal static ConfigEntry<bool> HotkeyOpenChestOnly, IncludeVehicles, ShowMessage;
        /// <summary>
        /// Kept as one raw comma-separated string. Nothing in this class splits or checks it.
        /// </summary>
        internal static ConfigEntry<string> Excluded;

        // 2 - Sort
        internal static ConfigEntry<KeyboardShortcut> SortKey;
        /// <summary>
        /// Bound in the "2 - Sort" section. SortHotbar defaults to false and SortHotkeyOpenChest to
        /// true.
        /// </summary>
        internal static ConfigEntry<bool> SortHotbar, SortHotkeyOpenChest;

        // 3 - Lock
        internal static ConfigEntry<KeyboardShortcut> LockKey;
        /// <summary>
        /// Also gates the lock hotkey in Update, which reads LockKey only when this is true.
        /// </summary>
        internal static ConfigEntry<bool> LockEnabled;

        // 4 - Buttons
        internal static ConfigEntry<bool> ShowButton, ShowSortButton, ShowChestSortButton;
        /// <summary>
        /// Limited to 16 through 120 by its acceptable range, so a file value of 200 is held as
        /// 120.
        /// </summary>
        internal static ConfigEntry<float> ButtonSize;
        /// <summary>
        /// Both offsets default to Vector2.zero, which leaves the buttons at their normal places.
        /// </summary>
        internal static ConfigEntry<Vector2> ButtonOffset, ChestSortNudge;
        /// <summary>
        /// TextColor is only a string here. Empty means the armor text colour, as its description
        /// says.
        /// </summary>
        internal static ConfigEntry<string> ButtonLabel, SortText, TextColor;

        /// <summary>
        /// The scan radius in metres; the entry's range keeps it between 1 and 50.
        /// </summary>
        internal static float EffectiveRadius => Radius.Value;

        /// <summary>
        /// The order matters: Log comes first so later steps can log, every Bind comes next, and
        /// patching comes last. That way no patched method runs against a null entry.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            // The numeric prefixes on section names keep the sections in this order, because the
            // .cfg file lists sections sorted by name.
            StackKey = Config.Bind("1 - Quick Stack", "Hotkey", new KeyboardShortcut(KeyCode.G),
                "Stacks into every container within Radius (only into the open one with HotkeyOpenChestOnly).");
            // A value outside 1 to 50 is clamped rather than rejected. For example, 80 in the file
            // is read as 50, and 0.5 is read as 1.
            Radius = Config.Bind("1 - Quick Stack", "Radius", 10f,
                new ConfigDescription("Metres around the player that are searched for containers.",
                    new AcceptableValueRange<float>(1f, 50f)));
            HotkeyOpenChestOnly = Config.Bind("1 - Quick Stack", "HotkeyOpenChestOnly", false,
                "With a container open, the hotkey stacks into that container only.");
            IncludeVehicles = Config.Bind("1 - Quick Stack", "IncludeVehicles", false,
                "Also stack into carts and ship storage.");
            // Bound with an empty default. Nothing in this class reads or splits the text.
            Excluded = Config.Bind("1 - Quick Stack", "Excluded", "",
                "Comma-separated containers never stacked into: object name (e.g. piece_chest_wood), " +
                "raw name (e.g. $piece_chestwood) or the name shown in game.");
            ShowMessage = Config.Bind("1 - Quick Stack", "ShowMessage", true,
                "Show the result of a quick stack or sort in the centre of the screen.");

            SortKey = Config.Bind("2 - Sort", "Hotkey", new KeyboardShortcut(KeyCode.H),
                "Sorts the inventory (or the open chest with SortHotkeyOpenChest).");
            SortHotbar = Config.Bind("2 - Sort", "SortHotbar", false,
                "Also sort the hotbar (the top row).");
            SortHotkeyOpenChest = Config.Bind("2 - Sort", "SortHotkeyOpenChest", true,
                "With a container open, the sort hotkey sorts that container.");

            LockEnabled = Config.Bind("3 - Lock", "Enabled", true,
                "Locked items keep their cell through every sort and show a marker.");
            LockKey = Config.Bind("3 - Lock", "Hotkey", new KeyboardShortcut(KeyCode.L),
                "Locks or unlocks the item under the pointer in the inventory.");

            // Button settings apply live.
            ShowButton = Live(Config.Bind("4 - Buttons", "ShowQuickStackButton", true, "Show the Quick Stack button."));
            // Each button entry goes through Live, so edits made in game or by reloading the file
            // reach QuickButton.Apply without a restart.
            ShowSortButton = Live(Config.Bind("4 - Buttons", "ShowSortButton", true, "Show the Sort button under it."));
            ShowChestSortButton = Live(Config.Bind("4 - Buttons", "ShowChestSortButton", true,
                "Show the Sort button beside the container's Place Stacks button."));
            ButtonSize = Live(Config.Bind("4 - Buttons", "ButtonSize", 40f,
                new ConfigDescription("Width and height of the buttons.", new AcceptableValueRange<float>(16f, 120f))));
            ButtonOffset = Live(Config.Bind("4 - Buttons", "ButtonOffset", Vector2.zero,
                "Moves the Quick Stack and Sort buttons from their place between armor and weight."));
            ChestSortNudge = Live(Config.Bind("4 - Buttons", "ChestSortNudge", Vector2.zero,
                "Moves the chest Sort button from its place beside Place Stacks."));
            ButtonLabel = Live(Config.Bind("4 - Buttons", "ButtonLabel", "QS", "Label of the Quick Stack button."));
            SortText = Live(Config.Bind("4 - Buttons", "SortText", "Sort", "Label of both Sort buttons."));
            // This text is not checked when it is bound. Any text is stored as given.
            TextColor = Live(Config.Bind("4 - Buttons", "TextColor", "",
                "Label colour as hex (e.g. #FFD94D); empty uses the armor text colour."));

            // Finds every [HarmonyPatch] class in this assembly, which means Patches. The patches
            // are registered under the same id as the plug-in.
            new Harmony(GUID).PatchAll(typeof(Plugin).Assembly);
            Log.LogInfo(NAME + " " + VERSION + " loaded");
        }

        /// <summary>
        /// Returns the entry it was given, so it can wrap Config.Bind inline. SettingChanged fires
        /// only when the value really changes, so setting the same value again does not re-apply
        /// the buttons.
        /// </summary>
        private static ConfigEntry<T> Live<T>(ConfigEntry<T> entry)
        {
            entry.SettingChanged += (s, a) => QuickButton.Apply();
            return entry;
        }

        /// <summary>
        /// Runs every frame after Awake. Tick comes before the CanUseHotkey check, so a waiting run
        /// still finishes on frames where hotkeys are refused.
        /// </summary>
        private void Update()
        {
            // Finishes a waiting run once every container answered or the timeout passed.
            Stacker.Tick();
            if (!Stacker.CanUseHotkey())
            {
                return;
            }
            // IsDown is true only on the frame the key goes down, so holding G starts a single
            // run.
            if (StackKey.Value.IsDown())
            {
                Stacker.RunHotkey();
            }
            // Checked independently of the stack key. If both keys go down in the same frame, the
            // stack run starts first and the sort follows.
            if (SortKey.Value.IsDown())
            {
                Sorter.RunHotkey();
            }
            // LockEnabled comes first, so with locking off the lock key is not even read.
            if (LockEnabled.Value && LockKey.Value.IsDown())
            {
                Locks.ToggleHovered();
            }
        }
    }

    /// <summary>
    /// The class-level attribute lets PatchAll pick up this class. Each method names its own
    /// target.
    /// </summary>
    [HarmonyPatch]
    internal static class Patches
    {
        /// <summary>
        /// True while a container handles the answer to a stack request, so only the items that
        /// answer moves are counted.
        /// </summary>
        private static bool _answering;

        /// <summary>
        /// A postfix, so the GUI's own Awake has finished and its objects exist when the buttons
        /// are created.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "Awake"), HarmonyPostfix]
        private static void GuiAwake(InventoryGui __instance)
        {
            QuickButton.Create(__instance);
        }

        /// <summary>
        /// Raises the flag before the game's handler body runs. Any StackAll the handler makes
        /// therefore happens while the flag is set.
        /// </summary>
        [HarmonyPatch(typeof(Container), "RPC_StackResponse"), HarmonyPrefix]
        private static void StackResponsePrefix()
        {
            _answering = true;
        }

        [HarmonyPatch(typeof(Container), "RPC_StackResponse"), HarmonyPostfix]
        private static void StackResponse(bool granted)
        {
            _answering = false;
            Stacker.OnResponse(granted);
        }

        [HarmonyPatch(typeof(Inventory), "StackAll"), HarmonyPostfix]
        private static void Moved(int __result)
        {
            if (_answering)
            {
                Stacker.OnMoved(__result);
            }
        }

        // Markers follow the items whenever the game redraws a grid.
        [HarmonyPatch(typeof(InventoryGrid), "UpdateInventory"), HarmonyPostfix]
        private static void GridUpdated(InventoryGrid __instance)
        {
            // A postfix, so the grid's elements already show the current items when the markers
            // are placed.
            LockMarkers.Refresh(__instance);
        }

        /// <summary>
        /// A prefix, so Stacker is reset before the game's own logout code runs.
        /// </summary>
        [HarmonyPatch(typeof(Game), "Logout"), HarmonyPrefix]
        private static void Logout()
        {
            Stacker.Reset();
        }
    }
}
