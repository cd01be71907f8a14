// Stand-in for the game's Zorro.UI and Zorro.Core parts: pages, page handler, transitions, tab groups, singleton assets.
using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Zorro.Core
{
    // One shared instance per asset type.
    public class SingletonAsset<T> where T : class, new()
    {
        public static T Instance { get; set; } = new T();
    }
}

namespace Zorro.ControllerSupport
{
    // The game's controller support; the plug-in only imports the namespace.
    public static class InputSchemeState { }
}

namespace Zorro.UI
{
    public abstract class PageTransistion
    {
        // Hides the page left and shows the page entered.
        public virtual void Transistion(UIPage from, UIPage to)
        {
            if (from != null) from.gameObject.SetActive(false);
            if (to != null) to.gameObject.SetActive(true);
        }
    }

    public class SetActivePageTransistion : PageTransistion { }

    public interface IHaveParentPage
    {
        (UIPage, PageTransistion) GetParentPage();
    }

    public class UIPage : MonoBehaviour
    {
        public T GetPageHandler<T>() where T : UIPageHandler => GetComponentInParent<T>(true);
        public virtual void OnPageEnter() { }
        public virtual void OnPageEntered() { }
        public virtual void OnPageExit() { }
    }

    public class UIPageHandler : MonoBehaviour
    {
        public UIPage currentPage;
        public event Action<UIPage> onPageTransition;

        public void TransistionToPage(UIPage page, PageTransistion transistion)
        {
            // A transition to the page already shown changes nothing.
            if (page == null || page == currentPage) return;
            UIPage from = currentPage;
            if (from != null) from.OnPageExit();
            currentPage = page;
            (transistion ?? new SetActivePageTransistion()).Transistion(from, page);
            page.OnPageEnter();
            onPageTransition?.Invoke(page);
            page.OnPageEntered();
            // A menu's first page, or a page entered with the pad, selects its first control when
            // nothing live is selected, so a pad can go on.
            var events = UnityEngine.EventSystems.EventSystem.current;
            bool pad = from == null || (Gamepad.current != null && (Gamepad.current.buttonSouth.wasPressedThisFrame || Gamepad.current.buttonEast.wasPressedThisFrame));
            if (pad && events != null && (events.currentSelectedGameObject == null || !events.currentSelectedGameObject.activeInHierarchy))
                foreach (var control in page.GetComponentsInChildren<UnityEngine.UI.Selectable>())
                    if (control.IsInteractable()) { events.SetSelectedGameObject(control.gameObject); break; }
        }

        // Escape or the pad's east button goes back to the parent of a page that has one.
        private void Update()
        {
            if (currentPage is not IHaveParentPage child || !currentPage.gameObject.activeInHierarchy) return;
            bool back = (Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame)
                        || (Gamepad.current != null && Gamepad.current.buttonEast.wasPressedThisFrame);
            if (!back) return;
            (UIPage page, PageTransistion transistion) = child.GetParentPage();
            TransistionToPage(page, transistion);
        }
    }

    public class TAB_Button : MonoBehaviour
    {
        public bool Selected;
        public TMPro.TextMeshProUGUI text;
    }

    public abstract class TABS<T> : MonoBehaviour where T : TAB_Button
    {
        public T selectedButton;

        public void Select(T button)
        {
            if (selectedButton != null) selectedButton.Selected = false;
            selectedButton = button;
            if (button != null) button.Selected = true;
            OnSelected(button);
        }

        public abstract void OnSelected(T button);
    }
}
