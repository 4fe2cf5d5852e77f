/*
 * Binds the mod's admin-only settings for straw bedding, boar digging and diet, wolf follow
 * distance, lox building damage and hen laying, then applies every Harmony patch in the assembly.
 * Core holds shared caches: token lists parsed from the comma-separated settings, and per-instance
 * name matches keyed by config entry. Any setting change clears the match cache, marks the diet
 * dirty and rebuilds the straw registry. Straw keeps a list of placed pieces whose names contain a
 * straw word, kept current by the Piece Awake and OnDestroy postfixes, and answers
 * horizontal-distance queries. The breeding and growing patches read it to scale Procreation and
 * Growup values while an animal stands on straw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace Talretro.AnimalHousebandry
{
    /// <summary>
    /// BepInEx refuses to load this plugin next to "talretro.henhouse". Jotunn requires every peer
    /// to run the mod, with versions matched up to the minor number.
    /// </summary>
    [BepInPlugin(Guid, "AnimalHousebandry", Version)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [BepInIncompatibility("talretro.henhouse")]
    [NetworkCompatibility(Jotunn.Utils.CompatibilityLevel.EveryoneMustHaveMod, Jotunn.Utils.VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id when the patches are applied in Awake.
        /// </summary>
        public const string Guid = "talretro.animalhousebandry";
        public const string Version = "0.4.1";

        /// <summary>
        /// Assigned at the start of Awake; every module logs through it, so it is null until Awake
        /// has run.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Bound with plain Config.Bind rather than the helper, so unlike every other entry it
        /// carries no admin-only attribute.
        /// </summary>
        internal static ConfigEntry<bool> LogDetails;

        // 2 - straw bonuses
        internal static ConfigEntry<string> StrawNames;
        /// <summary>
        /// Matched by substring against the animal's GameObject name through Core.Is, so "Boar"
        /// also matches spawned clones such as "Boar(Clone)".
        /// </summary>
        internal static ConfigEntry<string> BreedSpecies;
        internal static ConfigEntry<string> GrowSpecies;
        /// <summary>
        /// The two multipliers are used as divisors (range 1 to 10), so 1 leaves the scaled fields
        /// at their base values.
        /// </summary>
        internal static ConfigEntry<float> StrawRadius, StrawBreedMult, StrawGrowMult;

        // 3 - PigHouse digging
        internal static ConfigEntry<bool> PigEnabled, PigRequireFed, PigletsForage, PigOnStructures,
            DirtFx, DigSound;
        internal static ConfigEntry<string> PigSpecies, DefaultDrop, RareDrop, DirtFxPrefab, SoundPrefab;
        internal static ConfigEntry<float> MinInterval, MaxInterval, StarCooldownPct, DigStrawMult,
            DigSeconds, RareBase, RarePerStar, BonusPerStar, NearbyRadius;
        internal static ConfigEntry<int> MaxNearby;

        // 4 - PigHouse diet
        internal static ConfigEntry<bool> EatFood, EatFish, EatRawFish, EatRawMeat, Cannibal, EatSeeds;
        internal static ConfigEntry<string> ExtraFood, SeedWords;
        internal static ConfigEntry<float> FoodRange, FoodInterval;

        // 5 - DogHouse
        internal static ConfigEntry<bool> DogEnabled;
        internal static ConfigEntry<string> DogSpecies;
        internal static ConfigEntry<float> FollowDistance, FollowRunDistance, FollowSettle;

        // 6 - LoxHouse
        internal static ConfigEntry<bool> LoxEnabled, LoxLogHits, LoxBlockAllTamed;
        internal static ConfigEntry<string> LoxSpecies;

        // 7 - HenHouse
        internal static ConfigEntry<bool> HenEnabled;
        internal static ConfigEntry<int> HenInfertileCap;
        internal static ConfigEntry<float> HenRateMult, HenCapMult, HenHatchMult;

        // 8 - HenHouse seeking
        internal static ConfigEntry<bool> HenSeek;
        internal static ConfigEntry<float> HenSeekRadius, HenSeekLead, HenSeekMaxWait;

        /// <summary>
        /// Wraps every entry in a ConfigDescription marked IsAdminOnly; range is optional, and with
        /// null the entry accepts any value of its type.
        /// </summary>
        static ConfigEntry<T> Bind<T>(ConfigFile c, string section, string key, T def, string desc,
            AcceptableValueBase range = null)
        {
            // When a range is given, BepInEx keeps the stored value inside it, so later code can
            // rely on the stated bounds.
            return c.Bind(section, key, def, new ConfigDescription(desc, range,
                new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        /// <summary>
        /// All entries are bound before PatchAll runs, so no patched method can read a config entry
        /// that is still null.
        /// </summary>
        void Awake()
        {
            Log = Logger;
            var c = Config;

            LogDetails = c.Bind("1 - General", "LogDetails", false,
                "Log what the modules decide (digs, blocked hits, found straw pieces). Only affects your own game.");

            // 2
            StrawNames = Bind(c, "2 - Straw bonus", "StrawPieceNames", "straw",
                "Comma-separated words; a placed piece whose prefab name contains one of them (case-insensitive) counts as straw bedding.");
            StrawRadius = Bind(c, "2 - Straw bonus", "StrawRadius", 1.5f,
                "How close (metres, horizontal) an animal must be to a straw piece to count as standing on it.",
                new AcceptableValueRange<float>(0.3f, 6f));
            BreedSpecies = Bind(c, "2 - Straw bonus", "BreedingSpecies", "Boar,Wolf,Lox",
                "Comma-separated prefab names (contains-match) whose breeding speeds up on straw. Hens are handled by the HenHouse module (sections 7-8) and always skipped here.");
            // Breed_Patch divides the base values by this: 60 s pregnancy and 4 love points at 2
            // become 30 s and 2 points.
            StrawBreedMult = Bind(c, "2 - Straw bonus", "BreedingSpeedMultiplierInStraw", 2f,
                "Animals on straw breed this many times faster (divides the pregnancy time and the love points needed). 1 = no bonus.",
                new AcceptableValueRange<float>(1f, 10f));
            GrowSpecies = Bind(c, "2 - Straw bonus", "GrowingSpecies", "piggy,cub,calf",
                "Comma-separated words; young animals whose prefab name contains one of them grow up faster while standing on straw.");
            StrawGrowMult = Bind(c, "2 - Straw bonus", "GrowSpeedMultiplierInStraw", 2f,
                "Young animals on straw grow up this many times faster. 1 = no bonus.",
                new AcceptableValueRange<float>(1f, 10f));

            // 3
            PigEnabled = Bind(c, "3 - PigHouse digging", "Enabled", true,
                "Happy tame boars dig up mushrooms. This replaces the TruffleBoars mod: remove TruffleBoars or you get double mushrooms.");
            PigSpecies = Bind(c, "3 - PigHouse digging", "Species", "Boar",
                "Comma-separated prefab names (contains-match) of the animals that dig, eat the wider diet, etc.");
            PigRequireFed = Bind(c, "3 - PigHouse digging", "RequireFed", true,
                "Boars only dig when fed (not hungry).");
            PigletsForage = Bind(c, "3 - PigHouse digging", "PigletsCanForage", false,
                "Young piglets dig too.");
            PigOnStructures = Bind(c, "3 - PigHouse digging", "AllowOnStructures", false,
                "Allow digging on top of player-built floors. Off = only on natural ground.");
            MinInterval = Bind(c, "3 - PigHouse digging", "MinForageInterval", 240f,
                "Minimum seconds between digs for a 0-star boar.", new AcceptableValueRange<float>(10f, 7200f));
            MaxInterval = Bind(c, "3 - PigHouse digging", "MaxForageInterval", 480f,
                "Maximum seconds between digs for a 0-star boar.", new AcceptableValueRange<float>(10f, 7200f));
            StarCooldownPct = Bind(c, "3 - PigHouse digging", "StarCooldownReductionPercent", 20f,
                "Shorter wait per star (20 = 1 star -20%, 2 stars -40%).", new AcceptableValueRange<float>(0f, 40f));
            DigStrawMult = Bind(c, "3 - PigHouse digging", "DigFasterInStraw", 2f,
                "A boar standing on straw digs this many times as often. 1 = no bonus.",
                new AcceptableValueRange<float>(1f, 10f));
            DigSeconds = Bind(c, "3 - PigHouse digging", "DigSeconds", 3f,
                "How long the boar stands rooting before the mushroom appears.",
                new AcceptableValueRange<float>(1f, 20f));
            DefaultDrop = Bind(c, "3 - PigHouse digging", "DefaultDropPrefab", "Mushroom",
                "Common find (Mushroom = red).");
            RareDrop = Bind(c, "3 - PigHouse digging", "RareDropPrefab", "MushroomYellow",
                "Rarer find (MushroomYellow = yellow).");
            RareBase = Bind(c, "3 - PigHouse digging", "RareChancePercent", 20f,
                "Chance that the find is the rare one, for a 0-star boar.",
                new AcceptableValueRange<float>(0f, 100f));
            RarePerStar = Bind(c, "3 - PigHouse digging", "RareChancePerStarPercent", 15f,
                "Added rare chance per star.", new AcceptableValueRange<float>(0f, 100f));
            BonusPerStar = Bind(c, "3 - PigHouse digging", "BonusDropChancePerStarPercent", 30f,
                "Chance per star of one extra mushroom.", new AcceptableValueRange<float>(0f, 100f));
            MaxNearby = Bind(c, "3 - PigHouse digging", "MaxNearbyItems", 5,
                "A boar does not dig while this many loose mushrooms already lie within NearbyScanRadius (protects pens from clutter and lag). 0 = no limit.",
                new AcceptableValueRange<int>(0, 200));
            NearbyRadius = Bind(c, "3 - PigHouse digging", "NearbyScanRadius", 8f, "Metres.",
                new AcceptableValueRange<float>(1f, 60f));
            DirtFx = Bind(c, "3 - PigHouse digging", "DirtParticles", true, "Dirt puff while rooting.");
            DigSound = Bind(c, "3 - PigHouse digging", "DigSound", true, "Sound while rooting.");
            DirtFxPrefab = Bind(c, "3 - PigHouse digging", "DirtEffectPrefab", "",
                "Empty = pick automatically (the choice is logged at startup). Or name a vfx prefab.");
            SoundPrefab = Bind(c, "3 - PigHouse digging", "SoundPrefab", "",
                "Empty = the boar's own eating sound. Or name an sfx prefab.");

            // 4
            EatFood = Bind(c, "4 - PigHouse diet", "EatCookedFood", true,
                "Boars eat any food item (cooked meals, bread, berries, vegetables, honey...). Mead and potions are not food.");
            EatFish = Bind(c, "4 - PigHouse diet", "EatFish", true, "Boars eat whole fish.");
            EatRawFish = Bind(c, "4 - PigHouse diet", "EatRawFish", true, "Boars eat raw fish.");
            EatRawMeat = Bind(c, "4 - PigHouse diet", "EatRawMeat", true, "Boars eat raw meats.");
            Cannibal = Bind(c, "4 - PigHouse diet", "AllowCannibalism", false,
                "Boars eat boar meat and boar jerky.");
            EatSeeds = Bind(c, "4 - PigHouse diet", "EatSeeds", false,
                "Boars eat seeds, grain and nuts (puts your crops at risk).");
            SeedWords = Bind(c, "4 - PigHouse diet", "SeedWords", "seed,acorn,barley,flax,cone",
                "Prefab-name words that mark an item as seed/grain.");
            ExtraFood = Bind(c, "4 - PigHouse diet", "ExtraFoodPrefabs", "",
                "Comma-separated item prefab names that boars may always eat.");
            FoodRange = Bind(c, "4 - PigHouse diet", "FoodSearchRange", 8f,
                "Metres boars look for thrown food (vanilla 5). 0 = leave vanilla.",
                new AcceptableValueRange<float>(0f, 30f));
            FoodInterval = Bind(c, "4 - PigHouse diet", "FoodSearchInterval", 10f,
                "Seconds between food searches (vanilla 10). Lower = more CPU in big pens. 0 = leave vanilla.",
                new AcceptableValueRange<float>(0f, 60f));

            // 5
            DogEnabled = Bind(c, "5 - DogHouse", "Enabled", true,
                "Tame wolves told to follow keep a respectable distance instead of hugging you.");
            DogSpecies = Bind(c, "5 - DogHouse", "Species", "Wolf",
                "Comma-separated prefab names (contains-match) of followers that keep their distance.");
            FollowDistance = Bind(c, "5 - DogHouse", "FollowDistance", 8f,
                "Metres. The follower stops when closer than this, and walks back to it when further (vanilla: 3).",
                new AcceptableValueRange<float>(2f, 40f));
            FollowSettle = Bind(c, "5 - DogHouse", "ApproachTo", 6f,
                "Metres. When it has to catch up, it walks until it is this close, then stops (must be <= FollowDistance).",
                new AcceptableValueRange<float>(1f, 40f));
            FollowRunDistance = Bind(c, "5 - DogHouse", "RunDistance", 16f,
                "It runs only when further away than this (vanilla: 10).",
                new AcceptableValueRange<float>(3f, 80f));

            // 6
            LoxEnabled = Bind(c, "6 - LoxHouse", "Enabled", true,
                "Damage that tame lox deal to buildings is ignored.");
            LoxSpecies = Bind(c, "6 - LoxHouse", "Species", "Lox",
                "Comma-separated prefab names (contains-match) whose damage to buildings is blocked.");
            LoxBlockAllTamed = Bind(c, "6 - LoxHouse", "BlockAllTamedAnimals", false,
                "Block building damage from every tame creature, not just the species above.");
            LoxLogHits = Bind(c, "6 - LoxHouse", "LogHits", true,
                "Log (once per combination) hits on buildings by tame creatures, blocked or not (diagnostic).");

            // 7
            HenEnabled = Bind(c, "7 - HenHouse", "Enabled", true,
                "Hens at max population lay infertile overflow eggs, straw gives more eggs and faster hatching, hens walk to straw to lay. Off = vanilla hens (already flagged eggs stay flagged).");
            HenInfertileCap = Bind(c, "7 - HenHouse", "InfertileEggCap", 12,
                "At max population, hens keep laying eggs that never hatch until this many infertile eggs are lying around (within the hens' check range). 0 = no overflow eggs (vanilla).",
                new AcceptableValueRange<int>(0, 200));
            HenRateMult = Bind(c, "7 - HenHouse", "EggRateMultiplierInStraw", 2f,
                "Hens on straw lay this many times as often (2 = 100% more eggs). Divides the pregnancy time and the love points needed.",
                new AcceptableValueRange<float>(1f, 10f));
            HenCapMult = Bind(c, "7 - HenHouse", "InfertileCapMultiplierInStraw", 2f,
                "Multiplier on InfertileEggCap for hens on straw (the higher cap).",
                new AcceptableValueRange<float>(1f, 10f));
            HenHatchMult = Bind(c, "7 - HenHouse", "HatchSpeedMultiplierInStraw", 2f,
                "Fertile eggs laid on straw hatch this many times faster (2 = half the time).",
                new AcceptableValueRange<float>(1f, 10f));

            // 8
            HenSeek = Bind(c, "8 - HenHouse seeking straw", "HensWalkToStraw", true,
                "A hen that is about to lay walks to the nearest straw piece (if one is within SearchRadius) and lays there.");
            HenSeekRadius = Bind(c, "8 - HenHouse seeking straw", "SearchRadius", 15f,
                "How far (metres) a hen looks for straw when she is about to lay.",
                new AcceptableValueRange<float>(2f, 50f));
            HenSeekLead = Bind(c, "8 - HenHouse seeking straw", "StartWalkingSecondsBeforeLaying", 40f,
                "She starts walking to the straw this many seconds before the egg is due.",
                new AcceptableValueRange<float>(5f, 300f));
            HenSeekMaxWait = Bind(c, "8 - HenHouse seeking straw", "MaxExtraWaitSeconds", 90f,
                "If she cannot reach straw, laying is delayed at most this long, then she lays where she stands.",
                new AcceptableValueRange<float>(0f, 600f));

            // Fires for any key in this config file; without it, cached species matches and the
            // straw list would keep answering for the old word lists.
            Config.SettingChanged += (s, e) => Core.Invalidate();
            // PatchAll scans the whole assembly, so every class carrying a HarmonyPatch attribute
            // is applied, including the ones below.
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
            Log.LogInfo("AnimalHousebandry " + Version + " loaded");
        }
    }

    // Small shared helpers used by every module.
    internal static class Core
    {
        /// <summary>
        /// Parsed token arrays keyed by the raw setting string; never cleared, so it grows by one
        /// entry per distinct string value seen.
        /// </summary>
        static readonly Dictionary<string, string[]> _tok = new Dictionary<string, string[]>();
        /// <summary>
        /// Per config entry, a map from Unity instance id to the cached match result; cleared by
        /// Invalidate so new word lists take effect.
        /// </summary>
        static readonly Dictionary<ConfigEntry<string>, Dictionary<int, bool>> _kind =
            new Dictionary<ConfigEntry<string>, Dictionary<int, bool>>();
        /// <summary>
        /// Hen test results by instance id; Invalidate does not clear it, since the answer depends
        /// only on the offspring prefab.
        /// </summary>
        static readonly Dictionary<int, bool> _hen = new Dictionary<int, bool>();

        /// <summary>
        /// Returns a cached array shared by all callers, so callers must not modify it.
        /// </summary>
        public static string[] Tokens(string s)
        {
            // A null setting is treated as empty and yields an empty array.
            s = s ?? "";
            string[] a;
            if (_tok.TryGetValue(s, out a)) return a;
            // Splits on commas or semicolons, trims and drops blanks: "Boar, ;Wolf" gives
            // ["Boar","Wolf"].
            a = s.Split(',', ';').Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
            _tok[s] = a;
            return a;
        }

        /// <summary>
        /// Case-insensitive substring test; a null or empty name, or an empty token list, gives
        /// false.
        /// </summary>
        public static bool NameHas(string name, string[] tokens)
        {
            if (string.IsNullOrEmpty(name)) return false;
            for (int i = 0; i < tokens.Length; i++)
                if (name.IndexOf(tokens[i], StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        // Cheap cached species/word match by a config entry, keyed by instance id.
        public static bool Is(Component c, ConfigEntry<string> words)
        {
            // Null returns false before any cache entry is created.
            if (c == null) return false;
            Dictionary<int, bool> per;
            // The per-entry dictionary is created lazily the first time a config entry is queried.
            if (!_kind.TryGetValue(words, out per)) _kind[words] = per = new Dictionary<int, bool>();
            int id = c.GetInstanceID();
            bool v;
            if (per.TryGetValue(id, out v)) return v;
            // Past 4096 ids the whole map is dropped instead of evicting single entries; the only
            // cost is re-matching names.
            if (per.Count > 4096) per.Clear();
            // Matches the GameObject name, so later renames of an instance are not seen until
            // Invalidate clears the cache.
            v = NameHas(c.gameObject.name, Tokens(words.Value));
            per[id] = v;
            return v;
        }

        // A procreation is a chicken when its egg is ChickenEgg. Cached per instance.
        public static bool IsHen(Procreation p)
        {
            if (p == null) return false;
            int id = p.GetInstanceID();
            bool v;
            if (_hen.TryGetValue(id, out v)) return v;
            if (_hen.Count > 4096) _hen.Clear();
            // Needs a non-null offspring whose prefab name equals Hens.EggPrefab exactly; any
            // other offspring or none gives false.
            v = p.m_offspring != null && Utils.GetPrefabName(p.m_offspring) == Hens.EggPrefab;
            _hen[id] = v;
            return v;
        }

        /// <summary>
        /// Drops the rate-cache entries of animals that no longer exist. A live animal keeps its
        /// own, since its fields may hold scaled values.
        /// </summary>
        public static void DropGone(Dictionary<int, KeyValuePair<float, int>> rates)
        {
            // Collects the ids of every live Procreation in the scene with a full object search,
            // so it runs only when the breed cache grows past its limit.
            var live = new HashSet<int>(UnityEngine.Object.FindObjectsOfType<Procreation>().Select(x => x.GetInstanceID()));
            // Keys are copied with ToList first, since removing from the dictionary while
            // enumerating it would throw.
            foreach (int k in rates.Keys.Where(k => !live.Contains(k)).ToList()) rates.Remove(k);
        }

        /// <summary>
        /// Run on every setting change; the straw list is rebuilt from all existing pieces with the
        /// current straw words.
        /// </summary>
        public static void Invalidate()
        {
            _kind.Clear();
            Diet.Dirty = true;
            Straw.Rebuild();
        }

        // Cheap: loose ItemDrops whose prefab name starts with one of the prefixes, within range.
        static readonly FieldInfo _fInst = AccessTools.Field(typeof(ItemDrop), "s_instances");
        /// <summary>
        /// Counts loose drops in full 3D distance (unlike the horizontal straw tests) whose names
        /// start with a or b, case-insensitive. Range 8 gives r2 64.
        /// </summary>
        public static int CountLoose(Vector3 pos, float range, string a, string b)
        {
            var list = _fInst == null ? null : _fInst.GetValue(null) as List<ItemDrop>;
            if (list == null) return 0;
            float r2 = range * range;
            int n = 0;
            for (int i = 0; i < list.Count; i++)
            {
                var it = list[i];
                // Null list entries are skipped rather than removed.
                if (it == null || (it.transform.position - pos).sqrMagnitude > r2) continue;
                string nm = it.gameObject.name;
                if (nm.StartsWith(a, StringComparison.OrdinalIgnoreCase) ||
                    nm.StartsWith(b, StringComparison.OrdinalIgnoreCase)) n++;
            }
            return n;
        }

        // Shared single-step move.
        public static readonly Func<BaseAI, float, Vector3, float, bool, bool> MoveTo =
            (Func<BaseAI, float, Vector3, float, bool, bool>)Delegate.CreateDelegate(
                typeof(Func<BaseAI, float, Vector3, float, bool, bool>),
                AccessTools.Method(typeof(BaseAI), "MoveTo", new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) }));

        /// <summary>
        /// Same pattern for the parameterless BaseAI.StopMoving.
        /// </summary>
        public static readonly Action<BaseAI> StopMoving =
            (Action<BaseAI>)Delegate.CreateDelegate(typeof(Action<BaseAI>),
                AccessTools.Method(typeof(BaseAI), "StopMoving"));
    }

    // The straw-piece registry and proximity test, shared by every straw bonus and the hen.
    internal static class Straw
    {
        /// <summary>
        /// Can briefly hold destroyed pieces; Nearest and At prune them as they scan.
        /// </summary>
        static readonly List<Piece> _list = new List<Piece>();
        static readonly FieldInfo _fAll = AccessTools.Field(typeof(Piece), "s_allPieces");
        /// <summary>
        /// Layer used for pieces still being placed; read once and cached in _ghost.
        /// </summary>
        static readonly FieldInfo _fGhost = AccessTools.Field(typeof(Piece), "s_ghostLayer");
        /// <summary>
        /// -999 means the ghost layer has not been read yet; -1 is stored when the field is
        /// missing, and no Unity layer (0 to 31) equals it.
        /// </summary>
        static int _ghost = -999;

        /// <summary>
        /// May include destroyed entries not yet pruned.
        /// </summary>
        public static int Count { get { return _list.Count; } }

        /// <summary>
        /// Called from every Piece.Awake and from Rebuild; List.Contains keeps each piece in the
        /// list once.
        /// </summary>
        public static void OnAwake(Piece p)
        {
            if (p != null && Core.NameHas(p.gameObject.name, Core.Tokens(Plugin.StrawNames.Value)) && !_list.Contains(p))
            {
                _list.Add(p);
                // At most five registrations are logged per session, since _logged is never reset.
                if (Plugin.LogDetails.Value && _logged < 5)
                {
                    _logged++;
                    Plugin.Log.LogInfo("Straw registered: " + p.gameObject.name + " (" + _list.Count + " in the registry)");
                }
            }
        }

        // Closest registered straw piece within radius (horizontal), or zero if none.
        public static bool Nearest(Vector3 pos, float radius, out Vector3 where)
        {
            where = Vector3.zero;
            // An empty registry returns false with where left at Vector3.zero.
            if (_list.Count == 0) return false;
            // Ghost layer read lazily on first use.
            if (_ghost == -999) _ghost = _fGhost == null ? -1 : (int)_fGhost.GetValue(null);
            // best starts at radius squared, so only pieces within radius count, and each closer
            // hit shrinks it. Radius 15 gives 225; pieces at squared distances 100 and 49 yield
            // the one at 49.
            float best = radius * radius;
            bool any = false;
            // Iterates backwards so RemoveAt does not skip the next entry.
            for (int i = _list.Count - 1; i >= 0; i--)
            {
                var p = _list[i];
                if (p == null) { _list.RemoveAt(i); continue; }
                // Pieces still on the placement layer are skipped.
                if (p.gameObject.layer == _ghost) continue;
                // Height is ignored, so straw directly above or below the position also counts.
                Vector3 d = p.transform.position - pos; d.y = 0f;
                float dd = d.sqrMagnitude;
                // where gets the piece's real position, including its height.
                if (dd <= best) { best = dd; where = p.transform.position; any = true; }
            }
            return any;
        }
        /// <summary>
        /// Removes the destroyed piece, so later scans no longer see it.
        /// </summary>
        public static void OnDestroy(Piece p) { _list.Remove(p); }

        // Repopulate the registry from Piece.s_allPieces (used when the settings change).
        public static void Rebuild()
        {
            // Exceptions are logged instead of rethrown, because this runs inside the
            // SettingChanged handler.
            try
            {
                _list.Clear();
                var all = _fAll == null ? null : _fAll.GetValue(null) as List<Piece>;
                // If the field is missing the list stays empty until new pieces wake.
                if (all == null) return;
                foreach (Piece p in all) OnAwake(p);
            }
            catch (Exception e) { Plugin.Log.LogError("Straw.Rebuild: " + e); }
        }
        /// <summary>
        /// Counts logged registrations for the cap in OnAwake.
        /// </summary>
        static int _logged;

        // Is there a registered straw piece this close? Prunes destroyed entries as it scans.
        public static bool At(UnityEngine.Component who)
        {
            // Returns on the first piece within StrawRadius; no nearest search is needed.
            if (who == null || _list.Count == 0) return false;
            Vector3 p = who.transform.position;
            // The radius is read on each call, so a changed setting applies at once. 1.5 gives r2
            // 2.25.
            float r = Plugin.StrawRadius.Value, r2 = r * r;
            for (int i = _list.Count - 1; i >= 0; i--)
            {
                var piece = _list[i];
                if (piece == null) { _list.RemoveAt(i); continue; }
                // Read inside the loop, so it happens only once a live piece has been found.
                if (_ghost == -999) _ghost = _fGhost == null ? -1 : (int)_fGhost.GetValue(null);
                if (piece.gameObject.layer == _ghost) continue; // straw still being placed
                Vector3 d = piece.transform.position - p; d.y = 0f;
                if (d.sqrMagnitude <= r2) return true;
            }
            return false;
        }
    }

    /// <summary>
    /// A postfix, so the piece's own Awake has run and its GameObject name is set before the straw
    /// test.
    /// </summary>
    [HarmonyPatch(typeof(Piece), "Awake")]
    static class PieceAwake_Patch
    {
        [HarmonyPostfix] static void Postfix(Piece __instance) { Straw.OnAwake(__instance); }
    }

    [HarmonyPatch(typeof(Piece), "OnDestroy")]
    static class PieceDestroy_Patch
    {
        /// <summary>
        /// Keeps the registry from answering with pieces that have just been destroyed.
        /// </summary>
        [HarmonyPostfix] static void Postfix(Piece __instance) { Straw.OnDestroy(__instance); }
    }

    // Animals on straw breed faster: divide the pregnancy time and the love points by the factor.
    [HarmonyPatch(typeof(Procreation), "Procreate")]
    static class Breed_Patch
    {
        /// <summary>
        /// Original pregnancy duration and love points per instance id, captured on first sight.
        /// Each call scales from these so the divisor never compounds.
        /// </summary>
        static readonly Dictionary<int, KeyValuePair<float, int>> _base =
            new Dictionary<int, KeyValuePair<float, int>>();

        /// <summary>
        /// Runs before Procreate, so the scaled fields are in place when the original reads them.
        /// </summary>
        [HarmonyPrefix]
        static void Prefix(Procreation __instance)
        {
            try
            {
                var p = __instance;
                if (p == null) return;
                // Hens are excluded before the species test, even when they match BreedingSpecies.
                if (Core.IsHen(p)) return; // hens handled by the HenHouse module
                if (!Core.Is(p, Plugin.BreedSpecies)) return;
                int id = p.GetInstanceID();
                KeyValuePair<float, int> b;
                if (!_base.TryGetValue(id, out b))
                {
                    // Past 4096 entries, those of animals that no longer exist are dropped.
                    if (_base.Count > 4096) Core.DropGone(_base);
                    // Records the fields as they are on first sight; every later call scales from
                    // this pair.
                    _base[id] = b = new KeyValuePair<float, int>(p.m_pregnancyDuration, p.m_requiredLovePoints);
                }
                // A factor of 1 both when the bonus is off and when the animal is away from straw,
                // which writes the base values back after it leaves.
                float s = (Plugin.StrawBreedMult.Value > 1f && Straw.At(p)) ? Plugin.StrawBreedMult.Value : 1f;
                // Base 60 s at factor 3 gives 20 s.
                p.m_pregnancyDuration = b.Key / s;
                // Love points are rounded and kept at least 1: base 4 at factor 3 gives
                // RoundToInt(1.33) = 1, and base 1 at factor 10 gives 0, raised to 1.
                p.m_requiredLovePoints = Math.Max(1, Mathf.RoundToInt(b.Value / s));
            }
            catch (Exception e) { Plugin.Log.LogError("Breed prefix: " + e); }
        }
    }

    // Young animals on straw grow up faster.
    [HarmonyPatch(typeof(Growup), "GrowUpdate")]
    static class Grow_Patch
    {
        /// <summary>
        /// __state carries the original grow time to the postfix; -1 means nothing was changed.
        /// </summary>
        [HarmonyPrefix]
        static void Prefix(Growup __instance, out float __state)
        {
            __state = -1f;
            try
            {
                // Cheap checks run first; the straw scan happens only for a matching species with
                // a multiplier above 1.
                if (Plugin.StrawGrowMult.Value <= 1f || !Core.Is(__instance, Plugin.GrowSpecies)
                    || !Straw.At(__instance)) return;
                __state = __instance.m_growTime;
                // Grow time 3000 at factor 2 is 1500 for this one GrowUpdate call.
                __instance.m_growTime = __state / Plugin.StrawGrowMult.Value;
            }
            catch (Exception e) { Plugin.Log.LogError("Grow prefix: " + e); }
        }
        /// <summary>
        /// Restores the field after GrowUpdate, so the divided value holds only during that call
        /// and repeated calls do not compound.
        /// </summary>
        [HarmonyPostfix]
        static void Postfix(Growup __instance, float __state)
        {
            // Restores only when the prefix changed the field and the instance still exists.
            if (__state >= 0f && __instance != null) __instance.m_growTime = __state;
        }
    }
}
