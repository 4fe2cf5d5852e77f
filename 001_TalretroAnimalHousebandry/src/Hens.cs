/*
 * Decides which laid eggs are infertile and draws hens toward straw as their egg comes due. A
 * transpiler rewrites Procreation.Procreate: the read of the creature cap calls MaxCreatures, the
 * offspring count calls CountOffspring, and the freshly instantiated egg passes through OnLaid,
 * which marks it. A prefix calls ApplyRate before every pass, which shortens pregnancy and lowers
 * required love points while the hen stands on straw. SteerToStraw and HoldForStraw are called
 * from the idle and due patches and share the idea of a lead time before the egg is due. Per-hen
 * state lives in static dictionaries keyed by Unity instance ID.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace Talretro.AnimalHousebandry
{
    internal static class Hens
    {
        public const string EggPrefab = "ChickenEgg";
        public const string KeyInfertile = "henhouse.infertile";
        public const string KeyStraw = "henhouse.straw";

        /// <summary>
        /// Handles to private game members, resolved once when the class is first used.
        /// </summary>
        private static readonly FieldInfo _fInst  = AccessTools.Field(typeof(ItemDrop), "s_instances");
        private static readonly FieldInfo _fMy    = AccessTools.Field(typeof(Procreation), "m_myPrefab");
        private static readonly FieldInfo _fEgg   = AccessTools.Field(typeof(EggGrow), "m_item");
        private static readonly MethodInfo _mSave = AccessTools.Method(typeof(ItemDrop), "Save");
        private static readonly MethodInfo _mPreg = AccessTools.Method(typeof(Procreation), "IsPregnant");
        private static readonly FieldInfo _fNview = AccessTools.Field(typeof(Procreation), "m_nview");

        public static List<ItemDrop> Instances()
        {
            // s_instances is static, so it is read with a null target. Returns null when the field
            // was not found.
            return _fInst == null ? null : (List<ItemDrop>)_fInst.GetValue(null);
        }

        public static GameObject MyPrefab(Procreation p)
        {
            return (GameObject)_fMy.GetValue(p);
        }

        public static ItemDrop EggItem(EggGrow g)
        {
            return (ItemDrop)_fEgg.GetValue(g);
        }

        public static void SaveDrop(ItemDrop d)
        {
            _mSave.Invoke(d, null);
        }

        public static bool IsEgg(ItemDrop d)
        {
            // A name-prefix match, so instantiated copies named like "ChickenEgg(Clone)" also
            // count.
            return d != null && d.gameObject.name.StartsWith(EggPrefab, System.StringComparison.Ordinal);
        }

        public static bool Has(ItemDrop d, string key)
        {
            return d != null && d.m_itemData != null && d.m_itemData.m_customData != null && d.m_itemData.m_customData.ContainsKey(key);
        }

        public static bool Has(ItemDrop.ItemData it, string key)
        {
            return it != null && it.m_customData != null && it.m_customData.ContainsKey(key);
        }

        /// <summary>
        /// Compares squared distances to avoid a square root. With range 10, r2 is 100, and a drop
        /// 12 away (144) is skipped.
        /// </summary>
        public static int InfertileNearby(Vector3 pos, float range)
        {
            int n = 0;
            List<ItemDrop> inst = Instances();
            if (inst == null)
            {
                return 0;
            }
            float r2 = range * range;
            for (int i = 0; i < inst.Count; i++)
            {
                ItemDrop d = inst[i];
                if (d == null)
                {
                    continue;
                }
                if ((d.transform.position - pos).sqrMagnitude > r2)
                {
                    continue;
                }
                if (Has(d, KeyInfertile) && IsEgg(d))
                {
                    n++;
                }
            }
            return n;
        }

        /// <summary>
        /// except leaves the egg just laid out of its own count.
        /// </summary>
        public static int FertileEggsNearby(Vector3 pos, float range, ItemDrop except)
        {
            int n = 0;
            List<ItemDrop> inst = Instances();
            if (inst == null)
            {
                return 0;
            }
            float r2 = range * range;
            for (int i = 0; i < inst.Count; i++)
            {
                ItemDrop d = inst[i];
                if (d == null || d == except)
                {
                    continue;
                }
                if ((d.transform.position - pos).sqrMagnitude > r2)
                {
                    continue;
                }
                if (IsEgg(d) && !Has(d, KeyInfertile))
                {
                    n++;
                }
            }
            return n;
        }

        // Seconds until the next egg is due, or null when the hen is not
        // pregnant or its network view is not valid.
        public static double? SecondsToDue(Procreation p)
        {
            // IsPregnant is private and is invoked by reflection.
            if (!(bool)_mPreg.Invoke(p, null))
            {
                return null;
            }
            ZNetView nview = (ZNetView)_fNview.GetValue(p);
            if (nview == null || !nview.IsValid())
            {
                return null;
            }
            // The ZDO stores the pregnancy start as DateTime ticks, and the elapsed time is
            // measured against network time. With duration 60 and 45 seconds elapsed, the result
            // is 15. The result is negative once the egg is overdue.
            long ticks = nview.GetZDO().GetLong(ZDOVars.s_pregnant, 0L);
            double secs = (ZNet.instance.GetTime() - new System.DateTime(ticks)).TotalSeconds;
            return p.m_pregnancyDuration - secs;
        }

        /// <summary>
        /// Cached steering data for one BaseAI: its Procreation, whether it is a hen (computed
        /// once), the time of the next refresh, and the current target.
        /// </summary>
        private sealed class SteerState
        {
            public Procreation Proc;
            public bool IsHen;
            public float Next;
            public bool Steer;
            public Vector3 Target;
        }

        /// <summary>
        /// Keyed by BaseAI instance ID.
        /// </summary>
        private static readonly Dictionary<int, SteerState> _steer = new Dictionary<int, SteerState>();
        /// <summary>
        /// Keyed by Procreation instance ID. Holds the time a hen's due egg was first held back.
        /// </summary>
        private static readonly Dictionary<int, float> _waitStart = new Dictionary<int, float>();

        private static SteerState StateOf(BaseAI ai)
        {
            int id = ai.GetInstanceID();
            SteerState st;
            if (_steer.TryGetValue(id, out st))
            {
                return st;
            }
            // Past 4096 entries the whole cache is cleared. States are rebuilt on demand.
            if (_steer.Count > 4096)
            {
                _steer.Clear();
            }
            st = new SteerState();
            st.Proc = ai.GetComponent<Procreation>();
            st.IsHen = st.Proc != null && Core.IsHen(st.Proc);
            st.Next = 0f;
            _steer[id] = st;
            return st;
        }

        private static void Refresh(SteerState s, float now)
        {
            // Refreshes roughly once per second. The low three bits of the ID add 0 to 0.35
            // seconds to stagger hens. For example, ID & 7 == 5 gives a 1.25 second delay.
            s.Next = now + 1f + ((s.Proc.GetInstanceID() & 7) * 0.05f);
            s.Steer = false;
            double? due = SecondsToDue(s.Proc);
            // Steers only when the egg is due within HenSeekLead seconds. With a lead of 30, a hen
            // due in 20 seconds goes on to the straw search. A hen that is not pregnant does not
            // steer.
            if (due == null || due.Value > Plugin.HenSeekLead.Value)
            {
                return;
            }
            if (Straw.At(s.Proc))
            {
                return;
            }
            Vector3 t;
            if (!Straw.Nearest(s.Proc.transform.position, Plugin.HenSeekRadius.Value, out t))
            {
                return;
            }
            s.Steer = true;
            s.Target = t;
        }

        public static bool SteerToStraw(BaseAI ai, float dt)
        {
            try
            {
                // Returning true lets vanilla idle movement run.
                if (!Plugin.HenEnabled.Value || !Plugin.HenSeek.Value)
                {
                    return true;
                }
                SteerState s = StateOf(ai);
                if (!s.IsHen || s.Proc == null)
                {
                    return true;
                }
                float now = Time.time;
                if (now >= s.Next)
                {
                    Refresh(s, now);
                }
                if (!s.Steer)
                {
                    return true;
                }
                // A false return skips vanilla idle movement this frame while the hen walks toward
                // the cached straw target.
                Core.MoveTo.Invoke(ai, dt, s.Target, 0.3f, false);
                return false;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError("SteerToStraw: " + e);
                // On any error the hen falls back to vanilla movement.
                return true;
            }
        }

        /// <summary>
        /// Holds back a due egg while the hen is off straw but straw lies within HenSeekRadius, for
        /// at most HenSeekMaxWait seconds from the first hold. With a wait of 60, a hen first held
        /// at time 100 is released at time 160.
        /// </summary>
        public static bool HoldForStraw(Procreation p, bool due)
        {
            try
            {
                if (!due || !Plugin.HenEnabled.Value || !Plugin.HenSeek.Value || !Core.IsHen(p))
                {
                    return due;
                }
                int id = p.GetInstanceID();
                if (Straw.At(p) || !Straw.Nearest(p.transform.position, Plugin.HenSeekRadius.Value, out _))
                {
                    // Clearing the timer here, and when the wait runs out, makes each later hold
                    // start fresh.
                    _waitStart.Remove(id);
                    return due;
                }
                float now = Time.time;
                float t0;
                if (!_waitStart.TryGetValue(id, out t0))
                {
                    t0 = now;
                    _waitStart[id] = now;
                }
                if (now - t0 >= Plugin.HenSeekMaxWait.Value)
                {
                    _waitStart.Remove(id);
                    return due;
                }
                return false;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError("HoldForStraw: " + e);
                return due;
            }
        }

        public static int MaxCreatures(Procreation p)
        {
            // Returned whenever the feature is off or anything fails.
            int vanilla = p.m_maxCreatures;
            try
            {
                if (!Plugin.HenEnabled.Value || Plugin.HenInfertileCap.Value <= 0)
                {
                    return vanilla;
                }
                if (!Core.IsHen(p))
                {
                    return vanilla;
                }
                // The needed number of infertile eggs is scaled on straw. With cap 4 and
                // multiplier 1.5, that is 6 on straw and 4 elsewhere.
                float need = Plugin.HenInfertileCap.Value * (Straw.At(p) ? Plugin.HenCapMult.Value : 1f);
                // While fewer infertile eggs than needed lie nearby, the cap becomes int.MaxValue,
                // so the population check never stops laying. After that, the vanilla cap applies.
                return InfertileNearby(p.transform.position, p.m_totalCheckRange) < Mathf.RoundToInt(need) ? int.MaxValue : vanilla;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError("MaxCreatures: " + e);
                return vanilla;
            }
        }

        public static int CountOffspring(GameObject prefab, Vector3 center, float range, bool eventOnly, bool procOnly)
        {
            // Replaces the vanilla counting call with the same arguments, so the vanilla count is
            // the starting point.
            int count = SpawnSystem.GetNrOfInstances(prefab, center, range, eventOnly, procOnly);
            try
            {
                if (Plugin.HenEnabled.Value && prefab != null && Utils.GetPrefabName(prefab) == EggPrefab)
                {
                    // Infertile eggs are not counted as offspring, and the count is clamped at 0.
                    // With 5 eggs found and 3 of them infertile, the count is 2.
                    count = System.Math.Max(0, count - InfertileNearby(center, range));
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError("CountOffspring: " + e);
            }
            return count;
        }

        /// <summary>
        /// Receives the egg Instantiate left on the IL stack and always returns it, so the
        /// rewritten method continues unchanged.
        /// </summary>
        public static GameObject OnLaid(GameObject egg, Procreation p)
        {
            try
            {
                if (!Plugin.HenEnabled.Value || egg == null || !Core.IsHen(p))
                {
                    return egg;
                }
                ItemDrop drop = egg.GetComponent<ItemDrop>();
                if (drop == null || drop.m_itemData == null)
                {
                    return egg;
                }
                Vector3 pos = p.transform.position;
                // Counts this hen's own prefab in range, plus fertile eggs other than the new one.
                int hens = SpawnSystem.GetNrOfInstances(MyPrefab(p), pos, p.m_totalCheckRange, false, false);
                int fertile = FertileEggsNearby(pos, p.m_totalCheckRange, drop);
                // Infertile once the count reaches the vanilla cap. With cap 5, three hens and two
                // fertile eggs give 5, so the egg is marked infertile.
                bool infertile = hens + fertile >= p.m_maxCreatures;
                bool onStraw = Straw.At(p);
                if (drop.m_itemData.m_customData == null)
                {
                    drop.m_itemData.m_customData = new Dictionary<string, string>();
                }
                if (infertile)
                {
                    drop.m_itemData.m_customData[KeyInfertile] = "1";
                }
                if (onStraw)
                {
                    drop.m_itemData.m_customData[KeyStraw] = "1";
                }
                if (infertile || onStraw)
                {
                    // ItemDrop.Save is invoked only when a mark was added.
                    SaveDrop(drop);
                }
                if (Plugin.LogDetails.Value)
                {
                    Plugin.Log.LogInfo("Egg laid: " + (infertile ? "INFERTILE" : "fertile") + (onStraw ? ", on straw" : "") + " (hens " + hens + " + fertile eggs " + fertile + " vs cap " + p.m_maxCreatures + ")");
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError("OnLaid: " + e);
            }
            return egg;
        }

        // Applied before each Procreate pass. The base values are cached so later
        // passes do not read back our own previous write.
        private static readonly Dictionary<int, KeyValuePair<float, int>> _base = new Dictionary<int, KeyValuePair<float, int>>();

        public static void ApplyRate(Procreation p)
        {
            try
            {
                // Non-hens are never touched, so their values are never cached or changed.
                if (!Core.IsHen(p))
                {
                    return;
                }
                int id = p.GetInstanceID();
                KeyValuePair<float, int> baseV;
                if (!_base.TryGetValue(id, out baseV))
                {
                    // Past 4096 entries, those of hens that no longer exist are dropped.
                    if (_base.Count > 4096)
                    {
                        Core.DropGone(_base);
                    }
                    // Taken the first time a hen is seen, before any change from this method.
                    baseV = new KeyValuePair<float, int>(p.m_pregnancyDuration, p.m_requiredLovePoints);
                    _base[id] = baseV;
                }
                if (Plugin.LogDetails.Value)
                {
                    string pn = Utils.GetPrefabName(p.gameObject);
                    // Settings are logged once per prefab name.
                    if (_seen.Add(pn))
                    {
                        Plugin.Log.LogInfo("Hen settings (" + pn + "): maxCreatures " + p.m_maxCreatures + ", totalCheckRange " + p.m_totalCheckRange + ", partnerCheckRange " + p.m_partnerCheckRange + ", pregnancyChance " + p.m_pregnancyChance + ", pregnancyDuration " + p.m_pregnancyDuration + ", requiredLovePoints " + p.m_requiredLovePoints + ", updateInterval " + p.m_updateInterval);
                    }
                }
                // Clamped to at least 1, and applied only on straw. Off straw, the cached base
                // values are written back.
                float mult = Plugin.HenEnabled.Value && Straw.At(p) ? System.Math.Max(1f, Plugin.HenRateMult.Value) : 1f;
                p.m_pregnancyDuration = baseV.Key / mult;
                // With base 60 seconds and 10 love points at multiplier 2, the result is 30
                // seconds and 5 points. Love points never go below 1.
                p.m_requiredLovePoints = System.Math.Max(1, Mathf.RoundToInt(baseV.Value / mult));
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError("ApplyRate: " + e);
            }
        }

        private static readonly HashSet<string> _seen = new HashSet<string>();
    }

    [HarmonyPatch(typeof(Procreation), "Procreate")]
    internal static class HenProcreate_Patch
    {
        [HarmonyPrefix]
        private static void Prefix(Procreation __instance)
        {
            // Runs before every pass, so the hen's current straw status is applied each time.
            Hens.ApplyRate(__instance);
        }

        // Intercepts the three points where vanilla reads the creature cap,
        // counts the offspring and spawns the new egg.
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            return Rewrite(instructions.ToList());
        }

        internal static List<CodeInstruction> Rewrite(List<CodeInstruction> l)
        {
            // Resolved on each rewrite to find the IL to patch.
            FieldInfo maxF = AccessTools.Field(typeof(Procreation), "m_maxCreatures");
            FieldInfo offs = AccessTools.Field(typeof(Procreation), "m_offspringPrefab");
            MethodInfo nr = AccessTools.Method(typeof(SpawnSystem), "GetNrOfInstances", new System.Type[] { typeof(GameObject), typeof(Vector3), typeof(float), typeof(bool), typeof(bool) });
            var loadsMax = new List<int>();
            var callsNr = new List<int>();
            var instCalls = new List<int>();
            for (int i = 0; i < l.Count; i++)
            {
                if (l[i].LoadsField(maxF))
                {
                    loadsMax.Add(i);
                }
                if (l[i].Calls(nr))
                {
                    callsNr.Add(i);
                }
                MethodInfo m = l[i].operand as MethodInfo;
                // Matches the generic Instantiate<GameObject> overload with three parameters.
                if (m != null && m.Name == "Instantiate" && m.IsGenericMethod && m.GetGenericArguments()[0] == typeof(GameObject) && m.GetParameters().Length == 3)
                {
                    instCalls.Add(i);
                }
            }
            // The method body must contain exactly one cap read, four counting calls and one
            // Instantiate. The third counting call is taken as the offspring count.
            bool ok = loadsMax.Count == 1 && callsNr.Count == 4 && instCalls.Count == 1;
            int countIdx = ok ? callsNr[2] : -1;
            if (ok)
            {
                ok = false;
                // Confirms the choice by requiring a load of m_offspringPrefab within the 12
                // instructions before it.
                for (int i = System.Math.Max(0, countIdx - 12); i < countIdx; i++)
                {
                    if (l[i].LoadsField(offs))
                    {
                        ok = true;
                    }
                }
            }
            if (!ok)
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogError("HenHouse module: Procreation.Procreate does not look as expected (max " + loadsMax.Count + ", counts " + callsNr.Count + ", instantiate " + instCalls.Count + "); patch skipped, vanilla hens");
                }
                // On any mismatch the IL is returned unchanged, so hens behave as in vanilla.
                return l;
            }
            int maxIdx = loadsMax[0];
            int instIdx = instCalls[0];
            // Replacing ldfld with a call keeps the stack balanced: MaxCreatures takes the
            // Procreation that ldfld would consume and returns an int. CountOffspring has the same
            // parameters as GetNrOfInstances.
            l[maxIdx].opcode = OpCodes.Call;
            l[maxIdx].operand = AccessTools.Method(typeof(Hens), "MaxCreatures");
            l[countIdx].opcode = OpCodes.Call;
            l[countIdx].operand = AccessTools.Method(typeof(Hens), "CountOffspring");
            // ldarg_0 pushes the Procreation next to the egg, and OnLaid takes both and pushes the
            // egg back. These inserts come after the replacements because they shift the indices
            // of later instructions.
            l.Insert(instIdx + 1, new CodeInstruction(OpCodes.Ldarg_0));
            l.Insert(instIdx + 2, new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(Hens), "OnLaid")));
            return l;
        }
    }
}
