/*
 * Runs a quick stack as an asynchronous batch. Targets come from FindContainers or from the open
 * container, and Begin resets the counters and calls StackAll on each target. The run stays Active
 * until every target has answered or Timeout seconds have passed. OnResponse and OnMoved, called
 * from outside as answers and moves arrive, add to the shared static counters only while Active.
 * Tick must be called regularly so that Finish can close the run, showing and logging
 * Logic.Summary. A new run is refused while one is Active, and Reset clears the flag without any
 * report.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace QuickStack
{
    // Send the stack requests, wait for the server's answer per container, then report.
    internal static class Stacker
    {
        private static readonly FieldInfo NView = AccessTools.Field(typeof(Container), "m_nview");

        private static readonly FieldInfo CurrentContainer =
            AccessTools.Field(typeof(InventoryGui), "m_currentContainer");

        private static readonly MethodInfo CheckAccess =
            AccessTools.Method(typeof(Container), "CheckAccess", new[] { typeof(long) });

        internal static readonly FieldInfo InvList = AccessTools.Field(typeof(Inventory), "m_inventory");

        private static readonly MethodInfo InTextInput =
            AccessTools.Method(typeof(Minimap), "InTextInput");

        /// <summary>
        /// Seconds to wait for answers; targets that have not answered by then are reported as
        /// silent.
        /// </summary>
        private const float Timeout = 3f;

        /// <summary>
        /// True from the sending of requests until Finish, Reset or the player's disappearance; it
        /// gates new runs and incoming callbacks.
        /// </summary>
        internal static bool Active;
        /// <summary>
        /// Per-run counts: targets found, answers, refusals, items moved, containers that received
        /// items, and containers skipped as locked.
        /// </summary>
        private static int _found, _responses, _refused, _moved, _hit, _locked;
        private static float _deadline;
        private static float _radius;

        // Run aimed at the single open container.
        private static bool _single;

        internal static void Reset()
        {
            Active = false;
        }

        // Hotkeys must not fire inside chat, consoles, dialogs or fields - not even pause.
        internal static bool CanUseHotkey()
        {
            var p = Player.m_localPlayer;
            if (p == null || p.IsDead() || p.IsTeleporting())
            {
                return false;
            }
            if (Chat.instance != null && Chat.instance.HasFocus())
            {
                return false;
            }
            if (Console.IsVisible() || Menu.IsVisible() || TextInput.IsVisible() || Game.IsPaused())
            {
                return false;
            }
            // The minimap's text box (pin names).
            if (InTextInput != null && Minimap.instance != null)
            {
                // An exception from the reflected call is swallowed, and the hotkey stays allowed.
                try { if ((bool)InTextInput.Invoke(null, null)) return false; } catch { }
            }
            return true;
        }

        // The container whose panel is open, or null.
        internal static Container OpenContainer()
        {
            var gui = InventoryGui.instance;
            if (gui == null || !InventoryGui.IsVisible())
            {
                return null;
            }
            var c = CurrentContainer.GetValue(gui) as Container;
            // Unity's overloaded comparison makes a destroyed container come back as a real null.
            return c != null ? c : null;
        }

        // Hotkey. With an open container that is the stack's target.
        internal static void RunHotkey()
        {
            var c = Plugin.HotkeyOpenChestOnly.Value ? OpenContainer() : null;
            if (c != null)
            {
                RunOne(c);
            }
            else
            {
                Run();
            }
        }

        /// <summary>
        /// Single-target run: there is no radius scan, no exclusion list and no access check, and
        /// the locked count is 0.
        /// </summary>
        private static void RunOne(Container c)
        {
            var p = Player.m_localPlayer;
            if (p == null || p.IsTeleporting() || Active)
            {
                return;
            }
            var view = NView.GetValue(c) as ZNetView;
            if (view == null || !view.IsValid())
            {
                return; // gone since the panel opened
            }
            Begin(p, new List<Container> { c }, 0, true);
        }

        internal static void Run()
        {
            var p = Player.m_localPlayer;
            if (p == null || p.IsTeleporting())
            {
                return;
            }
            if (Active)
            {
                return; // previous run still waiting for answers
            }
            _radius = Plugin.EffectiveRadius;
            var targets = FindContainers(p, _radius, out int locked);
            Begin(p, targets, locked, false);
        }

        // Reset state, send StackAll() (send-only), or answer at once.
        private static void Begin(Player p, List<Container> targets, int locked, bool single)
        {
            // Stored here so the summary uses the current radius on both paths.
            _radius = Plugin.EffectiveRadius;
            _found = targets.Count;
            _moved = _hit = _refused = _responses = 0;
            _locked = locked;
            _single = single;
            // With no targets, the summary is reported at once and the run never becomes Active.
            if (_found == 0)
            {
                Notify(p);
                return;
            }
            Active = true;
            // Tick compares Time.time against this deadline.
            _deadline = Time.time + Timeout;
            foreach (var c in targets)
            {
                try
                {
                    c.StackAll(); // send-only
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("StackAll failed on " + c.name + ": " + e.Message);
                    // A failed send counts as an answered refusal, so the run can still finish
                    // before the deadline.
                    _responses++;
                    _refused++;
                }
            }
        }

        // Every Container within radius: mods differ on chest prefab roots, so scan colliders and resolve parents.
        private static List<Container> FindContainers(Player p, float radius, out int locked)
        {
            locked = 0;
            var list = new List<Container>();
            var seen = new HashSet<Container>();
            // Trigger colliders are included. A container found through several colliders is kept
            // only once, thanks to the seen set.
            var hits = Physics.OverlapSphere(p.transform.position, radius, Physics.AllLayers, QueryTriggerInteraction.Collide);
            var excluded = Logic.ParseList(Plugin.Excluded.Value);
            long playerId = Game.instance.GetPlayerProfile().GetPlayerID();

            // The container the player has open does not count as in use by someone else.
            Container current = null;
            if (InventoryGui.instance != null && InventoryGui.IsVisible())
            {
                current = CurrentContainer.GetValue(InventoryGui.instance) as Container;
            }

            foreach (var col in hits)
            {
                var c = col.GetComponentInParent<Container>();
                if (c == null || !seen.Add(c))
                {
                    continue;
                }
                var nview = NView.GetValue(c) as ZNetView;
                if (nview == null || !nview.IsValid())
                {
                    continue;
                }
                // Containers under a tombstone are always skipped.
                if (c.GetComponentInParent<TombStone>() != null)
                {
                    continue;
                }
                if (!Plugin.IncludeVehicles.Value && (c.m_wagon != null || c.GetComponentInParent<Ship>() != null))
                {
                    continue;
                }
                if (excluded.Count > 0 && Logic.Matches(excluded, c.gameObject.name, c.m_name, Localization.instance.Localize(c.m_name)))
                {
                    continue;
                }
                // The container the player has open is exempt from the in-use checks below, though
                // not from the access checks.
                bool mine = current != null && current == c;
                if (c.IsInUse() && !mine)
                {
                    locked++;
                    continue;
                }
                if (c.m_wagon != null && c.m_wagon.InUse() && !mine)
                {
                    locked++;
                    continue;
                }
                // If the reflected CheckAccess is missing, only the area check below applies.
                if (CheckAccess != null && !(bool)CheckAccess.Invoke(c, new object[] { playerId }))
                {
                    locked++;
                    continue;
                }
                // A container inside an area the player may not access counts as locked.
                if (!PrivateArea.CheckAccess(c.transform.position, 0f, false, false))
                {
                    locked++;
                    continue;
                }
                list.Add(c);
            }
            return list;
        }

        // Called when the server answers a stack request.
        internal static void OnResponse(bool granted)
        {
            if (!Active)
            {
                return;
            }
            _responses++;
            if (!granted)
            {
                _refused++;
            }
        }

        // Items moved into a container during the run.
        internal static void OnMoved(int n)
        {
            // Only positive counts are added, and only while a run is active; each call counts as
            // one container hit.
            if (!Active || n <= 0)
            {
                return;
            }
            _moved += n;
            _hit++;
        }

        internal static void Tick()
        {
            if (!Active)
            {
                return;
            }
            if (Player.m_localPlayer == null)
            {
                // Player gone (logout/disconnect): drop the wait quietly.
                Active = false;
                return;
            }
            // Example: 5 found and 3 answers by the deadline finishes the run with 2 silent.
            if (_responses >= _found || Time.time > _deadline)
            {
                Finish();
            }
        }

        private static void Finish()
        {
            var p = Player.m_localPlayer;
            // Max guards against more answers than targets, which would otherwise give a negative
            // count.
            int silent = Math.Max(0, _found - _responses);
            Active = false;
            if (p != null)
            {
                Notify(p, silent);
            }
            Plugin.Log.LogInfo("Quick stack: " + Logic.Summary(_radius, _found, _moved, _hit, _refused, silent, _locked, _single));
        }

        /// <summary>
        /// Defaults to 0 silent for the immediate report, when nothing was sent.
        /// </summary>
        private static void Notify(Player p, int silent = 0)
        {
            if (!Plugin.ShowMessage.Value)
            {
                return;
            }
            p.Message(MessageHud.MessageType.Center, Logic.Summary(_radius, _found, _moved, _hit, _refused, silent, _locked, _single));
        }
    }
}
