/*
 * Holds the dependency records and a dialog for editing a mod's name or description in the current
 * language file. EditName and EditDescription each work out the mod's original text and hand Show
 * a writer that calls the language bridge. Show trims the input and returns any failure reason to
 * the dialog as its error. On success it reports the done message through status and then calls
 * saved.
 */
using System;

namespace ModConfigEnhance.Overview;

internal sealed class OverviewDependency
{
    internal string Id = "";
    internal string MinimumVersion = "";
    internal bool Optional;
}

internal sealed class OverviewDependencyItem
{
    internal string Identity = "";
    internal string Name = "";
    internal string Version = "";
    internal string Required = "";
    internal bool Installed;
    internal bool Unknown;
    internal bool Optional;
    internal bool Framework;
    internal OverviewMod Mod;
}

internal static class OverviewModInfoDialog
{
    internal static void EditName(OverviewMod mod, Action<string> status, Action saved)
    {
        // Prefers RawName and uses Name only when RawName is empty. For example, RawName "" and
        // Name "Foo" gives "Foo".
        var original = string.IsNullOrEmpty(mod.RawName) ? mod.Name : mod.RawName;
        var current = OverviewLanguageBridge.GetDisplayName(mod);
        // The field starts empty when the current name equals the original, so any prefilled text
        // is an override held in the language file.
        Show(
            Loc.T("Edit mod name", "编辑模组名称", "編輯模組名稱"),
            Loc.F("Name in the current language file (original: {0}). Leave empty to restore the original.", "当前语言文件里的名称（原文：{0}）。留空保存即恢复原文。", "目前語言檔案裡的名稱（原文：{0}）。留空儲存即恢復原文。", original),
            current == original ? "" : current,
            value => OverviewLanguageBridge.SetName(mod, value, out var reason) ? (true, "") : (false, reason),
            status, saved, Loc.T("Name saved to the language file.", "名称已写入语言文件。", "名稱已寫入語言檔案。"));
    }

    internal static void EditDescription(OverviewMod mod, Action<string> status, Action saved)
    {
        // Same fallback as the name: RawDescription, or Description when it is empty.
        var original = string.IsNullOrEmpty(mod.RawDescription) ? mod.Description : mod.RawDescription;
        var current = OverviewLanguageBridge.GetDescription(mod);
        // The label depends on whether the original has any non-whitespace text. A mod with no
        // text of its own gets the wording that an empty save removes the description.
        Show(
            Loc.T("Edit mod description", "编辑模组简介", "編輯模組簡介"),
            original.Trim().Length > 0
                ? Loc.T("Description in the current language file. Leave empty to restore the original.", "当前语言文件里的简介。留空保存即恢复原文。", "目前語言檔案裡的簡介。留空儲存即恢復原文。")
                : Loc.T("This mod has no description of its own; the text is kept in the current language file. Leave empty to remove it.", "该模组自己没有简介，文字保存在当前语言文件里。留空保存即删除。", "該模組自己沒有簡介，文字保存在目前語言檔案裡。留空儲存即刪除。"),
            current == original ? "" : current,
            value => OverviewLanguageBridge.SetDescription(mod, value, out var reason) ? (true, "") : (false, reason),
            status, saved, Loc.T("Description saved to the language file.", "简介已写入语言文件。", "簡介已寫入語言檔案。"));
    }

    /// <summary>
    /// write returns Done with an empty Reason on success, or false with the bridge's reason. done
    /// is the status message shown after a successful write.
    /// </summary>
    private static void Show(string title, string label, string value, Func<string, (bool Done, string Reason)> write, Action<string> status, Action saved, string done)
    {
        // The note is appended only to the label, so the dialog still shows its single field.
        if (Loc.ShowingOriginal)
        {
            label += "\n" + Loc.T("Original text is shown now; the change appears after choosing a language.", "当前显示原文，选择语言后才看得到修改。", "目前顯示原文，選擇語言後才看得到修改。");
        }
        OverviewUi.AskValidated(title,
            [new(label, value)],
            values =>
            {
                // Only the first field is read, and a missing one counts as empty. Trimming turns
                // whitespace-only input into an empty value.
                var (done, reason) = write((values.Length > 0 ? values[0] : "").Trim());
                // A null result means the write succeeded. Otherwise the writer's reason is
                // returned as the error, or a generic message when the reason is empty.
                return done ? null : (reason.Length > 0 ? reason : Loc.T("Could not write the language file.", "写入语言文件失败。", "寫入語言檔案失敗。"));
            },
            _ => { status(done); saved(); },
            UiActionRole.Commit);
    }
}

/// <summary>
/// Index arithmetic for gamepad navigation between tabs and toolbar items. Only the sign of step
/// matters, and -1 means there is nowhere to move.
/// </summary>
internal static class OverviewPadSteps
{
    internal const int TabCount = 3;
    internal const int ModsTab = 0;
    internal const int HotkeysTab = 1;
    internal const int SettingsTab = 2;
    /// <summary>
    /// Tabs do not wrap. With current 2, step +1 and count 3, the target is 3, which is out of
    /// range, so the result is -1.
    /// </summary>
    internal static int TabStep(int current, int step, int count = TabCount)
    {
        if (count <= 0 || step == 0 || current < 0 || current >= count) return -1;
        var target = current + (step > 0 ? 1 : -1);
        return target >= 0 && target < count ? target : -1;
    }
    /// <summary>
    /// Moves from the focused tab when it is valid, otherwise from the active tab. At an edge it
    /// returns the active tab itself. For example, focused -1, active 0, step -1 gives 0.
    /// </summary>
    internal static int TabFocusStep(int focused, int active, int step, int count = TabCount)
    {
        if (count <= 0 || step == 0) return -1;
        if (focused >= 0 && focused < count) return TabStep(focused, step, count);
        if (active < 0 || active >= count) return -1;
        var target = TabStep(active, step, count);
        return target < 0 ? active : target;
    }
    /// <summary>
    /// Counts the repeats due while a key is held. With heldFor 1.0, delay 0.5 and interval 0.25: 1
    /// + (0.5 / 0.25) = 3. It returns 0 before the delay has passed or when interval is not
    /// positive.
    /// </summary>
    internal static int RepeatCount(float heldFor, float delay, float interval)
    {
        return heldFor < delay || interval <= 0f ? 0 : 1 + (int)((heldFor - delay) / interval);
    }
    /// <summary>
    /// The toolbar wraps, and the double modulo keeps the result non-negative. With current 0, step
    /// -1 and count 4, ((-1 % 4) + 4) % 4 = 3. An out-of-range current starts at the first or last
    /// item.
    /// </summary>
    internal static int ToolbarStep(int current, int step, int count)
    {
        if (count <= 0 || step == 0) return -1;
        if (current < 0 || current >= count)
        {
            return step > 0 ? 0 : count - 1;
        }
        return ((current + (step > 0 ? 1 : -1)) % count + count) % count;
    }

    // True when no earlier time is known, the clock went back, or at least
    // gap has passed since last.
    internal static bool Cooled(float now, float last, float gap)
    {
        return last < 0f || now < last || now - last >= gap;
    }
}
