/*
 * Switches the BepInEx console on or off by reflecting on BepInEx's ConsoleManager type, and keeps
 * a console log listener and the console config entry in step. Manager throws if that type cannot
 * be found. Active reads ConsoleActive and falls back to false when the property is absent.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace ModConfigEnhance.Overview;

internal static class BepInExConsoleControl
{
    private static ConsoleLogListener _ownedListener;

    private static Type Manager => typeof(BaseUnityPlugin).Assembly.GetType("BepInEx.ConsoleManager")
        ?? throw new InvalidOperationException("BepInEx console interface is unavailable.");

    internal static bool Active =>
        (bool?)Manager.GetProperty("ConsoleActive", BindingFlags.Static | BindingFlags.Public)?.GetValue(null) ?? false;

    internal static void Toggle()
    {
        var enable = !Active;
        var manager = Manager;
        try
        {
            manager.GetMethod(enable ? "CreateConsole" : "DetachConsole", BindingFlags.Static | BindingFlags.Public)
                .Invoke(null, null);
            // A listener is added only if none is registered. It is remembered so that disabling
            // removes only the listener this class added.
            if (enable && !Logger.Listeners.OfType<ConsoleLogListener>().Any())
            {
                _ownedListener = new ConsoleLogListener();
                Logger.Listeners.Add(_ownedListener);
            }

            if (!enable && _ownedListener != null)
            {
                Logger.Listeners.Remove(_ownedListener);
                _ownedListener.Dispose();
                _ownedListener = null;
            }

            // Saves the new state to the console's config entry when that field exists and has the
            // expected type.
            if (manager.GetField("ConfigConsoleEnabled", BindingFlags.Static | BindingFlags.Public)
                    ?.GetValue(null) is ConfigEntry<bool> config)
                config.Value = enable;
        }
        catch (TargetInvocationException exception)
        {
            // Unwraps the reflection wrapper so callers see the console manager's own message.
            throw new InvalidOperationException(exception.InnerException?.Message ?? exception.Message,
                exception.InnerException ?? exception);
        }
    }
}
