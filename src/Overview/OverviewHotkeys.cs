/*
 * Captures a new hotkey from keyboard, mouse, gamepad or joystick input, and tracks hotkey
 * settings across loaded plugins along with their conflicts. OverviewHotkeyService.Reload walks
 * each plugin's config. It keeps the settings for which OverviewHotkeyAdapter.Create returns an
 * adapter and subscribes to each config file's SettingChanged. Refresh then rebuilds conflicts
 * between entries, against GameBindings actions and against GamepadCombos, and raises Changed.
 * OverviewHotkeyCapture is driven by Begin and then its Update loop: it waits until held buttons
 * are released, then turns the next qualifying press into a value for the accept callback, or
 * cancels. Writes and ignored-pair changes go through the service, which refreshes conflicts
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace ModConfigEnhance.Overview
{
    /// <summary>
    /// A capture runs per component instance; starting a new one first cancels the one in progress
    /// through its cancel callback.
    /// </summary>
    internal sealed class OverviewHotkeyCapture : MonoBehaviour
    {
        private OverviewHotkeyEntry _entry;
        private Action<object> _accept;
        private Action _cancel;
        /// <summary>
        /// Stays false until every button is released after Begin, so the press that opened capture
        /// is never taken as the new binding.
        /// </summary>
        private bool _released;
        /// <summary>
        /// Update ignores the frame Begin ran on, so input read on that frame cannot complete or
        /// cancel the capture.
        /// </summary>
        private int _beginFrame;
        /// <summary>
        /// Frame on which a cancel press was consumed by capture, or -1 before any; comparing it
        /// with Time.frameCount tells whether the current cancel press was already handled here.
        /// </summary>
        public static int ConsumedCancelFrame { get; private set; } = -1;
        private readonly HashSet<ButtonControl> _initialHeld = new HashSet<ButtonControl>();
        /// <summary>
        /// Gamepad button being timed toward the 0.55 second hold required before it is accepted;
        /// it is replaced when a different button is pressed and cleared when it is released.
        /// </summary>
        private InputControl _held;
        private float _heldSeconds;
        /// <summary>
        /// Modifier pressed while capturing a shortcut; if it is released without another key, the
        /// modifier alone is offered as the binding.
        /// </summary>
        private KeyControl _modifier;
        /// <summary>
        /// Name of the legacy KeyCode being timed for the gamepad hold, paired with _legacySeconds;
        /// an empty string means none.
        /// </summary>
        private string _legacyHeld = "";
        /// <summary>
        /// Event system and its original sendNavigationEvents flag, saved by Begin so Reset can put
        /// the flag back.
        /// </summary>
        private EventSystem _eventSystem;
        private bool _navigationEnabled;
        private float _legacySeconds;

        /// <summary>
        /// Lets other code mark the current frame's cancel press as consumed, just as the Escape
        /// path in Update does.
        /// </summary>
        internal static void MarkConsumed()
        {
            ConsumedCancelFrame = Time.frameCount;
        }

        public bool IsCapturing => _entry != null;

        /// <summary>
        /// All per-capture state is reset here, including _released and the legacy timer, which
        /// Reset leaves untouched.
        /// </summary>
        public void Begin(OverviewHotkeyEntry entry, Action<object> accept, Action cancel)
        {
            CancelCapture();
            _entry = entry;
            _accept = accept;
            _cancel = cancel;
            _released = false;
            _beginFrame = Time.frameCount;
            _held = null;
            _heldSeconds = 0;
            _modifier = null;
            _legacyHeld = "";
            _legacySeconds = 0;
            _initialHeld.Clear();
            // Buttons already down at Begin are recorded so the release wait can check them
            // explicitly.
            foreach (var button in Buttons())
            {
                if (button.isPressed) _initialHeld.Add(button);
            }
            GamepadIntent.ReleaseAll();
            _eventSystem = EventSystem.current;
            // Navigation events are turned off so a gamepad or arrow press chosen as the binding
            // does not also move UI selection.
            if (_eventSystem != null)
            {
                _navigationEnabled = _eventSystem.sendNavigationEvents;
                _eventSystem.sendNavigationEvents = false;
            }
        }

        /// <summary>
        /// Returns false when nothing is being captured. The callback is read before Reset clears
        /// it and invoked afterwards, so a callback that begins a new capture starts from clean
        /// state.
        /// </summary>
        public bool CancelCapture()
        {
            if (_entry == null) return false;
            var cancel = _cancel;
            Reset();
            cancel?.Invoke();
            return true;
        }

        /// <summary>
        /// Restores navigation before dropping the event system reference; it does not touch
        /// _released or the legacy timer.
        /// </summary>
        private void Reset()
        {
            if (_eventSystem != null) _eventSystem.sendNavigationEvents = _navigationEnabled;
            _eventSystem = null;
            _entry = null;
            _accept = null;
            _cancel = null;
            _initialHeld.Clear();
            _held = null;
            _modifier = null;
        }

        /// <summary>
        /// Lazily enumerates every non-synthetic button of current keyboards, mice, gamepads and
        /// joysticks on each call; the aggregate anyKey control is excluded so it can never become
        /// a binding.
        /// </summary>
        private static IEnumerable<ButtonControl> Buttons()
        {
            return InputSystem.devices
                .Where(d => d is Keyboard || d is Mouse || d is Gamepad || d is Joystick)
                .SelectMany(d => d.allControls)
                .OfType<ButtonControl>()
                .Where(c => !c.synthetic && c.name != "anyKey");
        }

        private static bool Modifier(Key key)
        {
            return key == Key.LeftCtrl || key == Key.RightCtrl || key == Key.LeftShift
                || key == Key.RightShift || key == Key.LeftAlt || key == Key.RightAlt
                || key == Key.LeftMeta || key == Key.RightMeta;
        }

        /// <summary>
        /// Converts the Input System's pressed modifier keys into legacy KeyCodes for building a
        /// KeyboardShortcut; it yields nothing when there is no keyboard.
        /// </summary>
        private static IEnumerable<KeyCode> Modifiers()
        {
            var keyboard = Keyboard.current;
            if (keyboard == null) yield break;
            if (keyboard.leftCtrlKey.isPressed) yield return KeyCode.LeftControl;
            if (keyboard.rightCtrlKey.isPressed) yield return KeyCode.RightControl;
            if (keyboard.leftShiftKey.isPressed) yield return KeyCode.LeftShift;
            if (keyboard.rightShiftKey.isPressed) yield return KeyCode.RightShift;
            if (keyboard.leftAltKey.isPressed) yield return KeyCode.LeftAlt;
            if (keyboard.rightAltKey.isPressed) yield return KeyCode.RightAlt;
            if (keyboard.leftMetaKey.isPressed) yield return KeyCode.LeftMeta;
            if (keyboard.rightMetaKey.isPressed) yield return KeyCode.RightMeta;
        }

        private void Update()
        {
            // Only runs while capturing, and skips the Begin frame.
            if (_entry == null) return;
            if (Time.frameCount == _beginFrame) return;
            // Escape, gamepad east or the Pause action cancel the capture instead of being bound.
            if (Keyboard.current?.escapeKey.wasPressedThisFrame == true
                || Gamepad.current?.buttonEast.wasPressedThisFrame == true
                || InputSystem.actions?.FindAction("Pause", false)?.WasPressedThisFrame() == true)
            {
                // The frame is marked before the cancel callback runs, so that callback already
                // sees the press as consumed.
                ConsumedCancelFrame = Time.frameCount;
                CancelCapture();
                return;
            }
            // Any pressed button or legacy key, even one not held at Begin, keeps capture waiting;
            // the frame on which everything is released is also skipped.
            if (!_released)
            {
                if (_initialHeld.Any(c => c.isPressed)
                    || Buttons().Any(c => c.isPressed) || Input.anyKey)
                    return;
                _initialHeld.Clear();
                _released = true;
                return;
            }

            var entry = _entry;
            foreach (var button in Buttons())
            {
                // With a gamepad active and a KeyCode setting, a button counts while it is held
                // and must be held long enough; otherwise only a press that started this frame
                // counts.
                var gamepad = GamepadSupport.IsGamepad && entry.Config.SettingType == typeof(KeyCode);
                if (gamepad ? button.isPressed : button.wasPressedThisFrame)
                {
                    // For shortcuts, a modifier press is remembered rather than bound, so a
                    // following key can combine with it.
                    if (entry.Adapter.IsShortcut && button is KeyControl key && Modifier(key.keyCode))
                    {
                        _modifier = key;
                        continue;
                    }
                    // If the adapter cannot represent the control or conversion fails, the loop
                    // moves on to the next button.
                    var value = entry.Adapter.FromControl(button, Modifiers());
                    if (value != null && entry.Adapter.TryConvert(value, out value, out _))
                    {
                        if (gamepad)
                        {
                            // The timer restarts when a different button takes over. At 60 fps
                            // about 33 frames of holding reach 0.55 s; returning early leaves the
                            // remaining buttons unchecked on that frame.
                            if (!ReferenceEquals(_held, button)) { _held = button; _heldSeconds = 0; }
                            _heldSeconds += Time.unscaledDeltaTime;
                            if (_heldSeconds < 0.55f) return;
                        }
                        Complete(value);
                        return;
                    }
                }
            }

            // Releasing a lone modifier, such as pressing and releasing LeftShift, offers that key
            // with no extra modifiers; if it does not convert, it is forgotten.
            if (_modifier != null && !_modifier.isPressed)
            {
                var combo = entry.Adapter.FromControl(_modifier, Array.Empty<KeyCode>());
                if (combo != null && entry.Adapter.TryConvert(combo, out combo, out _))
                {
                    Complete(combo);
                    return;
                }
                _modifier = null;
            }
            // Releasing the timed gamepad button resets its hold timer, so a later press must
            // start the full hold again.
            if (_held is ButtonControl heldButton && !heldButton.isPressed)
            {
                _held = null;
                _heldSeconds = 0;
            }

            // Legacy Input scan limited to codes from JoystickButton0 upward; keyboard and mouse
            // KeyCodes lie below that and are handled by the loop above.
            if (entry.Config.SettingType == typeof(KeyCode) || entry.Adapter.IsShortcut)
            {
                foreach (KeyCode code in Enum.GetValues(typeof(KeyCode)))
                {
                    if (code < KeyCode.JoystickButton0 || !Input.GetKey(code)) continue;
                    if (GamepadSupport.IsGamepad)
                    {
                        // Same 0.55 second hold rule as above, tracked by the KeyCode's name; a
                        // different code restarts the timer.
                        var signature = code.ToString();
                        if (_legacyHeld != signature) { _legacyHeld = signature; _legacySeconds = 0; }
                        _legacySeconds += Time.unscaledDeltaTime;
                        if (_legacySeconds < 0.55f) return;
                    }
                    else if (!Input.GetKeyDown(code)) continue;
                    // For shortcut settings, the joystick code is combined with whatever modifiers
                    // are down right now.
                    object value = entry.Adapter.IsShortcut
                        ? new KeyboardShortcut(code, Modifiers().ToArray()) : code;
                    if (entry.Adapter.TryConvert(value, out value, out _))
                    {
                        Complete(value);
                        return;
                    }
                }
            }
            // Clearing the legacy timer once nothing is held forces a fresh hold for the next
            // press.
            if (!Input.anyKey)
            {
                _legacyHeld = "";
                _legacySeconds = 0;
            }
        }

        /// <summary>
        /// Same ordering as CancelCapture: state is cleared before the accept callback runs.
        /// </summary>
        private void Complete(object value)
        {
            var accept = _accept;
            Reset();
            accept?.Invoke(value);
        }

        /// <summary>
        /// Disabling or destroying the component ends any capture, which restores navigation and
        /// fires the cancel callback.
        /// </summary>
        private void OnDisable()
        {
            CancelCapture();
        }

        private void OnDestroy()
        {
            CancelCapture();
        }
    }

    /// <summary>
    /// Serializable pair kept in HotkeyPageState. Because the signatures are stored with it, an
    /// ignore stops matching once either binding changes.
    /// </summary>
    [Serializable]
    internal sealed class OverviewIgnoredHotkeyConflict
    {
        public string idA = "";
        public string idB = "";
        public string signatureA = "";
        public string signatureB = "";

        /// <summary>
        /// Returns idA whenever entryId is not idA, including when it matches neither id.
        /// </summary>
        public string OtherId(string entryId) => idA == entryId ? idB : idA;
    }

    /// <summary>
    /// One conflict as seen from an entry. A non-empty GameAction marks a game binding with no
    /// EntryId, and Combo marks a conflict found through a gamepad combo.
    /// </summary>
    internal sealed class OverviewHotkeyConflict
    {
        public OverviewMod Mod;
        public bool IsGame => GameAction.Length > 0;
        public string Key = "";
        public string Label = "";
        public string EntryId = "";
        public string Section = "";
        public string GameAction = "";
        public bool Combo;
    }

    internal sealed class OverviewHotkeyEntry
    {
        /// <summary>
        /// Built by Loc.HotkeyStableId from GUID, section and key; Reload uses it to drop
        /// duplicates, and ignored pairs refer to it.
        /// </summary>
        public string Id = "";
        public string Guid = "";
        public string Section = "";
        public string Key = "";
        public OverviewMod Mod;
        public ConfigEntryBase Config;
        internal OverviewHotkeyAdapter Adapter;
        public List<OverviewHotkeyConflict> Conflicts = new List<OverviewHotkeyConflict>();
        public int IgnoredCount { get; internal set; }

        public string Name => OverviewLanguageBridge.Translate(Key);
        public string CustomDescription => Loc.GetHotkeyDescription(Guid, Section, Key);
        /// <summary>
        /// A custom hotkey description wins when non-empty; otherwise the setting's own formatted
        /// description is translated.
        /// </summary>
        public string ShortDescription
        {
            get
            {
                var custom = CustomDescription;
                return custom.Length > 0
                    ? custom : Loc.TranslateExternal(ModConfigDescriptionPanel.FormatDescription(Config));
            }
        }
        public string CurrentLabel => Adapter.Label(Config.BoxedValue);
        public string DefaultLabel => Adapter.Label(Config.DefaultValue);
        /// <summary>
        /// An empty signature from the adapter means the current value binds nothing.
        /// </summary>
        public bool IsUnbound => Adapter.Signature(Config.BoxedValue).Length == 0;
        public bool CanClear => Adapter.CanClear;
        /// <summary>
        /// An empty string means the file is writable or does not exist yet; a set read-only
        /// attribute gives a message, and a failing file check returns the exception text.
        /// </summary>
        public string WriteReason
        {
            get
            {
                try
                {
                    var path = Config.ConfigFile.ConfigFilePath;
                    return File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReadOnly) != 0
                        ? Loc.T("The config file is read-only.", "配置文件为只读，无法写入。", "設定檔為唯讀，無法寫入。") : "";
                }
                catch (Exception exception)
                {
                    return exception.Message;
                }
            }
        }
    }

    internal sealed class OverviewHotkeyService : IDisposable
    {
        private readonly List<OverviewHotkeyEntry> _entries = new List<OverviewHotkeyEntry>();
        /// <summary>
        /// Each config file is subscribed once, however many hotkey entries it holds.
        /// </summary>
        private readonly HashSet<ConfigFile> _subscribedFiles = new HashSet<ConfigFile>();
        /// <summary>
        /// Used by OnSettingChanged to filter events down to hotkey settings.
        /// </summary>
        private readonly HashSet<ConfigEntryBase> _hotkeyConfigs = new HashSet<ConfigEntryBase>();
        private bool _disposed;

        public IReadOnlyList<OverviewHotkeyEntry> Entries => _entries;
        public event Action Changed;
        private static HotkeyPageState State => HotkeyPageState.Current;

        /// <summary>
        /// Unsubscribes and clears before the disposed check, so calling Reload after Dispose
        /// leaves an empty list.
        /// </summary>
        public void Reload(IReadOnlyList<OverviewMod> mods)
        {
            Unsubscribe();
            _entries.Clear();
            _hotkeyConfigs.Clear();
            if (_disposed) return;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var plugin in Chainloader.PluginInfos.Values)
            {
                // Plugins without an instance and this mod's own GUID are skipped.
                if (plugin?.Instance == null || plugin.Metadata.GUID == "com.ixlavik.modconfigenhance")
                    continue;
                // A plugin matches a mod by its main GUID first, then by the mod's list of plugin
                // GUIDs.
                var mod = mods.FirstOrDefault(m => m.Guid == plugin.Metadata.GUID)
                    ?? mods.FirstOrDefault(m => m.PluginGuids.Contains(plugin.Metadata.GUID));
                if (mod == null) continue;
                foreach (var item in plugin.Instance.Config)
                {
                    var adapter = OverviewHotkeyAdapter.Create(item.Value);
                    if (adapter == null) continue;
                    var id = Loc.HotkeyStableId(plugin.Metadata.GUID, item.Key.Section, item.Key.Key);
                    // When two settings map to the same id, only the first is kept.
                    if (!seen.Add(id)) continue;
                    _entries.Add(new OverviewHotkeyEntry
                    {
                        Id = id,
                        Guid = plugin.Metadata.GUID,
                        Section = item.Key.Section,
                        Key = item.Key.Key,
                        Mod = mod,
                        Config = item.Value,
                        Adapter = adapter
                    });
                    _hotkeyConfigs.Add(item.Value);
                    if (_subscribedFiles.Add(item.Value.ConfigFile))
                        item.Value.ConfigFile.SettingChanged += OnSettingChanged;
                }
            }
            Refresh();
        }

        /// <summary>
        /// An event without a ChangedSetting still triggers a refresh.
        /// </summary>
        private void OnSettingChanged(object sender, SettingChangedEventArgs args)
        {
            if (_disposed) return;
            // Unrelated settings from other plugins do not update hotkey state or cause a
            // full rebuild
            if (args?.ChangedSetting != null && !_hotkeyConfigs.Contains(args.ChangedSetting)) return;
            Refresh();
        }

        internal void RefreshConflicts()
        {
            if (!_disposed) Refresh();
        }

        /// <summary>
        /// Rebuilds all conflicts from scratch in three passes: entry against entry, entry against
        /// game actions, and gamepad combos. Changed is raised once at the end.
        /// </summary>
        private void Refresh()
        {
            var signatures = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var entry in _entries)
            {
                entry.Conflicts.Clear();
                entry.IgnoredCount = 0;
                // Signatures are computed once per refresh and looked up by Id in the passes
                // below.
                signatures[entry.Id] = entry.Adapter.Signature(entry.Config.BoxedValue);
            }

            // Each unordered pair is visited once; with three entries the pairs are (0,1), (0,2)
            // and (1,2), and a hit is recorded on both sides.
            for (var a = 0; a < _entries.Count; a++)
            for (var b = a + 1; b < _entries.Count; b++)
            {
                var first = _entries[a];
                var second = _entries[b];
                if (!OverviewHotkeyAdapter.Overlaps(signatures[first.Id], signatures[second.Id]))
                    continue;
                // An ignored pair adds to IgnoredCount on both entries instead of adding
                // conflicts.
                if (IsIgnored(first.Id, second.Id, signatures[first.Id], signatures[second.Id]))
                {
                    first.IgnoredCount++;
                    second.IgnoredCount++;
                    continue;
                }
                first.Conflicts.Add(new OverviewHotkeyConflict
                {
                    Mod = second.Mod, Key = second.Key, Label = second.CurrentLabel,
                    EntryId = second.Id, Section = second.Section
                });
                second.Conflicts.Add(new OverviewHotkeyConflict
                {
                    Mod = first.Mod, Key = first.Key, Label = first.CurrentLabel,
                    EntryId = first.Id, Section = first.Section
                });
            }

            // Game-action conflicts are never filtered by the ignore list, and unbound entries are
            // skipped.
            foreach (var entry in _entries)
            {
                var signature = signatures[entry.Id];
                if (signature.Length == 0) continue;
                foreach (var gameAction in GameBindings.Actions)
                {
                    if (OverviewHotkeyAdapter.Overlaps(signature, gameAction.Signature))
                    {
                        entry.Conflicts.Add(new OverviewHotkeyConflict
                        {
                            Mod = entry.Mod, GameAction = gameAction.Action,
                            Label = gameAction.Label, Key = gameAction.Display
                        });
                    }
                }
            }

            // A combo conflicts with every other entry whose signature starts with "gamepad:" plus
            // the canonical button plus ":". With no held buttons it also conflicts with a game
            // action whose signature equals that prefix exactly.
            foreach (var entry in _entries)
            {
                var combo = GamepadCombos.For(entry.Id);
                if (combo == null) continue;
                var prefix = "gamepad:" + OverviewHotkeyAdapter.Canonical(combo.button) + ":";
                var label = GamepadCombos.Label(combo);
                if (combo.Held.Count == 0)
                {
                    foreach (var gameAction in GameBindings.Actions)
                    {
                        if (gameAction.Signature == prefix)
                        {
                            entry.Conflicts.Add(new OverviewHotkeyConflict
                            {
                                Mod = entry.Mod, GameAction = gameAction.Action,
                                Label = gameAction.Label, Key = gameAction.Display, Combo = true
                            });
                        }
                    }
                }
                foreach (var other in _entries)
                {
                    if (ReferenceEquals(other, entry)) continue;
                    var otherSignature = signatures[other.Id];
                    if (!otherSignature.StartsWith(prefix, StringComparison.Ordinal)) continue;
                    entry.Conflicts.Add(new OverviewHotkeyConflict
                    {
                        Mod = other.Mod, Key = other.Key, Label = other.CurrentLabel,
                        EntryId = other.Id, Section = other.Section, Combo = true
                    });
                    other.Conflicts.Add(new OverviewHotkeyConflict
                    {
                        Mod = entry.Mod, Key = entry.Key, Label = label,
                        EntryId = entry.Id, Section = entry.Section, Combo = true
                    });
                }
            }

            Changed?.Invoke();
        }

        private string Signature(OverviewHotkeyEntry entry)
        {
            return entry.Adapter.Signature(entry.Config.BoxedValue);
        }

        /// <summary>
        /// Matches a stored pair in either order, but only while both signatures equal the current
        /// ones, so rebinding either side brings the conflict back.
        /// </summary>
        private static bool IsIgnored(string a, string b, string signatureA, string signatureB)
        {
            return State.ignoredHotkeyConflicts.Any(p =>
                (p.idA == a && p.idB == b && p.signatureA == signatureA && p.signatureB == signatureB)
                || (p.idA == b && p.idB == a && p.signatureA == signatureB && p.signatureB == signatureA));
        }

        /// <summary>
        /// Blank text is written to both the hotkey and manager description keys; other text is
        /// written only to the hotkey key. Changed is raised only when the write succeeds.
        /// </summary>
        public bool SetDescription(OverviewHotkeyEntry entry, string text, out string error)
        {
            var target = string.IsNullOrWhiteSpace(text)
                ? new[] { Loc.HotkeyDescriptionKey(entry.Guid, entry.Section, entry.Key),
                          Loc.ManagerHotkeyDescriptionKey(entry.Guid, entry.Section, entry.Key) }
                : new[] { Loc.HotkeyDescriptionKey(entry.Guid, entry.Section, entry.Key) };
            var wrote = Loc.WriteExternalTranslations(target, text, out error);
            if (wrote) Changed?.Invoke();
            return wrote;
        }

        /// <summary>
        /// Checks run in order: the entry is still listed, the file is writable, and the value
        /// converts. Early failures return without a refresh; once assignment is attempted, the
        /// finally block refreshes on both success and failure.
        /// </summary>
        public bool TrySet(OverviewHotkeyEntry entry, object value, out string error)
        {
            error = "";
            if (!CheckEntry(entry, out error)) return false;
            var reason = entry.WriteReason;
            if (reason.Length > 0)
            {
                error = reason;
                return false;
            }
            if (!entry.Adapter.TryConvert(value, out value, out error)) return false;
            try
            {
                entry.Config.BoxedValue = value;
                // When SaveOnConfigSet is on, the assignment above already triggers the save.
                if (!entry.Config.ConfigFile.SaveOnConfigSet) entry.Config.ConfigFile.Save();
                return true;
            }
            catch (Exception exception)
            {
                // Tells apart a value that took effect but could not be saved from a value that
                // was never applied.
                var applied = Equals(entry.Config.BoxedValue, value);
                error = (applied ? Loc.T(
                    "The keybinding is in effect, but the config file could not be saved: ",
                    "快捷键已生效，但配置文件保存失败：",
                    "快捷鍵已生效，但設定檔儲存失敗：")
                    : Loc.T("Could not write the keybinding: ", "快捷键写入失败：", "快捷鍵寫入失敗：")) + exception.Message;
                return false;
            }
            finally
            {
                Refresh();
            }
        }

        public bool RestoreDefault(OverviewHotkeyEntry entry, out string error)
        {
            return TrySet(entry, entry.Config.DefaultValue, out error);
        }

        /// <summary>
        /// Refused when the adapter reports that the mod cannot store an unbound value; otherwise
        /// the adapter's empty value goes through TrySet.
        /// </summary>
        public bool Clear(OverviewHotkeyEntry entry, out string error)
        {
            if (!entry.CanClear)
            {
                error = Loc.T("The original mod does not allow an unbound value, so this binding cannot be cleared.",
                    "原模组不允许保存未绑定值，无法清空。",
                    "原模組不允許儲存未綁定值，無法清空。");
                return false;
            }
            return TrySet(entry, entry.Adapter.EmptyValue, out error);
        }

        // Mutations on an entry that is no longer in the list, or after disposal, are
        // rejected without touching anything.
        private bool CheckEntry(OverviewHotkeyEntry entry, out string error)
        {
            error = "";
            if (_disposed || !_entries.Contains(entry))
            {
                error = Loc.T("The keybinding is no longer available. Refresh the page.",
                    "快捷键已失效，请刷新页面。", "快捷鍵已失效，請重新整理頁面。");
                return false;
            }
            return true;
        }

        /// <summary>
        /// The target must be a different current entry whose binding still overlaps this one. An
        /// already-ignored pair returns true without writing, and changes go to a copy so
        /// SaveIgnored can roll back.
        /// </summary>
        public bool IgnoreConflict(OverviewHotkeyEntry entry, string targetId, out string error)
        {
            if (!CheckEntry(entry, out error)) return false;
            var target = _entries.FirstOrDefault(e => e.Id == targetId && e.Id != entry.Id);
            if (target == null)
            {
                error = Loc.T("The conflict target is no longer available. Refresh the page.",
                    "冲突目标已失效，请刷新页面。", "衝突目標已失效，請重新整理頁面。");
                return false;
            }
            var a = Signature(entry);
            var b = Signature(target);
            if (!OverviewHotkeyAdapter.Overlaps(a, b))
            {
                error = Loc.T("These keybindings no longer conflict. Refresh the page.",
                    "这两个快捷键目前没有冲突，请刷新页面。", "這兩個快捷鍵目前沒有衝突，請重新整理頁面。");
                return false;
            }
            if (IsIgnored(entry.Id, target.Id, a, b)) return true;
            var ignored = State.ignoredHotkeyConflicts.ToList();
            // Ids are stored in ordinal order with their signatures swapped alongside; for entry
            // "b" and target "a", idA becomes "a" and signatureA becomes the target's signature.
            var ordered = string.CompareOrdinal(entry.Id, target.Id) < 0;
            ignored.Add(new OverviewIgnoredHotkeyConflict
            {
                idA = ordered ? entry.Id : target.Id,
                idB = ordered ? target.Id : entry.Id,
                signatureA = ordered ? a : b,
                signatureB = ordered ? b : a
            });
            return SaveIgnored(ignored, out error);
        }

        public bool RestoreIgnoredFor(OverviewHotkeyEntry entry, out string error)
        {
            if (!CheckEntry(entry, out error)) return false;
            // Drops every stored pair that involves this entry, on either side.
            return SaveIgnored(State.ignoredHotkeyConflicts.Where(p => p.idA != entry.Id && p.idB != entry.Id).ToList(), out error);
        }

        public bool ClearIgnored(out string error)
        {
            error = "";
            if (_disposed)
            {
                error = Loc.T("The keybindings page has closed. Open it again.",
                    "快捷键页面已关闭，请重新打开。", "快捷鍵頁面已關閉，請重新開啟。");
                return false;
            }
            return SaveIgnored(new List<OverviewIgnoredHotkeyConflict>(), out error);
        }

        /// <summary>
        /// Refresh runs on both paths, so IgnoredCount always reflects whichever list is left in
        /// place.
        /// </summary>
        private bool SaveIgnored(List<OverviewIgnoredHotkeyConflict> replacement, out string error)
        {
            // A failed write must not leave the in-memory list ahead of the disk state
            var previous = State.ignoredHotkeyConflicts;
            error = "";
            try
            {
                State.ignoredHotkeyConflicts = replacement;
                HotkeyPageState.Save();
                Refresh();
                return true;
            }
            catch (Exception exception)
            {
                State.ignoredHotkeyConflicts = previous;
                error = exception.Message;
                Refresh();
                return false;
            }
        }

        private void Unsubscribe()
        {
            foreach (var file in _subscribedFiles)
                file.SettingChanged -= OnSettingChanged;
            _subscribedFiles.Clear();
        }

        /// <summary>
        /// Safe to call more than once. Clearing Changed drops all listeners, and afterwards
        /// CheckEntry rejects every mutation.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            Unsubscribe();
            _entries.Clear();
            Changed = null;
        }
    }
}
