using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

// The patches and the vote state are static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SleepTimeSkip.Tests
{
    /// <summary>
    /// Each test sets up a fresh server, loads the plug-in as the loader does and drives it as the game
    /// does (the sleep check and Game.Update frames of one second); it is unloaded after each test.
    /// </summary>
    public class SleepTimeSkipTests : IDisposable
    {
        private const long TicksPerSecond = TimeSpan.TicksPerSecond;
        /// <summary>
        /// The six timers stored as ticks; lists built from this put growStart and tameTimeLeft,
        /// held as float seconds, after them at indexes 6 and 7.
        /// </summary>
        private static readonly int[] LongKeys = { ZDOVars.s_startTime, ZDOVars.s_lastTime, ZDOVars.s_plantTime, ZDOVars.s_pickedTime, ZDOVars.s_pregnant, ZDOVars.s_spawnTime };
        private readonly TextWriter _console = Console.Out;
        private readonly StringWriter _out = new StringWriter();
        /// <summary>
        /// xUnit builds a new instance for each test and these constructors replace the static
        /// instance fields, so every test gets its own clock starting at 1000 s and its own world
        /// objects.
        /// </summary>
        private readonly ZNet _net = new ZNet { m_netTime = 1000 };
        private readonly ZDOMan _objects = new ZDOMan();
        private readonly Game _game = new Game();
        private SleepTimeSkipPlugin _plugin;

        public SleepTimeSkipTests()
        {
            new ZRoutedRpc();
            // Output is redirected before Load, so the load log and every ShowMessage line land in
            // _out, where Shown and the load test read them.
            Console.SetOut(_out);
            // One-second frames, so the countdown tests can count calls as seconds.
            Time.deltaTime = 1f;
            Load();
        }

        public void Dispose()
        {
            // Unloads the plug-in before the next test loads its own, then gives the console back.
            _plugin.SendMessage("OnDestroy");
            Console.SetOut(_console);
        }

        private void Load()
        {
            _plugin = new SleepTimeSkipPlugin();
            _plugin.SendMessage("Awake");
            _game.EverybodyIsTryingToSleep(); // no players yet: drops vote state an earlier test left
        }

        private void Players(int total, int inBed)
        {
            // The list is rebuilt on each call, and the first inBed players are in bed, so counts
            // can go up or down between checks.
            _net.m_players.Clear();
            for (int i = 0; i < total; i++)
            {
                var player = new ZDO();
                player.Set(ZDOVars.s_inBed, i < inBed);
                _net.m_players.Add(player);
            }
        }

        /// <summary>The messages broadcast since the last call.</summary>
        private string[] Shown()
        {
            // 14 is the length of the "[ShowMessage] " prefix; TrimEnd drops a trailing carriage
            // return.
            var lines = _out.ToString().Split('\n').Where(l => l.StartsWith("[ShowMessage] ")).Select(l => l.Substring(14).TrimEnd()).ToArray();
            // Clearing the buffer makes each call return only messages sent since the last call,
            // so a repeated message can be told from the first.
            _out.GetStringBuilder().Clear();
            return lines;
        }

        /// <summary>Runs frames until the sleep has started and ended; returns the server seconds it lasted.</summary>
        private double SleepThroughNight()
        {
            for (int frame = 0; frame < 100 && !_game.IsSleeping(); frame++) _game.Update();
            Assert.True(_game.IsSleeping());
            // start is where the clock will stand after the next frame's own step, so the result
            // counts only the jump to the day boundary: sleep starting at 1001 gives start 1002,
            // the clock jumps to 1800, and 798 comes back.
            double start = _net.m_netTime + Time.deltaTime;
            _game.Update();
            Assert.False(_game.IsSleeping());
            return _net.m_netTime - start;
        }

        [Fact]
        public void LoadBindsSettingsFromFileAndAppliesPatchesUnloadRestoresGameRule()
        {
            _plugin.SendMessage("OnDestroy");
            // This is the same path the plug-in base class opens, relative to the working
            // directory. The file is deleted in finally so later tests load defaults.
            var path = Path.Combine("BepInEx", "config", SleepTimeSkipPlugin.PluginGuid + ".cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "[MajoritySleep]\nSleepCountdownSeconds = 0\n");
            try { Load(); }
            finally { File.Delete(path); }

            Assert.Contains("v1.0.9 loaded", _out.ToString());
            Assert.Equal(0f, SleepTimeSkipPlugin.SleepCountdownSeconds.Value);
            Assert.Equal(0.5f, SleepTimeSkipPlugin.RequiredSleepPercentage.Value);
            // With the 0.5 share and one of two players in bed, one player is needed, and a zero
            // countdown lets the check say yes at once without a message.
            Players(2, 1);
            Assert.True(_game.EverybodyIsTryingToSleep());
            Assert.Empty(Shown());

            _plugin.SendMessage("OnDestroy");
            // After unloading, the game's own rule is back, and one of two players in bed is not
            // enough.
            Assert.False(_game.EverybodyIsTryingToSleep());
        }

        [Fact]
        public void VoteBroadcastsCountsOnChangeOnlyAndNeverWithNobodyInBed()
        {
            Players(5, 0);
            Assert.False(_game.EverybodyIsTryingToSleep());
            Players(5, 1);
            Assert.False(_game.EverybodyIsTryingToSleep());
            // A repeat check with unchanged counts must not broadcast again; five players need
            // ceil(5 × 0.5) = 3.
            Assert.False(_game.EverybodyIsTryingToSleep());
            Players(5, 2);
            Assert.False(_game.EverybodyIsTryingToSleep());
            // Four players need ceil(4 × 0.5) = 2.
            Players(4, 1);
            Assert.False(_game.EverybodyIsTryingToSleep());
            Assert.Equal(new[] { "Sleep vote: 1/5 in bed (need 3)", "Sleep vote: 2/5 in bed (need 3)", "Sleep vote: 1/4 in bed (need 2)" }, Shown());

            // With broadcasts off, going from 0 to 1 in bed shows nothing.
            SleepTimeSkipPlugin.BroadcastSleepMessages.Value = false;
            Players(4, 0);
            _game.EverybodyIsTryingToSleep();
            Players(4, 1);
            Assert.False(_game.EverybodyIsTryingToSleep());
            Assert.Empty(Shown());
        }

        [Fact]
        public void NeededCountIsRoundedUpAndAtLeastOne()
        {
            // 0.7 × 3 = 2.1 rounds up to 3, so two players in bed only get a vote message.
            SleepTimeSkipPlugin.RequiredSleepPercentage.Value = 0.7f;
            Players(3, 2);
            Assert.False(_game.EverybodyIsTryingToSleep());
            // A share of 0 still needs one player, and one in bed starts the default 5 s
            // countdown.
            SleepTimeSkipPlugin.RequiredSleepPercentage.Value = 0f;
            Players(3, 1);
            Assert.False(_game.EverybodyIsTryingToSleep());
            Assert.Equal(new[] { "Sleep vote: 2/3 in bed (need 3)", "1/3 players in bed — skipping night in 5s..." }, Shown());
        }

        [Theory]
        [InlineData(false, true)]
        [InlineData(true, false)]
        public void PartialSleepOffOrNotServerLeavesTheGameRule(bool enabled, bool server)
        {
            SleepTimeSkipPlugin.EnablePartialSleep.Value = enabled;
            // A zero countdown means an active plug-in would say yes at 1 of 2 in bed, so a no
            // here shows the game's rule ran.
            SleepTimeSkipPlugin.SleepCountdownSeconds.Value = 0f;
            _net.m_isServer = server;
            Players(2, 1);
            Assert.False(_game.EverybodyIsTryingToSleep());
            Players(2, 2);
            Assert.True(_game.EverybodyIsTryingToSleep());
            Assert.Empty(Shown());
        }

        [Fact]
        public void CountdownRunsDownByFrameTimeThenSkipsAndKeepsSayingYes()
        {
            // 3 of 5 meets the need of 3. With a 5 s countdown and 1 s calls, the first five
            // checks say no, the sixth says yes, and later ones stay yes; only the first check
            // broadcasts.
            Players(5, 3);
            Assert.False(_game.EverybodyIsTryingToSleep());
            for (int frame = 1; frame < 5; frame++) Assert.False(_game.EverybodyIsTryingToSleep());
            Assert.True(_game.EverybodyIsTryingToSleep());
            Assert.True(_game.EverybodyIsTryingToSleep());
            Assert.Equal(new[] { "3/5 players in bed — skipping night in 5s..." }, Shown());
        }

        [Fact]
        public void DroppingBelowTheCountOrLosingAllPlayersCancelsTheCountdown()
        {
            Players(5, 3);
            for (int frame = 0; frame < 3; frame++) _game.EverybodyIsTryingToSleep();
            // Three calls into the countdown, falling to 2 of 5 cancels it with a vote message.
            Players(5, 2);
            Assert.False(_game.EverybodyIsTryingToSleep());
            Players(5, 3);
            // Back at 3 of 5, the countdown starts over from 5 s. A resumed countdown would have
            // run out within these three calls.
            for (int frame = 0; frame < 3; frame++) Assert.False(_game.EverybodyIsTryingToSleep());
            // With no players the check says no and shows nothing, and the next 3 of 5 starts a
            // fresh countdown with its message.
            Players(0, 0);
            Assert.False(_game.EverybodyIsTryingToSleep());
            Players(5, 3);
            Assert.False(_game.EverybodyIsTryingToSleep());
            Assert.Equal(new[] { "3/5 players in bed — skipping night in 5s...", "Sleep vote: 2/5 in bed (need 3)",
                "3/5 players in bed — skipping night in 5s...", "3/5 players in bed — skipping night in 5s..." }, Shown());
        }

        [Fact]
        public void EveryoneInBedSkipsAtOnceAndSleepHoldsWhenOneGetsUp()
        {
            Players(5, 5);
            // With everyone in bed there is no countdown: one frame starts sleep and nothing is
            // broadcast.
            _game.Update();
            Assert.True(_game.IsSleeping());
            // Once asleep, the check stays yes even after a player gets up, and the next frame
            // ends sleep at the day boundary.
            _net.m_players[0].Set(ZDOVars.s_inBed, false);
            Assert.True(_game.EverybodyIsTryingToSleep());
            _game.Update();
            Assert.False(_game.IsSleeping());
            Assert.Empty(Shown());
        }

        [Fact]
        public void WakingMovesEveryTimerByElapsedTimesMultiplier()
        {
            // With a multiplier of 1.5 and a 798 s jump, the night counts as 1197 s.
            SleepTimeSkipPlugin.SleepTimeMultiplier.Value = 1.5f;
            var set = _objects.CreateNewZDO();
            var low = _objects.CreateNewZDO();
            var unset = _objects.CreateNewZDO();
            foreach (var key in LongKeys)
            {
                set.Set(key, 1000 * TicksPerSecond);
                // low holds values that the move would push below their floor.
                low.Set(key, 5L);
            }
            set.Set(ZDOVars.s_growStart, 1000f);
            low.Set(ZDOVars.s_growStart, 100f);
            set.Set(ZDOVars.s_tameTimeLeft, 1500f);
            low.Set(ZDOVars.s_tameTimeLeft, 600f);

            Players(1, 1);
            double elapsed = SleepThroughNight();

            Assert.Equal(798, elapsed);
            foreach (var key in LongKeys)
            {
                // Tick timers go back only by the 399 s the clock did not already add (1197 −
                // 798), so 1000 s becomes 601 s. Low values stop at 1 tick, and unset keys stay
                // unset.
                Assert.Equal((1000 - 399) * TicksPerSecond, set.GetLong(key, 0L));
                Assert.Equal(1L, low.GetLong(key, 0L));
                Assert.Equal(-7L, unset.GetLong(key, -7L));
            }
            // growStart moves back the same 399 s, from 1000 to 601, and stops at 1.
            Assert.Equal(601f, set.GetFloat(ZDOVars.s_growStart, 0f));
            Assert.Equal(1f, low.GetFloat(ZDOVars.s_growStart, 0f));
            // tameTimeLeft drops by the whole 1197 s, and 600 would go below zero, so it is held
            // at 0.01.
            Assert.Equal(1500f - 1197f, set.GetFloat(ZDOVars.s_tameTimeLeft, 0f));
            Assert.Equal(0.01f, low.GetFloat(ZDOVars.s_tameTimeLeft, 0f));
            Assert.Equal(-7f, unset.GetFloat(ZDOVars.s_tameTimeLeft, -7f));
        }

        [Theory]
        [InlineData("AffectFermentersAndSmelters", 0)]
        [InlineData("AffectBeesAndSap", 1)]
        [InlineData("AffectPlants", 2)]
        [InlineData("AffectPickables", 3)]
        [InlineData("AffectBreedingAndEggs", 4, 5, 6)]
        [InlineData("AffectTaming", 7)]
        public void EachCategorySwitchKeepsOnlyItsOwnTimers(string setting, params int[] off)
        {
            // The category switches are private static fields, so reflection reaches them.
            var entry = typeof(SleepTimeSkipPlugin).GetField(setting, BindingFlags.Static | BindingFlags.NonPublic);
            ((ConfigEntry<bool>)entry.GetValue(null)).Value = false;
            SleepTimeSkipPlugin.SleepTimeMultiplier.Value = 2f;
            // This key order sets the indexes used by InlineData: 0–5 are tick timers, 6 is
            // growStart, 7 is tameTimeLeft.
            var keys = LongKeys.Append(ZDOVars.s_growStart).Append(ZDOVars.s_tameTimeLeft).ToArray();
            var zdo = _objects.CreateNewZDO();
            foreach (var key in LongKeys) zdo.Set(key, 1000 * TicksPerSecond);
            zdo.Set(ZDOVars.s_growStart, 1000f);
            zdo.Set(ZDOVars.s_tameTimeLeft, 1000f);

            Players(1, 1);
            SleepThroughNight();

            for (int i = 0; i < keys.Length; i++)
            {
                double value = i < 6 ? zdo.GetLong(keys[i], 0L) / (double)TicksPerSecond : zdo.GetFloat(keys[i], 0f);
                // With a multiplier of 2 over 798 s, clock timers move back 798 s to 202, and
                // taming loses 1596 s and is floored at 0.01. Keys in the switched-off category
                // stay at 1000.
                Assert.Equal(off.Contains(i) ? 1000 : i < 7 ? 1000 - 798 : 0.01, value, 3);
            }
        }

        [Fact]
        public void MultiplierAtOrBelowOneMovesOnlyTamingAndShortSleepsNothing()
        {
            // At 0.5 the clock timers stay put, while taming still loses the full 798 s, going
            // from 1000 to 202.
            SleepTimeSkipPlugin.SleepTimeMultiplier.Value = 0.5f;
            var zdo = _objects.CreateNewZDO();
            zdo.Set(ZDOVars.s_startTime, 1000 * TicksPerSecond);
            zdo.Set(ZDOVars.s_growStart, 1000f);
            zdo.Set(ZDOVars.s_tameTimeLeft, 1000f);
            Players(1, 1);

            Assert.Equal(798, SleepThroughNight());
            Assert.Equal(1000 * TicksPerSecond, zdo.GetLong(ZDOVars.s_startTime, 0L));
            Assert.Equal(1000f, zdo.GetFloat(ZDOVars.s_growStart, 0f));
            Assert.Equal(202f, zdo.GetFloat(ZDOVars.s_tameTimeLeft, 0f));

            SleepTimeSkipPlugin.SleepTimeMultiplier.Value = 2f;
            // Sleep starts at 3598.5 s and the clock jumps from 3599.5 to 3600, so this 0.5 s
            // night moves no timer, taming included.
            _net.m_netTime = 3600 - 2.5;
            Assert.Equal(0.5, SleepThroughNight());
            Assert.Equal(1000 * TicksPerSecond, zdo.GetLong(ZDOVars.s_startTime, 0L));
            Assert.Equal(202f, zdo.GetFloat(ZDOVars.s_tameTimeLeft, 0f));
        }
    }
}
