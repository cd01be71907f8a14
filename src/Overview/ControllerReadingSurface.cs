/*
 * Turns a selectable panel into a gamepad reading mode: submitting it engages browsing, after
 * which d-pad moves and the right stick scroll its ScrollRect, or the TryMovePage callback,
 * instead of moving selection. The static _active field holds the single surface allowed to
 * browse, and the static list feeds ForScroll lookups. Update polls every frame and disengages
 * when selection, interactability or gamepad mode is lost, or Back is pressed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
namespace ModConfigEnhance.Overview {
    // Click or press A over an independent reading panel to borrow its controller axes.
    // B, or moving the selection elsewhere, releases it.
    internal class ControllerReadingSurface:Selectable,ISubmitHandler,ICancelHandler {
        static readonly List<ControllerReadingSurface> Surfaces=new List<ControllerReadingSurface>();
        static ControllerReadingSurface _active;int _scrollFrame=-1;
        internal ScrollRect Scroll;internal Func<float,bool> TryMovePage;internal float StickSpeed=900f;internal bool IsBrowsing=>_browsing;bool _browsing;
        internal Action Links;
        public override void OnEnable(){base.OnEnable();if(!Surfaces.Contains(this))Surfaces.Add(this);}
        public override void OnDisable(){Engage(false);Surfaces.Remove(this);base.OnDisable();}
        public override void OnDeselect(BaseEventData data){Engage(false);base.OnDeselect(data);}
        /// <summary>
        /// The first submit under a gamepad engages; while browsing, or without a gamepad, submit
        /// invokes Links instead. The event is used either way, even when Links is null.
        /// </summary>
        public void OnSubmit(BaseEventData data){if(!IsActive()||!IsInteractable())return;if(GamepadSupport.IsGamepad&&!_browsing)Engage(true);else Links?.Invoke();data.Use();}
        public void OnCancel(BaseEventData data){if(ConsumeBack())data.Use();}
        /// <summary>
        /// Engaging one surface first releases any other, so _active never points at more than one
        /// browsing surface.
        /// </summary>
        void Engage(bool value){if(value&&_active!=null&&_active!=this)_active.Engage(false);
            _browsing=value;if(value){_active=this;BackGuard.Reset();}
            else if(_active==this)_active=null;
            var highlight=GetComponent<GamepadSupport.FocusHighlight>();if(highlight!=null)highlight.SetEngaged(value);
            if(!value)GamepadIntent.Release(this);}
        // Releases the engaged surface and swallows Back until the next frame.
        internal static bool ConsumeBack(){
            // Returns false when nothing is browsing, so OnCancel leaves the event unused for
            // other Back handlers.
            if(_active==null||!_active._browsing||!GamepadSupport.IsGamepad)return false;
            _active.Engage(false);GamepadSupport.SwallowBackUntil=Time.frameCount+1;return true;
        }
        public override void OnMove(AxisEventData data){
            if(!_browsing||!GamepadSupport.IsGamepad){base.OnMove(data);return;}
            if(data.moveDir==MoveDirection.Up||data.moveDir==MoveDirection.Down){
                var pad=Gamepad.current;
                bool held=pad!=null&&(data.moveDir==MoveDirection.Up?pad.dpad.up.isPressed:pad.dpad.down.isPressed);
                MovePage(ReadingInput.Step(data.moveDir==MoveDirection.Up,held));
            }else if(data.moveDir==MoveDirection.Left||data.moveDir==MoveDirection.Right){
                if(Scroll!=null&&Scroll.horizontal){var pad=Gamepad.current;
                    bool left=data.moveDir==MoveDirection.Left;
                    bool held=pad!=null&&(left?pad.dpad.left.isPressed:pad.dpad.right.isPressed);
                    MoveHorizontal(ReadingInput.Step(left,held));}
            }
            // Every move is consumed while browsing, even left or right on a panel that cannot
            // scroll sideways, so navigation never leaves the surface.
            data.Use();
        }
        // While engaged and still selected, B or Escape releases the surface and the right stick scrolls it.
        void Update(){
            if(!_browsing)return;
            var es=EventSystem.current;
            if(!GamepadSupport.IsGamepad||!IsInteractable()||es==null||es.currentSelectedGameObject!=gameObject){Engage(false);return;}
            var pad=Gamepad.current;
            // Returns right after releasing, so the frame that handles Back does no scrolling.
            if((pad!=null&&pad.buttonEast.wasPressedThisFrame)||(Keyboard.current!=null&&Keyboard.current.escapeKey.wasPressedThisFrame)){ConsumeBack();return;}
            GamepadIntent.HoldNavigation(this,GamepadIntent.RightStickHeld);
            ScrollRightStick();
        }
        // Scrolls at most once per frame; returns whether anything moved.
        internal bool ScrollRightStick(){
            // Update calls this, and it is internal so other code can too; _scrollFrame makes a
            // second call in the same frame return false.
            if(!_browsing||!GamepadSupport.IsGamepad||_scrollFrame==Time.frameCount)return false;
            _scrollFrame=Time.frameCount;
            float y=GamepadIntent.ScrollY,x=GamepadIntent.ScrollX;
            // Multiplying by unscaledDeltaTime keeps the distance per second steady across frame
            // rates and while the time scale is zero.
            float amount=GamepadIntent.ScrollSpeed(StickSpeed)*Time.unscaledDeltaTime;
            // Positive y yields a negative amount, which MovePage turns into a higher normalized
            // position, toward the top.
            bool vertical=y!=0f&&MovePage(-y*amount);
            bool horizontal=x!=0f&&MoveHorizontal(x*amount);
            return vertical|horizontal;
        }
        bool MovePage(float amount){
            // When TryMovePage is set it replaces ScrollRect scrolling entirely and its result is
            // returned as is.
            if(TryMovePage!=null)return TryMovePage(amount);
            if(Scroll==null||Scroll.content==null||Scroll.viewport==null||!Scroll.vertical)return false;
            // Pixels become normalized units: content 1500 and viewport 500 give range 1000, so an
            // amount of 100 shifts the position by 0.1. A range of 1 or less means there is
            // nothing to scroll.
            float range=Scroll.content.rect.height-Scroll.viewport.rect.height;
            if(range<=1f)return false;
            float old=Scroll.verticalNormalizedPosition;
            // StopMovement clears inertia so the ScrollRect does not drift on after the position
            // is set.
            Scroll.StopMovement();Scroll.verticalNormalizedPosition=Mathf.Clamp01(old-amount/range);
            return Mathf.Abs(Scroll.verticalNormalizedPosition-old)>0.0001f;}
        bool MoveHorizontal(float amount){
            if(Scroll==null||Scroll.content==null||Scroll.viewport==null||!Scroll.horizontal)return false;
            float range=Scroll.content.rect.width-Scroll.viewport.rect.width;
            if(range<=1f)return false;
            float old=Scroll.horizontalNormalizedPosition;
            Scroll.StopMovement();Scroll.horizontalNormalizedPosition=Mathf.Clamp01(old+amount/range);
            return Mathf.Abs(Scroll.horizontalNormalizedPosition-old)>0.0001f;}
        internal static ControllerReadingSurface ForScroll(ScrollRect scroll){
            // Skips null entries, including destroyed components, and returns the first active
            // match, or null.
            foreach(var s in Surfaces)if(s!=null&&s.isActiveAndEnabled&&s.Scroll==scroll)return s;
            return null;
        }
    }
}
