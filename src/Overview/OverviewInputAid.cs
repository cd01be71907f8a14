/*
 * Two helpers for TextMeshPro input fields. InputCaretLayout makes the field's own caret
 * transparent and, each frame, draws a replacement Image inside the text viewport, placed from the
 * rendered character and line metrics. It restores the original caret color when disabled.
 * InputPlaceholderFocus shows the placeholder only while the field is unfocused and empty,
 * reacting at once to select and deselect and resyncing every frame.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.TextCore;
using UnityEngine.UI;

namespace ModConfigEnhance.Overview;

internal sealed class InputCaretLayout : MonoBehaviour
{
	private TMP_InputField _input;

	private RectTransform _caret;

	/// <summary>
	/// The caret color and custom flag from before this component took over, captured once per
	/// enable so that OnDisable can restore them.
	/// </summary>
	private Color _original;

	private bool _originalCustom;

	private bool _captured;

	private void LateUpdate()
	{
		if (_input == null)
		{
			_input = GetComponent<TMP_InputField>();
		}
		if (_input == null || _input.textComponent == null || _input.textViewport == null)
		{
			return;
		}
		if (!_captured)
		{
			_original = _input.caretColor;
			_originalCustom = _input.customCaretColor;
			_captured = true;
		}
		TMP_Text text = _input.textComponent;
		if (_caret == null)
		{
			_caret = OverviewUi.Rect("AlignedCaret", _input.textViewport);
			Image image = _caret.gameObject.AddComponent<Image>();
			image.color = _original;
			image.raycastTarget = false;
		}
		_input.customCaretColor = true;
		_input.caretColor = Color.clear;
		// The caret shows only while the field is focused and has no selection. With a positive
		// blink rate it is on for the first half of each cycle, so a rate of 2 gives 0.25 s on and
		// 0.25 s off.
		bool visible = _input.isFocused && (!(_input.caretBlinkRate > 0f) || (Time.unscaledTime * _input.caretBlinkRate) % 1f < 0.5f) && _input.selectionAnchorPosition == _input.selectionFocusPosition;
		_caret.gameObject.SetActive(visible);
		if (!visible)
		{
			return;
		}
		// Brings the text info up to date before character positions are read.
		text.ForceMeshUpdate();
		TMP_TextInfo data = text.textInfo;
		int position = _input.caretPosition;
		float x = 0f;
		float top;
		float bottom;
		// With no rendered characters, or with empty text and no IME composition pending, the
		// caret height comes from font metrics instead of a line.
		if (data.characterCount == 0 || (string.IsNullOrEmpty(_input.text) && !(Input.compositionString?.Length > 0)))
		{
			x = text.rectTransform.rect.xMin + text.margin.x;
			FaceInfo face = text.font.faceInfo;
			// Converts font units to the current size, so fontSize 20 with pointSize 40 and scale
			// 1 gives 0.5.
			float scale = text.fontSize / Mathf.Max(1f, face.pointSize) * face.scale;
			if (_input.lineType == TMP_InputField.LineType.SingleLine)
			{
				(float y, float height) = UiGeometry.EmptyCaret(text.rectTransform.rect.center.y, face.ascentLine * scale, face.descentLine * scale);
				top = y;
				bottom = top - height;
			}
			else
			{
				top = text.rectTransform.rect.yMax - text.margin.y;
				bottom = top - (face.ascentLine - face.descentLine) * scale;
			}
		}
		else
		{
			var (index, after) = UiGeometry.CaretCharacter(position, data.characterCount);
			TMP_CharacterInfo c = data.characterInfo[index];
			// A caret after the character sits at its advance; otherwise it sits at the
			// character's origin.
			x = (after ? c.xAdvance : c.origin);
			TMP_LineInfo line = data.lineInfo[Mathf.Clamp(c.lineNumber, 0, data.lineCount - 1)];
			top = line.ascender;
			bottom = line.descender;
		}
		RectTransform viewport = _input.textViewport;
		// Both ends are converted from text space to viewport space, because the caret is parented
		// to the viewport rather than the text.
		Vector3 topPoint = viewport.InverseTransformPoint(text.rectTransform.TransformPoint(new Vector3(x, top, 0f)));
		Vector3 bottomPoint = viewport.InverseTransformPoint(text.rectTransform.TransformPoint(new Vector3(x, bottom, 0f)));
		_caret.pivot = new Vector2(0f, 1f);
		_caret.anchorMax = (_caret.anchorMin = new Vector2(0f, 1f));
		_caret.anchoredPosition = new Vector2(topPoint.x - viewport.rect.xMin, topPoint.y - viewport.rect.yMax);
		// The height is kept at least 1 so a collapsed line never hides the caret.
		_caret.sizeDelta = new Vector2(_input.caretWidth, Mathf.Max(1f, topPoint.y - bottomPoint.y));
	}

	private void OnDisable()
	{
		if (_caret != null)
		{
			_caret.gameObject.SetActive(value: false);
		}
		if (_input != null && _captured)
		{
			_input.customCaretColor = _originalCustom;
			_input.caretColor = _original;
		}
		// Reset so that the next enable captures the colors again.
		_captured = false;
	}

	private void OnDestroy()
	{
		if (_caret != null)
		{
			UnityEngine.Object.Destroy(_caret.gameObject);
		}
	}
}
internal sealed class InputPlaceholderFocus : MonoBehaviour, ISelectHandler, IEventSystemHandler, IDeselectHandler
{
	private TMP_InputField _input;

	private void Sync()
	{
		if (_input == null)
		{
			_input = GetComponent<TMP_InputField>();
		}
		if (_input?.placeholder != null)
		{
			// The placeholder is visible only when the field is unfocused and its text is empty.
			_input.placeholder.gameObject.SetActive(!_input.isFocused && string.IsNullOrEmpty(_input.text));
		}
	}

	public void OnSelect(BaseEventData data)
	{
		Graphic graphic = GetComponent<TMP_InputField>().placeholder;
		if (graphic != null)
		{
			graphic.gameObject.SetActive(value: false);
		}
	}

	public void OnDeselect(BaseEventData data)
	{
		if (_input == null)
		{
			_input = GetComponent<TMP_InputField>();
		}
		if (_input.placeholder != null)
		{
			_input.placeholder.gameObject.SetActive(string.IsNullOrEmpty(_input.text));
		}
	}

	private void LateUpdate()
	{
		Sync();
	}
}
