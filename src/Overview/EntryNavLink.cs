using Zorro.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
namespace ModConfigEnhance.Overview {
    // Links this selectable with the nearest interactable peer on its page.
    internal sealed class EntryNavLink:MonoBehaviour {
        // Consumed once by the next link that wires up; under a gamepad it takes focus.
        internal static bool ReturnFocus;
        /// <summary>
        /// -1 means no wiring is pending; each enable schedules one pass.
        /// </summary>
        int _linkAt=-1;
        // Peers may not be ready yet, so wire two frames after activation.
        void OnEnable(){_linkAt=Time.frameCount+2;}
        void Update(){
            if(_linkAt<0||Time.frameCount<_linkAt)return;
            _linkAt=-1;var own=GetComponent<Selectable>();if(own==null)return;
            // Search within the enclosing UIPage, or the parent when there is none.
            Transform cur=transform.parent;while(cur!=null&&cur.GetComponent<UIPage>()==null)cur=cur.parent;
            // Without a parent, there is nothing to search and no links are made.
            if(cur==null)cur=transform.parent;if(cur==null)return;
            Selectable target=null;float best=float.MaxValue;
            // Skip own descendants; explicit peers without a left link point back here.
            foreach(var peer in cur.GetComponentsInChildren<Selectable>(false)){
                if(peer==own||!peer.IsInteractable()||peer.transform.IsChildOf(transform))continue;
                var pn=peer.navigation;
                // Every explicit peer without a left link gets one pointing here, not only the
                // nearest.
                if(pn.mode==Navigation.Mode.Explicit&&pn.selectOnLeft==null){pn.selectOnLeft=own;peer.navigation=pn;}
                // The nearest peer is chosen by squared world-space distance; the square root is
                // not needed for comparison.
                float d=(peer.transform.position-transform.position).sqrMagnitude;if(d<best){best=d;target=peer;}
            }
            if(target==null)return;
            // Right and down both lead to the nearest peer; own up and left links are cleared.
            var n=own.navigation;n.mode=Navigation.Mode.Explicit;n.selectOnRight=target;n.selectOnDown=target;
            own.navigation=n;
            // ReturnFocus is cleared only when a target was found; otherwise it waits for a later
            // link.
            if(ReturnFocus){ReturnFocus=false;
                if(GamepadSupport.IsGamepad)EventSystem.current?.SetSelectedGameObject(gameObject);}
            // An automatic target gets explicit navigation whose left leads back here.
            var tn=target.navigation;
            // An automatic target's neighbours are resolved now and frozen, so later layout
            // changes no longer update them. Targets in other modes are left as they are.
            if(tn.mode==Navigation.Mode.Automatic){var fixedNav=new Navigation{
                mode=Navigation.Mode.Explicit,
                selectOnUp=target.FindSelectableOnUp(),selectOnDown=target.FindSelectableOnDown(),
                selectOnLeft=own,selectOnRight=target.FindSelectableOnRight()};
                target.navigation=fixedNav;}
        }
    }
    internal static class FlatListRow {
        // Flat list row button; brightens while focused or pointed at.
        internal static Button Create(Transform parent,System.Action clicked,float width,float height,Color background){
            var row=OverviewUi.Rect("ListRow",parent);OverviewUi.Place(row,0f,0f,width,height);
            var image=row.gameObject.AddComponent<Image>();image.color=background;
            var button=row.gameObject.AddComponent<Button>();button.targetGraphic=image;button.transition=Selectable.Transition.ColorTint;
            // Selected uses the highlighted tint, so gamepad focus looks like mouse hover.
            var colors=button.colors;colors.normalColor=Color.white;colors.highlightedColor=new Color(1.15f,1.15f,1.15f,1f);colors.selectedColor=colors.highlightedColor;button.colors=colors;
            // Exceptions from the callback are logged rather than thrown out of the click event.
            button.onClick.AddListener(()=>{try{clicked();}catch(System.Exception exception){Plugin.Log.LogError(exception);}});
            return button;
        }
    }
}
