using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Talretro.FoAP
{
    /// <summary>
    /// Decides the idol drops per kill. Per prefab name it caches what the creature is, and per
    /// tier it keeps the typical health taken from the spawn lists.
    /// </summary>
    internal static class Drops
    {
        // settings, read on Reload
        private static Dictionary<string, float> ChanceOv = new Dictionary<string, float>(StringComparer.Ordinal);
        private static Dictionary<string, int> TierOv = new Dictionary<string, int>(StringComparer.Ordinal);
        private static HashSet<string> ExcludedSet = new HashSet<string>(StringComparer.Ordinal);
        private static Dictionary<string, float> BossAvg = new Dictionary<string, float>(StringComparer.Ordinal);

        public static void Reload()
        {
            ChanceOv.Clear(); TierOv.Clear(); BossAvg.Clear();
            // An unparsable override reads as 0%, so the creature still rolls but never wins.
            foreach (var p in Parse.Pairs(Cfg.ChanceOverrides.Value)) ChanceOv[p.Key] = Parse.F(p.Value, 0f);
            foreach (var p in Parse.Pairs(Cfg.DropTierOverrides.Value))
            {
                int tier;
                if (int.TryParse(p.Value, out tier) && tier >= 0 && tier <= 7) TierOv[p.Key] = tier;
                else Plugin.Log.LogWarning("TierOverrides: '" + p.Key + ":" + p.Value + "' is not PrefabName:tier (0-7)");
            }
            ExcludedSet = Parse.Names(Cfg.Excluded.Value);
            // An unparsable boss average reads as 3.
            foreach (var p in Parse.Pairs(Cfg.BossAverageIdols.Value)) BossAvg[p.Key] = Parse.F(p.Value, 3f);
            Ready = false;                            // read the spawn lists again with the new settings
            // Prepare ORs biome bits into cached entries, so the cache must be emptied along with
            // Ready or the masks would carry over between reloads.
            Cache.Clear();
        }

        // index 0 to 7, or -1 for any other biome
        private static int TierOf(Heightmap.Biome b)
        {
            switch (b)
            {
                case Heightmap.Biome.Meadows: return 0;
                case Heightmap.Biome.BlackForest: return 1;
                case Heightmap.Biome.Swamp: return 2;
                // Ocean shares tier 2 with Swamp.
                case Heightmap.Biome.Ocean: return 2;
                case Heightmap.Biome.Mountain: return 3;
                case Heightmap.Biome.Plains: return 4;
                case Heightmap.Biome.Mistlands: return 5;
                case Heightmap.Biome.AshLands: return 6;
                case Heightmap.Biome.DeepNorth: return 7;
                default: return -1;
            }
        }

        // the deepest tier among the biome bits
        public static int BiomeTier(int mask)
        {
            int result = -1;
            // A mask with several bits takes its deepest tier, so Meadows|Plains gives 4. A mask
            // of 0 gives -1.
            foreach (Heightmap.Biome b in Enum.GetValues(typeof(Heightmap.Biome)))
                if ((mask & (int)b) != 0)
                {
                    int t = TierOf(b);
                    if (t > result) result = t;
                }
            return result;
        }

        // the base drop percent: tougher than typical for its tier raises it by an exponent, clamped,
        // and spawning more often than the crowd rate lowers it
        public static float BasePercent(float health, float typical, float spawnsPerHour)
        {
            double size = 1.0;
            // An empty tier has typical 0, and a missing health is 0; either leaves the strength
            // factor at 1.
            if (typical > 0f && health > 0f)
                size = Math.Pow(health / typical, Math.Max(0.0, Cfg.StrengthExponent.Value));
            // The clamp runs before the crowd factor, so crowding can still push the result below
            // MinFactor.
            size = Math.Max(Cfg.MinFactor.Value, Math.Min(Cfg.MaxFactor.Value, size));
            double rate = Cfg.CrowdRate.Value;
            if (rate > 0 && spawnsPerHour > rate)
                size *= Math.Pow(rate / spawnsPerHour, Math.Max(0.0, Cfg.CrowdExponent.Value));
            return (float)(Cfg.BaseChance.Value * size);
        }

        public static float Chance(float percent, int stars, float perStar, bool fromEvent, float eventMult, float globalMult)
        {
            // Negative stars count as 0. For example, 2% with 2 stars at 1.5 per star gives 0.02 ×
            // 2.25 = 0.045.
            double c = (percent / 100.0) * Math.Pow(perStar, Math.Max(0, stars));
            if (fromEvent) c *= eventMult;
            c *= globalMult;
            // The event and global multipliers may push past 1, so the result is clamped to a
            // probability.
            return (float)Math.Max(0.0, Math.Min(1.0, c));
        }

        public static string IdolName(int tier, bool weapon)
        {
            // IdolName(3, true) gives "Upgrader3Weapon". OnGenerate looks for the "Upgrader"
            // prefix to spot an idol that is already in the drop.
            return "Upgrader" + tier + (weapon ? "Weapon" : "Armor");
        }

        // How many a boss gives: every boss at least Min and never more than Max, its own average
        // aiming for the middle (a coin per spare slot) and overridable per boss.
        public static int BossCount(string boss, System.Random rng)
        {
            int min = Math.Max(0, Cfg.BossIdolsMin.Value);
            // If the config sets Max below Min, max is raised to min and every boss then gets
            // exactly min.
            int max = Math.Max(min, Cfg.BossIdolsMax.Value);
            float avg;
            if (!BossAvg.TryGetValue(boss, out avg)) avg = (min + max) / 2f;
            // One coin per spare slot, so the expected count is min + (max - min) · p = avg. With
            // min 2, max 5 and avg 3, p is 1/3. Averages outside the range clamp to 0 or 1.
            double p = max > min ? Math.Max(0.0, Math.Min(1.0, (double)(avg - min) / (double)(max - min))) : 0.0;
            int n = min;
            for (int i = 0; i < (max - min); i++) if (rng.NextDouble() < p) n++;
            return n;
        }

        /// <summary>
        /// Private game fields are read by reflection.
        /// </summary>
        private static readonly FieldInfo CharacterF = AccessTools.Field(typeof(CharacterDrop), "m_character");
        private static readonly FieldInfo LastHitF = AccessTools.Field(typeof(Character), "m_lastHit");
        private static readonly FieldInfo InstancesF = AccessTools.Field(typeof(SpawnSystem), "m_instances");

        // What a creature prefab says about its spawning: where it can appear and roughly how often,
        // and what it is in FoAP's terms. Read from the spawn lists, so nothing has to be maintained.
        private class Info
        {
            public string Skip;             // why this creature never gives an idol, or null
            public bool Boss;               // boss creatures: skip star scaling and event rules, give the boss number
            public float Health;
            public int Mask;                // biome bits of its spawn entries with at most three biomes
            public int WideMask;            // biome bits of its spawn entries with more than three biomes
            public float Rate;              // best spawns per hour over its spawn entries (spawnChance %, interval, group)
            public int SpawnTier = -1;      // filled in after reading the lists, from the biome bits
        }

        private static readonly Dictionary<string, Info> Cache = new Dictionary<string, Info>(StringComparer.Ordinal);
        private static readonly float[] TierMedian = new float[8]; // typical health per biome tier, for the base percent

        private static int BitCount(int v)
        {
            int n = 0;
            // Counts the set biome bits, used to tell wide spawn entries apart.
            for (; v != 0; v >>= 1) n += v & 1;
            return n;
        }

        private static int Count(System.Array a) { return a != null ? a.Length : 0; }

        private static Info Describe(Character ch)
        {
            // The health is taken before any star scaling.
            var info = new Info { Boss = ch.IsBoss(), Health = ch.m_health };
            if (ch.m_faction == Character.Faction.Players || ch.m_faction == Character.Faction.PlayerSpawned
                || ch.m_faction == Character.Faction.TrainingDummy)
                info.Skip = "faction " + ch.m_faction;
            else if (ch.GetComponent<Growup>() != null) info.Skip = "a young animal that grows up";
            // bosses are not checked for attacks
            else if (!info.Boss)
            {
                // a creature with nothing to swing, spit or breathe with is not a threat (crows,
                // chickens), looked at here since it never changes; randomized weapons and armor sets
                // count as well, for the sake of the ones that only use those
                var h = ch as Humanoid;
                // A null item array counts as zero entries.
                if (h == null || Count(h.m_defaultItems) + Count(h.m_randomWeapon) + Count(h.m_randomSets) == 0)
                    info.Skip = "it has no attacks";
            }
            return info;
        }

        // why a kill may not roll, or null: the last hit has to come from a player, or, when it had
        // no attacker (damage over time), a player has to have hit the creature before
        private static string SkipReason(Character ch, bool boss, out string note)
        {
            note = null;
            // Tamed creatures and summons are rejected before the boss exemption below, so this
            // applies to bosses too.
            if (ch.IsTamed()) return "tamed";
            if (ch.m_faction == Character.Faction.PlayerSpawned) return "player summon";
            if (boss || !Cfg.RequirePlayerKill.Value) return null;
            var last = LastHitF != null ? LastHitF.GetValue(ch) as HitData : null;
            if (last != null && last.HaveAttacker())
            {
                var a = last.GetAttacker();
                return (a != null && a.IsPlayer()) ? null : "last hit not from a player";
            }
            // no attacker on the last hit: still counts if a player hit it
            var view = ch.GetComponent<ZNetView>();
            var zdo = view != null ? view.GetZDO() : null;
            // The attackers counter on the ZDO is the only player-involvement sign left once the
            // last hit had no attacker.
            if (zdo == null || zdo.GetInt(ZDOVars.s_attackers, 0) <= 0) return "last hit had no attacker and no player hit it";
            note = "last hit without attacker (damage over time), a player hit it";
            return null;
        }

        // a creature that slipped in through a world event, so not through the natural spawning
        private static bool FromEvent(Character ch)
        {
            var ai = ch.GetBaseAI() as MonsterAI;
            if (ai != null && ai.IsEventCreature()) return true;
            var pes = PersistentEventSystem.instance;
            // Any active persistent event at the death position counts, even for a creature that
            // spawned naturally.
            return pes != null && pes.GetActiveEvent(ch.transform.position) != null;
        }

        private static void Add(List<KeyValuePair<GameObject, int>> drops, string creature, int tier, bool weapon, string detail)
        {
            string name = IdolName(tier, weapon);
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            // A missing idol prefab only skips that idol, so a boss may end up with fewer idols.
            if (prefab == null) { Plugin.Log.LogWarning(creature + ": idol " + name + " not found in the item database"); return; }
            drops.Add(new KeyValuePair<GameObject, int>(prefab, 1));
            if (Cfg.LogDrops.Value) Plugin.Log.LogInfo(creature + ": drops " + name + ", " + detail);
            if (Cfg.DropAnnouncement.Value && Player.m_localPlayer != null)
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft,
                    "An idol dropped (" + (weapon ? "Battle" : "Protection") + ", tier " + tier + ")");
        }

        // cached per prefab name
        private static Info InfoFor(Character ch, string name)
        {
            Info info;
            // Whichever Character reaches this first for a name decides Skip, Boss and Health for
            // every later kill of that name: the spawn-list prefab or a live instance.
            if (Cache.TryGetValue(name, out info)) return info;
            info = Describe(ch);
            Cache[name] = info;
            return info;
        }

        private static List<SpawnSystem> Systems()
        {
            return InstancesF != null ? InstancesF.GetValue(null) as List<SpawnSystem> : null;
        }

        // reads the spawn lists of the first spawn system once, per creature the biomes and the best hour
        // of spawning, then buckets the creatures into the tiers and takes the median health of each tier
        private static bool Prepare()
        {
            if (Ready) return true;
            var systems = Systems();
            SpawnSystem sys = null;
            // Only the first non-null spawn system is read.
            if (systems != null) foreach (var s in systems) if (s != null) { sys = s; break; }
            if (sys == null || sys.m_spawnLists == null) return false; // not loaded yet, asked again next kill

            var spawning = new HashSet<string>(StringComparer.Ordinal);
            foreach (var list in sys.m_spawnLists)
            {
                if (list == null) continue;
                foreach (var sd in list.m_spawners)
                {
                    // Disabled and event-only entries are skipped, so they give neither a tier nor
                    // a rate.
                    if (sd == null || !sd.m_enabled || sd.m_prefab == null || !string.IsNullOrEmpty(sd.m_requiredPersistentEvent)) continue;
                    var ch = sd.m_prefab.GetComponent<Character>();
                    if (ch == null) continue;
                    string name = sd.m_prefab.name;
                    spawning.Add(name);
                    var info = InfoFor(ch, name);
                    // Entries over three biomes go to WideMask, which is not used for tiering. A
                    // creature listed almost everywhere is therefore not placed by its deepest
                    // biome.
                    if (BitCount((int)sd.m_biome) > MaxBiomesPerSpawner) info.WideMask |= (int)sd.m_biome;
                    else info.Mask |= (int)sd.m_biome;
                    // The best single entry is kept; rates are not summed across entries.
                    info.Rate = Math.Max(info.Rate, SpawnsPerHour(sd.m_spawnInterval, sd.m_spawnChance, sd.m_groupSizeMin, sd.m_groupSizeMax));
                }
            }

            // the tiers, bucket per tier of the biome bits the creature spawns in
            var buckets = new List<float>[8];
            for (int i = 0; i < 8; i++) buckets[i] = new List<float>();
            foreach (var name in spawning)
            {
                // Every name in spawning got a cache entry from InfoFor in the loop above.
                var info = Cache[name];
                info.SpawnTier = BiomeTier(info.Mask);
                // Skipped creatures, bosses and untiered creatures do not shape the typical
                // health.
                if (info.Skip == null && !info.Boss && info.SpawnTier >= 0) buckets[info.SpawnTier].Add(info.Health);
            }
            for (int i = 0; i < 8; i++)
            {
                var list = buckets[i];
                list.Sort();
                // Healths 100, 200, 500 give 200, and 100, 200, 400, 500 give 300. An empty tier
                // gives 0.
                TierMedian[i] = list.Count == 0 ? 0f : (list.Count % 2 == 1 ? list[list.Count / 2] : (list[list.Count / 2 - 1] + list[list.Count / 2]) / 2f);
            }
            SummonOnly = FindSummonOnly(spawning);
            Ready = true;
            WriteTable(spawning);
            return true;
        }

        // Creatures that only exist when something else brings them: spawned by a spawn ability or by
        // a trigger spawner, and never by the natural spawning.
        private static HashSet<string> SummonOnly = new HashSet<string>(StringComparer.Ordinal);

        private static HashSet<string> FindSummonOnly(HashSet<string> natural)
        {
            var set = new HashSet<string>(StringComparer.Ordinal);
            try
            {
                var scene = ZNetScene.instance;
                if (scene == null || scene.m_prefabs == null) return set;
                foreach (var prefab in scene.m_prefabs)
                {
                    if (prefab == null) continue;
                    // true includes inactive children, where spawn components can sit.
                    foreach (var a in prefab.GetComponentsInChildren<SpawnAbility>(true)) AddPrefabs(set, a.m_spawnPrefab);
                    foreach (var t in prefab.GetComponentsInChildren<TriggerSpawner>(true)) AddPrefabs(set, t.m_creaturePrefabs);
                }
                // Anything that also spawns naturally is not summon-only.
                set.ExceptWith(natural);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Drops: could not list summoned creatures: " + e.Message); }
            return set;
        }

        private static void AddPrefabs(HashSet<string> set, GameObject[] prefabs)
        {
            if (prefabs == null) return;
            foreach (var p in prefabs)
                if (p != null && p.GetComponent<Character>() != null) set.Add(p.name);
        }

        // The table the percents are picked from, with the health, the tier it was bucketed in, the
        // typical health of that tier and the spawn rate.
        private static void WriteTable(HashSet<string> natural)
        {
            try
            {
                var rows = new List<string>();
                foreach (var name in natural)
                {
                    var info = Cache[name];
                    if (info.Skip != null || info.Boss || info.SpawnTier < 0) continue;
                    float p;
                    ChanceOv.TryGetValue(name, out p);
                    // Uses the tier override the same way a kill does, so the table matches the
                    // rolls.
                    int tier = TierOv.ContainsKey(name) ? TierOv[name] : info.SpawnTier;
                    // TryGetValue leaves p at 0 when there is no override, and that 0 is replaced
                    // here.
                    if (!ChanceOv.ContainsKey(name)) p = BasePercent(info.Health, TierMedian[tier], info.Rate);
                    float typical = TierMedian[tier];
                    rows.Add(tier.ToString("D1") + "\t" + name + "\t" + info.Health.ToString("0", System.Globalization.CultureInfo.InvariantCulture)
                        + "\t" + typical.ToString("0", System.Globalization.CultureInfo.InvariantCulture)
                        + "\t" + info.Rate.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)
                        + "\t" + p.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
                        + (ExcludedSet.Contains(name) ? "\texcluded" : "") + (SummonOnly.Contains(name) ? "\tsummon-only" : ""));
                }
                // Rows start with the tier digit, so an ordinal sort groups them by tier and then
                // by name.
                rows.Sort(StringComparer.Ordinal);
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("tier\tcreature\thealth\ttier typical health\tspawns per hour\tbase chance %");
                foreach (var r in rows) sb.AppendLine(r);
                // The file is overwritten every time Prepare completes, so once after each Reload.
                File.WriteAllText(Path.Combine(BepInEx.Paths.BepInExRootPath, "FoAP-DropTable.txt"), sb.ToString());
                Plugin.Log.LogInfo("Drop table for " + rows.Count + " creatures written to BepInEx/FoAP-DropTable.txt");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Drops: could not write the drop table: " + e.Message); }
        }

        // the creature's own spawn entries: chance each check, checks per hour, group size
        private static float SpawnsPerHour(float interval, float chancePercent, int gmin, int gmax)
        {
            // A zero, negative or NaN interval gives 0, which never triggers the crowd factor.
            if (!(interval > 0f)) return 0f;
            // An interval of 300 s, a 20% chance and a group of 1-3 give 12 × 0.2 × 2 = 4.8 per
            // hour.
            return (3600f / interval) * (chancePercent / 100f) * ((gmin + gmax) / 2f);
        }

        /// <summary>
        /// Reload never clears this, so each boss tier is logged once per session.
        /// </summary>
        private static readonly HashSet<string> Announced = new HashSet<string>();
        private static bool Ready;                 // spawn lists read, the tiers got their typical health
        private const int MaxBiomesPerSpawner = 3; // spawn entries with more biome bits than this count as wide

        internal static void OnGenerate(CharacterDrop cd, List<KeyValuePair<GameObject, int>> result)
        {
            if (!Cfg.Enabled.Value || !Cfg.DropsEnabled.Value || result == null) return;
            var ch = CharacterF.GetValue(cd) as Character;
            if (ch == null) return;
            string name = Utils.GetPrefabName(cd.gameObject);
            if (ExcludedSet.Contains(name)) return;
            // While this is false, SpawnTier stays -1 and the tier falls back to the death
            // position.
            bool ranked = Prepare(); // the biomes are read from the spawn entries on the first kill that finds them loaded
            var info = InfoFor(ch, name);
            bool tuned = ChanceOv.ContainsKey(name);
            // A chance override lets an otherwise skipped creature roll anyway.
            if (info.Skip != null && !tuned) { Why(name, info.Skip); return; }
            if (!Cfg.SummonsDrop.Value && SummonOnly.Contains(name)) { Why(name, "it only exists when another creature or trigger spawns it"); return; }

            int tier;
            string where = "";
            if (TierOv.TryGetValue(name, out tier)) where = " (tier override)";
            else if (info.SpawnTier >= 0) tier = info.SpawnTier;
            else
            {
                int from = BiomeTier((int)Heightmap.FindBiome(ch.transform.position));
                if (from < 0) { Why(name, "no biome tier"); return; }
                tier = from;
                where = " (tier from where it died)";
            }
            string hint;
            string skip = SkipReason(ch, info.Boss, out hint);
            // something already put an idol in this drop
            if (skip == null) foreach (var kv in result) if (kv.Key != null && kv.Key.name.StartsWith("Upgrader", StringComparison.Ordinal)) { skip = "it already drops an idol"; break; }
            if (skip != null) { Why(name, skip); return; }

            if (info.Boss)
            {
                if (Announced.Add(name)) Plugin.Log.LogInfo("boss " + name + ": tier " + tier + where);
                // The seed comes from Unity's RNG, so the boss count follows Unity's random state.
                int count = BossCount(name, new System.Random(UnityEngine.Random.Range(0, int.MaxValue)));
                for (int i = 0; i < count; i++)
                    Add(result, name, tier, UnityEngine.Random.value * 100f < Cfg.WeaponShare.Value, "boss" + where);
                return;
            }

            // Without spawn data every tier's typical health is 0, so no roll unless an override
            // gives the percent.
            if (!ranked && !tuned) { Why(name, "spawn data not read yet"); return; }
            float percent;
            if (!ChanceOv.TryGetValue(name, out percent)) percent = BasePercent(info.Health, TierMedian[tier], info.Rate);
            // Level 1 means no stars.
            int stars = Mathf.Clamp(ch.GetLevel() - 1, 0, Cfg.MaxStars.Value);
            bool ev = FromEvent(ch);
            float chance = Chance(percent, stars, Cfg.ChancePerStar.Value, ev, Cfg.EventMultiplier.Value, Cfg.GlobalMultiplier.Value);
            float roll = UnityEngine.Random.value;
            string note = stars + " star, tier " + tier + ", base " + percent.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "%, chance " + (chance * 100f).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "%" + (ev ? " (event)" : "") + ", roll " + (roll * 100f).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + where + (hint != null ? ", " + hint : "");
            // A strict less-than means a chance of 0 never drops.
            if (roll < chance) Add(result, name, tier, UnityEngine.Random.value * 100f < Cfg.WeaponShare.Value, note);
            else Why(name, note);
        }

        private static void Why(string name, string reason)
        {
            if (Cfg.LogDrops.Value) Plugin.Log.LogInfo(name + ": no idol, " + reason);
        }
        public static void Patch(Harmony h) { }
    }

    // runs after the other postfixes on the drop list
    [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
    internal static class GenerateDropListPatch
    {
        /// <summary>
        /// Running last lets the check for an existing idol see idols that other postfixes added.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result)
        {
            // The error is logged rather than rethrown, so the game's own drops still happen.
            try { Drops.OnGenerate(__instance, __result); }
            catch (Exception e) { Plugin.Log.LogError("Idol drop failed: " + e); }
        }
    }
}
