/*
 * Builds the overview screen's interface out of Unity objects at runtime. Primitive builders
 * (Rect, Panel, Text, Button, Input, Check) create children anchored at the parent's top-left
 * corner, with y growing downward. The dialog builders combine them into modals, confirmations and
 * dropdowns. Modal state lives in static fields: _modal is the tracked modal or dropdown under
 * ModalParent, and _confirmation is a discard prompt layered above it, with its own saved
 * selection and suspended canvas group. Opening a modal first calls CloseModal, so only one is
 * tracked at a time, and nothing opens while ModalParent is null. Back presses go through
 * TryCloseTopModal, which dismisses the topmost layer and asks before discarding edited fields.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using PEAKLib.UI;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ModConfigEnhance.Overview
{
	/// <summary>
	/// Holds no instance state; every builder and dialog shares the static modal fields below, so
	/// calls from different screens affect the same modal layer.
	/// </summary>
	internal static class OverviewUi
	{
		/// <summary>
		/// Opens a compact dropdown at a screen position, such as a pointer click, by placing a 1×1
		/// anchor rect at that point under ModalParent. A PointerMenuAnchorLifetime on the dropdown
		/// is given the anchor's object. When no dropdown is built, the anchor is destroyed at once
		/// so no empty rect is left behind.
		/// </summary>
		internal static void PointerDropdown(Vector2 position, Camera camera, string title,
			UiMenuEntry[] entries)
		{
			if (ModalParent is not RectTransform parent) return;
			var anchor = Rect("PointerMenuAnchor", parent);
			RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, position, camera, out var local);
			// The converted point is relative to the parent's pivot with y pointing up, while
			// Place takes offsets from the top-left corner with y pointing down. For a rect
			// spanning (-960,-540) to (960,540), local (100,200) becomes x 1060 and y 340.
			Place(anchor, local.x - parent.rect.xMin, parent.rect.yMax - local.y, 1, 1);
			var dropdown = CompactDropdown(anchor, title, entries);
			if (dropdown == null) { UnityEngine.Object.Destroy(anchor.gameObject); return; }
			dropdown.gameObject.AddComponent<PointerMenuAnchorLifetime>().Anchor = anchor.gameObject;
		}

		/// <summary>
		/// Splits a flat entry list into sections. Each Header entry closes the rows gathered so
		/// far into a group, then becomes the title for the rows after it, and the first section
		/// uses the passed title. Example: [A, Header X, B, C] gives (title: A) and (X: B, C).
		/// </summary>
		internal static RectTransform CompactDropdown(RectTransform anchor, string title,
			IReadOnlyList<UiMenuEntry> entries, RectTransform owner = null)
		{
			var groups = new List<SourceToolGroup>();
			var rows = new List<SourceToolOption>();
			var sectionTitle = title;
			void Flush()
			{
				// A header followed by no rows, or a list that starts with a header, yields no
				// empty group because empty row lists are skipped.
				if (rows.Count == 0) return;
				groups.Add(new SourceToolGroup(sectionTitle, Ivory, rows.ToArray()));
				rows.Clear();
			}
			foreach (var entry in entries)
			{
				if (entry.Header) { Flush(); sectionTitle = entry.Label; continue; }
				// The hint is the label alone, or the label with the disabled reason on a second
				// line when a reason is set.
				rows.Add(new SourceToolOption
				{
					Entry = entry,
					Hint = () => entry.DisabledReason.Length > 0
						? entry.Label + "\n" + entry.DisabledReason : entry.Label
				});
			}
			Flush();
			// The hint binder passed here does nothing, so the hints stay on the options without
			// being attached to any control.
			return SourceToolsDropdown(anchor, groups, (_, _) => { }, owner);
		}

		/// <summary>
		/// Colors read through ModConfigLook.Surface are recomputed on every access, so they follow
		/// the current look. Blue and Green are fixed once, when the class is initialized.
		/// </summary>
		internal static Color Ivory => ModConfigLook.Surface(new Color(0.94f, 0.91f, 0.81f));
		internal static Color Muted => ModConfigLook.Surface(new Color(0.70f, 0.70f, 0.64f));
		internal static readonly Color Blue = new Color(0.40f, 0.72f, 0.82f);
		internal static readonly Color Green = new Color(0.50f, 0.77f, 0.49f);
		internal static Color Brown => ModConfigLook.Surface(new Color(0.16f, 0.13f, 0.10f, 0.96f));
		internal static Color Gold => ModConfigLook.Surface(new Color(0.70f, 0.60f, 0.37f));
		/// <summary>
		/// Sixteen swatch colors offered for '#' color fields in AskValidated; the array length
		/// also sets how many swatch rows are laid out and reserved.
		/// </summary>
		internal static readonly string[] Palette = [
			"#EEE8CE", "#7CC7E6", "#69B87B", "#DDC374", "#DEA775", "#C77772", "#B091C5", "#82B5AC",
			"#A5BE78", "#C6A793", "#A4AEC3", "#BB91AA", "#E0B29B", "#8399B8", "#B5B2A1", "#A1C2CA"];

		/// <summary>
		/// The one tracked modal root, or a dropdown that no popover owns. CloseModal destroys it
		/// and clears it.
		/// </summary>
		private static GameObject _modal;
		/// <summary>
		/// Change check for the open AskValidated form; null means the modal closes without asking.
		/// </summary>
		private static Func<bool> _isModalDirty;
		/// <summary>
		/// Root of the discard prompt, which sits above _modal and is dismissed before it.
		/// </summary>
		private static GameObject _confirmation;
		/// <summary>
		/// Callback run when the user returns to editing from the discard prompt; cleared whenever
		/// the prompt closes.
		/// </summary>
		private static Action _continueEditing;
		/// <summary>
		/// Selection captured when the discard prompt opened, restored only when editing continues.
		/// </summary>
		private static GameObject _previousSelection;
		/// <summary>
		/// Canvas group made non-interactive while the discard prompt is up; _wasModalInteractable
		/// keeps its earlier state for restoring.
		/// </summary>
		private static CanvasGroup _suspendedModal;
		private static bool _wasModalInteractable;
		/// <summary>
		/// First button label ever built; Text copies its Shadow settings onto new labels that use
		/// the same font.
		/// </summary>
		private static TextMeshProUGUI _referenceText;
		/// <summary>
		/// Replaces the default back-press handling for the current modal. CloseModal clears it,
		/// including the close that opening another modal performs.
		/// </summary>
		private static Action _modalCloseHandler;
		/// <summary>
		/// Object to reselect for gamepad users when the current modal closes.
		/// </summary>
		private static GameObject _modalOpener;
		/// <summary>
		/// Parent for every modal, confirmation and unowned dropdown. The dialog builders cast it
		/// to RectTransform to size against the screen.
		/// </summary>
		internal static Transform ModalParent = null;

		/// <summary>
		/// Call this after the modal is created, because creating a modal runs CloseModal, which
		/// clears the handler.
		/// </summary>
		internal static void SetModalCloseHandler(Action handler) => _modalCloseHandler = handler;

		private static string _caret;
		private static TMP_FontAsset _glyphFont;
		/// <summary>
		/// The first of three caret glyphs that the current main font can draw, with the plain
		/// letter as the last resort.
		/// </summary>
		internal static string Caret => Glyph(ref _caret, "▾", "▼", "v");

		/// <summary>
		/// The cached choice is reused until the main font changes. Without a font the first
		/// candidate is taken. Example: a font lacking the first glyph but having the second
		/// returns the second; lacking both returns the last.
		/// </summary>
		private static string Glyph(ref string cached, params string[] candidates)
		{
			var font = FontFallbackSwapper.instance != null
				? FontFallbackSwapper.instance.mainBaseFont : null;
			if (cached != null && font == _glyphFont) return cached;
			_glyphFont = font;
			// Seeds the result with the last candidate so a font that has none of them still
			// yields a value.
			cached = candidates[^1];
			foreach (var candidate in candidates)
				if (font == null || font.HasCharacters(candidate, out uint[] _, true, true)) { cached = candidate; break; }
			return cached;
		}

		internal static bool HasModal => _modal != null || _confirmation != null;
		/// <summary>
		/// The discard prompt outranks the modal because it is drawn above it.
		/// </summary>
		internal static GameObject TopLayer => _confirmation != null ? _confirmation : _modal;

		/// <summary>
		/// With a gamepad the field is only marked and selected. ActivateInputField, which starts
		/// text editing, is called only for other input.
		/// </summary>
		internal static void FocusInput(TMP_InputField field)
		{
			GamepadSupport.MarkSelectable(field.gameObject);
			EventSystem.current?.SetSelectedGameObject(field.gameObject);
			if (!GamepadSupport.IsGamepad) field.ActivateInputField();
		}

		/// <summary>
		/// Every new rect anchors and pivots at the parent's top-left corner, so Place coordinates
		/// are offsets from that corner.
		/// </summary>
		internal static RectTransform Rect(string name, Transform parent)
		{
			var gameObject = new GameObject(name, typeof(RectTransform));
			gameObject.transform.SetParent(parent, false);
			var rect = (RectTransform)gameObject.transform;
			rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0, 1);

			// Direct children of the modal or confirmation root get a navigation boundary. For
			// other parents, the parent's navigation is invalidated so it is rebuilt with the new
			// child.
			if (parent.gameObject == _modal || parent.gameObject == _confirmation)
				PublicationNavigation.AttachBoundary(rect);
			else PublicationNavigation.Invalidate(parent);
			return rect;
		}

		/// <summary>
		/// A rect with a paper-styled Image of the given color and an OverviewPaperPanel marker.
		/// </summary>
		internal static RectTransform Panel(string name, Transform parent, Color color)
		{
			var rect = Rect(name, parent);
			var image = rect.gameObject.AddComponent<Image>();
			image.color = color;
			ModConfigPaperStyle.Apply(image);
			rect.gameObject.AddComponent<OverviewPaperPanel>();
			return rect;
		}

		/// <summary>
		/// A flat image with no sprite that takes no raycasts, so clicks pass through to whatever
		/// lies behind it.
		/// </summary>
		internal static RectTransform Rail(string name, Transform parent, Color color)
		{
			var rect = Rect(name, parent);
			var image = rect.gameObject.AddComponent<Image>();
			image.sprite = null;
			image.type = Image.Type.Simple;
			image.color = color;
			image.raycastTarget = false;
			return rect;
		}

		/// <summary>
		/// Stretches the rect over its parent with the same inset on all four sides; padding 6
		/// leaves a 6-unit margin on each edge.
		/// </summary>
		internal static void Fill(RectTransform rect, float padding = 0)
		{
			rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
			rect.offsetMin = new Vector2(padding, padding); rect.offsetMax = new Vector2(-padding, -padding);
		}

		/// <summary>
		/// Resets anchors and pivot to top-left, undoing any earlier Fill. Positive y moves the
		/// rect down, which is why it is negated.
		/// </summary>
		internal static void Place(RectTransform rect, float x, float y, float width, float height)
		{
			rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0, 1);
			rect.anchoredPosition = new Vector2(x, -y); rect.sizeDelta = new Vector2(width, height);
		}

		/// <summary>
		/// Keeps one line of text from being cut vertically. The box gets at least the measured
		/// height plus 4, and any extra height is split above and below so the text stays centred
		/// on the requested band. Example: height 32 with a measured 40 gives a 40-tall box raised
		/// by 4.
		/// </summary>
		internal static void PlaceClipped(TextMeshProUGUI text, float x, float y, float width, float height)
		{
			text.overflowMode = TextOverflowModes.Ellipsis;
			// An empty label is measured with a fixed one-character string, so its height is that
			// of one line rather than zero.
			var measured = Mathf.Ceil(text.GetPreferredValues(text.text.Length > 0 ? text.text : "国").y) + 4;
			var clipped = Mathf.Max(height, measured);
			Place(text.rectTransform, x, y - (clipped - height) / 2, width, clipped);
		}

		/// <summary>
		/// Creates a label through MenuAPI and restyles it: no wrapping, no rich text, Ivory,
		/// top-left aligned, and in the main fallback font when one exists.
		/// </summary>
		internal static TextMeshProUGUI Text(Transform parent, string content, float size = 24)
		{
			var text = MenuAPI.CreateText(content, "MCE_Text").ParentTo(parent).TextMesh;
			ApplyStyle(text);
			// Copies the reference button label's shadow only when both labels use the same font.
			if (_referenceText != null && _referenceText.font == text.font)
			{
				var drawn = _referenceText.GetComponent<Shadow>();
				if (drawn != null)
				{
					var shadow = text.gameObject.AddComponent<Shadow>();
					shadow.effectColor = drawn.effectColor;
					shadow.effectDistance = drawn.effectDistance;
					shadow.useGraphicAlpha = drawn.useGraphicAlpha;
				}
			}
			MceRegularFont.ApplyDefault(text);
			MceTextWeight.Apply(text);
			return text;

			// Runs before the shadow copy so the font comparison sees the font this label will
			// actually use.
			void ApplyStyle(TextMeshProUGUI text)
			{
				text.enableAutoSizing = false; text.fontSize = size;
				// Rich text and control characters are off so names containing tags or escapes are
				// shown literally.
				text.color = Ivory; text.richText = false; text.parseCtrlCharacters = false;
				text.alignment = TextAlignmentOptions.TopLeft;
				text.textWrappingMode = TextWrappingModes.NoWrap;
				text.overflowMode = TextOverflowModes.Overflow; text.raycastTarget = false;
				if (FontFallbackSwapper.instance != null && FontFallbackSwapper.instance.mainBaseFont != null)
					text.font = FontFallbackSwapper.instance.mainBaseFont;
			}
		}

		/// <summary>
		/// Switches a name label to rich text in the regular weight with its shadows disabled. It
		/// then sizes the label to its preferred width plus 8, capped at maximumWidth; for example,
		/// preferred 150 with a cap of 120 gives 120.
		/// </summary>
		internal static void ReadableName(TextMeshProUGUI text, float maximumWidth)
		{
			text.richText = true; text.fontStyle = FontStyles.Normal; text.fontWeight = FontWeight.Regular;
			foreach (var shadow in text.GetComponents<Shadow>()) shadow.enabled = false;
			MceTextWeight.Apply(text);
			text.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,
				Mathf.Min(maximumWidth, text.GetPreferredValues(text.text).x + 8));
		}

		/// <summary>
		/// Builds a PEAKLib menu button and strips prefab behaviour so that only the given action
		/// runs, wrapped in Run. The button is placed at top-left with the given size, and its
		/// label is restyled to match.
		/// </summary>
		internal static Button Button(Transform parent, string label, Action action,
			float width = 120, float height = 36, UiActionRole role = UiActionRole.Neutral)
		{
			var peak = MenuAPI.CreateMenuButton(label).ParentTo(parent)
				.SetColor(ModConfigLook.Surface(new Color(0.29f, 0.23f, 0.16f)), true);	// every MCE button
			var button = peak.Button;
			// A prefab navigation mode of None would make the button unreachable by gamepad, so it
			// becomes Automatic.
			if (button.navigation.mode == Navigation.Mode.None)
				button.navigation = new Navigation { mode = Navigation.Mode.Automatic };
			UiActionStyle.Set(button, role, false);
			ModConfigPaperStyle.ApplyWobble(peak.Panel);
			// Replacing the event drops every listener the prefab carried, leaving only this
			// action.
			button.onClick = new Button.ButtonClickedEvent();
			button.onClick.AddListener(() => Run(action));
			foreach (var localized in peak.GetComponentsInChildren<LocalizedText>(true))
				UnityEngine.Object.Destroy(localized);
			// Only one-shot effects whose object name contains "Appear", in any case, are stopped,
			// disabled and destroyed; other sound effects stay.
			foreach (var effect in peak.GetComponentsInChildren<SFX_PlayOneShot>(true))
				if (effect.gameObject.name.IndexOf("Appear", StringComparison.OrdinalIgnoreCase) >= 0)
				{
					effect.StopAllCoroutines();
					effect.enabled = false;
					UnityEngine.Object.Destroy(effect);
				}
			Place(peak.RectTransform, 0, 0, width, height);
			OverviewButtonLayout.CenterPivot(peak.RectTransform);
			ModConfigSidebarWidgets.FitBorders(peak);
			peak.gameObject.AddComponent<OverviewButtonLayout>().Peak = peak;

			// The first labelled button becomes the shadow reference for Text. The font size is
			// 42% of the height, capped at 30: height 36 gives about 15.1, and height 80 gives 30.
			if (peak.Text is TextMeshProUGUI text)
			{
				if (_referenceText == null) _referenceText = text;
				text.fontSize = Math.Min(30, height * .42f); text.enableAutoSizing = false;
				text.textWrappingMode = TextWrappingModes.NoWrap;
				text.overflowMode = TextOverflowModes.Overflow;
				text.color = Ivory; text.alignment = TextAlignmentOptions.Midline;
				text.raycastTarget = false; Fill(text.rectTransform);
				text.transform.localRotation = Quaternion.identity;
				text.transform.localScale = Vector3.one; text.margin = new Vector4(5, 0, 5, 0);
				text.fontStyle = FontStyles.Normal;
				MceRegularFont.ApplyDefault(text);
				MceTextWeight.Apply(text);
				text.text = label;
				text.alpha = 1;
			}
			AnimatorRestGate.Attach(button);
			GamepadSupport.MarkSelectable(button.gameObject);
			PublicationNavigation.Invalidate(parent);
			return button;
		}

		/// <summary>
		/// An empty-label button with its text and borders hidden and its Glow destroyed. The icon
		/// is drawn by an OverviewIconGraphic of the given kind in a child inset 6 units on each
		/// side.
		/// </summary>
		internal static Button IconButton(Transform parent, string icon, Action action, float width = 32, float height = 32)
		{
			var button = Button(parent, "", action, width, height);
			foreach (var text in button.GetComponentsInChildren<TMP_Text>(true))
				text.gameObject.SetActive(false);
			var peak = button.GetComponent<PEAKLib.UI.Elements.PeakMenuButton>();
			peak.BorderTop.gameObject.SetActive(false);
			peak.BorderBottom.gameObject.SetActive(false);
			var glow = button.transform.Find("Glow");
			if (glow) UnityEngine.Object.Destroy(glow.gameObject);
			Fill(peak.Panel.rectTransform);
			ModConfigPaperStyle.Apply(peak.Panel, 4);
			var halo = Rect("Icon_" + icon, button.transform);
			Fill(halo, 6);
			var graphic = halo.gameObject.AddComponent<OverviewIconGraphic>();
			graphic.Kind = icon;
			graphic.color = Ivory;
			graphic.raycastTarget = false;
			return button;
		}

		/// <summary>
		/// Swaps the vector icon for a sprite Image on the same child object. Without a vector
		/// icon, the Image is reused or added on the button root.
		/// </summary>
		internal static void UseSpriteIcon(Button button, Sprite sprite)
		{
			var vector = button.GetComponentInChildren<OverviewIconGraphic>(true);
			var host = button.transform;
			if (vector != null)
			{
				host = vector.transform;
				// DestroyImmediate removes the vector graphic within this call, before an Image is
				// looked up or added on the same object.
				UnityEngine.Object.DestroyImmediate(vector);
			}
			var image = host.gameObject.GetComponent<Image>();
			if (image == null) image = host.gameObject.AddComponent<Image>();
			image.sprite = sprite;
			image.preserveAspect = true;
			image.raycastTarget = false;
			// The tint follows the current day or night look at the time of the call.
			image.color = ModConfigLook.IsDark
				? ModConfigSidebarWidgets.SelfRowTint.NightSelected
				: ModConfigSidebarWidgets.SelfRowTint.Day;
		}

		/// <summary>
		/// Turns the sidebar checkbox into a Toggle. Its Button is emptied and destroyed at once,
		/// the Toggle drives the box picture through SetSilently, and changed runs inside Run.
		/// </summary>
		internal static Toggle Check(Transform parent, bool value, Action<bool> changed)
		{
			var box = ModConfigSidebarWidgets.MakeCheckBox("MCE_OverviewCheck", parent, Vector2.zero, value);
			var go = box.gameObject;
			var transparentButton = go.GetComponent<Button>();
			transparentButton.onClick = new Button.ButtonClickedEvent();
			UnityEngine.Object.DestroyImmediate(transparentButton);
			var toggle = go.AddComponent<Toggle>();
			toggle.targetGraphic = box.Border; toggle.graphic = null;
			// Set without notification so building the checkbox never fires changed.
			toggle.SetIsOnWithoutNotify(value);
			toggle.onValueChanged.AddListener(v =>
			{
				box.SetSilently(v);
				Run(() => changed(v));
			});
			// SyncCheck later finds this component to redraw the box without raising
			// onValueChanged.
			go.AddComponent<OverviewToggleVisual>().Sync = box.SetSilently;
			GamepadSupport.MarkSelectable(go);
			Place((RectTransform)go.transform, 0, 0, 28, 28);
			return toggle;
		}

		/// <summary>Sets the text of the label on the rect, or of the first one beneath it.</summary>
		internal static void SetText(RectTransform rect, string value)
		{
			// A null rect or a rect with no label leaves everything unchanged.
			var text = rect != null ? rect.GetComponentInChildren<TMP_Text>(true) : null;
			if (text != null) text.text = value;
		}

		internal static void SyncCheck(Toggle toggle, bool value)
		{
			// Updates state and picture without firing listeners, so it can be called from inside
			// another checkbox's change handler.
			toggle.SetIsOnWithoutNotify(value);
			toggle.GetComponent<OverviewToggleVisual>()?.Sync?.Invoke(value);
		}

		/// <summary>
		/// A single- or multi-line text field on a dark paper panel, with a masked viewport, a
		/// styled caret and an optional placeholder.
		/// </summary>
		internal static TMP_InputField Input(Transform parent, string value, bool multiline = false,
			string placeholder = "")
		{
			var root = Panel("MCE_Input", parent, ModConfigLook.Surface(new Color(.11f, .10f, .08f, .98f)));
			// The root stays inactive while the field is assembled, so the field's enable logic
			// runs only after its viewport, text and value are in place.
			root.gameObject.SetActive(false);
			var view = Rect("Viewport", root);
			Fill(view, 6);
			view.gameObject.AddComponent<RectMask2D>();
			// A single line keeps the 6-unit side inset but only 1 unit above and below, giving
			// the text nearly the full height.
			if (!multiline)
			{
				view.offsetMin = new Vector2(6, 1);
				view.offsetMax = new Vector2(-6, -1);
			}
			var text = Text(view, "", 22);
			Fill(text.rectTransform);
			text.overflowMode = TextOverflowModes.Overflow;
			text.margin = Vector4.zero;
			text.alignment = multiline ? TextAlignmentOptions.TopLeft : TextAlignmentOptions.MidlineLeft;
			text.textWrappingMode = multiline ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;

			var field = root.gameObject.AddComponent<TMP_InputField>();
			field.textViewport = view; field.textComponent = text;
			field.onFocusSelectAll = false;	// keep caret where clicked
			field.customCaretColor = true; field.caretColor = Ivory;
			field.caretWidth = 2; field.selectionColor = new Color(.28f, .65f, .86f, .72f);
			field.caretBlinkRate = .8f;
			field.lineType = multiline ? TMP_InputField.LineType.MultiLineNewline : TMP_InputField.LineType.SingleLine;
			field.restoreOriginalTextOnEscape = false;	
			field.richText = false;
			if (!multiline) root.gameObject.AddComponent<InputCaretLayout>();
			if (placeholder.Length > 0) SetPlaceholder(field, placeholder);
			GamepadSupport.MarkSelectable(root.gameObject);
			field.SetTextWithoutNotify(value);
			root.gameObject.SetActive(true);
			return field;
		}

		/// <summary>
		/// Creates a placeholder if the field has none, or retitles an existing one; the focus
		/// helper is added at most once.
		/// </summary>
		internal static void SetPlaceholder(TMP_InputField input, string value)
		{
			if (input.placeholder == null)
			{
				// Inside the clipped viewport with the value's alignment/inset, so an empty input
				// shows its hint exactly where typing then grows.
				var hint = Text(input.textViewport, value, input.textComponent.fontSize);
				Fill(hint.rectTransform);
				hint.alignment = input.textComponent.alignment;
				hint.margin = input.textComponent.margin;
				hint.color = ModConfigLook.Surface(new Color(0.55f, 0.55f, 0.55f, 1));
				input.placeholder = hint;
			}
			else if (input.placeholder is TMP_Text placeholderText) placeholderText.text = value;

			if (input.gameObject.GetComponent<InputPlaceholderFocus>() == null)
				input.gameObject.AddComponent<InputPlaceholderFocus>();
		}

		/// <summary>
		/// Modal form with one row per (label, initial value) field. Boolean values become
		/// checkboxes, and '#' colors get palette swatches. Save runs validate, shows any non-blank
		/// message and otherwise passes every field's text to saved in field order.
		/// </summary>
		internal static void AskValidated(string title, (string, string)[] fields, Func<string[], string> validate,
			Action<string[]> saved, UiActionRole role = UiActionRole.Commit)
		{
			CloseModal();
			if (ModalParent == null) return;
			var shade = Panel("MCE_Modal", ModalParent, ModConfigLook.Surface(new Color(0, 0, 0, .77f)));
			Fill(shade);
			_modal = shade.gameObject;
			shade.SetAsLastSibling();
			var screen = ((RectTransform)ModalParent).rect;
			// With no fields the form is 660 wide, otherwise 820, never wider than the screen
			// minus 60 nor narrower than 380. Example: screen 1000 gives 820; screen 400 gives
			// 380.
			var width = Mathf.Min(fields.Length == 0 ? 660 : 820, Mathf.Max(380, screen.width - 60));
			// Swatch columns fit 35-unit cells in the width less 50, clamped to 1–16. Width 820
			// gives 16 columns in one row; width 380 gives 9 columns in two rows.
			var swatchColumns = Math.Max(1, Math.Min(16, (int)((width - 50) / 35)));
			float contentHeight = 0;
			// Reserves 82 per plain field and, for a color field, 83 plus 35 per swatch row. This
			// is the same advance the field loop uses below, e.g. 118 for one row.
			foreach (var field in fields)
				contentHeight += ColorUtility.TryParseHtmlString(field.Item2, out _) && field.Item2.StartsWith("#")
					? 83 + 35 * ((Palette.Length + swatchColumns - 1) / swatchColumns) : 82;
			var dialog = Panel("Dialog", shade, Brown);
			dialog.anchorMin = dialog.anchorMax = dialog.pivot = new Vector2(.5f, .5f); dialog.anchoredPosition = Vector2.zero;
			var heading = Text(dialog, title, 27);
			heading.textWrappingMode = TextWrappingModes.Normal;
			// The heading wraps to the dialog width, with its height clamped between 40 and 240.
			var headingHeight = Mathf.Min(Mathf.Max(40, Mathf.Ceil(heading.GetPreferredValues(title, width - 40, 0).y) + 4), 240);
			Place(heading.rectTransform, 20, 16, width - 40, headingHeight);
			heading.rectTransform.anchorMax = Vector2.one;
			heading.rectTransform.sizeDelta = new Vector2(-40, headingHeight);
			var headerBottom = 22 + headingHeight;
			// Height is header plus field area, at least 82, plus 120 for the footer, capped at
			// screen height minus 60 but never below 260. With no fields, only the header and
			// footer count.
			dialog.sizeDelta = new Vector2(width, Mathf.Min(headerBottom + (fields.Length == 0 ? 0 : Mathf.Max(contentHeight, 82)) + 120,
				Mathf.Max(260, screen.height - 60)));

			var scrollArea = Rect("Fields", dialog);
			Fill(scrollArea);
			// Leaves 120 at the bottom for the footer and the header height at the top for the
			// scrolling fields.
			scrollArea.offsetMin = new Vector2(20, 120);
			scrollArea.offsetMax = new Vector2(-30, -headerBottom);
			var scroll = scrollArea.gameObject.AddComponent<ScrollRect>();
			scroll.horizontal = false; scroll.movementType = ScrollRect.MovementType.Clamped;
			scroll.scrollSensitivity = 40f;
			var viewport = Rect("Viewport", scrollArea);
			Fill(viewport);
			viewport.gameObject.AddComponent<RectMask2D>();
			var backdrop = viewport.gameObject.AddComponent<Image>(); backdrop.color = Color.clear;
			scroll.viewport = viewport;
			var content = Rect("Content", viewport);
			content.anchorMin = new Vector2(0, 1); content.anchorMax = Vector2.one;
			content.pivot = new Vector2(0, 1); content.sizeDelta = new Vector2(0, Math.Max(fields.Length * 82, 80));
			scroll.content = content;
			var inputs = new List<TMP_InputField>();
			float y = 0;
			for (var index = 0; index < fields.Length; index++)
			{
				var label = Text(content, fields[index].Item1, 18); Place(label.rectTransform, 0, y, 700, 26);
				label.rectTransform.anchorMax = Vector2.one;
				label.rectTransform.sizeDelta = new Vector2(0, 26);
				var input = Input(content, fields[index].Item2);
				input.characterLimit = 16384;
				var row = (RectTransform)input.transform;
				row.anchorMin = new Vector2(0, 1); row.anchorMax = Vector2.one; row.pivot = new Vector2(0, 1);
				row.anchoredPosition = new Vector2(0, -y - 27); row.sizeDelta = new Vector2(0, 42);
				inputs.Add(input);
				// For a value that parses as a boolean, the text field is normalised to lowercase
				// and hidden, and a checkbox in its slot writes "true" or "false" back into it, so
				// saved values still come from the text fields.
				if (bool.TryParse(fields[index].Item2, out var boolean))
				{
					input.SetTextWithoutNotify(boolean ? "true" : "false");
					input.gameObject.SetActive(false);
					var checkRow = Rect("CheckRow", content);
					checkRow.anchorMin = new Vector2(0, 1); checkRow.anchorMax = Vector2.one; checkRow.pivot = new Vector2(0, 1);
					checkRow.sizeDelta = new Vector2(0, 32); checkRow.anchoredPosition = new Vector2(0, -y - 29);
					var check = Check(checkRow, boolean, value => input.SetTextWithoutNotify(value ? "true" : "false"));
					Place((RectTransform)check.transform, 4, 1, 30, 30);
					var detail = Text(checkRow, Loc.T("Checked = allow / on", "勾选表示允许／开启",
						"勾選表示允許／開啟"), 19);
					Fill(detail.rectTransform);
					detail.rectTransform.offsetMin = new Vector2(42, 0);
					detail.alignment = TextAlignmentOptions.MidlineLeft;
				}
				// Requires a leading '#' as well, since ColorUtility also parses named colors. The
				// swatches start 73 below the row top, 35 apart, and clicking one sets the text
				// without notification.
				if (ColorUtility.TryParseHtmlString(fields[index].Item2, out var preview) && fields[index].Item2.StartsWith("#"))
				{
					for (int colorIndex = 0; colorIndex < Palette.Length; colorIndex++)
					{
						var choice = Palette[colorIndex];
						var swatch = IconButton(content, "color", () => input.SetTextWithoutNotify(choice), 28, 28);
						Place((RectTransform)swatch.transform, (colorIndex % swatchColumns) * 35, y + 73 + (colorIndex / swatchColumns) * 35, 28, 28);
						if (ColorUtility.TryParseHtmlString(choice, out var exact))
							swatch.GetComponentInChildren<OverviewIconGraphic>().color = exact;
					}
					y += 83 + 35 * ((Palette.Length + swatchColumns - 1) / swatchColumns);
				}
				else y += 82;
			}
			content.sizeDelta = new Vector2(0, Math.Max(y, 80));

			// The snapshot is taken after boolean normalisation, so rewriting "True" as "true"
			// does not count as an unsaved edit.
			var initialValues = inputs.ConvertAll(input => input.text).ToArray();
			// The form is dirty when any field's text differs from its snapshot, compared
			// ordinally.
			_isModalDirty = () =>
			{
				for (int index = 0; index < inputs.Count; index++)
					if (!string.Equals(inputs[index].text, initialValues[index], StringComparison.Ordinal)) return true;
				return false;
			};

			var footer = Rect("Footer", dialog); footer.anchorMin = Vector2.zero; footer.anchorMax = new Vector2(1, 0);
			footer.pivot = Vector2.zero; footer.sizeDelta = new Vector2(0, 110);
			var validationArea = Rect("Validation", footer);
			validationArea.anchorMin = new Vector2(0, 1); validationArea.anchorMax = Vector2.one;
			validationArea.pivot = new Vector2(0, 1); validationArea.sizeDelta = new Vector2(-40, 44);
			validationArea.anchoredPosition = new Vector2(20, 0);
			validationArea.gameObject.AddComponent<RectMask2D>();
			var errorText = Text(validationArea, "", 17);
			errorText.color = new Color(.95f, .57f, .43f);
			errorText.textWrappingMode = TextWrappingModes.Normal;
			Fill(errorText.rectTransform);
			var actions = Rect("Actions", footer); actions.anchorMin = Vector2.zero; actions.anchorMax = new Vector2(1, 0);
			actions.pivot = Vector2.zero; actions.sizeDelta = new Vector2(0, 60);
			// A failing validate or saved leaves the dialog open with the exception message shown.
			var save = Button(actions, Loc.T("Save", "保存", "儲存"), () =>
			{
				try
				{
					var values = inputs.ConvertAll(input => input.text).ToArray();
					var message = validate?.Invoke(values);
					if (!string.IsNullOrWhiteSpace(message)) { errorText.text = message; return; }
					saved(values);
					// Closes only if this form is still the tracked modal, since saved may already
					// have opened another one.
					if (_modal == shade.gameObject) CloseModal();
				}
				catch (Exception exception) { errorText.text = Loc.T("Could not save: ", "保存失败：",
					"儲存失敗：") + exception.Message; }
			}, 130, 36, role);
			// Cancel goes through the back-press path, so edited fields prompt before being
			// discarded.
			var exit = Button(actions, Loc.T("Cancel", "取消", "取消"), RequestCloseModal, 130, 36, UiActionRole.Neutral);
			Bottom((RectTransform)save.transform, 20, 18); Bottom((RectTransform)exit.transform, 160, 18);
			// Focuses the first visible field; fields turned into checkboxes are hidden and
			// skipped.
			var target = inputs.Find(input => input.gameObject.activeSelf);
			if (target != null) FocusInput(target);
		}

		internal static void Ask(string title, (string, string)[] fields, Action<string[]> saved,
			UiActionRole role = UiActionRole.Commit) => AskValidated(title, fields, null, saved, role);

		/// <summary>
		/// With no fields, the form shows only the title with Save and Cancel, and Save ignores the
		/// empty value array.
		/// </summary>
		internal static void Confirm(string title, Action confirmed, UiActionRole role = UiActionRole.Commit)
			=> Ask(title, [], _ => confirmed(), role);

		/// <summary>
		/// Opens a dimmed modal and returns a centred window of the requested size, shrunk to the
		/// screen minus 60 but no smaller than 380×320. Returns null when ModalParent is missing.
		/// </summary>
		internal static RectTransform CreateModalPanel(string name, float width, float height)
		{
			// Capture the opener before closing; a selection inside the current modal inherits
			// that modal's opener.
			var selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
			if (_modal != null && selected != null && selected.transform.IsChildOf(_modal.transform))
				selected = _modalOpener;
			var opener = selected;
			// Cleared before closing so the close of the previous modal does not move focus back
			// to that modal's opener.
			_modalOpener = null;
			CloseModal();
			if (ModalParent == null) return null;

			var shade = Panel(name, ModalParent, ModConfigLook.Surface(new Color(0, 0, 0, .72f)));
			Fill(shade);
			shade.SetAsLastSibling();
			_modal = shade.gameObject;
			_modalOpener = opener;
			var panel = Panel("Window", shade, Brown);
			panel.pivot = new Vector2(.5f, .5f); panel.anchorMin = panel.anchorMax = new Vector2(.5f, .5f);
			panel.anchoredPosition = Vector2.zero;
			panel.sizeDelta = new Vector2(Mathf.Min(width, Mathf.Max(380, ((RectTransform)ModalParent).rect.width - 60)),
				Mathf.Min(height, Mathf.Max(320, ((RectTransform)ModalParent).rect.height - 60)));
			return panel;
		}

		/// <summary>
		/// Two-button text dialog: confirm runs confirmed and then closes, while Back runs
		/// cancelled or simply closes.
		/// </summary>
		internal static void ConfirmText(string title, string body, Action confirmed,
			UiActionRole role = UiActionRole.Commit, string confirmLabel = null, Action cancelled = null)
		{
			var panel = CreateModalPanel("MCE_TextConfirmation", 780, 460);
			if (panel == null) return;
			// Remembers this dialog so a confirm action that opens another modal does not close
			// it.
			var owner = _modal;
			SaveDialogHeader(panel, title, Loc.T("Review the details, then choose how to continue.",
				"核对详情后选择下一步操作。", "核對詳情後選擇下一步操作。"));
			SaveDialogBody(panel, body, attention: true);
			SaveDialogAction(panel, confirmLabel ?? Loc.T("Confirm", "确认", "確認"), () =>
			{
				confirmed();
				// Close only if the primary action actually retained this exact dialog.
				if (_modal == owner) CloseModal();
			}, 20, 190, role);
			var cancel = SaveDialogAction(panel, Loc.T("Back", "返回", "返回"),
				cancelled ?? CloseModal, 220, 100, UiActionRole.Neutral);
			// Back starts selected, so an accidental press does not confirm.
			EventSystem.current?.SetSelectedGameObject(cancel.gameObject);
		}

		/// <summary>
		/// When something is selected, the options appear as a compact dropdown anchored to it.
		/// Otherwise a full modal list opens, with the current value ticked.
		/// </summary>
		internal static void Choose(string title, IReadOnlyList<(string Label, string Value)> options,
			string current, Action<string> chosen, Func<string, UiActionRole> role = null)
		{
			if (EventSystem.current is { } active && active.currentSelectedGameObject != null
				&& active.currentSelectedGameObject.transform is RectTransform anchor)
			{
				CompactDropdown(anchor, title, options.Select(item =>
					new UiMenuEntry { Label = item.Label, Checked = item.Value == current, Invoke = () => chosen(item.Value),
						Role = role != null ? role(item.Value) : UiActionRole.Edit }).ToList());
				return;
			}

			CloseModal();
			if (ModalParent == null) return;
			var shade = Panel("MCE_Choice", ModalParent, ModConfigLook.Surface(new Color(0, 0, 0, .77f)));
			Fill(shade);
			_modal = shade.gameObject;
			shade.SetAsLastSibling();
			var panel = Panel("ChoicePanel", shade, Brown);
			panel.anchorMin = panel.anchorMax = panel.pivot = new Vector2(.5f, .5f);
			panel.anchoredPosition = Vector2.zero;
			var screen = ((RectTransform)ModalParent).rect;
			panel.sizeDelta = new Vector2(Mathf.Min(640, Mathf.Max(380, screen.width - 60)),
				Mathf.Min(60 + options.Count * 45 + 65 + 10, Mathf.Max(260, screen.height - 60)));
			var tl = Text(panel, title, 27); Place(tl.rectTransform, 20, 15, 600, 42);
			tl.rectTransform.anchorMax = Vector2.one; tl.rectTransform.sizeDelta = new Vector2(-40, 42);
			var list = Rect("Choices", panel);
			Fill(list);
			list.offsetMin = new Vector2(20, 60); list.offsetMax = new Vector2(-20, -65);
			var scroll = list.gameObject.AddComponent<ScrollRect>();
			scroll.horizontal = false; scroll.scrollSensitivity = 40f; scroll.movementType = ScrollRect.MovementType.Clamped;
			var viewport = Rect("Viewport", list);
			Fill(viewport);
			viewport.gameObject.AddComponent<RectMask2D>();
			var backdrop = viewport.gameObject.AddComponent<Image>(); backdrop.color = Color.clear;
			var content = Rect("Content", viewport);
			content.anchorMin = new Vector2(0, 1); content.anchorMax = Vector2.one;
			content.pivot = new Vector2(0, 1); content.sizeDelta = new Vector2(0, options.Count * 45);
			scroll.viewport = viewport; scroll.content = content;
			for (var i = 0; i < options.Count; i++)
			{
				var option = options[i];
				// The modal closes before chosen runs, so chosen can open a new modal without it
				// being closed again.
				var button = Button(content, (option.Value == current ? "✓ " : "") + option.Label, () =>
					{ CloseModal(); chosen(option.Value); }, 400, 36,
					role != null ? role(option.Value) : UiActionRole.Edit);
				var row = (RectTransform)button.transform;
				row.anchorMin = new Vector2(0, 1); row.anchorMax = Vector2.one; row.pivot = new Vector2(0, 1);
				row.sizeDelta = new Vector2(0, 36); row.anchoredPosition = new Vector2(0, -i * 45);
			}
			var cancel = Button(panel, Loc.T("Cancel", "取消", "取消"), CloseModal, 130, 36, UiActionRole.Neutral);
			Bottom((RectTransform)cancel.transform, 20, 16);
		}

		internal static void Dropdown(RectTransform anchor, string title, IReadOnlyList<(string Label, string Value)> options,
			string current, Action<string> chosen)
		{
			// Without an anchor the options fall back to the modal list.
			if (anchor == null)
			{
				Choose(title, options, current, chosen);
				return;
			}
			Dropdown(anchor, title, options.Select(item => new UiMenuEntry
			{
				Label = item.Label,
				Checked = item.Value == current,
				Role = UiActionRole.Edit,
				Invoke = () => chosen(item.Value)
			}).ToList());
		}

		internal static RectTransform Dropdown(RectTransform anchor, string title, IReadOnlyList<UiMenuEntry> options,
			float preferredWidth = 0)
		{
			// Returns null without a modal parent or an anchor; otherwise the dropdown's root.
			if (ModalParent == null || anchor == null) return null;
			return CompactDropdown(anchor, title, options);
		}

		/// <summary>
		/// Read-only text dialog whose Copy button puts the whole body on the system clipboard.
		/// </summary>
		internal static void ShowText(string title, string body)
		{
			var panel = CreateModalPanel("MCE_ReadDialog", 820, 500);
			if (panel == null) return;
			SaveDialogHeader(panel, title, Loc.T("Details · select Copy to share the complete message.",
				"详情 · 可复制完整信息用于反馈。", "詳情 · 可複製完整資訊供回報。"));
			SaveDialogBody(panel, body, formatted: false);
			SaveDialogAction(panel, Loc.T("Close", "关闭", "關閉"), CloseModal, 20, 110, UiActionRole.Neutral);
			SaveDialogAction(panel, Loc.T("Copy details", "复制详情", "複製詳情"), () => GUIUtility.systemCopyBuffer = body,
				140, 120, UiActionRole.Neutral);
		}

		/// <summary>
		/// Dismisses one layer per back press, in this order: an already consumed press, a popover,
		/// the discard prompt (which returns to editing), a custom handler, then the modal itself.
		/// Returns false only when nothing was open.
		/// </summary>
		internal static bool TryCloseTopModal()
		{
			// One dismissal per back press: a press already consumed elsewhere closes nothing more.
			if (GamepadSupport.BackSwallowed || ControllerReadingSurface.ConsumeBack()) return true;
			if (WindowPopover.TryCloseTop()) return true;
			if (_confirmation != null)
			{
				CloseConfirmation(continueEditing: true);
				return true;
			}
			if (_modal == null) return false;
			if (_modalCloseHandler != null)
			{
				_modalCloseHandler();
				return true;
			}
			// An edited form asks before closing; an unchanged one closes at once.
			if (_isModalDirty?.Invoke() == true)
				ConfirmDiscard(Loc.T("Discard unsaved changes?", "放弃未保存的修改？",
					"放棄未儲存的修改？"), CloseModal);
			else
				CloseModal();
			return true;
		}

		internal static void RequestCloseModal() => TryCloseTopModal();

		internal static void ConfirmDiscard(string title, Action discard, Action stay = null)
			=> ShowUnsavedConfirmation(title, discard, stay);

		/// <summary>
		/// Shows the discard prompt above everything. It stores the stay callback and the current
		/// selection, ends text editing, and makes the modal's canvas group non-interactive, adding
		/// a group when missing. Without a modal, the nearest group above the selection is used.
		/// Ignored while a prompt is already open.
		/// </summary>
		private static void ShowUnsavedConfirmation(string title, Action discard,Action stay)
		{
			if (_confirmation != null || ModalParent == null) return;
			_continueEditing = stay;
			var currentEvent = EventSystem.current;
			var selected = currentEvent != null ? currentEvent.currentSelectedGameObject : null;
			_previousSelection = selected != null ? selected : null;
			if (_previousSelection != null)
			{
				var input = _previousSelection.GetComponent<TMP_InputField>();
				if (input != null) input.DeactivateInputField();
			}
			CanvasGroup group = null;
			if (_modal != null)
			{
				group = _modal.GetComponent<CanvasGroup>();
				if (group == null) group = _modal.AddComponent<CanvasGroup>();
			}
			else if (_previousSelection != null)
				group = _previousSelection.GetComponentInParent<CanvasGroup>();
			_suspendedModal = group;
			if (_suspendedModal != null)
			{
				_wasModalInteractable = _suspendedModal.interactable;
				_suspendedModal.interactable = false;
			}
			var confirmation = Panel("MCE_UnsavedConfirmation", ModalParent,
				ModConfigLook.Surface(new Color(0, 0, 0, .80f)));
			Fill(confirmation);
			confirmation.SetAsLastSibling();
			_confirmation = confirmation.gameObject;
			// ignoreParentGroups keeps the prompt's own buttons usable even if a group above
			// ModalParent has been made non-interactive.
			confirmation.gameObject.AddComponent<CanvasGroup>().ignoreParentGroups = true;
			var panel = Panel("Confirmation", confirmation, DialogSurface);
			panel.pivot = panel.anchorMin = panel.anchorMax = new Vector2(.5f, .5f);
			var screen = ((RectTransform)ModalParent).rect;
			// Up to 740×370, but 40 smaller than the screen in each direction when the screen is
			// narrower.
			panel.sizeDelta = new Vector2(Mathf.Min(740, screen.width - 40),
				Mathf.Min(370, screen.height - 40));
			SaveDialogHeader(panel, title, Loc.T("Unsaved workspace", "工作区有未提交的编辑",
				"工作區有未提交的編輯"));
			SaveDialogBody(panel, Loc.T("Discard these edits and continue, or return to editing.",
				"放弃本次编辑并继续，或返回保留修改。", "放棄本次編輯並繼續，或返回保留修改。"), attention: false);
			var actions = Rect("Actions", panel);
			actions.anchorMin = Vector2.zero; actions.anchorMax = new Vector2(1, 0);
			actions.pivot = Vector2.zero; actions.sizeDelta = new Vector2(-40, 56);
			actions.anchoredPosition = new Vector2(20, 6);
			var layout = actions.gameObject.AddComponent<HorizontalLayoutGroup>();
			layout.spacing = 10; layout.childAlignment = TextAnchor.MiddleRight;
			layout.childControlWidth = true; layout.childControlHeight = false;
			layout.childForceExpandWidth = false; layout.childForceExpandHeight = false;
			AddAction(Loc.T("Discard changes", "放弃修改", "放棄修改"), () =>
			{
				// The prompt closes without running the stay callback before discard runs, so
				// discard can close or open modals freely.
				CloseConfirmation(false);
				discard();
			}, UiActionRole.Danger);
			var stayButton = Button(actions, Loc.T("Continue editing", "继续编辑", "繼續編輯"),
				() => CloseConfirmation(true), 170, 42,UiActionRole.Edit);
			var stayLayout = stayButton.gameObject.AddComponent<LayoutElement>();
			stayLayout.minWidth = 80; stayLayout.preferredWidth = 170; stayLayout.flexibleWidth = 1;
			// Continue editing starts selected, so confirming by reflex keeps the edits.
			EventSystem.current?.SetSelectedGameObject(stayButton.gameObject);

			void AddAction(string label, Action action, UiActionRole role)
			{
				var button = Button(actions, label, action, 170, 42, role);
				var element = button.gameObject.AddComponent<LayoutElement>();
				element.minWidth = 80; element.preferredWidth = 170; element.flexibleWidth = 1;
			}
		}

		/// <summary>
		/// Restores the suspended group's interactable state and clears the stored fields before
		/// running any callback. When editing continues, it reselects and refocuses the earlier
		/// element if it is still active, then runs the stay callback.
		/// </summary>
		private static void CloseConfirmation(bool continueEditing)
		{
			if (_confirmation != null)
			{
				_confirmation.SetActive(false);
				UnityEngine.Object.Destroy(_confirmation);
			}
			_confirmation = null;
			if (_suspendedModal != null) _suspendedModal.interactable = _wasModalInteractable;
			_suspendedModal = null;
			var action = _continueEditing;
			var selected = _previousSelection;
			_continueEditing = null;
			_previousSelection = null;
			if (!continueEditing) return;
			if (selected != null && selected.activeInHierarchy)
			{
				EventSystem.current?.SetSelectedGameObject(selected);
				if (selected.GetComponent<TMP_InputField>() is TMP_InputField input)
					FocusInput(input);
			}
			action?.Invoke();
		}

		/// <summary>
		/// Closes the discard prompt without continuing, destroys the modal, and drops its dirty
		/// check and close handler. Focus returns to the opener only for gamepad users and only if
		/// a modal was actually open.
		/// </summary>
		internal static void CloseModal()
		{
			CloseConfirmation(false);
			bool hadModal = _modal != null;
			if (_modal != null)
			{
				_modal.SetActive(false);
				UnityEngine.Object.Destroy(_modal);
			}
			_modal = null; _isModalDirty = null; _modalCloseHandler = null;
			var opener = _modalOpener;
			_modalOpener = null;
			// Return controller focus to the element that opened the modal.
			if (hadModal && opener != null && opener.activeInHierarchy && GamepadSupport.IsGamepad)
				EventSystem.current?.SetSelectedGameObject(opener);
		}
		/// <summary>
		/// Anchors and pivots at the parent's bottom-left, so x and y are offsets from that corner.
		/// </summary>
		internal static void Bottom(RectTransform rect, float x, float y)
		{
			rect.anchorMin = rect.anchorMax = rect.pivot = Vector2.zero; rect.anchoredPosition = new Vector2(x, y);
		}

		/// <summary>
		/// Logs a failing callback instead of letting it reach the UI event, so one bad action does
		/// not break the caller.
		/// </summary>
		private static void Run(Action action)
		{
			try { action(); }
			catch (Exception exception) { Plugin.Log.LogError("[模组概览] 操作失败：" + exception); }
		}

		// ── Shared save-gate presentation ───────────────────────────────────

		private static Color DialogSurface => ModConfigLook.Surface(new Color(.105f, .12f, .135f, 1));
		/// <summary>
		/// Darker fill for the footer and message areas, set against DialogSurface.
		/// </summary>
		private static Color DialogInset => ModConfigLook.Surface(new Color(.065f, .08f, .095f, 1));

		/// <summary>
		/// Reads panel.rect.width, so the panel must already have its final size. It adds a 3-unit
		/// blue strip, a heading that auto-sizes from 16 to 24, a subtitle 18 or 42 tall, a divider
		/// at dividerY and a 68-unit footer band.
		/// </summary>
		internal static void SaveDialogHeader(RectTransform panel, string title, string subtitle,
			bool compactSummary = false, float dividerY = 109)
		{
			panel.GetComponent<Image>().color = DialogSurface;
			Place(Panel("Accent", panel, Blue), 0, 0, panel.rect.width, 3);
			var heading = Text(panel, title, 24);
			heading.richText = false; heading.enableAutoSizing = true;
			heading.fontSizeMin = 16; heading.fontSizeMax = 24;
			Place(heading.rectTransform, 24, 17, panel.rect.width - 48, 38);
			var detail = Text(panel, subtitle, 15);
			detail.color = Muted; detail.richText = false;
			detail.textWrappingMode = TextWrappingModes.Normal;
			Place(detail.rectTransform, 24, 59, panel.rect.width - 48, compactSummary ? 18 : 42);
			Place(Panel("HeaderDivider", panel, ModConfigLook.Surface(new Color(1, 1, 1, .10f))),
				24, dividerY, panel.rect.width - 48, 1);
			var footer = Panel("Footer", panel, DialogInset);
			footer.anchorMin = Vector2.zero; footer.anchorMax = new Vector2(1, 0);
			footer.pivot = Vector2.zero; footer.sizeDelta = new Vector2(0, 68);
			footer.anchoredPosition = Vector2.zero;
		}

		/// <summary>
		/// right is the gap between the panel's right edge and the button's right edge. Both gap
		/// beyond 20 and width shrink for panels under 536 wide; a 436 panel scales by about 0.8,
		/// turning right 220 and width 100 into about 180 and 80.
		/// </summary>
		internal static Button SaveDialogAction(RectTransform panel, string label, Action action,
			float right, float width, UiActionRole role)
		{
			var scale = Mathf.Min(1, (panel.rect.width - 40) / 496);
			right = 20 + Mathf.Max(0, right - 20) * scale;
			width *= scale;
			var button = Button(panel, label, action, width, 36, role);
			Bottom((RectTransform)button.transform, panel.rect.width - right - width, 16);
			var text = button.GetComponentInChildren<TMP_Text>(true);
			text.enableAutoSizing = true; text.fontSizeMin = 12; text.fontSizeMax = 18;
			return button;
		}

		/// <summary>
		/// Scrolling message box from 82 above the bottom to 124 below the top, or to top when set.
		/// The text grows through ContentSizeFitter, and a reading surface lets gamepads scroll it.
		/// </summary>
		internal static void SaveDialogBody(RectTransform panel, string body, bool attention = false,
			bool formatted = false, float top = 0)
		{
			var frame = Panel("Message", panel, DialogInset);
			Fill(frame, 0);
			frame.offsetMin = new Vector2(24, 82); frame.offsetMax = new Vector2(-24, top > 0 ? -top : -124);
			if (attention)
			{
				var rail = Panel("Attention", frame, Gold);
				rail.anchorMin = Vector2.zero; rail.anchorMax = new Vector2(0, 1);
				rail.pivot = Vector2.zero; rail.sizeDelta = new Vector2(3, 0);
				rail.anchoredPosition = Vector2.zero;
			}
			var viewport = Rect("Viewport", frame);
			Fill(viewport, 14);
			viewport.gameObject.AddComponent<RectMask2D>();
			var text = Text(viewport, body, 18);
			text.richText = formatted; text.textWrappingMode = TextWrappingModes.Normal;
			text.overflowMode = TextOverflowModes.Overflow;
			var content = text.rectTransform;
			content.anchorMin = new Vector2(0, 1); content.anchorMax = Vector2.one;
			content.pivot = new Vector2(0, 1); content.sizeDelta = Vector2.zero;
			text.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
			var scroll = frame.gameObject.AddComponent<ScrollRect>();
			scroll.viewport = viewport; scroll.content = content;
			scroll.horizontal = false; scroll.movementType = ScrollRect.MovementType.Clamped;
			scroll.scrollSensitivity = 40f;
			ManagementUi.Scrollbar(frame, scroll);
			var wheel = frame.gameObject.AddComponent<ControllerReadingSurface>();
			wheel.Scroll = scroll;
			wheel.targetGraphic = frame.GetComponent<Image>();
			wheel.transition = Selectable.Transition.None;
			GamepadSupport.MarkSelectable(frame.gameObject);
			text.lineSpacing = 8; text.margin = new Vector4(0, 2, 12, 4);
		}

		/// <summary>
		/// Builds a sectioned list of rows and checkboxes above the owner panel, or above
		/// ModalParent as the tracked modal. It is laid out against the anchor, sized to its widest
		/// label, and gets wrap-around gamepad navigation. Returns the visible panel, or null
		/// without a panel or anchor.
		/// </summary>
		internal static RectTransform SourceToolsDropdown(RectTransform anchor, IReadOnlyList<SourceToolGroup> groups,
			Action<GameObject, Func<string>> bindHint, RectTransform owner = null, float maxWidth = 420f )
		{
			var ownerPanel = owner ?? ModalParent as RectTransform;
			if (ownerPanel == null || anchor == null) return null;
			var ownsLifetime = owner != null;
			RectTransform dropdown = null;
			var corners = new Vector3[4];
			anchor.GetWorldCorners(corners);
			// Convert through the panel's actual space so any Canvas ancestors are honoured.
			var bottomLeft = ownerPanel.InverseTransformPoint(corners[0]);
			var topRight = ownerPanel.InverseTransformPoint(corners[2]);
			var preferredAnchor = new UiGeometry.Box(bottomLeft.x - ownerPanel.rect.xMin,
				ownerPanel.rect.yMax - topRight.y, topRight.x - bottomLeft.x, topRight.y - bottomLeft.y);
			if (ownsLifetime) owner.GetComponent<WindowPopover>()?.Close();
			else CloseModal();
			const float Padding = 8f, RowHeight = 32f;
			dropdown = Panel("MCE_SourceToolsDropdown", ownerPanel,
				ModConfigLook.Surface(new Color(0, 0, 0, .22f)));

			Fill(dropdown); dropdown.SetAsLastSibling();
			if (ownsLifetime) WindowPopover.Adopt(owner, dropdown);
			else _modal = dropdown.gameObject;
			// The full-screen backdrop closes the dropdown when clicked outside it.
			dropdown.gameObject.AddComponent<OverviewTextClick>().Clicked = _ => CloseTransientSurface();
			var header = Panel("SourceTools", dropdown, Brown);
			header.gameObject.AddComponent<RectMask2D>();	// clip during the bounded height animation
			header.gameObject.AddComponent<OverviewTextClick>();	// empty space is blocked, not dismissive
			header.gameObject.AddComponent<DropdownFocusReturn>().Anchor = anchor;
			PublicationNavigation.AttachBoundary(header);
			var enclosingNavigation = header.GetComponent<PublicationNavigation>();
			if (enclosingNavigation != null) enclosingNavigation.enabled = false;
			var measure = Text(header, "", 16);
			// Max forces the measurement while the measuring text still exists. The widest need is
			// each option's label plus 76 with a checkbox or 36 without, and each group label
			// ×1.25 plus 36; it is 300 when there are no groups.
			float needed = groups.SelectMany(group => group.Options).Select(option => MeasureOption(option))
				.Concat(groups.Select(group => MeasureGroup(group))).DefaultIfEmpty(300).Max();
			measure.gameObject.SetActive(false);
			UnityEngine.Object.Destroy(measure.gameObject);	// never feed an invisible text to a real layout
			float outerMargin = 1;
			float maximum = Mathf.Max(outerMargin, ownerPanel.rect.width - Padding * 2);
			// Clamped between 260 and maxWidth, both limited to the panel width minus 16. Example:
			// a need of 500 on a wide panel gives 420, and a need of 200 gives 260.
			float width = Mathf.Clamp(needed, Mathf.Min(260, maximum), Mathf.Min(maxWidth, maximum));
			var optionWidth = Mathf.Max(1, width - Padding * 2);
			var viewport = Rect("Viewport", header);
			Fill(viewport, Padding);
			viewport.gameObject.AddComponent<Image>().color = Color.clear;
			viewport.gameObject.AddComponent<RectMask2D>();
			var panel = Rect("Options", viewport); panel.anchorMax = Vector2.one;
			var scroll = viewport.gameObject.AddComponent<ScrollRect>();
			scroll.viewport = viewport; scroll.content = panel; scroll.horizontal = false;
			scroll.inertia = false; scroll.movementType = ScrollRect.MovementType.Clamped;
			scroll.scrollSensitivity = 40f;
			var buttons = new List<Button>();
			var surfaceControls = new List<(Toggle State, Button Row)>();
			Button firstButton = null;
			float y = 0;
			var checkValues = new List<(Toggle Toggle, SourceToolOption Option)>();
			var invokesBehindBoolean = new List<(Toggle Toggle, Button Row)>();
			bool firstGroup = true;
			foreach (var group in groups)
			{
				// Only sections after one that took space get a separating rule.
				if (y > 0)
				{
					// A thin rule separates the sections.
					var rule = Panel("SectionRule", panel, new Color(group.Tint.r, group.Tint.g, group.Tint.b, .42f));
					rule.GetComponent<Image>().raycastTarget = false;
					Place(rule, Padding, y + 3, Mathf.Max(1, optionWidth - Padding * 2), 1);
					y += Padding;
				}
				bool primary = firstGroup;
				firstGroup = false;
				var heading = Text(panel, group.Label, primary ? 19 : 16); heading.color = group.Tint;
				heading.fontStyle = FontStyles.Bold;
				heading.alignment = TextAlignmentOptions.MidlineLeft;
				heading.enableAutoSizing = true;
				heading.fontSizeMin = 13;
				heading.fontSizeMax = primary ? 19 : 16;
				heading.textWrappingMode = TextWrappingModes.NoWrap;
				heading.overflowMode = TextOverflowModes.Ellipsis;
				float headingHeight = Mathf.Max(primary ? 34 : 28,
					Mathf.Ceil(heading.GetPreferredValues(group.Label).y) + 6);
				// A group with an empty label shows no heading and takes no vertical space.
				heading.gameObject.SetActive(group.Label.Length > 0);
				if (group.Label.Length > 0)
				{
					if (primary)
					{
						// Only the first section's title gets a band with a rule beneath it.
						var band = Panel("TitleBand", panel,
							ModConfigLook.Surface(new Color(.03f, .04f, .05f, .92f)));
						band.GetComponent<Image>().raycastTarget = false;
						Place(band, 0, y, optionWidth, headingHeight);
						band.SetSiblingIndex(heading.transform.GetSiblingIndex());
						var rule = Panel("TitleRule", band, new Color(Gold.r, Gold.g, Gold.b, .70f));
						rule.GetComponent<Image>().raycastTarget = false;
						Place(rule, 0, headingHeight - 2, optionWidth, 2);
					}
					PlaceClipped(heading, 12, y, Mathf.Max(1, optionWidth - 24), headingHeight);
					y += headingHeight + (primary ? 6 : 0);
				}
				foreach (var option in group.Options)
				{
					var item = option.Entry;
					Toggle check = null;
					// Disabled rows and rows whose CanInvoke returns false do nothing. A boolean
					// row that does not invoke flips its checkbox; otherwise the surface closes
					// before the entry runs. check is captured, so the click sees the checkbox
					// assigned further down.
					var button = FlatListRow.Create(panel, () =>
					{
						if (!item.Enabled || item.CanInvoke?.Invoke() == false) return;
						if (check != null && !option.RowInvokes)
						{ check.isOn = !option.ReadValue(); return; }
						CloseTransientSurface();
						item.Execute();
					}, optionWidth, RowHeight, item.Checked
						? ModConfigLook.Surface(new Color(.20f, .48f, .60f))
						: Color.Lerp(ModConfigLook.Surface(new Color(.12f, .11f, .09f)),
							UiActionStyle.ColorFor(item.Role, ModConfigLook.IsDark), .35f));
					button.gameObject.name = "SourceTool_" + buttons.Count;
					button.interactable = item.Enabled;
					var text = Text(button.transform, TextOf(option), 16);
					text.color = item.Enabled ? (option.LabelColor ?? Ivory) : Muted;
					text.alignment = TextAlignmentOptions.MidlineLeft;
					text.enableAutoSizing = true;
					text.fontSizeMin = 12; text.fontSizeMax = 16;
					text.margin = Vector4.zero;
					text.textWrappingMode = TextWrappingModes.NoWrap;
					// Rows are at least 32 tall and grow if the label needs more.
					float rowHeight = Mathf.Max(RowHeight, Mathf.Ceil(text.GetPreferredValues(text.text).y) + 4);
					var row = (RectTransform)button.transform;
					Place(row, 0, y, optionWidth, rowHeight);
					y += rowHeight + 2;
					if (option.ReadValue != null && option.WriteValue != null)
					{
						// After any write, or a refused one, every checkbox is reread, since one
						// value may affect others and a refused change must snap back.
						check = Check(button.transform, option.ReadValue(), value =>
						{
							if (item.Enabled && (item.CanInvoke?.Invoke() ?? true)) option.WriteValue(value);
							foreach (var pair in checkValues)
								if (pair.Toggle != null && pair.Option.ReadValue != null)
									SyncCheck(pair.Toggle, pair.Option.ReadValue());
						});
						checkValues.Add((check, option));
						check.interactable = item.Enabled;
						// Navigation stays off here and is copied from its row once all rows
						// exist.
						check.navigation = new Navigation { mode = Navigation.Mode.None };
						Place((RectTransform)check.transform, 12, (rowHeight - 28) / 2, 28, 28);
						bindHint(check.gameObject, option.Hint ?? (() => item.Label));
						GamepadSupport.MarkSelectable(check.gameObject, scroll, row);
						surfaceControls.Add((check, button));
						if (option.RowInvokes) invokesBehindBoolean.Add((check, button));
					}
					// The label starts after the checkbox when there is one.
					float textLeft = check != null ? 48 : 16;
					PlaceClipped(text, textLeft, 0, Mathf.Max(1, optionWidth - textLeft - Padding * 2), rowHeight);
					bindHint(button.gameObject, option.Hint ?? (() => item.Label));
					GamepadSupport.MarkSelectable(button.gameObject, scroll, row);
					// Only enabled rows join the wrap-around list, and the first checked one is
					// selected initially.
					if (item.Enabled)
					{
						buttons.Add(button);
						if (item.Checked && firstButton == null) firstButton = button;
					}
				}
			}
			panel.sizeDelta = new Vector2(0, Mathf.Max(1, y));
			// Total height is the content plus 8 of padding above and below.
			header.gameObject.AddComponent<SourceToolsDropdownLayout>().Initialize(
				ownerPanel, header, anchor, preferredAnchor, width, y + Padding * 2, CloseTransientSurface);
			// Up/down wrap around the list of enabled rows.
			for (int index = 0; index < buttons.Count; index++)
				buttons[index].navigation = new Navigation
				{
					mode = Navigation.Mode.Explicit,
					selectOnUp = index > 0 ? buttons[index - 1] : buttons[^1],
					selectOnDown = index + 1 < buttons.Count ? buttons[index + 1] : buttons[0]
				};
			// A checkbox moves up and down like its row, and Left or Right returns to the row.
			foreach (var pair in surfaceControls)
			{
				var box = pair.State; var button = pair.Row;
				var navigation = button.navigation;
				navigation.selectOnLeft = button;
				navigation.selectOnRight = button;
				box.navigation = navigation;
			}
			// Left on a row that invokes its own action reaches its checkbox.
			foreach (var pair in invokesBehindBoolean)
			{
				var box = pair.Toggle; Selectable row = pair.Row;
				var navigation = row.navigation; navigation.selectOnLeft = box; row.navigation = navigation;
			}
			if (buttons.Count > 0) EventSystem.current?.SetSelectedGameObject((firstButton ?? buttons[0]).gameObject);
			return header;

			// Closes through the owning popover when there is one, otherwise through CloseModal.
			void CloseTransientSurface()
			{
				if (ownsLifetime) owner.GetComponent<WindowPopover>()?.Close();
				else CloseModal();
			}

			float MeasureOption(SourceToolOption option)
				=> measure.GetPreferredValues(TextOf(option)).x + (option.ReadValue != null ? 76 : 36);

			float MeasureGroup(SourceToolGroup group)
				=> measure.GetPreferredValues(group.Label).x * 1.25f + 36;
		}

		/// <summary>
		/// Plain rows show a tick when checked. Line breaks become spaces so every row stays on one
		/// line.
		/// </summary>
		internal static string TextOf(SourceToolOption option)
		{
			// A boolean carries its checkmark in a native CheckBox. Never draw a second tick beside it.
			string prefix = option.ReadValue == null && option.Entry.Checked ? "✓ " : "";
			return prefix + option.Entry.Label.Replace('\r', ' ').Replace('\n', ' ');
		}
	}
}
