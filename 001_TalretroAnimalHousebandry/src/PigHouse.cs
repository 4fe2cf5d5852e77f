/*
 * Adds behaviour for tamed animals through Harmony patches. A PigForager component is attached to
 * pig-species tameables. Every two seconds it checks a cooldown stored on the networked object
 * and, when allowed, runs a dig coroutine that drops items. While a dig runs, the shared Active
 * count and Digging set let PigFreeze_Patch skip idle wandering for that pig. Diet and the consume
 * patches replace what pigs will eat and widen their food search. Dogs get their own follow
 * distances, and LoxGuard drops damage from tamed animals to building pieces.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Talretro.AnimalHousebandry
{
    /// <summary>
    /// Does its work only on the network owner of a tamed animal. The dig clock lives in the
    /// object's ZDO, not in fields, so a new owner reads the same clock.
    /// </summary>
    internal class PigForager : MonoBehaviour
    {
        /// <summary>
        /// Incremented by Dig and clamped at zero on decrement. PigFreeze_Patch reads it to skip
        /// the set lookup when no pig is digging.
        /// </summary>
        public static int Active; // pigs digging right now
        /// <summary>
        /// Unity instance IDs of pigs whose Dig coroutine is running, read by PigFreeze_Patch.
        /// </summary>
        public static readonly HashSet<int> Digging = new HashSet<int>();
        /// <summary>
        /// ZDO keys. KLast holds the server-time ticks of the last finished dig, where 0 means not
        /// yet stamped. KFrac holds a random 0..1 value that picks this pig's point between
        /// MinInterval and MaxInterval.
        /// </summary>
        private static readonly int KLast = "talretro_pig_last".GetStableHashCode();
        private static readonly int KFrac = "talretro_pig_frac".GetStableHashCode();
        /// <summary>
        /// Reads BaseAI's m_animator by reflection. If the field is not found, this is null and Dig
        /// skips the animation trigger.
        /// </summary>
        private static readonly FieldInfo _fAnim = AccessTools.Field(typeof(BaseAI), "m_animator");
        /// <summary>
        /// -1 means the layer lookups have not run yet; they are done once, on the first raycast.
        /// </summary>
        private static int _mask = -1;
        private static int _terrain = -1;

        /// <summary>
        /// Effect prefabs shared by all pigs, looked up once by ResolveFx.
        /// </summary>
        private static GameObject _dirt, _sound;
        private static bool _fxResolved;
        private Character _ch;
        private Tameable _tame;
        private BaseAI _ai;
        private ZNetView _nv;
        private bool _digging;
        /// <summary>
        /// A Time.time value before which Tick returns at once. It is set for 20 s off natural
        /// ground, 30 s when too many drops lie near or after an interrupted dig, and 60 s after an
        /// exception in Tick.
        /// </summary>
        private float _holdUntil;

        /// <summary>
        /// Removes itself if any required component is missing. The random first delay of 1–4 s
        /// spreads the ticks of many pigs apart.
        /// </summary>
        private void Start()
        {
            _ch = GetComponent<Character>(); _tame = GetComponent<Tameable>();
            _ai = GetComponent<BaseAI>(); _nv = GetComponent<ZNetView>();
            if (_ch == null || _tame == null || _ai == null || _nv == null)
            { Destroy(this); return; }
            InvokeRepeating("Tick", UnityEngine.Random.Range(1f, 4f), 2f);
        }

        /// <summary>
        /// Gives back this pig's slot in the shared count and set if it is destroyed mid-dig.
        /// </summary>
        private void OnDestroy()
        {
            if (_digging) { Active = Math.Max(0, Active - 1); Digging.Remove(gameObject.GetInstanceID()); }
        }

        /// <summary>
        /// Checks run cheapest first: local flags and the hold, then ownership and taming, then the
        /// ZDO clock, then the world. Example with MinInterval 600, MaxInterval 1200, frac 0.5 and
        /// a level-3 pig (2 stars) at StarCooldownPct 10: the gap is 900 × 0.8 = 720 s. With
        /// DigStrawMult 2, a pig at straw may dig after 360 s; anywhere else it must wait 720 s.
        /// </summary>
        private void Tick()
        {
            try
            {
                if (_digging || !Plugin.PigEnabled.Value || Time.time < _holdUntil)
                { return; }
                if (!_nv.IsValid() || !_nv.IsOwner() || !_ch.IsTamed())
                { return; }

                // Ticks are 100 ns units, hence the division by 1E7 below.
                long now = ZNet.instance.GetTime().Ticks;
                long last = _nv.GetZDO().GetLong(KLast, 0L);
                // On first sight only the clock and fraction are stamped, so a new pig waits a
                // full gap before its first dig.
                if (last == 0L)
                { _nv.GetZDO().Set(KLast, now); _nv.GetZDO().Set(KFrac, UnityEngine.Random.value); return; }

                double elapsed = (now - last) / 1E7; // ticks → seconds
                // Level 1 counts as 0 stars.
                int stars = Math.Max(0, _ch.GetLevel() - 1);
                // The Max(0.1) floor keeps star reduction from shrinking the interval below 10 %.
                float gap = Mathf.Lerp(Plugin.MinInterval.Value, Plugin.MaxInterval.Value,
                    _nv.GetZDO().GetFloat(KFrac, 0.5f))
                    * Mathf.Max(0.1f, 1f - stars * Plugin.StarCooldownPct.Value / 100f);
                // Values below 1 count as 1, so straw can only shorten the wait.
                float strawMult = Math.Max(1f, Plugin.DigStrawMult.Value);
                // Even at straw, nothing happens before gap / strawMult.
                if (elapsed < gap / strawMult)
                { return; }
                // Between gap / strawMult and gap, only a pig that Straw.At accepts may dig.
                if (elapsed < gap && !Straw.At(this))
                { return; }
                if (Plugin.PigRequireFed.Value && _tame.IsHungry())
                { return; }
                if (_ai.IsAlerted() || !_ch.IsOnGround() || _ch.InWater())
                { return; }
                // A Growup component marks a young animal.
                if (GetComponent<Growup>() != null && !Plugin.PigletsForage.Value)
                { return; }
                // The 20 s hold avoids a raycast every tick while the pig stands on a structure.
                if (!NaturalGround())
                { _holdUntil = Time.time + 20f; return; }
                // A MaxNearby of 0 turns the cap off. Loose items of both drop prefabs within the
                // radius count towards it.
                if (Plugin.MaxNearby.Value > 0 && Core.CountLoose(transform.position, Plugin.NearbyRadius.Value,
                        Plugin.DefaultDrop.Value, Plugin.RareDrop.Value) >= Plugin.MaxNearby.Value)
                { _holdUntil = Time.time + 30f; return; }

                // Dig sets _digging before its first yield, so the next Tick returns early.
                StartCoroutine(Dig(stars));
            }
            catch (Exception e) { Plugin.Log.LogError("PigForager.Tick: " + e); _holdUntil = Time.time + 60f; }
        }

        /// <summary>
        /// Casts 2.2 m down from 0.6 m above the pivot, reaching 1.6 m below it. With no hit it
        /// returns false. A hit counts only on the terrain layer unless PigOnStructures allows any
        /// hit layer.
        /// </summary>
        private bool NaturalGround()
        {
            if (_mask < 0)
            {
                _mask = LayerMask.GetMask("terrain", "piece", "piece_nonsolid", "static_solid", "Default");
                _terrain = LayerMask.NameToLayer("terrain");
            }
            if (!Physics.Raycast(transform.position + Vector3.up * 0.6f, Vector3.down, out RaycastHit hit, 2.2f, _mask))
            { return false; }
            return Plugin.PigOnStructures.Value
                || hit.collider.gameObject.layer == _terrain;
        }

        /// <summary>
        /// Plays effects 0.8 m in front of the pig. With no sound prefab found, it falls back to
        /// the animal's own consume effects.
        /// </summary>
        private void Effects()
        {
            ResolveFx();
            Vector3 at = transform.position + transform.forward * 0.8f;
            if (Plugin.DirtFx.Value && _dirt != null)
            { UnityEngine.Object.Instantiate(_dirt, at, Quaternion.identity); }
            if (Plugin.DigSound.Value)
            {
                if (_sound != null)
                { UnityEngine.Object.Instantiate(_sound, at, Quaternion.identity); }
                else
                {
                    Humanoid h = GetComponent<Humanoid>();
                    if (h != null && h.m_consumeItemEffects != null)
                    { h.m_consumeItemEffects.Create(at, Quaternion.identity, null, 1f, -1, default(ZDOID)); }
                }
            }
        }

        /// <summary>
        /// Returns without setting the flag while no ZNetScene exists, so a later call retries.
        /// After one run the results are fixed for the session.
        /// </summary>
        private static void ResolveFx()
        {
            if (_fxResolved || ZNetScene.instance == null)
            { return; }
            _fxResolved = true;
            _dirt = Pick(Plugin.DirtFxPrefab.Value, "vfx_", "dirt", "mud", "ground");
            _sound = Pick(Plugin.SoundPrefab.Value, "sfx_", "dirt", "mud", "pickable_pick");
            Plugin.Log.LogInfo("PigHouse effects: dirt = " + (_dirt ? _dirt.name : "(none)")
                + ", sound = " + (_sound ? _sound.name : "(boar's own eating sound)"));
        }

        /// <summary>
        /// A configured name is used as is, with no search even if it is not found. Otherwise the
        /// shortest prefab name that starts with the prefix and contains one of the words wins, and
        /// ties keep the first match.
        /// </summary>
        private static GameObject Pick(string configured, string prefix, params string[] words)
        {
            ZNetScene scene = ZNetScene.instance;
            if (!string.IsNullOrEmpty(configured)) { return scene.GetPrefab(configured); }
            GameObject best = null;
            foreach (GameObject p in scene.m_prefabs)
            {
                if (p == null) { continue; }
                string n = p.name;
                if (!n.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                    || !Core.NameHas(n, words)) { continue; }
                if (best == null || n.Length < best.name.Length) { best = p; }
            }
            return best;
        }

        /// <summary>
        /// Both chances are percentages. With RareBase 5 and RarePerStar 5, a 2-star pig gets
        /// RareDrop 15 % of the time. With BonusPerStar 20, it drops two items 40 % of the time. A
        /// missing prefab only logs a warning, and Dig still resets the clock.
        /// </summary>
        private void Reward(int stars)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) { return; }
            float chance = Plugin.RareBase.Value + stars * Plugin.RarePerStar.Value;
            string name = UnityEngine.Random.value * 100f < chance
                ? Plugin.RareDrop.Value : Plugin.DefaultDrop.Value;
            int count = 1 + (UnityEngine.Random.value * 100f < stars * Plugin.BonusPerStar.Value ? 1 : 0);
            GameObject prefab = scene.GetPrefab(name);
            if (prefab == null) { Plugin.Log.LogWarning("PigHouse: prefab '" + name + "' not found"); return; }
            // Each item spawns 0.9 m ahead and 0.4 m up, jittered ±0.3 m, with a random yaw.
            for (int i = 0; i < count; i++)
            {
                Vector3 at = transform.position + transform.forward * 0.9f + Vector3.up * 0.4f
                    + new Vector3(UnityEngine.Random.Range(-0.3f, 0.3f), 0f,
                        UnityEngine.Random.Range(-0.3f, 0.3f));
                UnityEngine.Object.Instantiate(prefab, at,
                    Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            }
            if (Plugin.LogDetails.Value)
            { Plugin.Log.LogInfo("PigHouse: " + gameObject.name + " (" + stars + " star) dug up "
                + count.ToString() + " x " + name); }
        }

        /// <summary>
        /// Polls every 0.25 s. Effects play once progress reaches 40 %; with DigSeconds 5 that is
        /// at 2.0 s, the eighth step. With DigSeconds 0 or less the loop never runs and the reward
        /// comes at once.
        /// </summary>
        private IEnumerator Dig(int stars)
        {
            _digging = true; Active++; Digging.Add(gameObject.GetInstanceID());
            // interrupted is set when the dig is cut short. Then there is no reward, the clock is not
            // reset, and there is a 30 s hold.
            bool interrupted = false;
            try
            {
                // Stops the pig before the consume animation starts.
                Core.StopMoving.Invoke(_ai);
                ZSyncAnimation an = _fAnim != null ? _fAnim.GetValue(_ai) as ZSyncAnimation : null;
                if (an != null) { an.SetTrigger("consume"); }
                float total = Plugin.DigSeconds.Value;
                float done = 0f;
                bool effectsPlayed = false;
                while (done < total)
                {
                    yield return new WaitForSeconds(0.25f);
                    done += 0.25f;
                    // A null AI or an alert ends the dig early with interrupted set.
                    if (_ai == null || _ai.IsAlerted()) { interrupted = true; break; }
                    if (!effectsPlayed && done >= total * 0.4f) { effectsPlayed = true; Effects(); }
                }
                if (!interrupted)
                {
                    Reward(stars);
                }
            }
            finally
            {
                // Runs even if the coroutine throws, so the shared count and set are released.
                _digging = false; Active = Math.Max(0, Active - 1); Digging.Remove(gameObject.GetInstanceID());
                // Only the owner writes the ZDO. If ownership is lost mid-dig, neither the clock
                // is reset nor a hold set.
                if (_nv != null && _nv.IsValid() && _nv.IsOwner())
                {
                    if (!interrupted)
                    {
                        _nv.GetZDO().Set(KLast, ZNet.instance.GetTime().Ticks);
                        _nv.GetZDO().Set(KFrac, UnityEngine.Random.value);
                    }
                    else { _holdUntil = Time.time + 30f; }
                }
            }
        }
    }

    /// <summary>
    /// Runs after each Tameable wakes, adds the forager once, and only for a pig species.
    /// </summary>
    [HarmonyPatch(typeof(Tameable), "Awake")]
    internal static class PigAttach_Patch
    {
        [HarmonyPostfix]
        private static void Postfix(Tameable __instance)
        {
            try
            {
                if (__instance.GetComponent<PigForager>() == null && Core.Is(__instance, Plugin.PigSpecies))
                { __instance.gameObject.AddComponent<PigForager>(); }
            }
            catch (Exception e) { Plugin.Log.LogError("PigAttach: " + e); }
        }
    }

    // A digging pig stays on the spot.
    [HarmonyPatch(typeof(BaseAI), "IdleMovement")]
    internal static class PigFreeze_Patch
    {
        /// <summary>
        /// Returning false skips the original idle movement only for pigs in the Digging set.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(BaseAI __instance)
        {
            return PigForager.Active == 0 || !PigForager.Digging.Contains(__instance.gameObject.GetInstanceID());
        }
    }

    // The item names a pig will eat, rebuilt when marked dirty or when the item database changes.
    internal static class Diet
    {
        /// <summary>
        /// Set true to force a rebuild on the next Get.
        /// </summary>
        public static bool Dirty = true;
        /// <summary>
        /// The ObjectDB the cache was built from; a different instance triggers a rebuild.
        /// </summary>
        private static ObjectDB _db;
        private static HashSet<string> _names = new HashSet<string>();

        /// <summary>
        /// One cache serves every pig, and its base list comes from the m_consumeItems of whichever
        /// pig triggers the rebuild. Dirty is cleared before the work, so a failing rebuild is not
        /// retried on every call, and _names keeps the previous set.
        /// </summary>
        public static HashSet<string> Get(MonsterAI ai)
        {
            if (!Dirty && _db == ObjectDB.instance)
            { return _names; }
            HashSet<string> names = new HashSet<string>();
            _db = ObjectDB.instance;
            Dirty = false;
            try
            {
                if (ai.m_consumeItems != null)
                {
                    foreach (ItemDrop drop in ai.m_consumeItems)
                    {
                        if (drop != null && drop.m_itemData != null)
                        { names.Add(drop.m_itemData.m_shared.m_name); }
                    }
                }
                if (_db != null)
                {
                    string[] seeds = Core.Tokens(Plugin.SeedWords.Value);
                    string[] extra = Core.Tokens(Plugin.ExtraFood.Value);
                    foreach (GameObject go in _db.m_items)
                    {
                        if (go == null) { continue; }
                        ItemDrop item = go.GetComponent<ItemDrop>();
                        if (item == null || item.m_itemData == null) { continue; }
                        ItemDrop.ItemData.SharedData shared = item.m_itemData.m_shared;
                        string n = go.name;
                        // ExtraFood names are added before the seed and meat exclusions, so they
                        // bypass those filters.
                        foreach (string x in extra)
                        {
                            if (string.Equals(x, n, StringComparison.OrdinalIgnoreCase))
                            { names.Add(shared.m_name); break; }
                        }
                        if (!Plugin.EatSeeds.Value && Core.NameHas(n, seeds)) { continue; }
                        // RawMeat and any prefab whose name contains "boar" count as boar meat,
                        // skipped unless Cannibal is on.
                        bool boarMeat = n.Equals("RawMeat", StringComparison.OrdinalIgnoreCase)
                            || n.IndexOf("boar", StringComparison.OrdinalIgnoreCase) >= 0;
                        if (!Plugin.Cannibal.Value && boarMeat) { continue; }
                        bool eats = false;
                        // The first matching rule wins; each rule depends on its own switch.
                        if (Plugin.EatFish.Value && shared.m_itemType == ItemDrop.ItemData.ItemType.Fish)
                        { eats = true; }
                        else if (Plugin.EatRawFish.Value
                            && (n.IndexOf("FishRaw", StringComparison.OrdinalIgnoreCase) >= 0
                                || n.IndexOf("FishAngler", StringComparison.OrdinalIgnoreCase) >= 0))
                        { eats = true; }
                        else if (Plugin.EatRawMeat.Value
                            && (n.EndsWith("Meat", StringComparison.OrdinalIgnoreCase)
                                || n.Equals("NeckTail", StringComparison.OrdinalIgnoreCase))
                            && n.IndexOf("cooked", StringComparison.OrdinalIgnoreCase) < 0)
                        { eats = true; }
                        else if (Plugin.EatFood.Value && shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable
                            && shared.m_food > 0f)
                        { eats = true; }
                        if (eats) { names.Add(shared.m_name); }
                    }
                }
                _names = names;
                if (Plugin.LogDetails.Value)
                { Plugin.Log.LogInfo("PigHouse diet: " + names.Count.ToString() + " item types"); }
            }
            catch (Exception e) { Plugin.Log.LogError("Diet.Get: " + e); }
            return _names;
        }
    }

    /// <summary>
    /// For pig species, the original check is replaced by a lookup of the item's shared m_name in
    /// the Diet set. Any exception falls back to the original.
    /// </summary>
    [HarmonyPatch(typeof(MonsterAI), "CanConsume")]
    internal static class CanConsume_Patch
    {
        [HarmonyPrefix]
        private static bool Prefix(MonsterAI __instance, ItemDrop.ItemData item, ref bool __result)
        {
            try
            {
                if (!Plugin.PigEnabled.Value || item == null || !Core.Is(__instance, Plugin.PigSpecies))
                { return true; }
                __result = Diet.Get(__instance).Contains(item.m_shared.m_name);
                return false;
            }
            catch (Exception e) { Plugin.Log.LogError("CanConsume: " + e); return true; }
        }
    }

    /// <summary>
    /// The search range is only ever raised, never lowered, while the interval is overwritten. A
    /// setting of 0 leaves the value as it is.
    /// </summary>
    [HarmonyPatch(typeof(MonsterAI), "Awake")]
    internal static class FoodSearch_Patch
    {
        [HarmonyPostfix]
        private static void Postfix(MonsterAI __instance)
        {
            try
            {
                if (!Plugin.PigEnabled.Value || !Core.Is(__instance, Plugin.PigSpecies))
                { return; }
                if (Plugin.FoodRange.Value > 0f)
                { __instance.m_consumeSearchRange = Math.Max(__instance.m_consumeSearchRange, Plugin.FoodRange.Value); }
                if (Plugin.FoodInterval.Value > 0f)
                { __instance.m_consumeSearchInterval = Plugin.FoodInterval.Value; }
            }
            catch (Exception e) { Plugin.Log.LogError("FoodSearch: " + e); }
        }
    }

    // Dogs stop within FollowDistance of whom they follow and only run when far behind.
    [HarmonyPatch(typeof(BaseAI), "Follow")]
    internal static class Follow_Patch
    {
        /// <summary>
        /// The settle distance is capped at keep. Example with FollowDistance 3 and FollowSettle 5:
        /// within 3 m the dog stops. Beyond that it moves to within 3 m, running only past
        /// FollowRunDistance. Returning false replaces the original Follow; any exception falls
        /// back to it.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(BaseAI __instance, GameObject go, float dt)
        {
            try
            {
                if (!Plugin.DogEnabled.Value || go == null || !Core.Is(__instance, Plugin.DogSpecies))
                { return true; }
                float keep = Plugin.FollowDistance.Value;
                float settle = Math.Min(Plugin.FollowSettle.Value, keep);
                float dist = Vector3.Distance(go.transform.position, __instance.transform.position);
                if (dist < keep)
                {
                    Core.StopMoving.Invoke(__instance);
                    return false;
                }
                Core.MoveTo.Invoke(__instance, dt, go.transform.position, settle, dist > Plugin.FollowRunDistance.Value);
                return false;
            }
            catch (Exception e) { Plugin.Log.LogError("Follow prefix: " + e); return true; }
        }
    }

    // Decides whether damage dealt by a tamed animal to a building or piece is dropped.
    internal static class LoxGuard
    {
        private static readonly HashSet<string> _seen = new HashSet<string>();

        /// <summary>
        /// Returns true when the hit should be dropped. _seen grows with each new combination of
        /// kind, attacker, target and outcome, so each is logged only once. Exceptions return
        /// false, letting the damage through.
        /// </summary>
        public static bool Block(Component target, HitData hit, string kind)
        {
            try
            {
                if (!Plugin.LoxEnabled.Value || hit == null)
                { return false; }
                Character attacker = hit.GetAttacker();
                if (attacker == null || !attacker.IsTamed())
                { return false; }
                bool block = Plugin.LoxBlockAllTamed.Value || Core.Is(attacker, Plugin.LoxSpecies);
                if (Plugin.LoxLogHits.Value)
                {
                    string key = kind + "|" + attacker.gameObject.name + "|" + target.gameObject.name + "|" + block.ToString();
                    if (_seen.Add(key))
                    {
                        Plugin.Log.LogInfo("LoxHouse: " + (block ? "BLOCKED" : "not blocked") + " " + kind
                            + " hit by tame " + Utils.GetPrefabName(attacker.gameObject)
                            + " on " + Utils.GetPrefabName(target.gameObject)
                            + " (hitType " + hit.m_hitType.ToString() + ", damage " + hit.GetTotalDamage().ToString()
                            + "); logged once per combination");
                    }
                }
                return block;
            }
            catch (Exception e) { Plugin.Log.LogError("LoxGuard: " + e); return false; }
        }
    }

    /// <summary>
    /// Skips the original damage handler whenever LoxGuard blocks the hit.
    /// </summary>
    [HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
    internal static class WearDamage_Patch
    {
        [HarmonyPrefix]
        private static bool Prefix(WearNTear __instance, HitData hit)
        {
            return !LoxGuard.Block(__instance, hit, "building");
        }
    }

    /// <summary>
    /// Only destructibles that carry a Piece component are guarded; any others take damage as
    /// usual.
    /// </summary>
    [HarmonyPatch(typeof(Destructible), "RPC_Damage")]
    internal static class DestructDamage_Patch
    {
        [HarmonyPrefix]
        private static bool Prefix(Destructible __instance, HitData hit)
        {
            if (__instance.GetComponent<Piece>() == null)
            { return true; }
            return !LoxGuard.Block(__instance, hit, "piece");
        }
    }

    /// <summary>
    /// Runs on each ZNetScene Awake. It rebuilds the Straw lookup, then logs pieces named with
    /// straw words or "hay" or "nest", marking those matching the configured straw names. It also
    /// logs animals with Procreation and warns about drop prefabs that are not found.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class SceneLog_Patch
    {
        [HarmonyPostfix]
        private static void Postfix(ZNetScene __instance)
        {
            try
            {
                Straw.Rebuild();
                string[] straw = Core.Tokens(Plugin.StrawNames.Value);
                string[] words = straw.Concat(new string[] { "hay", "nest" }).ToArray();
                List<string> pieces = new List<string>();
                List<string> animals = new List<string>();
                foreach (GameObject p in __instance.m_prefabs)
                {
                    if (p == null) { continue; }
                    if (p.GetComponent<Piece>() != null && Core.NameHas(p.name, words))
                    { pieces.Add(p.name + (Core.NameHas(p.name, straw) ? " [matches]" : "")); }
                    if (p.GetComponent<Procreation>() != null)
                    { animals.Add(p.name + (Core.IsHen(p.GetComponent<Procreation>()) ? "(hen)" : "")); }
                }
                Plugin.Log.LogInfo("AnimalHousebandry: straw/hay/nest pieces: "
                    + (pieces.Count == 0 ? "(none)" : string.Join(", ", pieces.ToArray())));
                Plugin.Log.LogInfo("AnimalHousebandry: animals with Procreation: " + string.Join(", ", animals.ToArray()));
                foreach (string drop in new string[] { Plugin.DefaultDrop.Value, Plugin.RareDrop.Value })
                {
                    if (__instance.GetPrefab(drop) == null)
                    { Plugin.Log.LogWarning("AnimalHousebandry: drop prefab not found: " + drop); }
                }
            }
            catch (Exception e) { Plugin.Log.LogError("SceneLog: " + e); }
        }
    }
}
