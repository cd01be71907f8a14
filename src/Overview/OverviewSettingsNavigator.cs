/*
 * Lets the mod overview open ModConfig's existing mod settings page on a chosen mod, then puts
 * that page back as it was. Register checks that both plugins are loaded and that the needed
 * members exist, then patches PeakChildPage.GetParentPage so that, while a jump is active, the
 * settings page's back target is the overview. Open snapshots the menu's search, filter, section,
 * selection, row visibility, section memory and scroll into a Context kept in the static _context,
 * resets those values, selects the target row and transitions to the page. ClearOrigin detaches
 * the transition handler and restores the snapshot, and a SettingsPageLifetime on the page
 * finishes the section and scroll restore one frame later. Dispose removes the patch and the
 * lifetime components.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using PEAKLib.ModConfig;
using PEAKLib.ModConfig.Components;
using PEAKLib.UI.Elements;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Zorro.Settings;
using Zorro.UI;

namespace ModConfigEnhance.Overview;

/// <summary>概览 → 模组设置：临时借用 ModConfig 现成页面，完成后还原。</summary>
internal static class OverviewSettingsNavigator
{
    /// <summary>
    /// Message for the UI that says why navigation cannot be used. It is empty once Register has
    /// patched, and otherwise is chosen from _unavailable; any state other than Missing or
    /// Interface gets the default text.
    /// </summary>
    internal static string Unavailable
    {
        get
        {
            if (_registered) return "";
            return _unavailable switch
            {
                Unavailability.Missing => Loc.T("Opening mod settings from here needs ModConfig and PEAKLib.UI.", "从这里打开模组设置需要 ModConfig 和 PEAKLib.UI。", "從這裡開啟模組設定需要 ModConfig 和 PEAKLib.UI。"),
                Unavailability.Interface => Loc.T("This ModConfig / PEAKLib.UI version is not compatible with opening mod settings from here.", "当前 ModConfig / PEAKLib.UI 版本与这里的跳转不兼容。", "目前 ModConfig / PEAKLib.UI 版本與這裡的跳轉不相容。"),
                _ => Loc.T("Mod settings navigation has not been initialized.", "模组设置导航尚未初始化。", "模組設定導覽尚未初始化。"),
            };
        }
    }

    /// <summary>运行时验证 ModConfig / PEAKLib.UI 的对应成员后再挂在 GetParentPage 后缀上。</summary>
    internal static void Register(Harmony harmony)
    {
        // Once a patch has succeeded, further calls do nothing, so this method never attaches the
        // postfix twice.
        if (_registered) return;
        // Both plugins must be in the BepInEx chainloader; if either GUID is absent, the state
        // becomes Missing and nothing is patched.
        if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("com.github.PEAKModding.PEAKLib.ModConfig", out var configInfo) ||
            !BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(UiGuid, out var uiInfo))
        {
            _unavailable = Unavailability.Missing;
            return;
        }
        string configVersion = configInfo.Metadata.Version.ToString();
        string uiVersion = uiInfo.Metadata.Version.ToString();
        // A different version only writes a log line; compatibility is decided by the reflection
        // checks below.
        if (configVersion != "1.8.2" || uiVersion != "1.7.2")
            Plugin.Log.LogInfo($"[模组概览] 齿轮跳转按 ModConfig 1.8.2 / PEAKLib.UI 1.7.2 核对，当前是 {configVersion} / {uiVersion}；结构检查通过就照常挂载。");
        try
        {
            // GetParentPage with no parameters must exist, and ModSettingsMenu must have the
            // search, selectedSection and selectedMod fields that Open and Restore read and write;
            // if any of them is missing, the state becomes Interface.
            _parentMethod = AccessTools.Method(typeof(PeakChildPage), "GetParentPage", Type.EmptyTypes);
            if (_parentMethod == null || AccessTools.Field(typeof(ModSettingsMenu), "search") == null ||
                AccessTools.Field(typeof(ModSettingsMenu), "selectedSection") == null ||
                AccessTools.Field(typeof(ModSettingsMenu), "selectedMod") == null)
            {
                _unavailable = Unavailability.Interface;
                return;
            }
            _harmony = harmony;
            // Priority 0 makes Harmony run this postfix after postfixes with higher priority, so
            // its replacement of the result is the one that stands.
            harmony.Patch(_parentMethod, postfix: new HarmonyMethod(PostfixMethod) { priority = 0 });
            _registered = true;
            _unavailable = Unavailability.None;
        }
        catch (Exception e)
        {
            // Any exception during lookup or patching leaves _registered false, so Open reports
            // the Interface message.
            _unavailable = Unavailability.Interface;
            Plugin.Log.LogWarning($"[模组概览] 齿轮跳转挂载失败：{e.Message}");
        }
    }

    /// <summary>从 ModConfig 当前可显示的设置项读取可配置的模组。</summary>
    internal static HashSet<string> SettingsOwners(OverviewPage origin) =>
        origin == null ? new(StringComparer.OrdinalIgnoreCase) : SettingsOwners();

    /// <summary>
    /// Collects, case-insensitively, the GUIDs of plugins that own at least one currently shown
    /// ModConfig setting with a non-blank category. The set is empty when nothing is registered or
    /// there is no settings handler.
    /// </summary>
    internal static HashSet<string> SettingsOwners()
    {
        var owners = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!_registered) return owners;
        try
        {
            var handler = SettingsHandler.Instance;
            if (handler == null) return owners;
            foreach (var property in handler.GetAllSettings().OfType<IBepInExProperty>())
            {
                // Each property is read inside its own try, so a failing setting drops only that
                // entry instead of the whole set.
                try
                {
                    if (property.Pluginfo == null) continue;
                    // Settings hidden by their condition do not count, so a mod whose settings are
                    // all hidden is left out.
                    if (property is IConditionalSetting conditional && !conditional.ShouldShow()) continue;
                    if (!string.IsNullOrWhiteSpace(property.GetCategory()))
                        owners.Add(property.Pluginfo.Metadata.GUID);
                }
                catch (Exception e) { Plugin.Log.LogDebug($"[模组概览] 跳过无法读取的设置项：{e.Message}"); }
            }
        }
        catch (Exception e) { Plugin.Log.LogDebug($"[模组概览] 读取可配置模组失败：{e.Message}"); }
        return owners;
    }

    /// <summary>
    /// Jumps from the overview to the ModConfig page on mod's row; with a null mod it keeps the
    /// menu's current selection. On any failure it returns false with a localized message in error,
    /// after trying to return to the overview and restore the menu.
    /// </summary>
    internal static bool Open(OverviewPage origin, OverviewMod mod, out string error)
    {
        error = "";
        if (!_registered) { error = Unavailable; return false; }
        // The candidates are the mod's plugin GUIDs plus its own GUID, kept only where the
        // chainloader holds a live Instance. For example, a listed but disabled mod gives an empty
        // set and is rejected below.
        var pluginIds = mod == null
            ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(mod.PluginGuids.Append(mod.Guid).Where(guid =>
                BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(guid, out var p) && p.Instance != null),
                StringComparer.OrdinalIgnoreCase);
        // A null origin always fails; a given mod must be loaded and must have at least one live
        // plugin.
        if (origin == null || (mod != null && (!mod.Loaded || pluginIds.Count == 0)))
        {
            error = Loc.T("The mod is not currently loaded.", "该模组当前未加载，重启生效后再打开设置。", "該模組目前未載入，重新啟動生效後再開啟設定。"); return false;
        }

        Context context = null;
        try
        {
            var handler = HandlerFor(origin);
            if (handler == null)
                throw new InvalidOperationException(Loc.T("The overview menu could not be found.", "找不到概览所属菜单。", "找不到概覽所屬的選單。"));
            // The jump is refused unless the overview is the handler's current page, because the
            // postfix and the restore assume the settings page is entered from it.
            if (handler.currentPage != origin)
                throw new InvalidOperationException(Loc.T("The overview is no longer the current page. Reopen it and try again.", "概览已不是当前页面，请重新打开概览后再试。", "概覽已不是目前頁面，請重新開啟概覽後再試。"));
            // Picks the ModSettingsMenu, including inactive children, whose main page belongs to
            // this same handler.
            var menu = handler.GetComponentsInChildren<ModSettingsMenu>(true)
                .FirstOrDefault(m => m != null && m.MainPage != null && HandlerFor(m.MainPage) == handler);
            if (menu == null || menu.MainPage == null || menu.ModTabs == null || menu.ModTabController == null ||
                menu.SectionTabs == null || menu.SectionTabController == null)
                throw new InvalidOperationException(Loc.T("The mod settings page has not been created for this menu.", "此菜单的模组设置页尚未建立。", "此選單的模組設定頁尚未建立。"));

            // Settings are refreshed first so the category lookup below sees the current list.
            menu.RefreshSettings();
            // The category is the first non-blank category among shown settings owned by the mod's
            // own GUID, falling back to any of its live plugin GUIDs. Without a mod, the menu's
            // current selectedMod is used.
            string category = mod != null
                ? menu.settings?.Where(p => p.Pluginfo != null &&
                    string.Equals(p.Pluginfo.Metadata.GUID, mod!.Guid, StringComparison.OrdinalIgnoreCase) && ShouldShow(p))
                    .Select(p => p.GetCategory()).FirstOrDefault(c => !string.IsNullOrWhiteSpace(c))
                  ?? menu.settings?.Where(p => p.Pluginfo != null && pluginIds.Contains(p.Pluginfo.Metadata.GUID) && ShouldShow(p))
                     .Select(p => p.GetCategory()).FirstOrDefault(c => !string.IsNullOrWhiteSpace(c))
                : menu.selectedMod;
            if (mod != null && string.IsNullOrWhiteSpace(category))
                throw new InvalidOperationException(Loc.F("This mod has no currently displayable ModConfig settings (plugin GUID: {0}).", "该模组未向 ModConfig 提供当前可显示的设置项（插件 GUID：{0}）。", "該模組未向 ModConfig 提供目前可顯示的設定項（插件 GUID：{0}）。", mod.Guid));
            // With a mod, the row's name must equal the category and its ModdedTABSButton must
            // carry the same category. Without a mod, the row-name check is skipped, but the
            // button must still match selectedMod.
            var target = Enumerable.FirstOrDefault(menu.ModTabController.Tabs.Where(row => row != null && (mod == null || row.name == category))
                .Select(row => row.GetComponent<ModdedTABSButton>()), button => button != null && button.category == category);
            // Without a mod and with no match, for example when selectedMod is empty, the first
            // sidebar button is used.
            if (target == null && mod == null)
                target = Enumerable.FirstOrDefault(menu.ModTabController.Tabs.Where(row => row != null)
                    .Select(row => row.GetComponent<ModdedTABSButton>()), button => button != null);
            if (target == null) throw new InvalidOperationException(Loc.T("No mod settings row matches this plugin identity.", "找不到与插件身份对应的模组设置行。", "找不到與插件身分對應的模組設定列。"));
            string targetCategory = target.category;

            // 跳转前已经在设置页上时，OnTransition 不会收到离开旧页，可能残留旧上下文；新打开前先清掉。
            ClearOrigin();

            // One lifetime component is reused per page and recorded in Lifetimes so Dispose can
            // destroy it; entries for destroyed objects are pruned first.
            var lifetime = menu.MainPage.GetComponent<SettingsPageLifetime>() ??
                           menu.MainPage.gameObject.AddComponent<SettingsPageLifetime>();
            lifetime.Page = menu.MainPage;
            Lifetimes.RemoveAll(component => component == null);
            if (!Lifetimes.Contains(lifetime)) Lifetimes.Add(lifetime);

            // If an earlier restore is still waiting for its delayed pass, its saved scroll
            // positions are kept, since the current ones may not have been put back yet.
            var pending = lifetime.PendingRestore;
            var search = SearchField(menu.MainPage);
            var sidebarScroll = menu.ModTabController.GetComponent<ScrollRect>();
            var optionsScroll = menu.Content != null ? menu.Content.GetComponentInParent<ScrollRect>(true) : null;
            // Snapshot of everything changed below; Restore puts each field back. When no row is
            // selected, Selected falls back to the first sidebar button.
            context = new Context
            {
                Origin = origin,
                Menu = menu,
                Page = menu.MainPage,
                Handler = handler,
                Parent = menu.MainPage.ParentPage,
                Search = menu.search,
                SearchText = search != null ? search!.text : "",
                Section = menu.selectedSection,
                SelectedMod = menu.selectedMod,
                Filter = menu.FilterValue,
                Selected = menu.ModTabs.selectedButton != null ? menu.ModTabs.selectedButton :
                    Enumerable.FirstOrDefault(menu.ModTabController.Tabs.Where(row => row != null)
                        .Select(row => row.GetComponent<ModdedTABSButton>()), button => button != null),
                SidebarScroll = pending != null ? pending.SidebarScroll : sidebarScroll != null ? sidebarScroll.normalizedPosition : Vector2.up,
                OptionsScroll = pending != null ? pending.OptionsScroll : optionsScroll != null ? optionsScroll.normalizedPosition : Vector2.up,
            };

            // Records each row's active state and its ModConfigTreeLayoutPatch.SectionMemory
            // entry. It stores null when there is no entry, so Restore can remove an entry that
            // did not exist before.
            foreach (var row in menu.ModTabController.Tabs.Where(row => row != null))
            {
                context.Visibility[row] = row.activeSelf;
                context.SectionMemory[row.name] = ModConfigTreeLayoutPatch.SectionMemory.TryGetValue(row.name, out var key) ? key : null;
            }

            // Clears search and section, sets the filter value to 31 and points selectedMod at the
            // target's category; the WithoutNotify setters change the widgets without firing their
            // change callbacks.
            menu.search = "";
            menu.FilterValue = 31;
            menu.selectedSection = "";
            menu.selectedMod = targetCategory;
            if (search != null) search!.SetTextWithoutNotify("");
            if (menu.FilterDropdown != null && menu.FilterDropdown!.Dropdown != null)
                menu.FilterDropdown!.Dropdown!.SetValueWithoutNotify(31);
            // Every row is shown, and the target is marked selected through
            // SetSelectedWithoutRebuild rather than through a full tab select.
            foreach (var row in menu.ModTabController.Tabs.Where(row => row != null)) row.SetActive(true);
            SetSelectedWithoutRebuild(menu, target);

            // The parent is redirected, the context is published and the handler is subscribed
            // before the transition, so the postfix is already active and OnTransition sees later
            // page changes.
            menu.MainPage.ParentPage = origin;
            _context = context;
            handler.onPageTransition += OnTransition;
            origin.MarkReturnFromSettings();
            handler.TransistionToPage(menu.MainPage, new SetActivePageTransistion());
            // Checks afterwards that ModConfig did not switch page, row or category during the
            // transition; otherwise the catch below unwinds.
            if (handler.currentPage != menu.MainPage || menu.ModTabs.selectedButton != target || menu.selectedMod != targetCategory)
                throw new InvalidOperationException(Loc.T("ModConfig could not remain on this mod's settings page. Check that the mod still provides visible settings.", "ModConfig 未能停留在该模组的设置页，请确认该模组仍有可显示的设置项。", "ModConfig 未能停留在該模組的設定頁，請確認該模組仍有可顯示的設定項。"));
            // Without a mod, focus goes to the Keybindings jump button if it is active and
            // interactable; otherwise it falls through to focusing the row.
            if (mod == null && FocusJumpHotkeys(menu.MainPage)) return true;

            // 跳转完成后再把焦点明确送到点击的模组行。
            var selectable = target.GetComponent<Selectable>();
            if (selectable != null && EventSystem.current != null) EventSystem.current.SetSelectedGameObject(selectable!.gameObject);
            return true;
        }
        catch (Exception e)
        {
            // Unwinding happens only once the snapshot exists; failures before that point changed
            // nothing.
            if (context != null)
            {
                try
                {
                    // If the settings page is current, a normal transition goes back to the
                    // overview. If the overview was left inactive some other way, the page is
                    // hidden and the overview is re-entered by hand.
                    if (context.Handler != null && context.Origin != null && context.Handler.currentPage == context.Page)
                        context.Handler.TransistionToPage(context.Origin, new SetActivePageTransistion());
                    else if (context.Origin != null && !context.Origin.gameObject.activeSelf)
                    {
                        if (context.Page != null) context.Page.gameObject.SetActive(false);
                        context.Origin.gameObject.SetActive(true);
                        context.Origin.OnPageEnter();
                        context.Origin.OnPageEntered();
                    }
                }
                catch (Exception back) { Plugin.Log.LogWarning($"[模组概览] 返回概览失败：{back.Message}"); }
                // 若上面的转页触发 OnTransition，一个上下文会先被自动清理；不能重复还原。
                if (_context == context) ClearOrigin();
                else if (context.Menu != null && context.Page != null) Restore(context);
            }
            // The innermost exception's message becomes the error shown to the caller.
            error = e.GetBaseException().Message;
            return false;
        }
    }

    /// <summary>
    /// Uses the page's own handler, or else the nearest handler among its parents, including
    /// inactive ones.
    /// </summary>
    private static UIPageHandler HandlerFor(UIPage page) =>
        page.GetPageHandler<UIPageHandler>() ?? page.GetComponentInParent<UIPageHandler>(true);
    /// <summary>
    /// Finds the search box through the child named SearchInput; returns null when that child or
    /// its input field is absent.
    /// </summary>
    private static TMP_InputField SearchField(PeakChildPage page)
    {
        var child = page.transform.Find("SearchInput");
        return child != null ? child.GetComponentInChildren<TMP_InputField>(true) : null;
    }

    /// <summary>
    /// While a jump context exists and its settings page is the handler's current page, the back
    /// target becomes the overview with a SetActivePageTransistion. A result that already points at
    /// the page itself is left unchanged.
    /// </summary>
    private static void ParentPostfix(PeakChildPage __instance, ref (UIPage page, PageTransistion transistion) __result)
    {
        var c = _context;
        if (c == null || c.Origin == null || c.Page != __instance || c.Handler == null || c.Handler.currentPage != __instance ||
            __result.page == __instance) return;
        var origin = c.Origin;
        __result = (origin, new SetActivePageTransistion());
    }

    /// <summary>
    /// Any transition to a page other than the borrowed settings page ends the jump and restores
    /// the menu.
    /// </summary>
    private static void OnTransition(UIPage destination)
    {
        if (_context == null || destination == _context.Page) return;
        ClearOrigin();
    }

    /// <summary>
    /// Puts back every value Open changed, at most once per context because of Restored. The row is
    /// first selected silently; only when the menu is active is it then selected through TABS, with
    /// the section and section memory reapplied after the rebuild.
    /// </summary>
    private static void Restore(Context context)
    {
        if (context.Restored || context.Menu == null || context.Page == null) return;
        try
        {
            var menu = context.Menu;
            menu.MainPage.ParentPage = context.Parent;
            menu.search = context.Search;
            menu.selectedSection = context.Section;
            // If the saved selectedMod was empty, the saved button's category is used, so
            // selectedMod matches the restored selection.
            menu.selectedMod = string.IsNullOrEmpty(context.SelectedMod) && context.Selected != null ? context.Selected.category : context.SelectedMod;
            menu.FilterValue = context.Filter;
            var search = SearchField(context.Page);
            if (search != null) search!.SetTextWithoutNotify(context.SearchText);
            if (menu.FilterDropdown != null && menu.FilterDropdown!.Dropdown != null)
                menu.FilterDropdown!.Dropdown!.SetValueWithoutNotify(context.Filter);
            // Applied here as well so section memory is back even when the menu is inactive and
            // the block below is skipped.
            RestoreSectionMemory(context);
            SetSelectedWithoutRebuild(menu, context.Selected);
            if (menu.gameObject.activeInHierarchy && context.Selected != null)
            {
                // TABS.Select 会重建 ModTabContent。
                menu.ModTabs.Select(context.Selected);
                RestoreSection(context);
                RestoreSectionMemory(context);
            }
            foreach (var visibility in context.Visibility)
                if (visibility.Key != null) visibility.Key!.SetActive(visibility.Value);
            RestoreScroll(context);
            var lifetime = context.Page.GetComponent<SettingsPageLifetime>();
            // Handing the context to the lifetime schedules the delayed pass; if the page is
            // inactive, the pass starts on its next OnEnable.
            if (lifetime != null) lifetime.SetPendingRestore(context);
            context.Restored = true;
        }
        catch (Exception e) { Plugin.Log.LogWarning($"[模组概览] 还原模组设置页状态失败：{e.Message}"); }
    }

    private static void Detach(Context context)
    {
        // Unsubscribing stops a finished context from reacting to later page changes.
        if (context.Handler != null) context.Handler.onPageTransition -= OnTransition;
    }

    /// <summary>
    /// Moves the selected flag from the old button to the new one by setting fields directly; a
    /// null button leaves no row selected.
    /// </summary>
    private static void SetSelectedWithoutRebuild(ModSettingsMenu menu, ModdedTABSButton button)
    {
        if (menu.ModTabs == null) return;
        if (menu.ModTabs.selectedButton != null) ((TAB_Button)menu.ModTabs.selectedButton!).Selected = false;
        menu.ModTabs.selectedButton = button;
        if (button != null) ((TAB_Button)button).Selected = true;
    }

    private static void RestoreSectionMemory(Context context)
    {
        foreach (var entry in context.SectionMemory)
        {
            // A null value means the row had no entry when the snapshot was taken, so the entry is
            // removed rather than set.
            if (entry.Value == null) ModConfigTreeLayoutPatch.SectionMemory.Remove(entry.Key);
            else ModConfigTreeLayoutPatch.SectionMemory[entry.Key] = entry.Value;
        }
    }

    private static void RestoreSection(Context context)
    {
        var menu = context.Menu;
        // Does nothing when no section was saved or the section controllers are missing; the
        // matching tab is selected only if it is not already selected.
        if (string.IsNullOrEmpty(context.Section) || menu.SectionTabController == null || menu.SectionTabs == null) return;
        var button = Enumerable.FirstOrDefault(menu.SectionTabController.Tabs.Where(row => row != null && row.name == context.Section)
            .Select(row => row.GetComponent<ModdedTABSButton>()), row => row != null);
        if (button != null && menu.SectionTabs!.selectedButton != button) menu.SectionTabs.Select(button);
    }

    private static void RestoreScroll(Context context)
    {
        var sidebar = context.Menu.ModTabController != null ? context.Menu.ModTabController.GetComponent<ScrollRect>() : null;
        var options = context.Menu.Content != null ? context.Menu.Content.GetComponentInParent<ScrollRect>(true) : null;
        // StopMovement cancels inertia first, so a running scroll does not drift away from the
        // restored position.
        if (sidebar != null) { sidebar.StopMovement(); sidebar.normalizedPosition = context.SidebarScroll; }
        if (options != null) { options.StopMovement(); options.normalizedPosition = context.OptionsScroll; }
    }

    internal static void ClearOrigin(OverviewPage origin = null)
    {
        var context = _context;
        // When an origin is given, only a context belonging to that overview is cleared. _context
        // is nulled before Restore, so any re-entrant call triggered by Restore finds nothing to
        // clear.
        if (context == null || (origin != null && context.Origin != origin)) return;
        _context = null;
        Detach(context);
        Restore(context);
    }

    /// <summary>把焦点送到「跳转」热键按钮；按固定名称查找，不依赖翻译。</summary>
    internal static bool FocusJumpHotkeys(UIPage page)
    {
        // Returns false when there is no page, no event system, or no active, interactable
        // JumpHotkeysHit button.
        if (page == null || EventSystem.current == null) return false;
        var jump = page.GetComponentsInChildren<Button>(true).FirstOrDefault(b => b != null &&
            b!.name == "JumpHotkeysHit" && b!.gameObject.activeInHierarchy && b!.IsInteractable());
        if (jump == null) return false;
        EventSystem.current.SetSelectedGameObject(jump!.gameObject);
        // With a gamepad, SelectForFrames keeps reasserting the selection briefly; it is added
        // only if the button does not already have one.
        if (GamepadSupport.IsGamepad && jump!.GetComponent<SelectForFrames>() == null) jump!.gameObject.AddComponent<SelectForFrames>();
        return true;
    }

    /// <summary>
    /// Adds the "JumpHotkeysHit" button to the ModConfig page under the same page handler as the
    /// settings page: it opens the overview on its Keybindings tab, whose Mod Settings tab comes
    /// back here. True once the page has the button.
    /// </summary>
    internal static bool AddJumpHotkeys(UIPage settingsPage)
    {
        // Resolves the ModConfig menu for the same handler as the given page, the same way Open
        // does.
        var handler = settingsPage != null ? HandlerFor(settingsPage) : null;
        var menu = handler == null ? null : handler.GetComponentsInChildren<ModSettingsMenu>(true)
            .FirstOrDefault(m => m != null && m.MainPage != null && HandlerFor(m.MainPage) == handler);
        if (menu == null) return false;
        var page = menu.MainPage;
        // If the button already exists, returns true without creating another.
        if (page.GetComponentsInChildren<Button>(true).Any(b => b != null && b.name == "JumpHotkeysHit")) return true;
        static string Label() => Loc.T("Keybindings", "快捷键", "快捷鍵");
        var jump = OverviewUi.Button(page.transform, Label(), () => OverviewController.OpenHotkeys(page), 150, 36, UiActionRole.Overview);
        jump.gameObject.name = "JumpHotkeysHit";
        // Top-right corner of the page, clear of ModConfig's own title and back button.
        var rect = (RectTransform)jump.transform;
        // With anchors and pivot at (1,1), the anchored position (-40,-40) puts the button's
        // top-right corner 40 units in from both edges.
        rect.anchorMin = rect.anchorMax = rect.pivot = Vector2.one;
        rect.anchoredPosition = new Vector2(-40, -40);
        // The label follows a language switch.
        OverviewMaintenance.RegisterEvent(jump, () => OverviewUi.SetText(rect, Label()));
        return true;
    }

    /// <summary>在接下来两帧内保持选中目标，然后移除自身。</summary>
    private sealed class SelectForFrames : MonoBehaviour
    {
        /// <summary>
        /// Starting at 2, the first LateUpdate leaves 1 and the second reaches 0, so selection is
        /// reasserted on two frames before the component destroys itself.
        /// </summary>
        private int _left = 2;
        private void LateUpdate()
        {
            var current = EventSystem.current;
            if (current != null && gameObject.activeInHierarchy && current!.currentSelectedGameObject != gameObject)
                current!.SetSelectedGameObject(gameObject);
            if (--_left <= 0) Destroy(this);
        }
    }

    /// <summary>
    /// Ends any active jump, destroys the lifetime components, removes only this class's postfix
    /// and resets the state to NotInitialized, so Register can run again.
    /// </summary>
    internal static void Dispose()
    {
        ClearOrigin();
        foreach (var lifetime in Lifetimes)
            if (lifetime != null) UnityEngine.Object.Destroy(lifetime);
        Lifetimes.Clear();
        if (_harmony != null && _parentMethod != null) _harmony.Unpatch(_parentMethod, PostfixMethod);
        _registered = false;
        _harmony = null;
        _parentMethod = null;
        _unavailable = Unavailability.NotInitialized;
    }

    private const string UiGuid = "com.github.PEAKModding.PEAKLib.UI";
    /// <summary>
    /// Resolved once by name and used both to patch and to unpatch exactly this postfix.
    /// </summary>
    private static readonly MethodInfo PostfixMethod = AccessTools.Method(typeof(OverviewSettingsNavigator), nameof(ParentPostfix));
    private static Harmony _harmony;
    private static MethodInfo _parentMethod;
    private static Unavailability _unavailable = Unavailability.NotInitialized;
    /// <summary>
    /// At most one jump is active at a time; Open sets it and ClearOrigin clears it.
    /// </summary>
    private static Context _context;
    private static bool _registered;
    internal static bool ShouldShow(IBepInExProperty p)
    {
        // Settings without a condition always count as shown; conditional ones follow their
        // ShouldShow.
        return p is not IConditionalSetting s || s.ShouldShow();
    }

    /// <summary>
    /// None is set only after a successful patch; NotInitialized applies before Register and after
    /// Dispose; Missing and Interface come from Register's failures.
    /// </summary>
    private enum Unavailability { None, NotInitialized, Missing, Interface }
    /// <summary>
    /// Ties the jump to the settings page's Unity lifecycle: disabling or destroying the page ends
    /// an active jump on it, and a pending restore runs one frame after the page is enabled.
    /// </summary>
    private sealed class SettingsPageLifetime : MonoBehaviour
    {
        private Context _pendingRestore;
        internal Context PendingRestore => _pendingRestore;
        internal PeakChildPage? Page;
        internal void SetPendingRestore(Context context)
        {
            _pendingRestore = context;
            if (gameObject.activeInHierarchy) StartCoroutine(FinishRestore());
        }
        private void OnEnable() { if (_pendingRestore != null) StartCoroutine(FinishRestore()); }
        private void OnDisable()
        {
            // Stopping coroutines drops a delayed restore that is in progress, but _pendingRestore
            // stays so OnEnable can start it again.
            StopAllCoroutines();
            // The cast to object makes this a plain reference comparison with the page this
            // component belongs to.
            if (_context != null && (object)_context.Page == Page) ClearOrigin();
        }
        private void OnDestroy()
        {
            if (_context != null && (object)_context.Page == Page) ClearOrigin();
            _pendingRestore = null;
        }
        private IEnumerator FinishRestore()
        {
            // 元素重新构建后等一帧再滚动。
            yield return null;
            var context = _pendingRestore;
            // Skipped while the page is not current; _pendingRestore then stays set for a later
            // enable.
            if (context == null || context.Menu == null || context.Page == null || context.Handler == null || context.Handler.currentPage != context.Page)
                yield break;
            // A newer jump onto the same page now owns it, so this old restore is dropped.
            if (_context != null && _context.Page == context.Page) { _pendingRestore = null; yield break; }
            _pendingRestore = null;
            // If the selected row has changed since Restore, the saved section and scroll no
            // longer apply and are not set.
            if (context.Menu.ModTabs == null || context.Menu.ModTabs.selectedButton != context.Selected) yield break;
            try
            {
                RestoreSection(context);
                RestoreSectionMemory(context);
                // Forcing a canvas update finishes the layout, so the normalized scroll positions
                // apply to final content sizes.
                Canvas.ForceUpdateCanvases();
                RestoreScroll(context);
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[模组概览] 还原设置页滚动位置失败：{e.Message}"); }
        }
    }
    /// <summary>
    /// Every lifetime component that has been added, so Dispose can destroy them.
    /// </summary>
    private static readonly List<SettingsPageLifetime> Lifetimes = new();

    /// <summary>
    /// The objects involved in one jump plus the menu state from before it; Restored ensures the
    /// state is put back only once.
    /// </summary>
    private sealed class Context
    {
        internal OverviewPage? Origin;
        internal ModSettingsMenu? Menu;
        internal PeakChildPage? Page;
        internal UIPageHandler? Handler;
        internal UIPage? Parent;
        internal string Search = "", SearchText = "", Section = "", SelectedMod = "";
        internal int Filter;
        internal bool Restored;
        internal ModdedTABSButton? Selected;
        internal Vector2 SidebarScroll, OptionsScroll;
        /// <summary>
        /// Keyed by sidebar row; keys whose row has been destroyed are skipped when restoring.
        /// </summary>
        internal readonly Dictionary<GameObject, bool> Visibility = new();
        /// <summary>
        /// Maps a row name to its remembered section key; null means no entry existed.
        /// </summary>
        internal readonly Dictionary<string, string?> SectionMemory = new(StringComparer.Ordinal);
    }

}
