/*
 * A game script that lets the player perform CPR on a dead human pedestrian standing within 2
 * units of them. Each tick it records when nearby pedestrians are first seen dead and offers a
 * revive prompt until 200 counted seconds have passed since then. Starting CPR revives and freezes
 * the victim, then runs paired animation sequences on the player and the victim. Every Jump press
 * during the idle loop is a random roll whose odds fall the longer the victim was dead. The
 * attempt ends on success, on cancel, or after 60 seconds, and the victim is then barred from
 * further attempts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;
using MemManager;
using Control = GTA.Control;

namespace CPR
{
    /// <summary>
    /// The script shares one set of CPR state across ticks, so only one victim can be worked on at
    /// a time, held in _victim.
    /// </summary>
    public class Cpr : Script
    {
        private TaskSequence _introAndIdleMedic;
        private TaskSequence _introAndIdleVictim;
        private TaskSequence _pumpAndIdleMedic;
        private TaskSequence _pumpAndSuccessMedic;
        private TaskSequence _pumpAndSuccessVictim;
        private TaskSequence _failMedic;
        private TaskSequence _failVictim;
        private bool _loaded;
        private bool _performingCpr;
        private bool _hasSucceeded;
        private bool _cprFinished;
        /// <summary>
        /// A script-local clock that the tick handler advances by at most one per tick, when the
        /// wall-clock second changes; all time windows below are measured in it.
        /// </summary>
        private int _seconds;
        private int _cprStart;
        private int _chance;
        private int _cprEnd;
        private Ped _victim;
        /// <summary>
        /// Pairs of pedestrian handle and the _seconds value when that pedestrian was first seen
        /// dead, or -1 while not yet seen dead.
        /// </summary>
        private readonly List<Tuple<int, int>> _trackedPeds = new List<Tuple<int, int>>();
        private readonly List<int> _unrevivablePeds = new List<int>();
        private readonly Random _random = new Random();
        private DateTime _lastTime = DateTime.Now;

        public Cpr()
        {
            Tick += OnTick;
            KeyDown += OnKeyDown;
            PatternScanner.InitCustomHelpTip();
        }

        private void OnTick(object sender, EventArgs e)
        {
            // The task sequences are built once, on the first tick, and reused for every CPR
            // attempt.
            if (!_loaded)
            {
                _pumpAndIdleMedic = new TaskSequence();
                _pumpAndIdleMedic.AddTask.PlayAnimation("mini@cpr@char_a@cpr_str", "cpr_pumpchest", 8, 1000, true, 8);
                _pumpAndIdleMedic.AddTask.PlayAnimation("mini@cpr@char_a@cpr_def", "cpr_pumpchest_idle", 8, 100000, true, 8);
                _pumpAndIdleMedic.Close();

                _pumpAndSuccessMedic = new TaskSequence();
                _pumpAndSuccessMedic.AddTask.PlayAnimation("mini@cpr@char_a@cpr_str", "cpr_pumpchest", 8, 1000, true, 8);
                _pumpAndSuccessMedic.AddTask.PlayAnimation("mini@cpr@char_a@cpr_str", "cpr_success", 8, 28000, true, 8);
                _pumpAndSuccessMedic.Close();

                _pumpAndSuccessVictim = new TaskSequence();
                _pumpAndSuccessVictim.AddTask.PlayAnimation("mini@cpr@char_b@cpr_str", "cpr_pumpchest", 8, 1000, true, 8);
                _pumpAndSuccessVictim.AddTask.PlayAnimation("mini@cpr@char_b@cpr_str", "cpr_success", 8, 28000, true, 8);
                _pumpAndSuccessVictim.Close();

                _failMedic = new TaskSequence();
                _failMedic.AddTask.PlayAnimation("mini@cpr@char_a@cpr_str", "cpr_fail", 8, 20000, true, 8);
                _failMedic.Close();

                _failVictim = new TaskSequence();
                _failVictim.AddTask.PlayAnimation("mini@cpr@char_b@cpr_str", "cpr_fail", 8, 20000, true, 8);
                _failVictim.Close();

                _introAndIdleMedic = new TaskSequence();
                _introAndIdleMedic.AddTask.PlayAnimation("mini@cpr@char_a@cpr_def", "cpr_intro", 8, 15000, true, 8);
                _introAndIdleMedic.AddTask.PlayAnimation("mini@cpr@char_a@cpr_def", "cpr_pumpchest_idle", 8, 100000, true, 8);
                _introAndIdleMedic.Close();

                _introAndIdleVictim = new TaskSequence();
                _introAndIdleVictim.AddTask.PlayAnimation("mini@cpr@char_b@cpr_def", "cpr_intro", 8, 15000, true, 8);
                _introAndIdleVictim.AddTask.PlayAnimation("mini@cpr@char_b@cpr_def", "cpr_pumpchest_idle", 8, 100000, true, 8);
                _introAndIdleVictim.Close();
                _loaded = true;
            }
            if (_lastTime.Second != DateTime.Now.Second)
            {
                _seconds++;
                _lastTime = DateTime.Now;
            }
            var peds = World.GetNearbyPeds(Game.Player.Character, 2000.0f);
            PatternScanner.CustomHelpTipTick();
            foreach (var ped in peds)
            {
                // All returns true when no tuple matches, so the ped is added only if its handle
                // is not tracked yet; duplicates are never added.
                if (!_trackedPeds.All(x => x.Item1 != ped.Handle)) continue;
                _trackedPeds.Add(new Tuple<int, int>(ped.Handle, -1));
            }
            if (!_performingCpr)
            {
                // Walking backwards lets entries be replaced in place while the loop runs.
                for (var i = _trackedPeds.Count - 1; i >= 0; i--)
                {
                    var ped = _trackedPeds[i];
                    var realPed = new Ped(ped.Item1);
                    // The death time is stamped only once, so later ticks keep measuring from the
                    // first tick the ped was seen dead.
                    if (ped.Item2 == -1 && realPed.IsDead) _trackedPeds[i] = ped = new Tuple<int, int>(ped.Item1, _seconds);
                    // The _performingCpr check stops a second nearby body from being engaged in
                    // the same tick once one attempt has started.
                    if (!realPed.Exists() || !realPed.IsDead || !Game.Player.Character.IsInRangeOf(realPed.Position, 2.0f) ||
                        _performingCpr || !realPed.IsHuman)
                        continue;
                    // A body stays revivable for 200 counted seconds after it was first seen dead,
                    // and never again after an earlier attempt.
                    if (_unrevivablePeds.Contains(ped.Item1) || _seconds - ped.Item2 >= 200)
                    {
                        ShowHelptip("You cannot revive this person anymore.");
                        PatternScanner.DrawCustomHelpText();
                        continue;
                    }
                    ShowHelptip("Press ~INPUT_CONTEXT~ to revive this person.");
                    PatternScanner.DrawCustomHelpText();
                    if (!Game.IsControlJustPressed(0, Control.Context)) continue;
                    _cprStart = _seconds;
                    _performingCpr = true;
                    _cprFinished = false;
                    // Odds of success per pump are 1 in _chance. For example, a body dead for 6
                    // seconds gives _chance 10, so each press has a 10% chance.
                    _chance = _seconds - ped.Item2 + 4;
                    EngageCPR(Game.Player.Character, realPed);
                }
            }
            else
            {
                // Animation dictionaries are requested on every tick until they report loaded.
                if (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, "mini@cpr@char_a@cpr_str")) Function.Call(Hash.REQUEST_ANIM_DICT, "mini@cpr@char_a@cpr_str");

                if (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, "mini@cpr@char_b@cpr_str")) Function.Call(Hash.REQUEST_ANIM_DICT, "mini@cpr@char_b@cpr_str");

                if (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, "mini@cpr@char_a@cpr_def")) Function.Call(Hash.REQUEST_ANIM_DICT, "mini@cpr@char_a@cpr_def");

                if (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, "mini@cpr@char_b@cpr_def")) Function.Call(Hash.REQUEST_ANIM_DICT, "mini@cpr@char_b@cpr_def");

                // Player input is blocked while CPR runs, apart from the two actions re-enabled
                // next and the prompts read below.
                Function.Call(Hash.DISABLE_ALL_CONTROL_ACTIONS);
                Function.Call(Hash.ENABLE_CONTROL_ACTION, 0, 1);
                Function.Call(Hash.ENABLE_CONTROL_ACTION, 0, 2);
                if (!_hasSucceeded && !_cprFinished)
                {
                    // The percentage is 1/_chance rounded; at _chance 100 it rounds to 1 and is
                    // shown as very slim. The countdown goes negative only briefly before the
                    // timeout below fires.
                    ShowHelptip(string.Concat("You have got ", (60 - (_seconds - _cprStart)), " seconds to try to revive the person before they die. Your chances of revival are ", Convert.ToInt32((1.0f / _chance) * 100) <= 1 ? "very slim" : Convert.ToInt32((1.0f / _chance) * 100) + "%", ".~n~Press ~INPUT_JUMP~ to CPR the person.~n~Press ~INPUT_FRONTEND_CANCEL~ to leave."));
                    PatternScanner.DrawCustomHelpText();
                }
                // Cancelling is only allowed before the outcome is decided; it kills the victim
                // and bars further attempts on it.
                if (Game.IsControlJustReleased(0, Control.FrontendCancel) && !_hasSucceeded && !_cprFinished)
                {
                    _performingCpr = false;
                    // Passing true here reverses the false passed in EngageCPR, between both
                    // entities in both directions.
                    Function.Call(Hash.SET_ENTITY_NO_COLLISION_ENTITY, Game.Player.Character, _victim, true);
                    Function.Call(Hash.SET_ENTITY_NO_COLLISION_ENTITY, _victim, Game.Player.Character, true);
                    _hasSucceeded = false;
                    _victim.FreezePosition = false;
                    _victim.Kill();
                    _unrevivablePeds.Add(_victim.Handle);
                    Game.Player.Character.Task.ClearAll();
                    _victim.Task.ClearAll();
                    _cprEnd = _seconds;
                }
                else if (Game.Player.Character.TaskSequenceProgress == -1 && _cprFinished)
                {
                    _performingCpr = false;
                    Function.Call(Hash.SET_ENTITY_NO_COLLISION_ENTITY, Game.Player.Character, _victim, true);
                    Function.Call(Hash.SET_ENTITY_NO_COLLISION_ENTITY, _victim, Game.Player.Character, true);
                    if (!_hasSucceeded)
                    {
                        UI.Notify("~r~The person has died.");
                    }
                    _hasSucceeded = false;
                    _victim.FreezePosition = false;
                    // Successful victims are also listed, so a revived pedestrian cannot be
                    // offered CPR again.
                    _unrevivablePeds.Add(_victim.Handle);
                    _cprEnd = _seconds;
                }
                else
                {
                    // A press only counts while the medic is in the second task of its sequence,
                    // the idle loop, so each pump animation must finish before the next roll.
                    if (Game.IsControlJustPressed(0, Control.Jump) && !_hasSucceeded && Game.Player.Character.TaskSequenceProgress == 1 && !_cprFinished)
                    {
                        // Random.Next(_chance) returns 0 to _chance-1, so success has probability
                        // 1/_chance.
                        _hasSucceeded = _random.Next(_chance) == 0;
                        if (!_hasSucceeded)
                        {
                            // A failed roll replays the pump and returns to idle, making progress
                            // 1 again for the next press; the victim's sequence is left running.
                            Game.Player.Character.Task.PerformSequence(_pumpAndIdleMedic);
                        }
                        else if (_hasSucceeded)
                        {
                            Game.Player.Character.Task.PerformSequence(_pumpAndSuccessMedic);
                        }
                        if (_hasSucceeded)
                        {
                            _victim.Task.PerformSequence(_pumpAndSuccessVictim);
                        }
                        if (_hasSucceeded) _cprFinished = true;
                    }
                    // After more than 60 counted seconds without success, the fail animations play
                    // and the finished branch above performs cleanup once they end.
                    if (_seconds - _cprStart > 60 && !_cprFinished)
                    {
                        _victim.FreezePosition = false;
                        _victim.Kill();
                        _cprFinished = true;
                        Game.Player.Character.Task.PerformSequence(_failMedic);
                        _victim.Task.PerformSequence(_failVictim);
                        Wait(1000);
                    }
                }
            }
        }

        /// <summary>
        /// The text is encoded as ASCII with a trailing null and pinned so a raw pointer can be
        /// passed along with a duration of 100; characters outside ASCII become question marks.
        /// </summary>
        private void ShowHelptip(string text)
        {
            unsafe
            {
                fixed (byte* bytePtr = Encoding.ASCII.GetBytes(text + "\0")) PatternScanner.ShowTimedCustomHelpText((sbyte*)bytePtr, 100);
            }
            PatternScanner.DrawCustomHelpText();
        }

        private void ShowHelptip(string text, ulong time)
        {
            unsafe
            {
                fixed (byte* bytePtr = Encoding.ASCII.GetBytes(text)) PatternScanner.ShowTimedCustomHelpText((sbyte*)bytePtr, time);
            }
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
        }

        /// <summary>
        /// Revives the victim and places it in front of the medic so both CPR animations line up,
        /// then starts the intro sequences that end in the idle loop.
        /// </summary>
        private void EngageCPR(Ped medic, Ped victim)
        {
            _victim = victim;
            Function.Call(Hash.SET_ENTITY_NO_COLLISION_ENTITY, medic, victim, false);
            Function.Call(Hash.SET_ENTITY_NO_COLLISION_ENTITY, victim, medic, false);
            Function.Call(Hash.RESURRECT_PED, victim.Handle);
            victim.Health = 200;
            // A horizontal unit vector pointing 70 degrees from the medic's heading, converted
            // from degrees to radians.
            var offsetDirection = new Vector3((float)Math.Cos((medic.Heading + 70) * (Math.PI / 180)), (float)Math.Sin((medic.Heading + 70) * (Math.PI / 180)), 0f);
            medic.Task.ClearAll();
            victim.Task.ClearAllImmediately();
            // The victim is set 1.1 units ahead of the medic, nudged 0.1 units against the offset
            // direction, and lowered 1 unit.
            victim.Position = medic.Position + (medic.ForwardVector * 1.1f) + (offsetDirection * -0.1f) - new Vector3(0, 0, 1);
            victim.Heading = medic.Heading + 75;
            // Freezing holds the victim in place during the animations; each exit path unfreezes
            // it.
            victim.FreezePosition = true;
            medic.Task.PerformSequence(_introAndIdleMedic);
            victim.Task.PerformSequence(_introAndIdleVictim);
        }
    }
}
