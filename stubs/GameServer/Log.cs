// Stand-in for the game server: the game's log, printing to the console and raising its callbacks.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Each line goes to the console with a local-time stamp and a level tag, under a lock. Both
/// callback events then get an empty trace, and any exception a callback throws is swallowed.
/// </summary>
public static class Log
{
    public delegate void LogCallback(string _msg, string _trace, LogType _type);
    public delegate void LogCallbackExtended(string _formattedMsg, string _plainMsg, string _trace, LogType _type, DateTime _time, long _uptime);

    public static event LogCallback LogCallbacks;
    public static event LogCallbackExtended LogCallbacksExtended;

    private static readonly object Gate = new object();
    private static readonly System.Diagnostics.Stopwatch Uptime = System.Diagnostics.Stopwatch.StartNew();

    /// <summary>The host may turn console echo off (tests).</summary>
    public static bool EchoToConsole = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Out(string _txt) { Write(_txt, LogType.Log); }
    public static void Out(string _format, params object[] _args) { Out(string.Format(_format, _args)); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Warning(string _txt) { Write(_txt, LogType.Warning); }
    public static void Warning(string _format, params object[] _args) { Warning(string.Format(_format, _args)); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Error(string _txt) { Write(_txt, LogType.Error); }
    public static void Error(string _format, params object[] _args) { Error(string.Format(_format, _args)); }

    public static void Exception(Exception _e) { Write(_e?.ToString(), LogType.Exception); }

    private static void Write(string txt, LogType type)
    {
        var now = DateTime.Now;
        long uptime = Uptime.ElapsedMilliseconds;
        string prefix = type == LogType.Log ? "INF" : type == LogType.Warning ? "WRN" : type == LogType.Exception ? "EXC" : "ERR";
        string formatted = now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + prefix + "] " + txt;
        lock (Gate) { if (EchoToConsole) Console.WriteLine(formatted); }
        try { LogCallbacks?.Invoke(txt, string.Empty, type); } catch { }
        try { LogCallbacksExtended?.Invoke(formatted, txt, string.Empty, type, now, uptime); } catch { }
    }
}
