// Stand-in for Unity's UnityEngine.UI selectables: Selectable, Navigation, ColorBlock, AnimationTriggers, Button, Toggle, ToggleGroup.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI;

public struct Navigation : IEquatable<Navigation>
{
    [Flags]
    public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }

    private Mode m_Mode;
    public Mode mode { get => m_Mode; set => m_Mode = value; }
    public Selectable selectOnUp { get; set; }
    public Selectable selectOnDown { get; set; }
    public Selectable selectOnLeft { get; set; }
    public Selectable selectOnRight { get; set; }
    public static Navigation defaultNavigation => new() { mode = Mode.Automatic };
    public bool Equals(Navigation other) => mode == other.mode && selectOnUp == other.selectOnUp && selectOnDown == other.selectOnDown && selectOnLeft == other.selectOnLeft && selectOnRight == other.selectOnRight;
}

public struct ColorBlock : IEquatable<ColorBlock>
{
    public Color normalColor { get; set; }
    public Color highlightedColor { get; set; }
    public Color pressedColor { get; set; }
    public Color selectedColor { get; set; }
    public Color disabledColor { get; set; }
    public float colorMultiplier { get; set; }
    public float fadeDuration { get; set; }
    public static ColorBlock defaultColorBlock => new()
    {
        normalColor = new Color32(255, 255, 255, 255),
        highlightedColor = new Color32(245, 245, 245, 255),
        pressedColor = new Color32(200, 200, 200, 255),
        selectedColor = new Color32(245, 245, 245, 255),
        disabledColor = new Color32(200, 200, 200, 128),
        colorMultiplier = 1f,
        fadeDuration = 0.1f,
    };
    public bool Equals(ColorBlock other) => normalColor == other.normalColor && highlightedColor == other.highlightedColor && pressedColor == other.pressedColor && selectedColor == other.selectedColor && disabledColor == other.disabledColor && colorMultiplier == other.colorMultiplier && fadeDuration == other.fadeDuration;
}

// The trigger that each selection state fires on the selectable's Animator (Animation transition).
public class AnimationTriggers
{
    public string normalTrigger = "Normal", highlightedTrigger = "Highlighted", pressedTrigger = "Pressed",
        selectedTrigger = "Selected", disabledTrigger = "Disabled";
}

public class Selectable : UIBehaviour, IMoveHandler, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
{
    public enum Transition { None, ColorTint, SpriteSwap, Animation }
    public enum SelectionState { Normal, Highlighted, Pressed, Selected, Disabled }

    private static readonly List<Selectable> s_Selectables = new();

    [SerializeField] public Navigation m_Navigation = Navigation.defaultNavigation;
    [SerializeField] public Transition m_Transition = Transition.ColorTint;
    [SerializeField] public ColorBlock m_Colors = ColorBlock.defaultColorBlock;
    [SerializeField] public bool m_Interactable = true;
    [SerializeField] public Graphic m_TargetGraphic;
    [SerializeField] public AnimationTriggers m_AnimationTriggers = new();

    public Navigation navigation { get => m_Navigation; set => m_Navigation = value; }
    public Transition transition { get => m_Transition; set { m_Transition = value; OnSetProperty(); } }
    public ColorBlock colors { get => m_Colors; set { m_Colors = value; OnSetProperty(); } }
    public Graphic targetGraphic { get => m_TargetGraphic; set { m_TargetGraphic = value; OnSetProperty(); } }
    public AnimationTriggers animationTriggers { get => m_AnimationTriggers; set { m_AnimationTriggers = value; OnSetProperty(); } }
    public bool interactable
    {
        get => m_Interactable;
        set
        {
            if (m_Interactable == value) return;
            m_Interactable = value;
            if (!value && EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject)
                EventSystem.current.SetSelectedGameObject(null);
            OnSetProperty();
        }
    }

    private bool isPointerInside, isPointerDown, hasSelection;

    public SelectionState currentSelectionState
    {
        get
        {
            if (!IsInteractable()) return SelectionState.Disabled;
            if (isPointerDown) return SelectionState.Pressed;
            if (hasSelection) return SelectionState.Selected;
            if (isPointerInside) return SelectionState.Highlighted;
            return SelectionState.Normal;
        }
    }

    public override void Awake() { if (m_TargetGraphic == null) m_TargetGraphic = GetComponent<Graphic>(); }

    public override void OnEnable()
    {
        if (!s_Selectables.Contains(this)) s_Selectables.Add(this);
        if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject) hasSelection = true;
        isPointerDown = false;
        DoStateTransition(currentSelectionState, true);
    }

    public override void OnDisable()
    {
        s_Selectables.Remove(this);
        InstantClearState();
    }

    public override void OnCanvasGroupChanged() => OnSetProperty();

    // Interactable when the flag is on and no CanvasGroup above forbids it.
    public virtual bool IsInteractable()
    {
        if (!m_Interactable) return false;
        for (var t = transform; t != null; t = t.parent)
        {
            var group = t.GetComponent<CanvasGroup>();
            if (group != null && group.enabled)
            {
                if (!group.interactable) return false;
                if (group.ignoreParentGroups) break;
            }
        }
        return true;
    }

    private void OnSetProperty() => DoStateTransition(currentSelectionState, false);

    private void InstantClearState()
    {
        isPointerInside = false;
        isPointerDown = false;
        hasSelection = false;
        DoStateTransition(SelectionState.Normal, true);
    }

    // ColorTint fades the target graphic to the state's colour; Animation fires the state's trigger
    // on an enabled Animator.
    public virtual void DoStateTransition(SelectionState state, bool instant)
    {
        if (!gameObject.activeInHierarchy) return;
        if (m_Transition == Transition.Animation)
        {
            var t = m_AnimationTriggers;
            var trigger = ForState(state, t.normalTrigger, t.highlightedTrigger, t.pressedTrigger, t.selectedTrigger, t.disabledTrigger);
            var animator = GetComponent<Animator>();
            // Unity resets all five triggers before setting this one, and skips an Animator with
            // no bound playables. This stub only sets the new trigger, so earlier ones can stay
            // pending.
            if (animator != null && animator.isActiveAndEnabled && !string.IsNullOrEmpty(trigger)) animator.SetTrigger(trigger);
            return;
        }
        // SpriteSwap does nothing in this stub, while Unity puts the state's sprite from the
        // SpriteState on the target Image.
        if (m_TargetGraphic == null || m_Transition != Transition.ColorTint) return;
        var c = m_Colors;
        var tint = ForState(state, c.normalColor, c.highlightedColor, c.pressedColor, c.selectedColor, c.disabledColor);
        m_TargetGraphic.CrossFadeColor(tint * c.colorMultiplier, instant ? 0f : c.fadeDuration, true, true);
    }

    private static T ForState<T>(SelectionState state, T normal, T highlighted, T pressed, T selected, T disabled) => state switch
    {
        SelectionState.Highlighted => highlighted,
        SelectionState.Pressed => pressed,
        SelectionState.Selected => selected,
        SelectionState.Disabled => disabled,
        _ => normal,
    };

    public virtual void Select()
    {
        var system = EventSystem.current;
        if (system == null || system.alreadySelecting) return;
        system.SetSelectedGameObject(gameObject);
    }

    // The world centre of a selectable's rect.
    private static Vector3 Centre(Selectable s)
    {
        var rt = s.transform as RectTransform;
        return rt != null ? rt.TransformPoint(rt.rect.center) : s.transform.position;
    }

    // Among the other navigable selectables, the one whose centre lies towards dir, preferring
    // near and well aligned ones (score: projection over squared distance).
    public Selectable FindSelectable(Vector3 dir)
    {
        dir = dir.normalized;
        // Unity starts the search at the point on this rect's edge facing dir, and with wrapAround
        // on it can wrap to the far side. This stub measures from the centre and never wraps.
        var origin = Centre(this);
        Selectable best = null;
        float bestScore = 0f;
        foreach (var s in s_Selectables)
        {
            if (s == this || s == null || !s.IsInteractable() || !s.IsActive() || s.navigation.mode == Navigation.Mode.None) continue;
            var offset = Centre(s) - origin;
            float along = Vector3.Dot(dir, offset);
            if (along <= 0f) continue;
            float score = along / offset.sqrMagnitude;
            if (score > bestScore) { bestScore = score; best = s; }
        }
        return best;
    }

    /// <summary>
    /// Unity turns each direction by this transform's rotation before searching, but these four
    /// lookups use the unrotated world axes.
    /// </summary>
    public virtual Selectable FindSelectableOnLeft() => m_Navigation.mode == Navigation.Mode.Explicit ? m_Navigation.selectOnLeft : (m_Navigation.mode & Navigation.Mode.Horizontal) != 0 ? FindSelectable(Vector3.left) : null;
    public virtual Selectable FindSelectableOnRight() => m_Navigation.mode == Navigation.Mode.Explicit ? m_Navigation.selectOnRight : (m_Navigation.mode & Navigation.Mode.Horizontal) != 0 ? FindSelectable(Vector3.right) : null;
    public virtual Selectable FindSelectableOnUp() => m_Navigation.mode == Navigation.Mode.Explicit ? m_Navigation.selectOnUp : (m_Navigation.mode & Navigation.Mode.Vertical) != 0 ? FindSelectable(Vector3.up) : null;
    public virtual Selectable FindSelectableOnDown() => m_Navigation.mode == Navigation.Mode.Explicit ? m_Navigation.selectOnDown : (m_Navigation.mode & Navigation.Mode.Vertical) != 0 ? FindSelectable(Vector3.down) : null;

    private void Navigate(AxisEventData eventData, Selectable sel)
    {
        if (sel != null && sel.IsActive()) eventData.selectedObject = sel.gameObject;
    }

    public virtual void OnMove(AxisEventData eventData)
    {
        switch (eventData.moveDir)
        {
            case MoveDirection.Right: Navigate(eventData, FindSelectableOnRight()); break;
            case MoveDirection.Up: Navigate(eventData, FindSelectableOnUp()); break;
            case MoveDirection.Left: Navigate(eventData, FindSelectableOnLeft()); break;
            case MoveDirection.Down: Navigate(eventData, FindSelectableOnDown()); break;
        }
    }

    public virtual void OnPointerDown(PointerEventData eventData)
    {
        if (eventData.button != PointerEventData.InputButton.Left) return;
        if (IsInteractable() && navigation.mode != Navigation.Mode.None && EventSystem.current != null)
            EventSystem.current.SetSelectedGameObject(gameObject, eventData);
        isPointerDown = true;
        OnSetProperty();
    }

    public virtual void OnPointerUp(PointerEventData eventData)
    {
        if (eventData.button != PointerEventData.InputButton.Left) return;
        isPointerDown = false;
        OnSetProperty();
    }

    public virtual void OnPointerEnter(PointerEventData eventData) { isPointerInside = true; OnSetProperty(); }
    public virtual void OnPointerExit(PointerEventData eventData) { isPointerInside = false; OnSetProperty(); }
    public virtual void OnSelect(BaseEventData eventData) { hasSelection = true; OnSetProperty(); }
    public virtual void OnDeselect(BaseEventData eventData) { hasSelection = false; OnSetProperty(); }
}

public class Button : Selectable, IPointerClickHandler, ISubmitHandler
{
    public class ButtonClickedEvent : UnityEvent { }

    [SerializeField] public ButtonClickedEvent m_OnClick = new();
    public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }

    private void Press()
    {
        if (!IsActive() || !IsInteractable()) return;
        m_OnClick.Invoke();
    }

    public virtual void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.button != PointerEventData.InputButton.Left) return;
        Press();
    }

    /// <summary>
    /// Unity's Button also shows the Pressed state on submit and then fades back. Here submit only
    /// invokes onClick.
    /// </summary>
    public virtual void OnSubmit(BaseEventData eventData) => Press();
}

public class Toggle : Selectable, IPointerClickHandler, ISubmitHandler
{
    public class ToggleEvent : UnityEvent<bool> { }

    public Graphic graphic;
    public ToggleEvent onValueChanged = new();
    [SerializeField] public ToggleGroup m_Group;
    [SerializeField] public bool m_IsOn;

    public ToggleGroup group
    {
        get => m_Group;
        set
        {
            if (m_Group != null) m_Group.UnregisterToggle(this);
            m_Group = value;
            if (value != null && IsActive()) value.RegisterToggle(this);
            if (value != null && m_IsOn && IsActive()) value.NotifyToggleOn(this);
        }
    }

    public bool isOn { get => m_IsOn; set => Set(value, true); }
    public void SetIsOnWithoutNotify(bool value) => Set(value, false);

    public override void OnEnable()
    {
        base.OnEnable();
        if (m_Group != null) m_Group.RegisterToggle(this);
        PlayEffect();
    }

    public override void OnDisable()
    {
        if (m_Group != null) m_Group.UnregisterToggle(this);
        base.OnDisable();
    }

    private void Set(bool value, bool sendCallback)
    {
        if (m_IsOn == value) return;
        m_IsOn = value;
        if (m_Group != null && m_Group.isActiveAndEnabled && IsActive())
        {
            // The last toggle on in a group that can't be all off stays on.
            if (m_IsOn || (!m_Group.AnyTogglesOn() && !m_Group.allowSwitchOff))
            {
                m_IsOn = true;
                m_Group.NotifyToggleOn(this, sendCallback);
            }
        }
        PlayEffect();
        if (sendCallback) onValueChanged.Invoke(m_IsOn);
    }

    private void PlayEffect()
    {
        // Always instant here. Unity's Toggle fades over 0.1 seconds on a change unless its
        // toggleTransition is None.
        if (graphic != null) graphic.CrossFadeAlpha(m_IsOn ? 1f : 0f, 0f, true);
    }

    private void InternalToggle()
    {
        if (!IsActive() || !IsInteractable()) return;
        isOn = !isOn;
    }

    public virtual void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.button != PointerEventData.InputButton.Left) return;
        InternalToggle();
    }

    public virtual void OnSubmit(BaseEventData eventData) => InternalToggle();
}

/// <summary>
/// On enable and on Start, Unity's ToggleGroup turns on the first registered toggle when switch-off
/// isn't allowed and none is on. This stub never does.
/// </summary>
public class ToggleGroup : UIBehaviour
{
    [SerializeField] public bool m_AllowSwitchOff;
    public bool allowSwitchOff { get => m_AllowSwitchOff; set => m_AllowSwitchOff = value; }
    public List<Toggle> m_Toggles = new();

    public void RegisterToggle(Toggle toggle) { if (!m_Toggles.Contains(toggle)) m_Toggles.Add(toggle); }
    public void UnregisterToggle(Toggle toggle) => m_Toggles.Remove(toggle);

    /// <summary>
    /// Unity throws ArgumentException when the toggle isn't registered in this group. This stub
    /// turns off every other toggle regardless.
    /// </summary>
    public void NotifyToggleOn(Toggle toggle, bool sendCallback = true)
    {
        foreach (var other in m_Toggles.ToArray())
        {
            if (other == toggle) continue;
            if (sendCallback) other.isOn = false; else other.SetIsOnWithoutNotify(false);
        }
    }

    public bool AnyTogglesOn() => m_Toggles.Any(t => t != null && t.isOn);
}
