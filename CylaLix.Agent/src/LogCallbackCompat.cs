/*
 * Subscribes a six-argument log handler to the game's log events through reflection, so the same
 * handler works whatever delegate type Log.LogCallbacksExtended has. Add tries the extended event
 * first. It binds the handler directly when the event takes exactly six parameters, or through an
 * emitted adapter when it takes more. It drops to AddPlain when the event is missing or shorter,
 * or when hooking throws. The plain path hooks Log.LogCallbacks once with PlainAdapter, which fans
 * each line out to every handler in PlainHandlers. Gate guards ExtendedSubs, PlainHandlers and
 * _plainHooked, and Remove uses ExtendedSubs to detach the exact delegate that Add attached.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace CylaLix.Agent
{
    /// Registers against `Log.LogCallbacksExtended` through reflection, whatever
    /// delegate type this game version declares for it: a delegate created
    /// directly from the handler when the shapes match, otherwise a small IL
    /// adapter that passes the first 6 arguments through to the handler. If the
    /// extended event is unavailable or hooking it fails, falls back to plain
    /// `Log.LogCallbacks` (the 3-arg `(string, string, LogType)` version).
    internal static class LogCallbackCompat
    {
        /// <summary>
        /// The shape every subscriber provides; on the plain path formattedMessage and plainMessage
        /// carry the same text, timestamp is the UTC time of dispatch and uptime is 0.
        /// </summary>
        internal delegate void LogLineHandler(
            string formattedMessage,
            string plainMessage,
            string trace,
            UnityEngine.LogType type,
            DateTime timestamp,
            long uptime);

        // Per-handler-method cached runtime delegate so Remove can find the exact
        // delegate instance the matching Add gave the event.
        private static readonly object Gate = new object();
        private static readonly Dictionary<MethodInfo, Delegate> ExtendedSubs
            = new Dictionary<MethodInfo, Delegate>();
        private static readonly List<LogLineHandler> PlainHandlers = new List<LogLineHandler>();
        /// <summary>
        /// Set once the plain event has PlainAdapter attached and never cleared, so later AddPlain
        /// calls only add to the list.
        /// </summary>
        private static bool _plainHooked;

        public static void Add(LogLineHandler handler)
        {
            if (handler == null)
                return;

            try
            {
                lock (Gate)
                {
                    // A handler counts as subscribed if its method is in ExtendedSubs or the
                    // handler itself is in PlainHandlers; either way a second Add returns without
                    // hooking again.
                    if (ExtendedSubs.ContainsKey(handler.Method) || PlainHandlers.Contains(handler))
                        return; // already subscribed, don't double up
                }

                // NonPublic is included so the lookup also finds a non-public event; a null result
                // sends the handler to the plain fallback.
                EventInfo evt = typeof(Log).GetEvent(
                    "LogCallbacksExtended",
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                Type eventType = evt?.EventHandlerType;
                MethodInfo invoke = eventType?.GetMethod("Invoke");
                ParameterInfo[] invokeParams = invoke?.GetParameters();

                if (evt == null || eventType == null || invokeParams == null)
                {
                    // No extended log callback in this runtime - fall back once.
                    AddPlain(handler);
                    return;
                }

                Delegate extended = null;
                // Only an exact six-parameter event is tried with a direct delegate;
                // CreateDelegate throws when the parameter types don't line up, which leaves
                // extended null for the adapter step.
                if (invokeParams.Length == 6)
                {
                    // Same-shape case: a direct delegate over the handler's method.
                    try
                    {
                        extended = Delegate.CreateDelegate(eventType, handler.Method);
                    }
                    catch { /* shape mismatch in disguise; fall through to adapter below */ }
                }

                // Events with fewer than six parameters can't feed the handler, so they skip both
                // branches and end in AddPlain.
                if (extended == null && invokeParams.Length >= 6)
                {
                    // Shape-mismatch case: build a tiny IL adapter that has the event's
                    // exact signature but just passes the first 6 args through to the
                    // handler we actually want.
                    Type[] sig = new Type[invokeParams.Length + 1];
                    sig[0] = typeof(LogLineHandler);
                    for (int i = 0; i < invokeParams.Length; i++)
                        sig[i + 1] = invokeParams[i].ParameterType;

                    // The dynamic method takes the handler followed by the event's full parameter
                    // list and is owned by LogCallbackCompat; the true flag skips JIT visibility
                    // checks so it can call a non-public handler.
                    DynamicMethod dm = new DynamicMethod(
                        "RbLogExtendedAdapter", typeof(void), sig, typeof(LogCallbackCompat), true);
                    ILGenerator il = dm.GetILGenerator();
                    // Loads the bound handler and the first six event arguments and invokes the
                    // handler; any further event arguments are ignored, so with an 8-parameter
                    // event the last two are dropped.
                    il.Emit(OpCodes.Ldarg_0);
                    for (int i = 1; i <= 6; i++)
                        il.Emit(OpCodes.Ldarg, (short)i);
                    il.Emit(OpCodes.Callvirt, typeof(LogLineHandler).GetMethod("Invoke"));
                    il.Emit(OpCodes.Ret);
                    extended = dm.CreateDelegate(eventType, handler);
                }

                if (extended == null)
                {
                    AddPlain(handler);
                    return;
                }

                // Hooked before being recorded; if the accessor throws, the catch below sends the
                // handler to AddPlain and nothing is stored in ExtendedSubs.
                AddViaAccessor(evt, extended);
                lock (Gate)
                    ExtendedSubs[handler.Method] = extended;
            }
            catch
            {
                // Anything unexpected (reflection blocked, signature changed again,
                // etc.): don't let a log hook failure take the whole mod down - go to
                // the plain fallback instead.
                AddPlain(handler);
            }
        }

        public static void Remove(LogLineHandler handler)
        {
            if (handler == null)
                return;

            try
            {
                Delegate extended = null;
                lock (Gate)
                {
                    // Removed from whichever list holds it; a handler that was never added is
                    // ignored.
                    if (ExtendedSubs.TryGetValue(handler.Method, out extended))
                        ExtendedSubs.Remove(handler.Method);
                    PlainHandlers.Remove(handler);
                    // The plain event stays subscribed; with no handlers left the
                    // adapter simply does nothing.
                }

                // The event is looked up again rather than cached, and RemoveViaAccessor swallows
                // its own failures, so a missing event or remove accessor ends Remove without an
                // error.
                if (extended != null)
                {
                    EventInfo evt = typeof(Log).GetEvent(
                        "LogCallbacksExtended",
                        BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                    RemoveViaAccessor(evt, extended);
                }
            }
            catch
            {
                // Best-effort. If the runtime refuses to detach, we'd rather keep logs
                // flowing (dup'd) than crash the mod on Close.
            }
        }

        // Invokes the event's add accessor directly. Throws if there is none, so
        // the caller can go to the fallback path.
        private static void AddViaAccessor(EventInfo evt, Delegate d)
        {
            // true asks for a non-public accessor as well; invoking it with a null target works
            // because the event is static.
            MethodInfo adder = evt?.GetAddMethod(true);
            if (adder == null)
                throw new MissingMethodException("no add accessor for " + evt?.Name);
            adder.Invoke(null, new object[] { d });
        }

        private static void RemoveViaAccessor(EventInfo evt, Delegate d)
        {
            try
            {
                MethodInfo remover = evt?.GetRemoveMethod(true);
                // A missing remove accessor is skipped and any invoke failure is swallowed.
                remover?.Invoke(null, new object[] { d });
            }
            catch { }
        }

        // Fallback: plain `Log.LogCallbacks` gives the same lines, just without the
        // pre-formatted/uptime-bearing extended signature. Hooked once; every
        // registered handler is fanned out from PlainAdapter.
        private static void AddPlain(LogLineHandler handler)
        {
            try
            {
                lock (Gate)
                {
                    // Returns early for a handler already listed, so it isn't called twice per
                    // line.
                    if (PlainHandlers.Contains(handler))
                        return;
                    // Added before the hook attempt, so the handler stays listed even if hooking
                    // fails below; a later AddPlain that succeeds in hooking will then feed it
                    // too.
                    PlainHandlers.Add(handler);
                    if (_plainHooked)
                        return;

                    EventInfo evt = typeof(Log).GetEvent(
                        "LogCallbacks",
                        BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                    Type plainType = evt?.EventHandlerType;
                    if (evt == null || plainType == null)
                        return; // nothing else to hook - better to run without log streaming
                    MethodInfo adapter = typeof(LogCallbackCompat).GetMethod(
                        "PlainAdapter", BindingFlags.Static | BindingFlags.NonPublic);
                    // PlainAdapter is static and has the (string, string, LogType) shape, so it
                    // binds directly to the event's delegate type.
                    Delegate d = Delegate.CreateDelegate(plainType, adapter);
                    AddViaAccessor(evt, d);
                    _plainHooked = true;
                    Log.Out("[CylaLix] LogCallbackCompat: extended log callback unavailable on this game version; using Log.LogCallbacks fallback.");
                }
            }
            catch
            {
                // No log hook at all this time - the mod still runs, just without
                // real-time console forwarding.
            }
        }

        private static void PlainAdapter(string msg, string trace, UnityEngine.LogType type)
        {
            LogLineHandler[] handlers;
            lock (Gate)
                handlers = PlainHandlers.ToArray();
            foreach (LogLineHandler h in handlers)
            {
                try
                {
                    // msg fills both message slots, the timestamp is taken now in UTC and uptime
                    // is 0, because the plain event carries neither.
                    h(msg, msg, trace, type, DateTime.UtcNow, 0);
                }
                catch { }
            }
        }
    }
}
