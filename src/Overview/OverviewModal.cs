/*
 * Provides two sets of pieces: small Unity components that lay out and wire up rows, swatches and
 * grids in a group editor, and an adapter that decides whether a BepInEx config entry holds a key
 * binding. The layout components recompute sizes whenever they are enabled or resized, and the
 * grid also recomputes when its children change. The adapter is built through its factory and
 * carries the entry's shape: an enum or shortcut type, an input-path string, or a string
 * restricted to named keys. Every value then flows through the same chain: it is captured from a
 * live control, checked and converted against the entry, turned into a text signature for clash
 * detection, and labelled for display.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using PEAKLib.ModConfig;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UI;

namespace ModConfigEnhance.Overview;

/// <summary>Fixed aligned columns.</summary>
internal sealed class OverviewGroupEditorMemberColumns : MonoBehaviour
{
	/// <summary>
	/// Cells are placed left to right in array order, and only as many as there are shares get a
	/// width.
	/// </summary>
	internal RectTransform[] Cells = Array.Empty<RectTransform>();
	/// <summary>
	/// The shares sum to 1, so the whole available width is split among the four cells.
	/// </summary>
	private static readonly float[] Shares = [.30f, .15f, .18f, .37f];
	private void OnEnable() => Refresh();
	private void OnRectTransformDimensionsChange() => Refresh();
	internal void Refresh()
	{
		RectTransform rect = (RectTransform)transform;
		// Subtracts the 42 left inset plus 8 and 30 more; the 30 equals the three 10-unit gaps
		// added between four cells. For example, a width of 500 leaves 420, giving cells of 126,
		// 63, 75.6 and 155.4.
		float available = Math.Max(0f, rect.rect.width - 42f - 8f - 30f);
		float x = 42f;
		for (int i = 0; i < Cells.Length && i < Shares.Length; i++)
		{
			float cellWidth = available * Shares[i];
			RectTransform cell = Cells[i];
			// With a top-left anchor and pivot, a y of -3 puts the cell 3 units below the row's
			// top edge.
			cell.anchorMin = cell.anchorMax = cell.pivot = new Vector2(0f, 1f);
			TextMeshProUGUI text = cell.GetComponent<TextMeshProUGUI>();
			if (text != null)
				OverviewUi.PlaceClipped(text, x, 3f, cellWidth, Math.Max(0f, rect.rect.height - 6f));
			else
			{
				cell.anchoredPosition = new Vector2(x, -3f);
				cell.sizeDelta = new Vector2(cellWidth, Math.Max(0f, rect.rect.height - 6f));
			}
			x += cellWidth + 10f;
		}
	}
}

internal sealed class OverviewGroupEditorGrid : MonoBehaviour
{
	internal GridLayoutGroup Grid;
	internal LayoutElement Layout;
	/// <summary>
	/// Keeps Refresh from running inside itself while it is changing layout values that can raise
	/// further size callbacks.
	/// </summary>
	private bool _refreshing;
	private void OnEnable() => Refresh();
	private void OnRectTransformDimensionsChange() => Refresh();
	private void OnTransformChildrenChanged() => Refresh();
	internal void Refresh()
	{
		if (_refreshing || Grid == null || Layout == null)
			return;
		_refreshing = true;
		try
		{
			float available = ((RectTransform)transform).rect.width;
			// Counts how many cells fit in one row. With a width of 500, cells of 150 and spacing
			// of 10, (500+10)/160 is 3.19, so there are 3 columns; a width narrower than one cell
			// still yields one column.
			int columns = Math.Max(1, (int)((Math.Max(available, Grid.cellSize.x) + Grid.spacing.x) / (Grid.cellSize.x + Grid.spacing.x)));
			int active = 0;
			// Only active children take a grid slot, so hidden members do not add height.
			foreach (Transform child in transform)
				if (child.gameObject.activeSelf) active++;
			// Rounds up: 7 active children in 3 columns need 3 rows.
			int rows = (active + columns - 1) / columns;
			// Spacing comes only between rows, so 3 rows of height 40 with spacing 5 give 130.
			float height = rows == 0 ? 0f : rows * Grid.cellSize.y + (rows - 1) * Grid.spacing.y;
			Grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
			Grid.constraintCount = columns;
			// Pins min and preferred height to the computed value so the parent layout reserves
			// exactly the grid's height.
			Layout.minHeight = Layout.preferredHeight = height;
			Layout.flexibleHeight = 0f;
		}
		finally { _refreshing = false; }
	}
}
internal sealed class OverviewGroupEditorMemberClick : MonoBehaviour, IPointerClickHandler
{
	/// <summary>
	/// Called only for left-button clicks; other buttons are ignored.
	/// </summary>
	internal Action Click;
	public void OnPointerClick(PointerEventData eventData)
	{
		if (eventData.button == PointerEventData.InputButton.Left)
			Click?.Invoke();
	}
}
internal sealed class OverviewGroupEditorSwatchHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
	/// <summary>
	/// The remove control is shown while the pointer is over the swatch and hidden when it leaves.
	/// </summary>
	internal GameObject Remove;
	public void OnPointerEnter(PointerEventData eventData) { if (Remove != null) Remove.SetActive(true); }
	public void OnPointerExit(PointerEventData eventData) { if (Remove != null) Remove.SetActive(false); }
}

/// <summary>
/// Wraps one config entry that acts as a hotkey; instances exist only through Create.
/// </summary>
internal sealed class OverviewHotkeyAdapter
{
	internal readonly ConfigEntryBase Config;
	private readonly string[] _choices;
	internal bool IsPath { get; }
	internal bool IsShortcut => Config.SettingType == typeof(KeyboardShortcut);

	private OverviewHotkeyAdapter(ConfigEntryBase config, bool path, string[] choices)
	{
		Config = config;
		IsPath = path;
		_choices = choices;
	}
	/// <summary>
	/// Returns null for entries tagged Hidden and for unsupported types. Enum and shortcut types
	/// are checked first, then strings whose default is an input path, then strings whose
	/// acceptable list holds only named keys.
	/// </summary>
	internal static OverviewHotkeyAdapter Create(ConfigEntryBase config)
	{
		if (config.Description?.Tags?.Any(t => t is string s && s.Equals("Hidden", StringComparison.OrdinalIgnoreCase)) == true)
			return null;
		Type type = config.SettingType;
		if (type == typeof(KeyCode) || type == typeof(Key) || type == typeof(GamepadButton) || type == typeof(KeyboardShortcut))
			return new OverviewHotkeyAdapter(config, false, null);
		if (type != typeof(string))
			return null;
		string device, control;
		// Path mode depends only on the default value, so a string entry whose default is a path
		// such as "<Keyboard>/space" takes paths from then on.
		if (TryPath(Convert.ToString(config.DefaultValue) ?? "", out device, out control))
			return new OverviewHotkeyAdapter(config, true, null);
		// TryNamedKey accepts "None" and blanks, so a list containing "None" still qualifies.
		if (config.Description?.AcceptableValues is AcceptableValueList<string> list
			&& list.AcceptableValues.Length > 0
			&& list.AcceptableValues.All(v => TryNamedKey(v, out _, out _)))
			return new OverviewHotkeyAdapter(config, false, list.AcceptableValues);
		return null;
	}
	/// <summary>
	/// Runs the empty value through the normal checks, so clearing is refused when the entry's
	/// acceptable values exclude it.
	/// </summary>
	internal bool CanClear => TryConvert(EmptyValue, out _, out _);
	internal object EmptyValue => IsShortcut ? new KeyboardShortcut(KeyCode.None) : Config.SettingType == typeof(KeyCode) ? KeyCode.None : Config.SettingType == typeof(Key) ? Key.None : Config.SettingType == typeof(GamepadButton) ? "None" : IsPath ? "" : _choices?.FirstOrDefault(IsNone) ?? "None";
	internal static bool IsNone(string value) => string.IsNullOrWhiteSpace(value) || value.Equals("None", StringComparison.OrdinalIgnoreCase);
	/// <summary>
	/// Two signatures clash when device and main key match and one's modifiers are all among the
	/// other's: F fires along with Ctrl+F, while Ctrl+F and Shift+F stay apart. Empty never clashes.
	/// </summary>
	internal static bool Overlaps(string a, string b)
	{
		// Signatures have the form device:key:modifiers. "keyboard:f:" and "keyboard:f:leftctrl"
		// overlap because the first has no modifiers that the second lacks, whereas "leftctrl" and
		// "leftshift" versions of the same key do not.
		if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
		string[] x = a.Split(':'), y = b.Split(':');
		if (x.Length != 3 || y.Length != 3) return a == b;
		if (x[0] != y[0] || x[1] != y[1]) return false;
		string[] mx = x[2].Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries), my = y[2].Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries);
		return !mx.Except(my).Any() || !my.Except(mx).Any();
	}
	internal bool TryConvert(object value, out object converted, out string error)
	{
		// The input is returned unchanged unless a later step replaces it; any thrown message
		// becomes the error and the method returns false.
		converted = value;
		error = "";
		try
		{
			Type type = Config.SettingType;
			if (type == typeof(string))
			{
				if (!(value is string raw)) throw new ArgumentException(Loc.T("This setting only accepts its original string format.", "该配置项只接受原有字符串格式。", "該設定項只接受原有的字串格式。"));
				string device, control;
				if (IsPath && !IsNone(raw) && !TryPath(raw, out device, out control)) throw new ArgumentException(Loc.T("Unrecognized input path.", "无法识别这个输入路径。", "無法識別這個輸入路徑。"));
				if (_choices != null)
				{
					// Matching ignores case but returns the list's own spelling, so the saved text
					// keeps the mod's casing.
					string match = _choices.FirstOrDefault(c => c.Equals(raw, StringComparison.OrdinalIgnoreCase));
					if (match == null) throw new ArgumentException(Loc.T("This key is not allowed by the original mod.", "这个键不在原模组允许的按键清单中。", "這個鍵不在原模組允許的按鍵清單中。"));
					converted = match;
				}
			}
			else if (!type.IsInstanceOfType(value))
			{
				if (!(value is string text)) throw new ArgumentException(Loc.T("This setting cannot save this key type or key combination.", "该配置项不能保存这种按键类型或组合键。", "該設定項無法儲存這種按鍵類型或組合鍵。"));
				// Text given for a non-string type is parsed with the TOML converter for that
				// type.
				converted = TomlTypeConverter.ConvertToValue(text, type);
			}
			// Rejects enum values that parse but have no named member, such as a numeric string
			// outside the enum.
			if (type.IsEnum && !Enum.IsDefined(type, converted)) throw new ArgumentException(Loc.T("The original mod does not support this key.", "原模组不支持这个按键。", "原模組不支援這個按鍵。"));
			if (Config.Description?.AcceptableValues is { } acceptable && !acceptable.IsValid(converted))
				throw new ArgumentException(Loc.T("The original mod does not allow this key to be saved.", "原模组不允许保存这个按键。", "原模組不允許保存這個按鍵。"));
			return true;
		}
		catch (Exception ex) { error = ex.Message; return false; }
	}
	internal string Serialize(object value) => TomlTypeConverter.ConvertToString(value, Config.SettingType);
	internal object Deserialize(string value) => TomlTypeConverter.ConvertToValue(value, Config.SettingType);
	internal string Label(object value)
	{
		// An empty signature means unbound, so the label shows the localized "None".
		if (Signature(value).Length == 0) return Loc.T("None", "未绑定", "未綁定");
		string device, control;
		return IsPath && TryPath(Convert.ToString(value) ?? "", out device, out control)
			? device + " / " + KeyChips.LocalName(control)
			: KeyChips.LocalizeKeys(Convert.ToString(value) ?? "");
	}
	/// <summary>
	/// Builds a device-tagged, lowercase form that can be compared across entry types. A shortcut F
	/// with LeftShift and LeftControl becomes "keyboard:f:leftctrl+leftshift", because modifiers
	/// are deduplicated and sorted so their order does not matter.
	/// </summary>
	internal string Signature(object value)
	{
		if (value is KeyboardShortcut shortcut)
		{
			if (shortcut.MainKey == KeyCode.None) return "";
			string main = Canonical(shortcut.MainKey.ToString());
			string device = main.StartsWith("mouse") ? "mouse" : main.StartsWith("joystick") ? "gamepad-legacy" : "keyboard";
			return device + ":" + main + ":" + string.Join("+", shortcut.Modifiers.Select(k => Canonical(k.ToString())).Distinct().OrderBy(s => s, StringComparer.Ordinal));
		}
		string raw = Convert.ToString(value) ?? "";
		if (IsNone(raw)) return "";
		if (IsPath)
		{
			string device, control;
			// An unparseable path still yields a three-part signature, so it clashes only with
			// identical text.
			if (!TryPath(raw, out device, out control)) return "unknown:" + raw + ":";
			return device.ToLowerInvariant() + ":" + Canonical(control) + ":";
		}
		if (Config.SettingType == typeof(GamepadButton)) return "gamepad:" + GamepadToken(raw) + ":";
		string namedDevice, namedKey;
		if (Config.SettingType == typeof(string) && TryNamedKey(raw, out namedDevice, out namedKey)) return namedDevice + ":" + namedKey + ":";
		string key = Canonical(raw);
		return (key.StartsWith("mouse") ? "mouse" : key.StartsWith("joystick") ? "gamepad-legacy" : "keyboard") + ":" + key + ":";
	}
	/// <summary>
	/// Maps names from KeyCode, Key and GamepadButton to one spelling: Alpha1, Keypad1 and "1"
	/// become digit1, numpad1 and digit1, and LeftControl becomes leftctrl. A plain "A" stays "a"
	/// because the guard needs the original to be longer than one character.
	/// </summary>
	internal static string Canonical(string key)
	{
		string k = key.ToLowerInvariant().Replace(" ", "");
		if (k.StartsWith("alpha")) k = "digit" + k[5..];
		if (k.StartsWith("keypad")) k = "numpad" + k[6..];
		if (k.Length == 1 && char.IsDigit(k[0])) k = "digit" + k;
		return k switch { "leftcontrol" => "leftctrl", "rightcontrol" => "rightctrl", "leftcommand" or "leftwindows" => "leftmeta", "rightcommand" or "rightwindows" => "rightmeta", "return" => "enter", "uparrow" => "uparrow", "downarrow" => "downarrow", "leftarrow" => "leftarrow", "rightarrow" => "rightarrow", "south" or "a" when key.Length > 1 => "buttonsouth", "east" => "buttoneast", "west" => "buttonwest", "north" => "buttonnorth", "dpadup" => "dpad/up", "dpaddown" => "dpad/down", "dpadleft" => "dpad/left", "dpadright" => "dpad/right", "leftbutton" => "mouse0", "rightbutton" => "mouse1", "middlebutton" => "mouse2", "forwardbutton" => "mouse3", "backbutton" => "mouse4", _ => k };
	}
	/// <summary>
	/// Maps the letter face buttons to their position names, so "A" on a gamepad equals "South".
	/// </summary>
	private static string GamepadToken(string key) => key.ToLowerInvariant() switch { "a" => "buttonsouth", "b" => "buttoneast", "x" => "buttonwest", "y" => "buttonnorth", "leftstick" => "leftstickpress", "rightstick" => "rightstickpress", _ => Canonical(key) };
	/// <summary>
	/// Tries KeyCode, then Key, then GamepadButton, and the first parse wins. Blank or "None"
	/// counts as a valid keyboard entry with no key.
	/// </summary>
	internal static bool TryNamedKey(string value, out string device, out string key)
	{
		device = "keyboard";
		key = "";
		if (IsNone(value)) return true;
		if (Enum.TryParse(value, true, out KeyCode keyCode) && Enum.IsDefined(typeof(KeyCode), keyCode)) { key = Canonical(keyCode.ToString()); device = key.StartsWith("mouse") ? "mouse" : key.StartsWith("joystick") ? "gamepad-legacy" : "keyboard"; return true; }
		if (Enum.TryParse(value, true, out Key newKey) && Enum.IsDefined(typeof(Key), newKey)) { key = Canonical(newKey.ToString()); return true; }
		if (Enum.TryParse(value, true, out GamepadButton button) && Enum.IsDefined(typeof(GamepadButton), button)) { key = GamepadToken(button.ToString()); device = "gamepad"; return true; }
		return false;
	}
	internal static bool TryPath(string path, out string device, out string control)
	{
		device = "";
		control = "";
		// Accepts both "<Keyboard>/space" and "/Keyboard/space" and rewrites either into the
		// angle-bracket form before validating it.
		Match match = Regex.Match(path, "^(?:<(?<d>[A-Za-z0-9_-]+)>|/(?<d>[A-Za-z0-9_-]+))/(?<c>[A-Za-z0-9/_-]+)$", RegexOptions.IgnoreCase);
		if (!match.Success)
			return false;
		string name = match.Groups["d"].Value;
		control = match.Groups["c"].Value;
		string normalized = $"<{name}>/{control}";
		try
		{
			if (!InputBindingPath.IsValid(normalized))
				return false;
			// Any exception from validation or device lookup is treated as an unrecognized path.
			device = InputBindingPath.GetDevice(normalized).ToString().ToLowerInvariant();
			return true;
		}
		catch { return false; }
	}
	/// <summary>
	/// Turns a captured control into a value of the entry's own type, or returns null when that
	/// type cannot express the control.
	/// </summary>
	internal object FromControl(InputControl control, IEnumerable<KeyCode> modifiers)
	{
		// Takes the control path relative to its device. With device path "/Keyboard" and control
		// path "/Keyboard/space", it yields "<Keyboard>/space".
		if (IsPath) return $"<{(control.device is Keyboard ? "Keyboard" : control.device is Mouse ? "Mouse" : control.device is Gamepad ? "Gamepad" : control.device.layout)}>/{control.path[(control.device.path.Length + 1)..]}";
		string name = control.name;
		if (Config.SettingType == typeof(Key) && control is KeyControl keyControl) return keyControl.keyCode;
		if (Config.SettingType == typeof(GamepadButton) && control.device is Gamepad)
		{
			string mapped = name switch { "buttonSouth" => "South", "buttonEast" => "East", "buttonWest" => "West", "buttonNorth" => "North", "leftStickPress" => "LeftStick", "rightStickPress" => "RightStick", _ => name };
			// A d-pad child such as "up" becomes "Dpadup", which case-insensitive parsing resolves
			// to DpadUp.
			string dpad = control.parent?.name == "dpad" ? "Dpad" + name : mapped;
			return Enum.TryParse(dpad, true, out GamepadButton dpadButton) && Enum.IsDefined(typeof(GamepadButton), dpadButton) ? dpadButton : null;
		}
		// Returns the first allowed entry whose normalized device and key match the control, or
		// null if none does.
		if (_choices != null) return _choices.FirstOrDefault(c => TryNamedKey(c, out string device, out string key) && device == (control.device is Keyboard ? "keyboard" : control.device is Mouse ? "mouse" : "gamepad") && key == Canonical(control.parent?.name == "dpad" ? "dpad" + name : name));

		// The remaining conversion targets legacy KeyCode names, and gamepad controls have no
		// mapping there.
		if (control.device is Mouse) name = Canonical(name);
		else if (control.device is Gamepad) return null;
		// Rewrites Input System names into KeyCode names: digit1 becomes Alpha1, numpad5 becomes
		// Keypad5, and enter becomes Return.
		if (name.StartsWith("digit", StringComparison.OrdinalIgnoreCase)) name = "Alpha" + name[5..];
		if (name.Length == 1 && char.IsDigit(name[0])) name = "Alpha" + name;
		if (name.StartsWith("numpad", StringComparison.OrdinalIgnoreCase)) name = "Keypad" + name[6..];
		name = name switch { "enter" => "Return", "leftCtrl" => "LeftControl", "rightCtrl" => "RightControl", "leftMeta" => "LeftCommand", "rightMeta" => "RightCommand", _ => name };
		if (!Enum.TryParse(name, true, out KeyCode legacyKey) || !Enum.IsDefined(typeof(KeyCode), legacyKey)) return null;
		// Removes the main key from the held modifiers, so pressing LeftControl alone does not
		// record it as its own modifier.
		return IsShortcut ? new KeyboardShortcut(legacyKey, modifiers.Where(m => m != legacyKey).ToArray()) : (object)legacyKey;
	}
}
