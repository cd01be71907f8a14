// Stand-in for Unity's UnityEngine.EventSystems: selection, event data, handler interfaces, ExecuteEvents.
using System.Collections.Generic;

namespace UnityEngine.EventSystems;

public abstract class UIBehaviour : MonoBehaviour
{
    public virtual void Awake() { }
    public virtual void OnEnable() { }
    public virtual void Start() { }
    public virtual void OnDisable() { }
    public virtual void OnDestroy() { }
    public virtual bool IsActive() => isActiveAndEnabled;
    public virtual void OnRectTransformDimensionsChange() { }
    public virtual void OnCanvasGroupChanged() { }
}

public class EventSystem : UIBehaviour
{
    private static readonly List<EventSystem> Systems = new();
    private GameObject m_CurrentSelected;
    private bool m_SelectionGuard;

    public static EventSystem current
    {
        get => Systems.Count > 0 ? Systems[0] : null;
        set { if (value == null) return; Systems.Remove(value); Systems.Insert(0, value); }
    }

    public GameObject firstSelectedGameObject;
    public bool sendNavigationEvents = true;
    /// <summary>
    /// Only the first BaseInputModule component is used. Unity keeps a list of modules and
    /// activates the one whose ShouldActivateModule agrees.
    /// </summary>
    public BaseInputModule currentInputModule => GetComponent<BaseInputModule>();
    public GameObject currentSelectedGameObject => m_CurrentSelected;
    public bool alreadySelecting => m_SelectionGuard;

    public override void OnEnable() { if (!Systems.Contains(this)) Systems.Add(this); }
    public override void OnDisable() { Systems.Remove(this); }
    public override void Start() { if (firstSelectedGameObject != null && m_CurrentSelected == null) SetSelectedGameObject(firstSelectedGameObject); }

    public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));

    public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
    {
        // A nested selection made from inside a select or deselect handler is dropped silently.
        // Unity also refuses it, but logs an error.
        if (m_SelectionGuard) return;
        // A destroyed selection counts as none.
        if (m_CurrentSelected == null) m_CurrentSelected = null;
        if (selected == m_CurrentSelected) return;
        m_SelectionGuard = true;
        try
        {
            ExecuteEvents.Execute(m_CurrentSelected, pointer, ExecuteEvents.deselectHandler);
            m_CurrentSelected = selected;
            ExecuteEvents.Execute(m_CurrentSelected, pointer, ExecuteEvents.selectHandler);
        }
        finally { m_SelectionGuard = false; }
    }

    // The current system lets its input module turn this frame's keys and buttons into events.
    public virtual void Update()
    {
        if (current != this) return;
        var module = currentInputModule;
        if (module != null && module.isActiveAndEnabled) module.Process();
    }
}

public abstract class BaseInputModule : UIBehaviour
{
    public EventSystem eventSystem => GetComponent<EventSystem>();
    public abstract void Process();
}

// Navigation from the keyboard and the pad: arrows, d-pad or left stick move the selection (again
// after repeatDelay, then inputActionsPerSecond times a second while held); Enter or the south
// button submit, Escape or the east button cancel. No pointer: the host sends pointer events itself.
public class StandaloneInputModule : BaseInputModule
{
    public float repeatDelay { get; set; } = 0.5f;
    public float inputActionsPerSecond { get; set; } = 10f;
    private MoveDirection m_HeldDirection = MoveDirection.None;
    private float m_NextMove;

    private static MoveDirection HeldDirection()
    {
        var pad = InputSystem.Gamepad.current;
        var keys = InputSystem.Keyboard.current;
        bool Held(InputSystem.Key key, InputSystem.Controls.ButtonControl dpad, InputSystem.Controls.ButtonControl stick)
            => (keys != null && keys[key].isPressed) || (pad != null && (dpad.isPressed || stick.isPressed));
        if (Held(InputSystem.Key.UpArrow, pad?.dpad.up, pad?.leftStick.up)) return MoveDirection.Up;
        if (Held(InputSystem.Key.DownArrow, pad?.dpad.down, pad?.leftStick.down)) return MoveDirection.Down;
        if (Held(InputSystem.Key.LeftArrow, pad?.dpad.left, pad?.leftStick.left)) return MoveDirection.Left;
        if (Held(InputSystem.Key.RightArrow, pad?.dpad.right, pad?.leftStick.right)) return MoveDirection.Right;
        return MoveDirection.None;
    }

    private static Vector2 Vector(MoveDirection direction) => direction switch
    {
        MoveDirection.Up => Vector2.up, MoveDirection.Down => Vector2.down,
        MoveDirection.Left => Vector2.left, MoveDirection.Right => Vector2.right, _ => Vector2.zero,
    };

    public override void Process()
    {
        var system = eventSystem;
        if (system == null) return;
        var selected = system.currentSelectedGameObject;
        // Whether an updateSelected handler calls Use on the event is not checked, so move, submit
        // and cancel are still sent. Unity's StandaloneInputModule skips navigation when the event
        // was used.
        if (selected != null) ExecuteEvents.Execute(selected, new BaseEventData(system), ExecuteEvents.updateSelectedHandler);
        var direction = HeldDirection();
        bool move = false;
        if (direction == MoveDirection.None) m_HeldDirection = direction;
        else if (direction != m_HeldDirection) { m_HeldDirection = direction; m_NextMove = Time.unscaledTime + repeatDelay; move = true; }
        else if (Time.unscaledTime >= m_NextMove) { m_NextMove = Time.unscaledTime + 1f / Mathf.Max(1f, inputActionsPerSecond); move = true; }
        if (!system.sendNavigationEvents) return;
        selected = system.currentSelectedGameObject;
        if (selected == null) return;
        var pad = InputSystem.Gamepad.current;
        var keys = InputSystem.Keyboard.current;
        if (move)
        {
            var data = new AxisEventData(system) { moveDir = direction, moveVector = Vector(direction) };
            ExecuteEvents.Execute(selected, data, ExecuteEvents.moveHandler);
        }
        else if ((pad != null && pad.buttonSouth.wasPressedThisFrame) || (keys != null && (keys[InputSystem.Key.Enter].wasPressedThisFrame || keys[InputSystem.Key.NumpadEnter].wasPressedThisFrame)))
            ExecuteEvents.Execute(selected, new BaseEventData(system), ExecuteEvents.submitHandler);
        else if ((pad != null && pad.buttonEast.wasPressedThisFrame) || (keys != null && keys[InputSystem.Key.Escape].wasPressedThisFrame))
            ExecuteEvents.Execute(selected, new BaseEventData(system), ExecuteEvents.cancelHandler);
    }
}

public abstract class BaseRaycaster : UIBehaviour { }

public class BaseEventData
{
    private bool m_Used;
    public BaseEventData(EventSystem eventSystem) { this.eventSystem = eventSystem; }
    public EventSystem eventSystem { get; }
    public BaseInputModule currentInputModule => eventSystem != null ? eventSystem.currentInputModule : null;
    public GameObject selectedObject
    {
        get => eventSystem != null ? eventSystem.currentSelectedGameObject : null;
        set => eventSystem?.SetSelectedGameObject(value, this);
    }
    public bool used => m_Used;
    public void Use() => m_Used = true;
    public void Reset() => m_Used = false;
}

public class AxisEventData : BaseEventData
{
    public AxisEventData(EventSystem eventSystem) : base(eventSystem) { }
    public Vector2 moveVector { get; set; }
    public MoveDirection moveDir { get; set; }
}

public class PointerEventData : BaseEventData
{
    public enum InputButton { Left = 0, Right = 1, Middle = 2 }

    public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
    public GameObject pointerEnter { get; set; }
    public GameObject rawPointerPress { get; set; }
    public GameObject pointerClick { get; set; }
    public GameObject pointerPress { get; set; }
    public RaycastResult pointerCurrentRaycast { get; set; }
    public RaycastResult pointerPressRaycast { get; set; }
    public List<GameObject> hovered = new();
    public bool eligibleForClick { get; set; }
    public int pointerId { get; set; } = -1;
    public Vector2 position { get; set; }
    public Vector2 delta { get; set; }
    public Vector2 pressPosition { get; set; }
    public float clickTime { get; set; }
    public int clickCount { get; set; }
    public Vector2 scrollDelta { get; set; }
    public bool useDragThreshold { get; set; } = true;
    public InputButton button { get; set; }
    /// <summary>
    /// Both cameras are always null here. Unity reads them from the raycaster module of the current
    /// or press raycast result.
    /// </summary>
    public Camera enterEventCamera => null;
    public Camera pressEventCamera => null;
}

public enum MoveDirection { Left, Up, Right, Down, None }

public struct RaycastResult
{
    public GameObject gameObject;
    public Vector2 screenPosition;
}

public interface IEventSystemHandler { }
public interface IPointerMoveHandler : IEventSystemHandler { void OnPointerMove(PointerEventData eventData); }
public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
public interface IInitializePotentialDragHandler : IEventSystemHandler { void OnInitializePotentialDrag(PointerEventData eventData); }
public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
public interface IDropHandler : IEventSystemHandler { void OnDrop(PointerEventData eventData); }
public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
public interface IUpdateSelectedHandler : IEventSystemHandler { void OnUpdateSelected(BaseEventData eventData); }
public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
public interface IMoveHandler : IEventSystemHandler { void OnMove(AxisEventData eventData); }
public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }
public interface ICancelHandler : IEventSystemHandler { void OnCancel(BaseEventData eventData); }

public static class ExecuteEvents
{
    public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);

    /// <summary>
    /// Data of the wrong type gives null here, where Unity throws an ArgumentException.
    /// </summary>
    public static T ValidateEventData<T>(BaseEventData data) where T : class => data as T;

    public static EventFunction<IPointerMoveHandler> pointerMoveHandler { get; } = (h, d) => h.OnPointerMove((PointerEventData)d);
    public static EventFunction<IPointerEnterHandler> pointerEnterHandler { get; } = (h, d) => h.OnPointerEnter((PointerEventData)d);
    public static EventFunction<IPointerExitHandler> pointerExitHandler { get; } = (h, d) => h.OnPointerExit((PointerEventData)d);
    public static EventFunction<IPointerDownHandler> pointerDownHandler { get; } = (h, d) => h.OnPointerDown((PointerEventData)d);
    public static EventFunction<IPointerUpHandler> pointerUpHandler { get; } = (h, d) => h.OnPointerUp((PointerEventData)d);
    public static EventFunction<IPointerClickHandler> pointerClickHandler { get; } = (h, d) => h.OnPointerClick((PointerEventData)d);
    public static EventFunction<IInitializePotentialDragHandler> initializePotentialDrag { get; } = (h, d) => h.OnInitializePotentialDrag((PointerEventData)d);
    public static EventFunction<IBeginDragHandler> beginDragHandler { get; } = (h, d) => h.OnBeginDrag((PointerEventData)d);
    public static EventFunction<IDragHandler> dragHandler { get; } = (h, d) => h.OnDrag((PointerEventData)d);
    public static EventFunction<IEndDragHandler> endDragHandler { get; } = (h, d) => h.OnEndDrag((PointerEventData)d);
    public static EventFunction<IDropHandler> dropHandler { get; } = (h, d) => h.OnDrop((PointerEventData)d);
    public static EventFunction<IScrollHandler> scrollHandler { get; } = (h, d) => h.OnScroll((PointerEventData)d);
    public static EventFunction<IUpdateSelectedHandler> updateSelectedHandler { get; } = (h, d) => h.OnUpdateSelected(d);
    public static EventFunction<ISelectHandler> selectHandler { get; } = (h, d) => h.OnSelect(d);
    public static EventFunction<IDeselectHandler> deselectHandler { get; } = (h, d) => h.OnDeselect(d);
    public static EventFunction<IMoveHandler> moveHandler { get; } = (h, d) => h.OnMove((AxisEventData)d);
    public static EventFunction<ISubmitHandler> submitHandler { get; } = (h, d) => h.OnSubmit(d);
    public static EventFunction<ICancelHandler> cancelHandler { get; } = (h, d) => h.OnCancel(d);

    // The handlers of T on the object, active and enabled ones only.
    private static List<T> Handlers<T>(GameObject go) where T : IEventSystemHandler
    {
        var list = new List<T>();
        if (go == null || !go.activeInHierarchy) return list;
        foreach (var component in go.GetComponents<Component>())
            if (component is T handler && (component is not Behaviour behaviour || behaviour.isActiveAndEnabled)) list.Add(handler);
        return list;
    }

    public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
    {
        var handlers = Handlers<T>(target);
        foreach (var handler in handlers)
        {
            try { functor(handler, eventData); }
            catch (System.Exception e) { Debug.LogException(e); }
        }
        return handlers.Count > 0;
    }

    public static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData eventData, EventFunction<T> callbackFunction) where T : IEventSystemHandler
    {
        var handler = GetEventHandler<T>(root);
        if (handler != null) Execute(handler, eventData, callbackFunction);
        return handler;
    }

    public static bool CanHandleEvent<T>(GameObject go) where T : IEventSystemHandler => Handlers<T>(go).Count > 0;

    public static GameObject GetEventHandler<T>(GameObject root) where T : IEventSystemHandler
    {
        for (var t = root != null ? root.transform : null; t != null; t = t.parent)
            if (CanHandleEvent<T>(t.gameObject)) return t.gameObject;
        return null;
    }
}
