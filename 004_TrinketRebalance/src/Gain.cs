/*
 * Reroutes the game's adrenaline gains so each one can be rescaled by where it came from and by
 * the equipped trinket, and raises starred enemies' adrenaline multiplier. Patch applies two kinds
 * of Harmony transpiler. SiteTranspiler swaps each listed AddAdrenaline(float) call for a call to
 * AddFrom, which also gets a source tag and a context object. EnemyMultTranspiler swaps each read
 * of the enemy multiplier field for a call to EnemyMult. Patch must fill s_byKey for a method
 * before patching it, because the transpiler looks its Site up there while Harmony runs it.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TrinketRebalance
{
    internal static class Gain
    {
        /// <summary>
        /// One patched method: how to find it, and how to tag and give context to each
        /// AddAdrenaline call inside it.
        /// </summary>
        private class Site
        {
            public Type Type;
            public string Method;
            /// <summary>
            /// Left null, AccessTools.Method matches by name alone; UpdateStats sets it to pick the
            /// overload whose one parameter is a float.
            /// </summary>
            public Type[] Args;
            /// <summary>
            /// A method with more calls than entries has its extra calls tagged Src.Unknown, so the
            /// count check in SiteTranspiler fails.
            /// </summary>
            public Src[] Sources;     // one per AddAdrenaline call, in source order
            /// <summary>
            /// Used as the ldarg index in SiteTranspiler, so in an instance method 0 is this and 2
            /// is the second declared parameter. Any value other than 1 or 2 falls back to 0.
            /// </summary>
            public int CtxArg;        // argument that gets their context object
        }

        // Every AddAdrenaline(float) call site. Kept explicit because a
        // static transpiler cannot know what context object to pass.
        private static readonly Site[] Sites =
        {
            new Site { Type = typeof(Attack), Method = "OnAttackTrigger", Sources = new[] { Src.AttackUse } },
            new Site { Type = typeof(Attack), Method = "FireProjectileBurst", Sources = new[] { Src.AttackUse } },
            new Site { Type = typeof(Attack), Method = "DoAreaAttack", Sources = new[] { Src.AreaHit } },
            new Site { Type = typeof(Attack), Method = "DoMeleeAttack", Sources = new[] { Src.MeleeHit, Src.MeleeMiss } },
            new Site { Type = typeof(Projectile), Method = "OnHit", Sources = new[] { Src.ProjectileHit } },
            new Site { Type = typeof(Humanoid), Method = "BlockAttack", Sources = new[] { Src.Block, Src.Parry } },
            new Site { Type = typeof(Character), Method = "RPC_Damage", Sources = new[] { Src.HitTaken }, CtxArg = 2 },
            new Site { Type = typeof(Character), Method = "AddStaggerDamage", Sources = new[] { Src.Stagger } },
            new Site { Type = typeof(Character), Method = "RPC_AddAdrenaline", Sources = new[] { Src.StaggerRpc } },
            new Site { Type = typeof(Player), Method = "RPC_HitWhileDodging", Sources = new[] { Src.PerfectDodge } },
            new Site { Type = typeof(Player), Method = "ActivateGuardianPower", Sources = new[] { Src.GuardianPower } },
            new Site { Type = typeof(Player), Method = "UpdateStats", Args = new[] { typeof(float) }, Sources = new[] { Src.Drain } }
        };

        /// <summary>
        /// Keyed by Key(method). A method with no entry passes through SiteTranspiler unchanged.
        /// </summary>
        private static readonly Dictionary<string, Site> s_byKey = new Dictionary<string, Site>();

        /// <summary>
        /// Cached so the transpilers can emit them as call operands.
        /// </summary>
        private static readonly System.Reflection.MethodInfo s_addFrom =
            AccessTools.Method(typeof(Gain), nameof(AddFrom));

        private static readonly System.Reflection.MethodInfo s_enemyMult =
            AccessTools.Method(typeof(Gain), nameof(EnemyMult));

        // Whether a method reads m_enemyAdrenalineMultiplier.
        private static bool ReadsEnemyMult(System.Reflection.MethodBase m)
        {
            // An abstract method, a method without a body, or any failure while reading the IL all
            // count as not reading the field, so that method is left unpatched.
            try
            {
                if (m.IsAbstract || m.GetMethodBody() == null) return false;
                foreach (var inst in PatchProcessor.ReadMethodBody(m))
                {
                    if (inst.Key == System.Reflection.Emit.OpCodes.Ldfld
                        && IsEnemyMultField(inst.Value)) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Overloads with the same name share one key. Patch and SiteTranspiler build it from the
        /// same resolved method, so their lookups agree.
        /// </summary>
        private static string Key(System.Reflection.MethodBase m) =>
            m.DeclaringType.FullName + "::" + m.Name;

        public static void Patch(Harmony h)
        {
            var siteTranspiler = new HarmonyMethod(AccessTools.Method(typeof(Gain), nameof(SiteTranspiler)));
            foreach (var s in Sites)
            {
                var original = AccessTools.Method(s.Type, s.Method, s.Args);
                if (original == null)
                {
                    Plugin.Log.LogError("Adrenaline call site not found: " + s.Type.Name + "." + s.Method);
                    continue;
                }
                // Registered before h.Patch, because Harmony runs SiteTranspiler inside that call
                // and the transpiler needs this entry.
                s_byKey[Key(original)] = s;
                try
                {
                    h.Patch(original, transpiler: siteTranspiler);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError("Could not patch " + s.Type.Name + "." + s.Method + ": " + e.Message);
                }
            }

            var enemyMult = new HarmonyMethod(AccessTools.Method(typeof(Gain), nameof(EnemyMultTranspiler)));
            var targets = new List<System.Reflection.MethodBase>();
            // Only methods declared on Attack itself are scanned, plus AddStaggerDamage. Inherited
            // methods are not scanned.
            foreach (var m in AccessTools.GetDeclaredMethods(typeof(Attack)))
                if (ReadsEnemyMult(m)) targets.Add(m);
            var stagger = AccessTools.Method(typeof(Character), "AddStaggerDamage");
            if (stagger != null && ReadsEnemyMult(stagger)) targets.Add(stagger);

            foreach (var m in targets)
            {
                try
                {
                    h.Patch(m, transpiler: enemyMult);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError("Could not patch " + m.Name + ": " + e.Message);
                }
            }
            // The count covers every method found to read the field, including any whose patch
            // threw above.
            Plugin.Log.LogInfo("Enemy adrenaline multiplier hooked in " + targets.Count + " methods");
        }

        /// <summary>
        /// Before each AddAdrenaline call, the stack holds the target Character and the float
        /// amount. Pushing the context argument and the source tag, then calling the static
        /// AddFrom, uses up all four values. So the original call instruction is dropped rather
        /// than kept.
        /// </summary>
        private static IEnumerable<CodeInstruction> SiteTranspiler(IEnumerable<CodeInstruction> instructions,
            System.Reflection.MethodBase original)
        {
            s_byKey.TryGetValue(Key(original), out var site);
            int n = 0;
            var list = new List<CodeInstruction>(instructions);
            var output = new List<CodeInstruction>();
            foreach (var inst in list)
            {
                var m = inst.operand as System.Reflection.MethodInfo;
                if (site != null
                    && (inst.opcode == System.Reflection.Emit.OpCodes.Callvirt || inst.opcode == System.Reflection.Emit.OpCodes.Call)
                    && m != null && m.Name == "AddAdrenaline" && m.GetParameters().Length == 1
                    && typeof(Character).IsAssignableFrom(m.DeclaringType))
                {
                    // Calls beyond the Sources list are tagged Unknown, and the count check below
                    // then rejects the whole rewrite.
                    var src = n < site.Sources.Length ? site.Sources[n] : Src.Unknown;
                    n++;
                    // AddFrom(Character t, float v, ctx, src)
                    var target = new CodeInstruction(
                        site.CtxArg == 2 ? System.Reflection.Emit.OpCodes.Ldarg_2 :
                        site.CtxArg == 1 ? System.Reflection.Emit.OpCodes.Ldarg_1 :
                                           System.Reflection.Emit.OpCodes.Ldarg_0);
                    // Labels and exception blocks move to the first new instruction, so branches
                    // and try regions that pointed at the removed call still land in the right
                    // place.
                    target.labels.AddRange(inst.labels);
                    target.blocks.AddRange(inst.blocks);
                    output.Add(target);
                    output.Add(new CodeInstruction(System.Reflection.Emit.OpCodes.Ldc_I4, (int)src));
                    output.Add(new CodeInstruction(System.Reflection.Emit.OpCodes.Call, s_addFrom));
                }
                else
                {
                    output.Add(inst);
                }
            }
            // The rewrite is all or nothing. A call-count mismatch returns the untouched
            // instructions, so no call in that method is routed through AddFrom.
            if (site != null && n != site.Sources.Length)
            {
                Plugin.Log.LogWarning("Adrenaline call sites in " + original.Name + ": expected " + site.Sources.Length
                    + ", found " + n + ". A game update may have changed this method; keeping the game's own code there"
                    + " (gains from it are not attributed).");
                return list;
            }
            return output;
        }

        /// <summary>
        /// Ldfld pops a Character and pushes a float. A static call to EnemyMult(Character) has the
        /// same stack effect, so it replaces the ldfld one for one.
        /// </summary>
        private static IEnumerable<CodeInstruction> EnemyMultTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            foreach (var inst in instructions)
            {
                if (inst.opcode == System.Reflection.Emit.OpCodes.Ldfld && IsEnemyMultField(inst.operand))
                {
                    var call = new CodeInstruction(System.Reflection.Emit.OpCodes.Call, s_enemyMult);
                    call.labels.AddRange(inst.labels);
                    call.blocks.AddRange(inst.blocks);
                    yield return call;
                }
                else
                {
                    yield return inst;
                }
            }
        }

        private static bool IsEnemyMultField(object operand)
        {
            var f = operand as System.Reflection.FieldInfo;
            return f != null && f.Name == "m_enemyAdrenalineMultiplier" && f.DeclaringType == typeof(Character);
        }

        // The enemy's adrenaline multiplier, raised for starred enemies.
        public static float EnemyMult(Character c)
        {
            float m = c.m_enemyAdrenalineMultiplier;
            if (!Rebalance.Active) return m;
            int lvl = c.GetLevel();
            // Game level 2 is one star and level 3 and up is two stars. For example, a base of 1.0
            // with OneStarMultiplier 1.5 gives 1.5 at level 2, and level 1 stays at 1.0.
            if (lvl == 2) m *= Cfg.OneStarMultiplier.Value; else if (lvl >= 3) m *= Cfg.TwoStarMultiplier.Value;
            return m;
        }

        /// <summary>
        /// Receives the stack values of a rewritten call: the original target, the amount, the
        /// context argument and the Src tag. Gains for anything but a player, or while the
        /// rebalance is off, go straight to the game's AddAdrenaline.
        /// </summary>
        public static void AddFrom(Character c, float v, object ctx, int src)
        {
            if (c == null) return;
            var p = c as Player;
            if (!Rebalance.Active || p == null)
            {
                c.AddAdrenaline(v);
                return;
            }
            try
            {
                var act = Act.None;
                var item = TrinketItem(p);
                var t = item != null ? Rebalance.TrinketOf(item) : null;
                var level = t != null ? Levels.LevelOf(item) : 0;
                // With no trinket, frac stays 1 but no affinity applies, because the scaling below
                // needs t.
                var frac = t != null ? Levels.AffinityFraction(t, level) : 1f;
                switch ((Src)src)
                {
                    case Src.AttackUse:
                        v *= Cfg.StaffUseMultiplier.Value;
                        act = IsMagic(Weapon(ctx as Attack)) ? Act.StaffAttack : Act.None;
                        break;
                    case Src.AreaHit:
                    case Src.MeleeHit:
                        // This ratio replaces the game's built-in amount with the configured one.
                        // For example, with CodeMeleeHit 2 and a MeleeHit setting of 3, a gain of
                        // 2 becomes 3.
                        v *= Cfg.MeleeHit.Value / Cfg.CodeMeleeHit;
                        act = IsMagic(Weapon(ctx as Attack)) ? Act.StaffAttack : Act.MeleeHit;
                        break;
                    case Src.MeleeMiss:
                        // Only a negative miss amount is dropped, and only once the trinket's
                        // unlock level is reached.
                        if (v < 0f && t != null && t.Aff.NoMissPenalty && Levels.Unlocked(t, level)) return;
                        break;
                    case Src.ProjectileHit:
                        v *= Cfg.ProjectileHitMultiplier.Value;
                        act = IsMagic((ctx as Projectile) != null ? ProjectileWeapon((Projectile)ctx) : null) ? Act.StaffAttack : Act.ProjectileHit;
                        break;
                    case Src.Block:
                        v *= Cfg.Block.Value / Cfg.CodeBlock;
                        act = Act.Block;
                        break;
                    case Src.Parry:
                        v *= Cfg.Parry.Value / Cfg.CodeParry;
                        act = Act.Parry;
                        break;
                    case Src.HitTaken:
                        if (t != null && t.Aff.HitTaken != 0f)
                        {
                            var hd = ctx as HitData;
                            var attacker = hd != null ? hd.GetAttacker() : null;
                            // Self-inflicted hits and hits without an attacker keep the game's
                            // amount. For example, HitTaken 5 at frac 0.8 sets the gain to 4.
                            if (attacker != null && attacker != p) v = t.Aff.HitTaken * frac;
                        }
                        break;
                    case Src.Stagger:
                    case Src.StaggerRpc:
                        act = Act.Stagger;
                        break;
                    case Src.PerfectDodge:
                        act = Act.PerfectDodge;
                        break;
                    case Src.Dodge:
                        act = Act.Dodge;
                        break;
                    case Src.Drain:
                        // Drain goes straight to the player. It skips the own-source filter and
                        // the affinity scaling, and a negative per-trinket drain multiplier counts
                        // as 0.
                        p.AddAdrenaline(v * Cfg.DrainSpeedMultiplier.Value * (t != null ? Mathf.Max(0f, t.DrainMultiplier.Value) : 1f));
                        return;
                }
                // Only positive gains are filtered or scaled. Losses such as the miss penalty
                // always pass through.
                if (v > 0f && t != null && t.OnlyOwnSources.Value && !IsOwnSource(t, (Src)src)) return;
                // Affinity is eased toward 1 by the level fraction. For example, an affinity of 2
                // at frac 0.5 multiplies the gain by 1.5.
                if (v > 0f && t != null) v *= 1f + (t.Aff.Get(act) - 1f) * frac;
                if (v == 0f) return;
                p.AddAdrenaline(v);
            }
            catch (Exception e)
            {
                if (!s_loggedError)
                {
                    s_loggedError = true;
                    Plugin.Log.LogError("Adrenaline gain error (" + (Src)src + "): " + e);
                }
                // The fallback gives the target the amount as far as the switch had changed it.
                // Only the first error in the session is logged.
                c.AddAdrenaline(v);
            }
        }

        /// <summary>
        /// Only swimming, and hits taken, can count as a trinket's own source, and only when that
        /// trinket's affinity value for it is positive.
        /// </summary>
        private static bool IsOwnSource(TrinketDef t, Src src)
        {
            switch (src)
            {
                case Src.Swimming: return t.Aff.SwimPerSecond > 0f;
                case Src.HitTaken: return t.Aff.HitTaken > 0f;
                default: return false;
            }
        }

        private static ItemDrop.ItemData Weapon(Attack a) => a == null ? null : AttackWeapon(a);

        /// <summary>
        /// A weapon counts as magic only if it uses the elemental or blood magic skill. A missing
        /// weapon or missing shared data counts as not magic.
        /// </summary>
        private static bool IsMagic(ItemDrop.ItemData w)
        {
            if (w == null || w.m_shared == null) return false;
            var t = w.m_shared.m_skillType;
            return t == Skills.SkillType.ElementalMagic || t == Skills.SkillType.BloodMagic;
        }

        internal static TrinketDef Trinket(Humanoid h)
        {
            return h == null ? null : Rebalance.TrinketOf(TrinketItem(h));
        }

        /// <summary>
        /// Field accessors for private game fields: the weapon behind an attack or projectile, and
        /// the humanoid's equipped trinket.
        /// </summary>
        private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> AttackWeapon =
            AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon");
        private static readonly AccessTools.FieldRef<Projectile, ItemDrop.ItemData> ProjectileWeapon =
            AccessTools.FieldRefAccess<Projectile, ItemDrop.ItemData>("m_weapon");
        internal static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> TrinketItem =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_trinketItem");

        /// <summary>
        /// Set on the first AddFrom failure so later failures are not logged again.
        /// </summary>
        private static bool s_loggedError;
    }
}
