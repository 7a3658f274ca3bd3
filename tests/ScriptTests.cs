using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ScriptHost;
using Xunit;

// The stand-in world is one per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ScriptTests
{
    static class Scripts
    {
        // The stand-in host loads the built script and runs the typed lines; game time runs without sleeping.
        public static Host Start(string assembly, StringWriter output, params string[] lines)
        {
            // With realTime false, each frame and each Script.Wait only moves the game clock, so a
            // "wait 15000" line finishes at once.
            var host = new Host(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, assembly), output, false);
            foreach (var line in lines) host.Run(line);
            return host;
        }

        public static string Run(string assembly, params string[] lines)
        {
            var output = new StringWriter();
            Start(assembly, output, lines);
            return output.ToString();
        }

        /// <summary>
        /// Each line ends with a newline, the last included, so an expected run only matches whole
        /// printed lines; for example, Lines("a", "b") gives "a", newline, "b", newline.
        /// </summary>
        public static string Lines(params string[] lines) { return string.Join(Environment.NewLine, lines) + Environment.NewLine; }
    }

    public class ReviveTests
    {
        /// <summary>
        /// Ped 1 is the player and ped 2 the first added ped; "collision on" is printed twice for
        /// ped 2 because the script's two calls each print it.
        /// </summary>
        static readonly string Revived = Scripts.Lines("ped 1 plays missheistfbi3b_ig8_2 cpr_loop_paramedic", "ped 2 resurrected", "ped 2 revived",
            "ped 2 collision on", "ped 2 collision on", "ped 1 tasks cleared", "ped 2 tasks cleared", "ped 2 says GENERIC_THANKS");

        static string Run(params string[] lines) { return Scripts.Run("CPR.dll", lines); }

        [Fact]
        public void LoadNotifiesAndTakesTheKeyFromCprIniOrU()
        {
            // The shipped CPR.ini is copied next to the tests and read here, so its key line can
            // be edited for the third run.
            var shipped = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CPR.ini"));
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
            var before = Environment.CurrentDirectory;
            // ScriptSettings.Load reads "scripts\CPR.ini" relative to the current directory, so a
            // new empty temp folder starts with no ini at all.
            Environment.CurrentDirectory = folder.FullName;
            try
            {
                // No ini: ped 2 is added 3 units north of the player at the origin and killed, and
                // "wait 20" runs two 10 ms frames; the prompt names the default key U.
                Assert.Contains("help: Press ~r~U ~w~", Run("ped human 0 3 0", "kill 2", "wait 20"));
                Directory.CreateDirectory("scripts");
                File.WriteAllText("scripts/CPR.ini", "[Options]\nOtherKey=K\n");
                // An ini that lacks the script's key entry also falls back to U.
                Assert.Contains("help: Press ~r~U ~w~", Run("ped human 0 3 0", "kill 2", "wait 20"));
                // Only the "=U" value changes to "=K", so the rest of the shipped file, including
                // its section name, is kept.
                File.WriteAllText("scripts/CPR.ini", shipped.Replace("=U", "=K"));
                Assert.Equal(Scripts.Lines("notification: ~b~[CPR] ~g~Loaded! by ~p~JaneModder",
                    "notification: ~b~[CPR] ~w~Press~b~ The key you set in ~r~CPR.ini ~w~to perform CPR on a person!",
                    "ped 2 added", "ped 2 died", "help: Press ~r~K ~w~to revive this person"), Run("ped human 0 3 0", "kill 2", "wait 20"));
            }
            finally
            {
                // Restoring the directory before deleting the folder lets the delete work, and the
                // finally block runs even when an assertion fails.
                Environment.CurrentDirectory = before;
                folder.Delete(true);
            }
        }

        [Fact]
        public void PromptOnlyOnFootWhenTheClosestPedIsDead()
        {
            Assert.Contains("help: Press ~r~U ~w~to revive this person", Run("ped human 0 3 0", "kill 2", "wait 20"));
            // The "vehicle" line sets the player off foot, so no prompt is shown.
            Assert.DoesNotContain("help:", Run("ped human 0 3 0", "kill 2", "vehicle", "wait 20"));
            // Ped 2 is dead 4 units away, but ped 3 is alive 2 units away and is the closest ped,
            // so nothing is offered.
            Assert.DoesNotContain("help:", Run("ped human 0 4 0", "ped human 0 2 0", "kill 2", "wait 20"));
        }

        [Fact]
        public void HoldingContextRevivesAfterFourSeconds()
        {
            var output = new StringWriter();
            // "down E" holds the key without running a frame, and "wait 10" then runs exactly one
            // frame.
            var host = Scripts.Start("CPR.dll", output, "ped human 0 3 0", "kill 2", "down E", "wait 10");
            Assert.Contains(Revived, output.ToString());
            // One 10 ms frame accounts for 10 ms; game time moves only through Script.Wait, so the
            // remaining 4000 ms are waited inside that frame's tick.
            Assert.Equal(4010, host.GameTime);
        }

        [Fact]
        public void ReleasingTheConfiguredKeyRevives()
        {
            Assert.Contains(Revived, Run("ped human 0 3 0", "kill 2", "press U"));
            // K is not the configured key while no ini sets it, so pressing it revives nobody.
            Assert.DoesNotContain("resurrected", Run("ped human 0 3 0", "kill 2", "press K", "wait 20"));
        }
    }

    public class CprAttemptTests
    {
        const string Assembly = "CPRAttempt.dll";
        /// <summary>
        /// The ped is 1 unit away, the first wait shows the prompt, E starts the attempt, and the
        /// last wait lets the script run into the attempt.
        /// </summary>
        static readonly string[] Started = { "ped human 0 1 0", "kill 2", "wait 20", "press E", "wait 20" };
        /// <summary>
        /// These lines end a failed attempt: collisions come back, the victim is unfrozen and dies
        /// again, and both peds' tasks are cleared.
        /// </summary>
        static readonly string Left = Scripts.Lines("ped 1 collision with ped 2", "ped 2 collision with ped 1", "ped 2 unfrozen", "ped 2 died",
            "ped 1 tasks cleared", "ped 2 tasks cleared");

        static string Run(params string[] lines) { return Scripts.Run(Assembly, lines); }
        static string RunStarted(params string[] lines) { return Run(Started.Concat(lines).ToArray()); }

        [Fact]
        public void PromptOnlyBesideADeadHuman()
        {
            Assert.Contains("help: Press ~INPUT_CONTEXT~ to revive this person." + Environment.NewLine, Run("ped human 0 1 0", "kill 2", "wait 20"));
            Assert.DoesNotContain("help:", Run("ped human 0 1 0", "wait 20"));
            Assert.DoesNotContain("help:", Run("ped animal 0 1 0", "kill 2", "wait 20"));
            // At 3 units the dead human is out of this script's reach, unlike CPR.dll, which
            // prompts at that distance.
            Assert.DoesNotContain("help:", Run("ped human 0 3 0", "kill 2", "wait 20"));
        }

        [Fact]
        public void ContextStartsCpr()
        {
            var output = RunStarted();
            Assert.Contains(Scripts.Lines("ped 1 no collision with ped 2", "ped 2 no collision with ped 1", "ped 2 resurrected", "ped 2 health 200",
                "ped 1 tasks cleared", "ped 2 tasks cleared", "ped 2 moved to 0.0, 1.0, -1.0", "ped 2 frozen",
                "ped 1 plays mini@cpr@char_a@cpr_def cpr_intro, mini@cpr@char_a@cpr_def cpr_pumpchest_idle",
                "ped 2 plays mini@cpr@char_b@cpr_def cpr_intro, mini@cpr@char_b@cpr_def cpr_pumpchest_idle"), output);
            Assert.Contains("controls disabled but 1, 2", output);
            // The pattern lets both the number of seconds and the chance each be one of two
            // values.
            Assert.Matches("help: You have got (60|59) seconds to try to revive the person before they die. Your chances of revival are (25|20)%.~n~", output);
        }

        [Fact]
        public void JumpPumpsUntilTheVictimIsRevived()
        {
            var output = new StringWriter();
            var host = Scripts.Start(Assembly, output, Started);
            host.Run("wait 15000");
            var presses = 0;
            // One chance in 4 or 5 a press: 200 presses all miss with a chance below 1e-19.
            while (!output.ToString().Contains("cpr_success") && presses++ < 200)
            {
                // Each press holds Space for one frame and then releases it, and the following
                // second lets the pump animation finish before the next press.
                host.Run("press Space");
                host.Run("wait 1000");
            }
            // The loop adds to presses only when it is about to press again, so presses equals the
            // number of presses made; every press but the last shows the plain pump, and the last
            // shows the success.
            Assert.Equal(presses - 1, Regex.Matches(output.ToString(), "ped 1 plays mini@cpr@char_a@cpr_str cpr_pumpchest, mini@cpr@char_a@cpr_def cpr_pumpchest_idle").Count);
            Assert.Contains(Scripts.Lines("ped 1 plays mini@cpr@char_a@cpr_str cpr_pumpchest, mini@cpr@char_a@cpr_str cpr_success",
                "ped 2 plays mini@cpr@char_b@cpr_str cpr_pumpchest, mini@cpr@char_b@cpr_str cpr_success"), output.ToString());
            // After this wait the attempt's cleanup has run: collisions are restored, the victim
            // is unfrozen and controls are enabled again.
            host.Run("wait 29000");
            Assert.EndsWith(Scripts.Lines("ped 1 collision with ped 2", "ped 2 collision with ped 1", "ped 2 unfrozen", "controls enabled"), output.ToString());
            host.Run("kill 2");
            host.Run("press E");
            // A revived person who is killed again cannot be tried a second time.
            Assert.EndsWith(Scripts.Lines("ped 2 died", "help: You cannot revive this person anymore."), output.ToString());
        }

        [Fact]
        public void FrontendCancelLeavesTheVictimDead()
        {
            Assert.Contains(Left, RunStarted("press Escape", "wait 20"));
        }

        [Fact]
        public void NoSecondTryAfterAnAttempt()
        {
            var output = RunStarted("press Escape", "wait 20", "press E", "wait 20");
            // After a cancelled attempt the same victim is refused.
            Assert.EndsWith(Left + Scripts.Lines("help: You cannot revive this person anymore.", "controls enabled"), output);
        }

        // The script counts seconds by the wall clock: this test waits a minute.
        [Fact]
        public void TimeOutKillsTheVictim()
        {
            var output = new StringWriter();
            var host = Scripts.Start(Assembly, output, Started);
            // Real time makes each frame sleep, so the script's wall clock passes its 60 seconds;
            // 62000 ms leaves a margin.
            host.RealTime = true;
            host.Run("wait 62000");
            // Back in simulated time the remaining 21000 ms pass at once.
            host.RealTime = false;
            host.Run("wait 21000");
            Assert.Contains(Scripts.Lines("ped 2 unfrozen", "ped 2 died", "ped 1 plays mini@cpr@char_a@cpr_str cpr_fail",
                "ped 2 plays mini@cpr@char_b@cpr_str cpr_fail"), output.ToString());
            Assert.EndsWith(Scripts.Lines("ped 1 collision with ped 2", "ped 2 collision with ped 1", "notification: ~r~The person has died.",
                "ped 2 unfrozen", "help: You cannot revive this person anymore.", "controls enabled"), output.ToString());
        }
    }
}
