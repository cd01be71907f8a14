// Stand-in for Steamworks.NET and the game's platform layer: not on Big Picture or a Steam Deck unless a test sets the flags.
using System;
using System.Collections.Generic;

namespace Steamworks
{
    public enum EGamepadTextInputMode { k_EGamepadTextInputModeNormal }
    public enum EGamepadTextInputLineMode { k_EGamepadTextInputLineModeSingleLine, k_EGamepadTextInputLineModeMultipleLines }

    public struct GamepadTextInputDismissed_t
    {
        public bool m_bSubmitted;
    }

    public sealed class Callback<T>
    {
        internal static readonly List<Callback<T>> Registered = new();
        private readonly Action<T> _handler;
        private Callback(Action<T> handler) => _handler = handler;

        public static Callback<T> Create(Action<T> handler)
        {
            Callback<T> callback = new(handler);
            Registered.Add(callback);
            return callback;
        }

        internal static void Raise(T value)
        {
            foreach (Callback<T> callback in Registered.ToArray()) callback._handler(value);
        }
    }

    public static class SteamUtils
    {
        // Set by tests: Steam runs in Big Picture mode / on a Steam Deck.
        public static bool InBigPicture, OnSteamDeck;
        // The gamepad keyboard is open, with the text it was opened with.
        public static bool KeyboardOpen { get; private set; }
        public static string KeyboardText { get; private set; } = "";
        private static string _entered = "";

        public static bool IsSteamInBigPictureMode() => InBigPicture;
        public static bool IsSteamRunningOnSteamDeck() => OnSteamDeck;

        // Opens only where Steam would show it (Big Picture or a Deck).
        public static bool ShowGamepadTextInput(EGamepadTextInputMode inputMode, EGamepadTextInputLineMode lineInputMode, string description, uint charMax, string existingText)
        {
            if (!InBigPicture && !OnSteamDeck) return false;
            KeyboardOpen = true;
            KeyboardText = existingText ?? "";
            return true;
        }

        // A test closes the keyboard: submitted with text, or cancelled.
        public static void DismissGamepadTextInput(string text, bool submitted)
        {
            KeyboardOpen = false;
            _entered = submitted ? text ?? "" : "";
            Callback<GamepadTextInputDismissed_t>.Raise(new GamepadTextInputDismissed_t { m_bSubmitted = submitted });
        }

        public static uint GetEnteredGamepadTextLength() => (uint)_entered.Length;

        public static bool GetEnteredGamepadTextInput(out string text, uint cchText)
        {
            text = _entered.Length < cchText ? _entered : _entered.Substring(0, (int)Math.Max(0, cchText - 1));
            return true;
        }
    }
}

namespace Portningsbolaget
{
    public interface IPlatform { }

    public static class PlatformManager
    {
        public static IPlatform Platform { get; set; } = new Platforms.SteamRuntimeManager();
    }
}

namespace Portningsbolaget.Platforms
{
    public class SteamRuntimeManager : IPlatform
    {
        // Called when a Steam dialog closes.
        public Action m_onDialogDone;
        public bool UsingBigPictureMode => Steamworks.SteamUtils.IsSteamInBigPictureMode();
        public bool OnSteamDeck => Steamworks.SteamUtils.IsSteamRunningOnSteamDeck();
    }
}
