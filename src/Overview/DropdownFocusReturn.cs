using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
namespace ModConfigEnhance.Overview {
    // When this object is disabled with nothing or one of its own children selected, focus returns to the anchor.
    internal sealed class DropdownFocusReturn:MonoBehaviour {
        internal RectTransform Anchor;
        void OnDisable(){var es=EventSystem.current;
            // Focus returns only to an active anchor; otherwise the selection is left alone.
            if(Anchor==null||!Anchor.gameObject.activeInHierarchy||es==null)return;
            var selected=es.currentSelectedGameObject;
            // IsChildOf is also true for this object itself, so having it selected counts too.
            if(selected==null||selected.transform.IsChildOf(transform))es.SetSelectedGameObject(Anchor.gameObject);
        }
    }
    internal sealed class EnablementBorderTint:MonoBehaviour {
        internal Graphic Target;internal Color Color;
        /// <summary>
        /// Reapplied in LateUpdate, so a colour set elsewhere during the frame is overwritten.
        /// </summary>
        void LateUpdate(){if(Target!=null&&Target.color!=Color)Target.color=Color;}
    }
}
