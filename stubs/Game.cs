// Stand-in for the game server's classes the plug-in uses: the game's sleep rule and frame, the
// network clock and player list, world objects (ZDOs) with their keys, and broadcast messages.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Game
{
    /// <summary>The server clock's length of a day; sleep ends at the start of the next one.</summary>
    public const double DayLengthSeconds = 1800;

    public static Game instance;

    private bool m_sleeping;

    public Game() => instance = this;

    public bool IsSleeping() => m_sleeping;

    /// <summary>One frame: the clock moves by the frame time, then the sleep is updated.</summary>
    public void Update()
    {
        ZNet.instance.m_netTime += Time.deltaTime;
        UpdateSleeping();
    }

    /// <summary>Night is skipped only when players are online and all of them are in bed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EverybodyIsTryingToSleep()
    {
        var players = ZNet.instance.GetAllCharacterZDOS();
        return players.Count > 0 && players.All(p => p.GetBool(ZDOVars.s_inBed, false));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSleeping()
    {
        if (!ZNet.instance.IsServer()) return;
        if (m_sleeping)
        {
            ZNet.instance.m_netTime = (Math.Floor(ZNet.instance.m_netTime / DayLengthSeconds) + 1) * DayLengthSeconds;
            m_sleeping = false;
        }
        else
        {
            m_sleeping = EverybodyIsTryingToSleep();
        }
    }
}

public class ZNet
{
    public static ZNet instance;

    public bool m_isServer = true;
    public double m_netTime;
    public readonly List<ZDO> m_players = new List<ZDO>();

    public ZNet() => instance = this;

    public bool IsServer() => m_isServer;
    public List<ZDO> GetAllCharacterZDOS() => m_players;
    public double GetTimeSeconds() => m_netTime;
}

public class ZDOMan
{
    public static ZDOMan instance;

    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint m_nextId;

    public ZDOMan() => instance = this;

    /// <summary>Creates a world object with a new id and keeps it loaded.</summary>
    public ZDO CreateNewZDO()
    {
        var zdo = new ZDO { m_uid = new ZDOID(1, ++m_nextId) };
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }
}

public readonly record struct ZDOID(long UserID, uint ID);

/// <summary>A world object's values by key; an object made outside ZDOMan has no id and is not valid.</summary>
public class ZDO
{
    public ZDOID m_uid;
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    public bool IsValid() => m_uid != default;

    public bool GetBool(int key, bool defaultValue) => Get(key, defaultValue);
    public long GetLong(int key, long defaultValue) => Get(key, defaultValue);
    public float GetFloat(int key, float defaultValue) => Get(key, defaultValue);

    public void Set(int key, bool value) => m_values[key] = value;
    public void Set(int key, long value) => m_values[key] = value;
    public void Set(int key, float value) => m_values[key] = value;

    private T Get<T>(int key, T defaultValue) => m_values.TryGetValue(key, out var v) && v is T t ? t : defaultValue;
}

public static class ZDOVars
{
    public static readonly int s_inBed = 1;
    public static readonly int s_startTime = 2;
    public static readonly int s_lastTime = 3;
    public static readonly int s_plantTime = 4;
    public static readonly int s_pickedTime = 5;
    public static readonly int s_pregnant = 6;
    public static readonly int s_spawnTime = 7;
    public static readonly int s_growStart = 8;
    public static readonly int s_tameTimeLeft = 9;
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;

    public ZRoutedRpc() => instance = this;

    /// <summary>"ShowMessage" takes a message type and the text, and shows the text to the players.</summary>
    public void InvokeRoutedRPC(long targetPeerID, string method, params object[] parameters)
    {
        if (method == "ShowMessage") Console.WriteLine("[ShowMessage] {0}", parameters[1]);
    }
}
