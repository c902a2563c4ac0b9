// The host's part, on the stand-ins from stubs/: sets up a server with players and world objects,
// loads the plug-in as the mod loader does, and runs one-second server frames while players go to bed.
// Usage: dotnet run --project example -- <players online> <players who go to bed>
using System;
using System.Linq;
using SleepTimeSkip;
using UnityEngine;

int online = int.Parse(args[0]), toBed = int.Parse(args[1]);

var net = new ZNet { m_netTime = 1000 };
for (int i = 0; i < online; i++) net.m_players.Add(new ZDO());
new ZRoutedRpc();
var objects = new ZDOMan();
var game = new Game();

// One world object for each timer the plug-in moves, set from the server clock, and one with none.
long nowTicks = TimeSpan.FromSeconds(net.m_netTime).Ticks;
var timers = new (string Name, int Key, bool Ticks)[]
{
    ("startTime", ZDOVars.s_startTime, true), ("lastTime", ZDOVars.s_lastTime, true), ("plantTime", ZDOVars.s_plantTime, true),
    ("pickedTime", ZDOVars.s_pickedTime, true), ("pregnant", ZDOVars.s_pregnant, true), ("spawnTime", ZDOVars.s_spawnTime, true),
    ("growStart", ZDOVars.s_growStart, false), ("tameTimeLeft", ZDOVars.s_tameTimeLeft, false),
};
string Read(ZDO zdo, int key, bool ticks) => ticks ? zdo.GetLong(key, 0L).ToString() : zdo.GetFloat(key, 0f).ToString();
var world = timers.Select(t =>
{
    var zdo = objects.CreateNewZDO();
    if (t.Ticks) zdo.Set(t.Key, nowTicks);
    else zdo.Set(t.Key, t.Key == ZDOVars.s_growStart ? (float)net.m_netTime : 1800f);
    return (Timer: t, Zdo: zdo, Before: Read(zdo, t.Key, t.Ticks));
}).ToList();
var untouched = objects.CreateNewZDO();

var plugin = new SleepTimeSkipPlugin();
plugin.SendMessage("Awake");

Time.deltaTime = 1f;
bool slept = false;
for (int frame = 0, inBed = 0; frame < 120; frame++)
{
    if (inBed < toBed) net.m_players[inBed++].Set(ZDOVars.s_inBed, true);
    game.Update();
    if (game.IsSleeping() && !slept) Console.WriteLine("Sleep started at server time {0}s", net.m_netTime);
    if (!game.IsSleeping() && slept) { Console.WriteLine("Sleep ended at server time {0}s", net.m_netTime); break; }
    slept = game.IsSleeping();
}
if (!slept) Console.WriteLine("Night not skipped (server time {0}s)", net.m_netTime);

Console.WriteLine("Timers (ticks of 100 ns; growStart and tameTimeLeft in seconds), before -> after:");
foreach (var (t, zdo, was) in world) Console.WriteLine("  {0}: {1} -> {2}", t.Name, was, Read(zdo, t.Key, t.Ticks));
Console.WriteLine("  object with no timers: {0}", string.Join(", ", timers.Select(t => Read(untouched, t.Key, t.Ticks))));

plugin.SendMessage("OnDestroy");
