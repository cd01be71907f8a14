// Stand-in for Unity's UnityEngine.UI value controls: Slider, Scrollbar, ScrollRect.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI;

public class Slider : Selectable, IDragHandler, IInitializePotentialDragHandler
{
    public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
    public class SliderEvent : UnityEvent<float> { }

    [SerializeField] public RectTransform m_FillRect;
    [SerializeField] public RectTransform m_HandleRect;
    [SerializeField] public Direction m_Direction;
    [SerializeField] public float m_MinValue;
    [SerializeField] public float m_MaxValue = 1f;
    [SerializeField] public bool m_WholeNumbers;
    [SerializeField] public float m_Value;
    public SliderEvent onValueChanged { get; set; } = new();

    public RectTransform fillRect { get => m_FillRect; set { m_FillRect = value; UpdateVisuals(); } }
    public RectTransform handleRect { get => m_HandleRect; set { m_HandleRect = value; UpdateVisuals(); } }
    public Direction direction { get => m_Direction; set { m_Direction = value; UpdateVisuals(); } }
    public float minValue { get => m_MinValue; set { m_MinValue = value; Set(m_Value); } }
    public float maxValue { get => m_MaxValue; set { m_MaxValue = value; Set(m_Value); } }
    public bool wholeNumbers { get => m_WholeNumbers; set { m_WholeNumbers = value; Set(m_Value); } }
    public virtual float value { get => wholeNumbers ? Mathf.Round(m_Value) : m_Value; set => Set(value); }
    public float normalizedValue
    {
        get => Mathf.Approximately(minValue, maxValue) ? 0f : Mathf.InverseLerp(minValue, maxValue, value);
        set => this.value = Mathf.Lerp(minValue, maxValue, value);
    }

    private int Axis => m_Direction is Direction.LeftToRight or Direction.RightToLeft ? 0 : 1;
    private bool Reversed => m_Direction is Direction.RightToLeft or Direction.TopToBottom;

    public virtual void SetValueWithoutNotify(float input) => Set(input, false);

    public virtual void Set(float input, bool sendCallback = true)
    {
        float v = Mathf.Clamp(input, Mathf.Min(minValue, maxValue), Mathf.Max(minValue, maxValue));
        if (wholeNumbers) v = Mathf.Round(v);
        if (m_Value == v) return;
        m_Value = v;
        UpdateVisuals();
        if (sendCallback) onValueChanged.Invoke(v);
    }

    public override void OnEnable() { base.OnEnable(); Set(m_Value, false); UpdateVisuals(); }

    // Fill and handle anchors follow the normalized value along the slider's axis.
    private void UpdateVisuals()
    {
        float n = normalizedValue;
        if (m_FillRect != null)
        {
            Vector2 min = Vector2.zero, max = Vector2.one;
            if (Reversed) min[Axis] = 1f - n; else max[Axis] = n;
            m_FillRect.anchorMin = min; m_FillRect.anchorMax = max;
        }
        if (m_HandleRect != null)
        {
            Vector2 min = Vector2.zero, max = Vector2.one;
            min[Axis] = max[Axis] = Reversed ? 1f - n : n;
            m_HandleRect.anchorMin = min; m_HandleRect.anchorMax = max;
        }
    }

    private void UpdateDrag(PointerEventData eventData)
    {
        var area = (m_HandleRect != null ? m_HandleRect.parent : m_FillRect != null ? m_FillRect.parent : transform) as RectTransform;
        if (area == null || area.rect.size[Axis] <= 0f) return;
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(area, eventData.position, eventData.pressEventCamera, out var local)) return;
        float n = Mathf.Clamp01((local[Axis] - area.rect.position[Axis]) / area.rect.size[Axis]);
        normalizedValue = Reversed ? 1f - n : n;
    }

    /// <summary>
    /// A press on the handle jumps the value to the pointer here. Unity instead keeps the pointer's
    /// offset inside the handle and changes nothing until the drag moves.
    /// </summary>
    public override void OnPointerDown(PointerEventData eventData)
    {
        if (eventData.button != PointerEventData.InputButton.Left) return;
        base.OnPointerDown(eventData);
        if (IsActive() && IsInteractable()) UpdateDrag(eventData);
    }

    public virtual void OnDrag(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Left && IsActive() && IsInteractable()) UpdateDrag(eventData);
    }

    public virtual void OnInitializePotentialDrag(PointerEventData eventData) => eventData.useDragThreshold = false;

    /// <summary>
    /// An arrow move along the slider's axis changes the value here even when another selectable
    /// lies that way. Unity changes the value only when no selectable is found in that direction
    /// and otherwise moves the selection.
    /// </summary>
    public override void OnMove(AxisEventData eventData)
    {
        if (!IsActive() || !IsInteractable()) { base.OnMove(eventData); return; }
        float step = wholeNumbers ? 1f : (maxValue - minValue) * 0.1f;
        bool horizontal = Axis == 0;
        switch (eventData.moveDir)
        {
            case MoveDirection.Left when horizontal: value -= Reversed ? -step : step; break;
            case MoveDirection.Right when horizontal: value += Reversed ? -step : step; break;
            case MoveDirection.Down when !horizontal: value -= Reversed ? -step : step; break;
            case MoveDirection.Up when !horizontal: value += Reversed ? -step : step; break;
            default: base.OnMove(eventData); break;
        }
    }
}

public class Scrollbar : Selectable, IBeginDragHandler, IDragHandler, IInitializePotentialDragHandler
{
    public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
    public class ScrollEvent : UnityEvent<float> { }

    [SerializeField] public RectTransform m_HandleRect;
    [SerializeField] public Direction m_Direction;
    [SerializeField] public float m_Value;
    [SerializeField] public float m_Size = 0.2f;
    public ScrollEvent onValueChanged { get; set; } = new();

    public RectTransform handleRect { get => m_HandleRect; set { m_HandleRect = value; UpdateVisuals(); } }
    public Direction direction { get => m_Direction; set { m_Direction = value; UpdateVisuals(); } }
    public float value { get => m_Value; set => Set(value); }
    public float size { get => m_Size; set { m_Size = Mathf.Clamp01(value); UpdateVisuals(); } }

    private int Axis => m_Direction is Direction.LeftToRight or Direction.RightToLeft ? 0 : 1;
    private bool Reversed => m_Direction is Direction.RightToLeft or Direction.TopToBottom;

    public virtual void SetValueWithoutNotify(float input) => Set(input, false);

    private void Set(float input, bool sendCallback = true)
    {
        float old = m_Value;
        m_Value = Mathf.Clamp01(input);
        if (old == m_Value) return;
        UpdateVisuals();
        if (sendCallback) onValueChanged.Invoke(value);
    }

    public override void OnEnable() { base.OnEnable(); UpdateVisuals(); }

    // The handle covers `size` of the track, placed by value along the axis.
    private void UpdateVisuals()
    {
        if (m_HandleRect == null) return;
        float movement = value * (1f - size);
        Vector2 min = Vector2.zero, max = Vector2.one;
        if (Reversed) { min[Axis] = 1f - movement - size; max[Axis] = 1f - movement; }
        else { min[Axis] = movement; max[Axis] = movement + size; }
        m_HandleRect.anchorMin = min; m_HandleRect.anchorMax = max;
    }

    public virtual void OnBeginDrag(PointerEventData eventData) { }

    /// <summary>
    /// From the first drag event, the handle's centre is put under the pointer, with no offset kept
    /// from where it was grabbed. A press on the track does not page toward the pointer as Unity's
    /// does. For example, a track of 200 with size 0.2 gives 160 of travel, so a pointer 100 in
    /// from the start gives (100 - 20) / 160 = 0.5.
    /// </summary>
    public virtual void OnDrag(PointerEventData eventData)
    {
        if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !IsInteractable() || m_HandleRect == null) return;
        var area = m_HandleRect.parent as RectTransform;
        if (area == null || !RectTransformUtility.ScreenPointToLocalPointInRectangle(area, eventData.position, eventData.pressEventCamera, out var local)) return;
        float track = area.rect.size[Axis] * (1f - size);
        if (track <= 0f) return;
        float n = Mathf.Clamp01((local[Axis] - area.rect.position[Axis] - area.rect.size[Axis] * size * 0.5f) / track);
        Set(Reversed ? 1f - n : n);
    }

    public virtual void OnInitializePotentialDrag(PointerEventData eventData) => eventData.useDragThreshold = false;

    /// <summary>
    /// The step is a fixed tenth, since no step count exists here. As with the slider above, the
    /// value changes even when a selectable lies in that direction, which Unity would move to
    /// instead.
    /// </summary>
    public override void OnMove(AxisEventData eventData)
    {
        if (!IsActive() || !IsInteractable()) { base.OnMove(eventData); return; }
        const float step = 0.1f;
        bool horizontal = Axis == 0;
        switch (eventData.moveDir)
        {
            case MoveDirection.Left when horizontal: Set(value - (Reversed ? -step : step)); break;
            case MoveDirection.Right when horizontal: Set(value + (Reversed ? -step : step)); break;
            case MoveDirection.Down when !horizontal: Set(value - (Reversed ? -step : step)); break;
            case MoveDirection.Up when !horizontal: Set(value + (Reversed ? -step : step)); break;
            default: base.OnMove(eventData); break;
        }
    }
}

[RequireComponent(typeof(RectTransform))]
public class ScrollRect : UIBehaviour, IInitializePotentialDragHandler, IBeginDragHandler, IEndDragHandler, IDragHandler, IScrollHandler
{
    public enum MovementType { Unrestricted, Elastic, Clamped }
    public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
    public class ScrollRectEvent : UnityEvent<Vector2> { }

    [SerializeField] public RectTransform m_Content;
    [SerializeField] public RectTransform m_Viewport;
    [SerializeField] public Scrollbar m_HorizontalScrollbar;
    [SerializeField] public Scrollbar m_VerticalScrollbar;
    private Vector2 m_LastPosition;
    private Vector2 m_DragStartPointer, m_DragStartContent;
    private bool m_Dragging;

    public RectTransform content { get => m_Content; set => m_Content = value; }
    public RectTransform viewport { get => m_Viewport; set => m_Viewport = value; }
    public bool horizontal { get; set; } = true;
    public bool vertical { get; set; } = true;
    public MovementType movementType { get; set; } = MovementType.Elastic;
    public bool inertia { get; set; } = true;
    public float scrollSensitivity { get; set; } = 1f;
    /// <summary>
    /// Velocity is only stored and zeroed here and never moves the content. Inertia therefore has
    /// no effect, whereas in Unity a released drag keeps gliding.
    /// </summary>
    public Vector2 velocity { get; set; }
    public ScrollbarVisibility horizontalScrollbarVisibility { get; set; }
    public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
    public ScrollRectEvent onValueChanged { get; set; } = new();
    public RectTransform viewRect => m_Viewport != null ? m_Viewport : (RectTransform)transform;

    public Scrollbar horizontalScrollbar
    {
        get => m_HorizontalScrollbar;
        set
        {
            if (m_HorizontalScrollbar != null) m_HorizontalScrollbar.onValueChanged.RemoveListener(SetHorizontalNormalizedPosition);
            m_HorizontalScrollbar = value;
            if (value != null) value.onValueChanged.AddListener(SetHorizontalNormalizedPosition);
        }
    }

    public Scrollbar verticalScrollbar
    {
        get => m_VerticalScrollbar;
        set
        {
            if (m_VerticalScrollbar != null) m_VerticalScrollbar.onValueChanged.RemoveListener(SetVerticalNormalizedPosition);
            m_VerticalScrollbar = value;
            if (value != null) value.onValueChanged.AddListener(SetVerticalNormalizedPosition);
        }
    }

    public Vector2 normalizedPosition
    {
        get => new(horizontalNormalizedPosition, verticalNormalizedPosition);
        set { SetNormalizedPosition(value.x, 0); SetNormalizedPosition(value.y, 1); }
    }
    public float horizontalNormalizedPosition { get => GetNormalizedPosition(0); set => SetNormalizedPosition(value, 0); }
    public float verticalNormalizedPosition { get => GetNormalizedPosition(1); set => SetNormalizedPosition(value, 1); }
    private void SetHorizontalNormalizedPosition(float value) => SetNormalizedPosition(value, 0);
    private void SetVerticalNormalizedPosition(float value) => SetNormalizedPosition(value, 1);

    // The content's extent along the axis, in the view's local space.
    private void ContentRange(int axis, out float min, out float max)
    {
        min = max = 0f;
        if (m_Content == null) return;
        var r = m_Content.rect;
        var a = viewRect.InverseTransformPoint(m_Content.TransformPoint(new Vector3(r.xMin, r.yMin, 0f)));
        var b = viewRect.InverseTransformPoint(m_Content.TransformPoint(new Vector3(r.xMax, r.yMax, 0f)));
        min = Mathf.Min(a[axis], b[axis]);
        max = Mathf.Max(a[axis], b[axis]);
    }

    // How far the content reaches beyond the view along the axis (0 when it fits).
    private float Hidden(int axis)
    {
        ContentRange(axis, out var min, out var max);
        return Mathf.Max(0f, max - min - viewRect.rect.size[axis]);
    }

    // 0 = left/bottom end shown, 1 = right/top end shown. Content that fits reads as at its start.
    private float GetNormalizedPosition(int axis)
    {
        ContentRange(axis, out var min, out _);
        float hidden = Hidden(axis);
        if (hidden <= 0f) return axis == 1 ? 1f : 0f;
        return (viewRect.rect.min[axis] - min) / hidden;
    }

    private void SetNormalizedPosition(float value, int axis)
    {
        if (m_Content == null) return;
        float hidden = Hidden(axis);
        if (hidden <= 0f) return;
        ContentRange(axis, out var min, out _);
        float offset = viewRect.rect.min[axis] - value * hidden - min;
        if (Mathf.Abs(offset) < 0.0001f) return;
        var pos = m_Content.anchoredPosition;
        pos[axis] += offset;
        m_Content.anchoredPosition = pos;
        NotifyMoved();
    }

    // Keeps the content inside its scrollable range (restricted movement) and reports a change.
    private void MoveContent(Vector2 position)
    {
        if (m_Content == null) return;
        var old = m_Content.anchoredPosition;
        if (!horizontal) position.x = old.x;
        if (!vertical) position.y = old.y;
        m_Content.anchoredPosition = position;
        // Elastic behaves like Clamped here: the content is held inside its range at once. Unity
        // lets an elastic drag run past the end and then springs it back.
        if (movementType != MovementType.Unrestricted)
            for (int axis = 0; axis < 2; axis++)
            {
                if (Hidden(axis) <= 0f) { var p = m_Content.anchoredPosition; p[axis] = old[axis]; m_Content.anchoredPosition = p; continue; }
                float n = GetNormalizedPosition(axis);
                if (n < 0f || n > 1f) SetNormalizedPosition(Mathf.Clamp01(n), axis);
            }
        NotifyMoved();
    }

    private void NotifyMoved()
    {
        if (m_Content == null || m_Content.anchoredPosition == m_LastPosition) return;
        m_LastPosition = m_Content.anchoredPosition;
        UpdateScrollbars();
        onValueChanged.Invoke(normalizedPosition);
    }

    private void UpdateScrollbars()
    {
        for (int axis = 0; axis < 2; axis++)
        {
            var bar = axis == 0 ? m_HorizontalScrollbar : m_VerticalScrollbar;
            if (bar == null) continue;
            ContentRange(axis, out var min, out var max);
            float view = viewRect.rect.size[axis];
            bar.size = max - min > 0f ? Mathf.Clamp01(view / (max - min)) : 1f;
            bar.SetValueWithoutNotify(GetNormalizedPosition(axis));
            var visibility = axis == 0 ? horizontalScrollbarVisibility : verticalScrollbarVisibility;
            // AutoHideAndExpandViewport acts like AutoHide here. The bar is hidden when the
            // content fits, but the viewport is not resized into the bar's space as Unity does.
            if (visibility != ScrollbarVisibility.Permanent && bar.gameObject.activeSelf != Hidden(axis) > 0f)
                bar.gameObject.SetActive(Hidden(axis) > 0f);
        }
    }

    public override void OnEnable()
    {
        if (m_HorizontalScrollbar != null) m_HorizontalScrollbar.onValueChanged.AddListener(SetHorizontalNormalizedPosition);
        if (m_VerticalScrollbar != null) m_VerticalScrollbar.onValueChanged.AddListener(SetVerticalNormalizedPosition);
    }

    public override void OnDisable()
    {
        if (m_HorizontalScrollbar != null) m_HorizontalScrollbar.onValueChanged.RemoveListener(SetHorizontalNormalizedPosition);
        if (m_VerticalScrollbar != null) m_VerticalScrollbar.onValueChanged.RemoveListener(SetVerticalNormalizedPosition);
        m_Dragging = false;
        velocity = Vector2.zero;
    }

    // Content moved by other code is reported once a frame, as the engine does.
    // Restricted movement brings content that is out of range (it shrank, or moved past an end)
    // back along the scrolling axes; content that fits the view lines up on its pivot's side.
    public virtual void LateUpdate()
    {
        if (m_Content == null) return;
        for (int axis = 0; axis < 2 && !m_Dragging && movementType != MovementType.Unrestricted; axis++)
        {
            if (!(axis == 0 ? horizontal : vertical)) continue;
            ContentRange(axis, out var min, out var max);
            float excess = viewRect.rect.size[axis] - (max - min), n = GetNormalizedPosition(axis);
            float offset = excess >= 0f ? viewRect.rect.min[axis] + excess * m_Content.pivot[axis] - min : 0f;
            if (Mathf.Abs(offset) > 0.0001f) { var p = m_Content.anchoredPosition; p[axis] += offset; m_Content.anchoredPosition = p; }
            else if (n < 0f || n > 1f) SetNormalizedPosition(Mathf.Clamp01(n), axis);
        }
        if (m_Content.anchoredPosition != m_LastPosition) NotifyMoved();
        else UpdateScrollbars();
    }

    public virtual void StopMovement() => velocity = Vector2.zero;

    public virtual void OnScroll(PointerEventData data)
    {
        if (!IsActive() || m_Content == null) return;
        var delta = data.scrollDelta;
        if (vertical && !horizontal) { if (Mathf.Abs(delta.x) > Mathf.Abs(delta.y)) delta.y = delta.x; delta.x = 0f; }
        if (horizontal && !vertical) { if (Mathf.Abs(delta.y) > Mathf.Abs(delta.x)) delta.x = delta.y; delta.y = 0f; }
        // Wheel up shows what lies above: the content moves down.
        var position = m_Content.anchoredPosition;
        // The x delta is subtracted as well. A delta that starts on the x axis therefore moves the
        // content the other way from Unity, which negates only the y delta and adds the x delta.
        position.x -= delta.x * scrollSensitivity;
        position.y -= delta.y * scrollSensitivity;
        MoveContent(position);
    }

    public virtual void OnInitializePotentialDrag(PointerEventData eventData) => velocity = Vector2.zero;

    public virtual void OnBeginDrag(PointerEventData eventData)
    {
        if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || m_Content == null) return;
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(viewRect, eventData.position, eventData.pressEventCamera, out m_DragStartPointer)) return;
        m_DragStartContent = m_Content.anchoredPosition;
        m_Dragging = true;
    }

    public virtual void OnDrag(PointerEventData eventData)
    {
        if (!m_Dragging || eventData.button != PointerEventData.InputButton.Left || !IsActive()) return;
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(viewRect, eventData.position, eventData.pressEventCamera, out var local)) return;
        MoveContent(m_DragStartContent + (local - m_DragStartPointer));
    }

    public virtual void OnEndDrag(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Left) m_Dragging = false;
    }
}
