/*
 * Collects per-method timing and allocation statistics by wrapping selected game and mod methods
 * in Harmony prefix/postfix pairs. HookGameSystems and HookMods queue the hook requests and
 * pre-create the Stat rows for system and mod methods. InstallSome then applies the queue in
 * time-budgeted batches and drops the rows of methods that fail to patch. At runtime, Pre stores a
 * timestamp and allocation baseline in Harmony's per-call state only while Active is set, and the
 * matching postfix adds elapsed ticks, a call and allocated bytes to Scopes, Systems or
 * ModMethods.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace NordVPO.Profiling
{
    internal static class Timers
    {
        /// <summary>
        /// One result row: Ticks are Stopwatch ticks summed over Calls, and AllocBytes sums
        /// thread-allocation deltas, which stay zero where AllocNow has no counter.
        /// </summary>
        internal sealed class Stat
        {
            public string Group;
            public string Name;
            public long Ticks;
            public long Calls;
            public long AllocBytes;
        }

        /// <summary>
        /// Scopes is keyed by the profileScope argument and filled lazily in ScopePost. Systems and
        /// ModMethods are keyed by the patched method and filled when hooks are queued.
        /// </summary>
        internal static readonly Dictionary<string, Stat> Scopes = new Dictionary<string, Stat>();
        internal static readonly Dictionary<MethodBase, Stat> Systems = new Dictionary<MethodBase, Stat>();
        internal static readonly Dictionary<MethodBase, Stat> ModMethods = new Dictionary<MethodBase, Stat>();
        /// <summary>
        /// Transpilers holds only descriptive text for other owners' transpilers; they are listed,
        /// never timed.
        /// </summary>
        internal static readonly HashSet<string> Transpilers = new HashSet<string>();

        private static readonly Queue<Pending> PendingHooks = new Queue<Pending>();

        // GC.GetAllocatedBytesForCurrentThread(), looked up once since not every
        // runtime provides it.
        private static Func<long> _allocNow;
        private static bool _allocChecked;

        /// <summary>
        /// Read by Pre on every hooked call; volatile so each read fetches the current value even
        /// when another thread toggles it.
        /// </summary>
        internal static volatile bool Active;
        /// <summary>
        /// InstalledGame, InstalledMods, FailedMods and InstallMs are updated only by InstallSome,
        /// and InstallMs adds up across all of its calls.
        /// </summary>
        internal static int InstalledGame;
        internal static int InstalledMods;
        internal static int FailedMods;
        internal static double InstallMs;

        /// <summary>
        /// All scope methods share one prefix/postfix pair, and their rows are split by the
        /// profileScope argument rather than by method.
        /// </summary>
        private static readonly string[] ScopeMethods =
        {
            nameof(MonoUpdatersExtra.CustomUpdate), nameof(MonoUpdatersExtra.CustomFixedUpdate), nameof(MonoUpdatersExtra.CustomLateUpdate),
            nameof(MonoUpdatersExtra.UpdateAI)
        };

        /// <summary>
        /// Each pair is resolved with DeclaredMethod, so only a method declared on that exact type
        /// is hooked; a missing one adds a note and is skipped.
        /// </summary>
        private static readonly (Type, string)[] SystemMethods =
        {
            (typeof(ZNetScene), nameof(ZNetScene.Update)),
            (typeof(ZNet), nameof(ZNet.Update)),
            (typeof(ZNet), nameof(ZNet.FixedUpdate)),
            (typeof(ZNet), nameof(ZNet.LateUpdate)),
            (typeof(ZDOMan), nameof(ZDOMan.Update)),
            (typeof(ZoneSystem), nameof(ZoneSystem.Update)),
            (typeof(Game), nameof(Game.Update)),
            (typeof(Game), nameof(Game.FixedUpdate)),
            (typeof(EnvMan), nameof(EnvMan.Update)),
            (typeof(EnvMan), nameof(EnvMan.FixedUpdate)),
            (typeof(Minimap), nameof(Minimap.Update)),
            (typeof(Hud), nameof(Hud.Update)),
            (typeof(Hud), nameof(Hud.LateUpdate)),
            (typeof(InventoryGui), nameof(InventoryGui.Update)),
            (typeof(Player), nameof(Player.Update)),
            (typeof(Player), nameof(Player.FixedUpdate)),
            (typeof(Player), nameof(Player.LateUpdate)),
            (typeof(GameCamera), nameof(GameCamera.LateUpdate)),
            (typeof(ClutterSystem), nameof(ClutterSystem.LateUpdate)),
            (typeof(RandEventSystem), nameof(RandEventSystem.FixedUpdate)),
            (typeof(MonoUpdaters), nameof(MonoUpdaters.Update)),
            (typeof(MonoUpdaters), nameof(MonoUpdaters.FixedUpdate)),
            (typeof(MonoUpdaters), nameof(MonoUpdaters.LateUpdate)),
            (typeof(WearNTear), nameof(WearNTear.UpdateWear)),
            (typeof(WearNTear), nameof(WearNTear.UpdateSupport)),
            (typeof(Smelter), nameof(Smelter.UpdateSmelter)),
            (typeof(Fireplace), nameof(Fireplace.UpdateFireplace)),
            (typeof(Beehive), nameof(Beehive.UpdateBees)),
            (typeof(Plant), nameof(Plant.SUpdate)),
            (typeof(Pickable), nameof(Pickable.UpdateRespawn)),
            (typeof(SpawnSystem), nameof(SpawnSystem.UpdateSpawning)),
            (typeof(WearNTear), nameof(WearNTear.Destroy)),
            (typeof(WearNTear), nameof(WearNTear.OnDestroy)),
            (typeof(WearNTear), nameof(WearNTear.RPC_CreateFragments)),
            (typeof(WearNTear), nameof(WearNTear.RPC_Remove)),
            (typeof(EffectList), nameof(EffectList.Create)),
            (typeof(Piece), nameof(Piece.OnDestroy)),
            (typeof(ZNetView), nameof(ZNetView.OnDestroy)),
            (typeof(ZNetView), nameof(ZNetView.Destroy)),
            (typeof(ZNetScene), nameof(ZNetScene.Destroy)),
            (typeof(ZNetScene), nameof(ZNetScene.OnZDODestroyed)),
            (typeof(ZDOMan), nameof(ZDOMan.DestroyZDO))
        };

        /// <summary>
        /// Cumulative bytes allocated by the current thread, or 0 when the
        /// runtime has no such counter.
        /// </summary>
        internal static long AllocNow()
        {
            // The lookup runs once, and after the first call the cached delegate, or its absence,
            // decides every later result.
            if (!_allocChecked)
            {
                _allocChecked = true;
                try
                {
                    MethodInfo method = typeof(GC).GetMethod("GetAllocatedBytesForCurrentThread", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
                    if (method != null)
                    {
                        // A typed delegate lets each later call invoke the counter directly
                        // instead of going through MethodInfo.Invoke.
                        _allocNow = (Func<long>)Delegate.CreateDelegate(typeof(Func<long>), method);
                    }
                } catch
                {
                    // stays null; AllocNow then returns zero
                }
            }

            return _allocNow != null ? _allocNow() : 0L;
        }

        internal static bool AllocAvailable
        {
            get
            {
                // Forces the one-time lookup so the answer reflects the runtime even before any
                // hook has run.
                AllocNow();
                return _allocNow != null;
            }
        }

        internal static void Reset()
        {
            // Installed patches stay in place. With emptied tables, SystemPost and ModPost find no
            // row and add nothing, while ScopePost starts fresh rows.
            PendingHooks.Clear();
            Scopes.Clear();
            Systems.Clear();
            ModMethods.Clear();
            Transpilers.Clear();
            InstalledGame = InstalledMods = FailedMods = 0;
            InstallMs = 0;
        }

        /// <summary>
        /// Patches owned by this id or by the passed harmony are left out when HookMods gathers
        /// other mods' prefixes, postfixes and finalizers.
        /// </summary>
        private const string HarmonyId = "talretro.nordvpo.profiler";

        /// <summary>
        /// Queue the game hooks -- cheap and instant. They install through
        /// InstallSome in paced chunks.
        /// </summary>
        internal static int HookGameSystems(Harmony harmony, List<string> notes)
        {
            int queued = 0;
            // The prefix runs first and the postfix last, so the measured span also covers other
            // patches on the same game method.
            HarmonyMethod pre = new HarmonyMethod(typeof(Timers), nameof(Pre)) { priority = Priority.First };
            HarmonyMethod scopePost = new HarmonyMethod(typeof(Timers), nameof(ScopePost)) { priority = Priority.Last };
            foreach (string name in ScopeMethods)
            {
                MethodInfo m = AccessTools.Method(typeof(MonoUpdatersExtra), name);
                if (m == null)
                {
                    notes.Add("Game method MonoUpdatersExtra." + name + " not found");
                    continue;
                }

                // Scope hooks get no row here; ScopePost creates one per distinct scope string.
                PendingHooks.Enqueue(new Pending { Method = m, Pre = pre, Post = scopePost, Kind = 0 });
                queued++;
            }

            HarmonyMethod systemPost = new HarmonyMethod(typeof(Timers), nameof(SystemPost)) { priority = Priority.Last };
            foreach ((Type type, string name) in SystemMethods)
            {
                MethodInfo m = AccessTools.DeclaredMethod(type, name);
                if (m == null)
                {
                    notes.Add("Game method " + type.Name + "." + name + " not found");
                    continue;
                }

                // The row exists before installation so SystemPost can find it; InstallSome
                // removes it again if patching fails.
                Systems[m] = new Stat { Group = "game", Name = type.Name + "." + name };
                PendingHooks.Enqueue(new Pending { Method = m, Pre = pre, Post = systemPost, Kind = 1 });
                queued++;
            }

            return queued;
        }

        /// <summary>
        /// Queue the mod-method hooks: declared Update/FixedUpdate/LateUpdate/OnGUI
        /// on MonoBehaviours, plus any Harmony patches registered by other mods.
        /// </summary>
        internal static int HookMods(Harmony harmony, List<string> notes)
        {
            // Map each plugin's assembly to the plugin's name.
            Dictionary<Assembly, string> modOfAssembly = new Dictionary<Assembly, string>();
            // Only plugins with a live instance contribute, and two plugins in one assembly leave
            // the later name.
            foreach (PluginInfo info in Chainloader.PluginInfos.Values)
            {
                if (info.Instance != null)
                {
                    modOfAssembly[info.Instance.GetType().Assembly] = info.Metadata.Name;
                }
            }

            // Names a method by the plugin owning its declaring assembly. It falls back to the
            // assembly name, and then to the Harmony owner id when there is no declaring type.
            string ModName(MethodBase original, string owner)
            {
                Assembly assembly = original.DeclaringType?.Assembly;
                if (assembly != null && modOfAssembly.TryGetValue(assembly, out string name))
                {
                    return name;
                }

                return assembly != null ? assembly.GetName().Name : owner;
            }

            Dictionary<MethodBase, string> targets = new Dictionary<MethodBase, string>();

            // other mods' Harmony patches
            foreach (MethodBase m in Harmony.GetAllPatchedMethods().ToList())
            {
                HarmonyLib.Patches info = Harmony.GetPatchInfo(m);
                if (info == null)
                {
                    continue;
                }

                // Patch methods become targets in their own right, keyed by the patch method, so
                // one patch method applied to several originals forms a single row.
                foreach (Patch p in info.Prefixes.Concat(info.Postfixes).Concat(info.Finalizers))
                {
                    if (p.owner == HarmonyId || p.owner == harmony.Id)
                    {
                        continue;
                    }

                    MethodInfo pm = p.PatchMethod;
                    // Skips this class's own prefix and postfixes so the profiler never times
                    // itself.
                    if (pm == null || pm.DeclaringType == typeof(Timers))
                    {
                        continue;
                    }

                    targets[pm] = ModName(pm, p.owner);
                }

                foreach (Patch p in info.Transpilers)
                {
                    // Transpilers from any owner other than the passed harmony are recorded as
                    // text such as "Mod: Type.Method".
                    if (p.owner != harmony.Id)
                    {
                        Transpilers.Add(ModName(p.PatchMethod, p.owner) + ": " + m.DeclaringType?.Name + "." + m.Name);
                    }
                }
            }

            // declared MonoBehaviour lifecycle methods of the plugin assemblies
            foreach ((Assembly asm, string modName) in modOfAssembly.Select(kv => (kv.Key, kv.Value)))
            {
                foreach (Type type in AccessTools.GetTypesFromAssembly(asm))
                {
                    // Generic, abstract and profiler MonoBehaviours are skipped, as is every type
                    // that is not a MonoBehaviour.
                    if (!typeof(MonoBehaviour).IsAssignableFrom(type) || type.IsAbstract || type.ContainsGenericParameters || type == typeof(FrameProfiler))
                    {
                        continue;
                    }

                    // only methods the type itself declares; inherited ones would
                    // alias to the MonoBehaviour empty no-ops and drown the rows
                    const BindingFlags flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                    foreach (string name in new[] { "Update", "FixedUpdate", "LateUpdate", "OnGUI" })
                    {
                        // Only parameterless overloads match.
                        MethodInfo m = type.GetMethod(name, flags, null, Type.EmptyTypes, null);
                        if (m != null)
                        {
                            // A lifecycle method also found as a patch method is relabelled here
                            // with the plugin name.
                            targets[m] = modName;
                        }
                    }
                }
            }

            // Queued, like the game hooks.
            HarmonyMethod pre = new HarmonyMethod(typeof(Timers), nameof(Pre));
            // Mod hooks use default priority, unlike the game hooks.
            HarmonyMethod modPost = new HarmonyMethod(typeof(Timers), nameof(ModPost));
            int queued = 0;
            foreach (KeyValuePair<MethodBase, string> kv in targets)
            {
                MethodBase m = kv.Key;
                // Abstract or generic methods, and methods whose GetMethodBody is null, are
                // skipped before any row or queue entry is made.
                if (m.IsAbstract || m.IsGenericMethodDefinition || m.ContainsGenericParameters || m.GetMethodBody() == null)
                {
                    continue;
                }

                ModMethods[m] = new Stat { Group = kv.Value, Name = (m.DeclaringType?.Name ?? "?") + "." + m.Name };
                PendingHooks.Enqueue(new Pending { Method = m, Pre = pre, Post = modPost, Kind = 2 });
                queued++;
            }

            return queued;
        }

        /// <summary>
        /// Install queued hooks until the budget runs out; returns how many remain.
        /// </summary>
        internal static int InstallSome(Harmony harmony, double budgetMs, List<string> notes)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (PendingHooks.Count > 0)
            {
                Pending p = PendingHooks.Dequeue();
                // Mod failures pass null notes, so they are only counted in FailedMods instead of
                // each adding a note.
                if (TryPatch(harmony, p.Method, p.Pre, p.Post, (p.Kind == 2) ? null : notes))
                {
                    if (p.Kind == 2) InstalledMods++; else InstalledGame++;
                }
                else
                {
                    // Removing the row on failure keeps unpatched methods out of the tables; scope
                    // hooks have no row to remove.
                    if (p.Kind == 1) Systems.Remove(p.Method);
                    if (p.Kind == 2) { ModMethods.Remove(p.Method); FailedMods++; }
                }

                // The budget is checked after each patch, so at least one hook installs per call
                // even with a zero budget, and one slow patch can overrun it.
                if (sw.Elapsed.TotalMilliseconds >= budgetMs)
                {
                    break;
                }
            }

            InstallMs += sw.Elapsed.TotalMilliseconds;
            // A nonzero result means hooks are still queued and the caller must call again.
            return PendingHooks.Count;
        }

        private static bool TryPatch(Harmony harmony, MethodBase m, HarmonyMethod pre, HarmonyMethod post, List<string> notes)
        {
            try
            {
                harmony.Patch(m, prefix: pre, postfix: post);
                return true;
            } catch (Exception e)
            {
                // Notes stay optional: a null list swallows the message but still reports failure.
                notes?.Add("Could not time " + (m.DeclaringType?.Name ?? "?") + "." + m.Name + ": " + e.Message);
                return false;
            }
        }

        private static void Pre(out State __state)
        {
            // When inactive, the state stays default with Timestamp 0, which every postfix treats
            // as unmeasured, so a call begun while inactive is never counted.
            __state = Active ? new State { Timestamp = Stopwatch.GetTimestamp(), AllocStart = AllocNow() } : default;
        }

        private static void ScopePost(State __state, string profileScope)
        {
            // Harmony binds profileScope from the original method's parameter of that name, and a
            // null scope is ignored.
            if (__state.Timestamp == 0 || profileScope == null)
            {
                return;
            }

            long dt = Stopwatch.GetTimestamp() - __state.Timestamp;
            if (!Scopes.TryGetValue(profileScope, out Stat st))
            {
                // The display name drops the "MonoUpdaters." prefix, so "MonoUpdaters.X" is shown
                // as "X".
                st = new Stat { Group = "game", Name = profileScope.Replace("MonoUpdaters.", "") };
                Scopes[profileScope] = st;
            }

            st.Ticks += dt;
            st.Calls++;
            // The allocation delta is the thread counter now minus the baseline from Pre, e.g.
            // 5200 - 5000 adds 200 bytes.
            st.AllocBytes += AllocNow() - __state.AllocStart;
        }

        private static void SystemPost(State __state, MethodBase __originalMethod)
        {
            if (__state.Timestamp == 0)
            {
                return;
            }

            // Looked up by the original method, so a row removed after a failed patch or by Reset
            // makes this a no-op.
            if (Systems.TryGetValue(__originalMethod, out Stat st))
            {
                st.Ticks += Stopwatch.GetTimestamp() - __state.Timestamp;
                st.Calls++;
                st.AllocBytes += AllocNow() - __state.AllocStart;
            }
        }

        private static void ModPost(State __state, MethodBase __originalMethod)
        {
            if (__state.Timestamp == 0)
            {
                return;
            }

            // Same accounting as SystemPost, against the mod table.
            if (ModMethods.TryGetValue(__originalMethod, out Stat st))
            {
                st.Ticks += Stopwatch.GetTimestamp() - __state.Timestamp;
                st.Calls++;
                st.AllocBytes += AllocNow() - __state.AllocStart;
            }
        }

        /// <summary>
        /// Harmony hands this from the prefix's out parameter to the postfix of the same call, so
        /// each call gets its own copy.
        /// </summary>
        internal struct State
        {
            public long Timestamp;
            public long AllocStart; // thread-allocation baseline from Pre
        }

        /// <summary>
        /// One queued patch request; Kind picks which install counter grows and which table is
        /// cleaned on failure.
        /// </summary>
        private sealed class Pending
        {
            public MethodBase Method;
            public HarmonyMethod Pre;
            public HarmonyMethod Post;
            public int Kind; // 0 scope, 1 game system, 2 mod method
        }
    }
}
