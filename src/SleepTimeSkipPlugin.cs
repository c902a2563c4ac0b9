/*
 * Lets the server skip night once enough online players are in bed, and moves world timers forward
 * when that sleep ends. The plugin class binds the config entries and applies every Harmony patch
 * in SleepPatches. The vote prefix counts in-bed players each time the game checks for sleep and
 * runs a countdown held in static fields. The UpdateSleeping prefix and postfix bracket the sleep
 * and record the server time when it starts. When sleep ends, the elapsed time is pushed into
 * timer keys on every loaded world object.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SleepTimeSkip
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class SleepTimeSkipPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.norberex.sleeptimeskip";
        public const string PluginName = "Sleep Time Skip & Majority Sleep (Server-Side)";
        public const string PluginVersion = "1.0.9";

        /// <summary>
        /// Static so the patch methods can read them; each patch reads .Value on every call, so a
        /// changed setting applies to the next check.
        /// </summary>
        internal static ConfigEntry<float> SleepTimeMultiplier;
        internal static ConfigEntry<bool> AffectFermentersAndSmelters;
        internal static ConfigEntry<bool> AffectBeesAndSap;
        internal static ConfigEntry<bool> AffectPlants;
        internal static ConfigEntry<bool> AffectPickables;
        internal static ConfigEntry<bool> AffectBreedingAndEggs;
        internal static ConfigEntry<bool> AffectTaming;

        internal static ConfigEntry<bool> EnablePartialSleep;
        internal static ConfigEntry<float> RequiredSleepPercentage;
        internal static ConfigEntry<float> SleepCountdownSeconds;
        internal static ConfigEntry<bool> BroadcastSleepMessages;

        private Harmony _harmony;

        private void Awake()
        {
            // In the postfix this is clamped to at least 1, and the timestamp timers gain elapsed
            // × (value − 1), so 1.0 leaves them untouched and only taming moves.
            SleepTimeMultiplier = Config.Bind(
                "TimeSkip", "SleepTimeMultiplier", 1.0f,
                "Effective time multiplier during sleep (1.0 = exact 1:1 in-game time elapsed overnight, ~900s; >1.0 speeds up timers further).");
            AffectFermentersAndSmelters = Config.Bind(
                "Categories", "AffectFermentersAndSmelters", true,
                "Advance Fermenter and Smelter timers on sleep.");
            AffectBeesAndSap = Config.Bind(
                "Categories", "AffectBeesAndSap", true,
                "Advance Beehive and Sap Collector timers on sleep.");
            AffectPlants = Config.Bind(
                "Categories", "AffectPlants", true,
                "Advance planted crops and saplings on sleep.");
            AffectPickables = Config.Bind(
                "Categories", "AffectPickables", true,
                "Advance pickable respawn timers on sleep.");
            AffectBreedingAndEggs = Config.Bind(
                "Categories", "AffectBreedingAndEggs", true,
                "Advance pregnancy, egg hatching, and baby growth timers on sleep.");
            AffectTaming = Config.Bind(
                "Categories", "AffectTaming", true,
                "Advance taming timers on sleep.");

            EnablePartialSleep = Config.Bind(
                "MajoritySleep", "EnablePartialSleep", true,
                "Allow skipping night when at least RequiredSleepPercentage of online players are in bed.");
            RequiredSleepPercentage = Config.Bind(
                "MajoritySleep", "RequiredSleepPercentage", 0.5f,
                "Fraction of online players required in bed to skip night (e.g. 0.5 = 50% rounded up).");
            SleepCountdownSeconds = Config.Bind(
                "MajoritySleep", "SleepCountdownSeconds", 5f,
                "Grace countdown (seconds) before skipping night when only part of the server is in bed.");
            BroadcastSleepMessages = Config.Bind(
                "MajoritySleep", "BroadcastSleepMessages", true,
                "Broadcast sleep count and countdown messages to players.");

            // PatchAll with a type applies only the patch attributes inside SleepPatches, and
            // OnDestroy removes them under the same Harmony id.
            _harmony = new Harmony(PluginGuid);
            _harmony.PatchAll(typeof(SleepPatches));
            Logger.LogInfo(string.Format("{0} v{1} loaded (runs server-side only; clients do not need this mod).", PluginName, PluginVersion));
        }

        private void OnDestroy()
        {
            _harmony?.UnpatchSelf();
        }
    }

    internal static class SleepPatches
    {
        /// <summary>
        /// Private game fields are read by reflection; each use checks for null, so a missing field
        /// turns that feature off instead of throwing.
        /// </summary>
        private static readonly FieldInfo GameSleepingField = AccessTools.Field(typeof(Game), "m_sleeping");
        private static readonly FieldInfo ZdoObjectsField = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");

        /// <summary>
        /// Set by the UpdateSleeping prefix and cleared by the postfix, so the start time survives
        /// from the frame sleep begins to the frame it ends.
        /// </summary>
        private static bool _wasSleeping;
        private static double _sleepStartNetTime;
        /// <summary>
        /// -1 means nothing announced yet, so the first nonzero count always differs and is
        /// broadcast.
        /// </summary>
        private static int _lastSleepingCount = -1;
        private static int _lastTotalCount = -1;
        /// <summary>
        /// -1 means no countdown is running, a positive value is seconds left, and 0 means it
        /// finished; 0 stays until ResetPartialSleep so later checks keep saying yes.
        /// </summary>
        private static float _partialSleepTimer = -1f;
        private static bool _announcedCountdown;

        /// <summary>
        /// Returning false skips the game's own check and uses __result; returning true, as when
        /// the feature is off or on a client, lets the original run.
        /// </summary>
        [HarmonyPatch(typeof(Game), "EverybodyIsTryingToSleep")]
        [HarmonyPrefix]
        private static bool EverybodyIsTryingToSleepPrefix(ref bool __result)
        {
            if (!SleepTimeSkipPlugin.EnablePartialSleep.Value) return true;
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return true;

            var players = ZNet.instance.GetAllCharacterZDOS();
            // With no players, any old countdown is dropped and night is not skipped.
            if (players == null || players.Count == 0)
            {
                ResetPartialSleep();
                __result = false;
                return false;
            }

            int total = players.Count;
            int sleeping = 0;
            foreach (var zdo in players)
            {
                if (zdo != null && zdo.GetBool(ZDOVars.s_inBed, false))
                    sleeping++;
            }

            // When everyone is in bed, night is skipped at once with no countdown, as in the
            // unpatched game.
            if (sleeping == total)
            {
                ResetPartialSleep();
                __result = true;
                return false;
            }

            // Example: 5 players at 0.5 gives CeilToInt(2.5) = 3 needed; the fraction is kept in
            // 0.01..1, so at least one player is always needed.
            float frac = Mathf.Clamp(SleepTimeSkipPlugin.RequiredSleepPercentage.Value, 0.01f, 1f);
            int needed = Mathf.Clamp(Mathf.CeilToInt(total * frac), 1, total);

            if (sleeping < needed)
            {
                // Broadcasts only when the count or player total changes, not on every call, and
                // stays silent while nobody is in bed.
                if (sleeping > 0 && (sleeping != _lastSleepingCount || total != _lastTotalCount))
                {
                    Broadcast(string.Format("Sleep vote: {0}/{1} in bed (need {2})", sleeping, total, needed));
                }
                _lastSleepingCount = sleeping;
                _lastTotalCount = total;
                // Falling below the threshold cancels any running countdown, so the full countdown
                // is announced again next time.
                _partialSleepTimer = -1f;
                _announcedCountdown = false;
                __result = false;
                return false;
            }

            bool gameSleeping = GameSleepingField != null && Game.instance != null && (bool)GameSleepingField.GetValue(Game.instance);

            // Once sleep has started, or the countdown has finished, keep answering yes so a
            // player leaving bed mid-sleep doesn't interrupt it.
            if (gameSleeping || _partialSleepTimer == 0f)
            {
                _lastSleepingCount = sleeping;
                _lastTotalCount = total;
                __result = true;
                return false;
            }

            // The first call at majority loads the configured seconds without subtracting; later
            // calls subtract the frame time. A setting of 0 therefore skips night on that same
            // call.
            if (_partialSleepTimer < 0f)
            {
                _partialSleepTimer = Mathf.Max(0f, SleepTimeSkipPlugin.SleepCountdownSeconds.Value);
                _announcedCountdown = false;
            }
            else
            {
                _partialSleepTimer = Mathf.Max(0f, _partialSleepTimer - Time.deltaTime);
            }

            // Announced once per countdown; the 0.5 s floor keeps near-zero countdowns from being
            // announced.
            if (!_announcedCountdown && _partialSleepTimer > 0.5f)
            {
                _announcedCountdown = true;
                Broadcast(string.Format("{0}/{1} players in bed — skipping night in {2}s...",
                    sleeping, total, Mathf.CeilToInt(_partialSleepTimer)));
            }

            _lastSleepingCount = sleeping;
            _lastTotalCount = total;

            // Held at exactly 0 so the check above keeps returning true until the sleep ends and
            // resets the state.
            if (_partialSleepTimer <= 0f)
            {
                _partialSleepTimer = 0f;
                __result = true;
                return false;
            }

            __result = false;
            return false;
        }

        private static void ResetPartialSleep()
        {
            _lastSleepingCount = -1;
            _lastTotalCount = -1;
            _partialSleepTimer = -1f;
            _announcedCountdown = false;
        }

        /// <summary>
        /// Does nothing when messages are turned off or no routed RPC instance exists.
        /// </summary>
        private static void Broadcast(string msg)
        {
            if (!SleepTimeSkipPlugin.BroadcastSleepMessages.Value) return;
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, "ShowMessage", new object[] { 1, msg });
        }

        /// <summary>
        /// Records the server time only on the change from awake to sleeping, so later frames of
        /// the same sleep don't move the start.
        /// </summary>
        [HarmonyPatch(typeof(Game), "UpdateSleeping")]
        [HarmonyPrefix]
        private static void UpdateSleepingPrefix(Game __instance)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || GameSleepingField == null) return;

            bool isSleeping = (bool)GameSleepingField.GetValue(__instance);
            if (isSleeping && !_wasSleeping)
            {
                _wasSleeping = true;
                _sleepStartNetTime = ZNet.instance.GetTimeSeconds();
            }
        }

        [HarmonyPatch(typeof(Game), "UpdateSleeping")]
        [HarmonyPostfix]
        private static void UpdateSleepingPostfix(Game __instance)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || GameSleepingField == null) return;

            bool isSleeping = (bool)GameSleepingField.GetValue(__instance);

            // Runs once, on the frame sleep ends; the vote state is reset so the next night starts
            // fresh.
            if (!isSleeping && _wasSleeping)
            {
                _wasSleeping = false;
                ResetPartialSleep();

                double netDeltaSeconds = Math.Max(0d, ZNet.instance.GetTimeSeconds() - _sleepStartNetTime);
                float mult = Mathf.Max(1f, SleepTimeSkipPlugin.SleepTimeMultiplier.Value);

                // Spans of one second or less are ignored, so a brief sleep flag doesn't rewrite
                // every object.
                if (netDeltaSeconds > 1.0)
                {
                    // Example: 900 s at multiplier 1.5 gives 450 s for timestamp timers and 1350 s
                    // off taming. At 1.0 the first is 0, so only taming changes.
                    double asleepExtra = netDeltaSeconds * (mult - 1f);
                    double tameExtra = netDeltaSeconds * mult;

                    AdvanceAllWorldTimers(asleepExtra, tameExtra);
                }
            }
        }

        /// <summary>
        /// Reads the manager's whole object dictionary, so every loaded object is visited once;
        /// keys an object lacks read as their defaults and are skipped.
        /// </summary>
        private static void AdvanceAllWorldTimers(double extraSeconds, double tameSeconds)
        {
            if (ZDOMan.instance == null || ZdoObjectsField == null) return;

            var objects = ZdoObjectsField.GetValue(ZDOMan.instance) as Dictionary<ZDOID, ZDO>;
            if (objects == null) return;

            // Long keys are moved in TimeSpan ticks of 100 ns: 450 s becomes 4,500,000,000 ticks.
            // The float growth key is moved in seconds.
            long extraTicks = TimeSpan.FromSeconds(extraSeconds).Ticks;
            float extraSec = (float)extraSeconds;
            float tameSec = (float)tameSeconds;

            // Category switches are worked out once before the loop; a zero extra span turns off
            // every timestamp category at once.
            bool fermSmelt = extraTicks > 0L && SleepTimeSkipPlugin.AffectFermentersAndSmelters.Value;
            bool beeSap = extraTicks > 0L && SleepTimeSkipPlugin.AffectBeesAndSap.Value;
            bool plants = extraTicks > 0L && SleepTimeSkipPlugin.AffectPlants.Value;
            bool pickables = extraTicks > 0L && SleepTimeSkipPlugin.AffectPickables.Value;
            bool breeding = extraTicks > 0L && SleepTimeSkipPlugin.AffectBreedingAndEggs.Value;
            bool taming = tameSec > 0f && SleepTimeSkipPlugin.AffectTaming.Value;

            foreach (var zdo in objects.Values)
            {
                if (zdo == null || !zdo.IsValid()) continue;

                if (fermSmelt)
                    RewindLong(zdo, ZDOVars.s_startTime, extraTicks);

                if (beeSap)
                    RewindLong(zdo, ZDOVars.s_lastTime, extraTicks);

                if (plants)
                    RewindLong(zdo, ZDOVars.s_plantTime, extraTicks);

                if (pickables)
                    RewindLong(zdo, ZDOVars.s_pickedTime, extraTicks);

                if (breeding)
                {
                    RewindLong(zdo, ZDOVars.s_pregnant, extraTicks);
                    RewindLong(zdo, ZDOVars.s_spawnTime, extraTicks);
                    RewindFloat(zdo, ZDOVars.s_growStart, extraSec);
                }

                if (taming)
                {
                    // The -1 default skips objects with no taming countdown. The 0.01 floor keeps
                    // the value above zero, for example 600 s left minus 900 s gives 0.01.
                    float left = zdo.GetFloat(ZDOVars.s_tameTimeLeft, -1f);
                    if (left > 0f)
                        zdo.Set(ZDOVars.s_tameTimeLeft, Math.Max(0.01f, left - tameSec));
                }
            }
        }

        /// <summary>
        /// Moving a stored start time earlier makes more time look elapsed. Zero or missing values
        /// are treated as unset and left alone. The floor of 1 keeps a rewound value positive, so
        /// it still counts as set on later nights.
        /// </summary>
        private static void RewindLong(ZDO zdo, int key, long extraTicks)
        {
            long t = zdo.GetLong(key, 0L);
            if (t > 0L)
                zdo.Set(key, Math.Max(1L, t - extraTicks));
        }

        /// <summary>
        /// Same rule for float keys: only positive values change, and the result never drops below
        /// 1.
        /// </summary>
        private static void RewindFloat(ZDO zdo, int key, float extraSec)
        {
            float t = zdo.GetFloat(key, 0f);
            if (t > 0f)
                zdo.Set(key, Math.Max(1f, t - extraSec));
        }
    }
}
