using UnityEngine;
using UnityEngine.EventSystems;

namespace ModConfigEnhance.Overview;

/// <summary>
/// Destroying this component also destroys the separate Anchor object, so the anchor never outlives
/// its owner.
/// </summary>
internal sealed class PointerMenuAnchorLifetime : MonoBehaviour {
    internal GameObject Anchor;

    private void OnDestroy() {
        if (Anchor != null) {
            // A dropdown opened at the anchor by the menu's own action (closing the menu returns
            // the selection to the anchor, and Choose anchors to the selection) takes it over.
            foreach (var next in FindObjectsOfType<DropdownFocusReturn>()) {
                if (next.Anchor == Anchor.transform) {
                    next.gameObject.AddComponent<PointerMenuAnchorLifetime>().Anchor = Anchor;
                    return;
                }
            }
            Object.Destroy(Anchor);
        }
    }
}

internal sealed class OverviewVirtualMove : MonoBehaviour, IMoveHandler {
    internal System.Action<MoveDirection> Move;
    internal System.Func<bool> Sideways;

    public void OnMove(AxisEventData data) {
        if (data.moveDir == MoveDirection.Up || data.moveDir == MoveDirection.Down) {
            Move?.Invoke(data.moveDir);
            data.Use();
        }
        else if (Sideways?.Invoke() == true) {
            data.Use();
        }
    }
}
