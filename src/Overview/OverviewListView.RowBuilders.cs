/*
 * Builds the widgets for one overview row: either a mod row bound to live enablement state and
 * drag/drop handlers, or a read-only infrastructure package row. Both BuildRow methods are
 * enumerators. They create the text columns first, then add the checkbox and action buttons in
 * separate steps, yielding between them so a row is completed over several steps. RenderSession
 * holds a snapshot of groups, rules and collapsed ids. Its Apply writes these back into the shared
 * OverviewState, invalidates the group tree and queues a fresh Render. InfrastructureSection
 * carries the column layout and filter test that its package rows read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ModConfigEnhance.Overview
{
    internal sealed partial class OverviewListView
    {
        private sealed partial class ModRowScope
        {
            /// <summary>
            /// Fills an existing row in stages. Each yield return null hands control back to
            /// whatever advances the enumerator, so the text columns, the checkbox and each action
            /// button are added on separate steps. The enablement binding is created first but is
            /// only captured and refreshed at the end, once its Checkbox and the status chip exist.
            /// </summary>
            internal IEnumerator BuildRow(RectTransform row)
            {
                var layout = modScope.layout;
                OverviewListView view = layout.view;
                OverviewMod mod = modScope.mod;
                // Registers the row as a drop target for this group and mod; the indexer
                // overwrites any earlier entry for the same row transform.
                view._dropAreas[row] = (groupId, mod);
                OverviewEnablementBinding binding = row.gameObject.AddComponent<OverviewEnablementBinding>();
                // Target is evaluated on demand, so the binding compares against the repository's
                // planned state at the time it is asked, not a value read now.
                binding.Mod = mod; binding.Target = () => view._repo.PlannedEnabled(mod);
                view.DrawRails(row, groupId, RowHeight);
                // Reuses an interaction component already on the row before adding one, so a
                // rebuilt row does not end up with two.
                OverviewRowInteraction interaction = row.GetComponent<OverviewRowInteraction>()
                    ?? row.gameObject.AddComponent<OverviewRowInteraction>();
                // Any drag start or end pushes _warmAfter to a quarter second past the current
                // unscaled time.
                interaction.DragStateChanged = () => view._warmAfter = Time.unscaledTime + 0.25f;
                // Outside author mode every drag is forwarded to the scroll view, so dragging a
                // row scrolls the list instead of moving the row.
                interaction.NativeScroll = view._scroll; interaction.ForwardScroll = () => !view._authorMode;
                interaction.Clicked = d => view.ClickModRow(mod, capturedIndex, d);
                interaction.DragStarted = () => view.BeginModDrag(mod);
                interaction.DragMoved = view.MoveDragFeedback;
                interaction.Dropped = DropOnRow;
                interaction.DragFinished = view.EndDragFeedback;
                bool isSelf = string.Equals(mod.Guid, "com.ixlavik.modconfigenhance", StringComparison.OrdinalIgnoreCase);
                // The index is shown one-based: capturedIndex 0 is labelled "1".
                view.Label(row, (capturedIndex + 1).ToString(), layout.xIndex, 4, 48, GroupHeight, 20).name = "RowIndex";
                float xPack = layout.xState - 26f;
                bool nested = mod.Outer != null;
                bool directPack = mod.ResourcePack || mod.LooseFile;
                // Reserves one chip slot for each marker that applies (resource pack or loose
                // file, and nested), so zero, one or two chips fit left of xPack.
                float markerWidth = StatusChip.Reserve((directPack ? 1 : 0) + (nested ? 1 : 0));
                // The name fills the gap between xName and the markers, floored at 20. For
                // example, xState 400, xName 80 and a 40 reserve give 374 - 40 - 80 = 254.
                float nameWidth = Mathf.Max(20, xPack - markerWidth - layout.xName);
                TextMeshProUGUI name = view.Label(row,
                    OverviewLanguageBridge.DisplayNameWithOriginal(mod), layout.xName, 4, nameWidth, 34, 19);
                OverviewUi.ReadableName(name, nameWidth);
                name.richText = true; name.margin = Vector4.zero; OverviewUi.PlaceClipped(name, layout.xName, 4, nameWidth, 34);
                view.BindDependencyHint(name.gameObject, mod); view.BindGamepadName(name.gameObject, mod);
                if (isSelf) OverviewRowActions.HighlightSelf(name);
                // Clicking the name text runs the same handler as clicking the row itself.
                name.gameObject.AddComponent<OverviewTextClick>().Clicked = interaction.Clicked;
                TextMeshProUGUI version = view.Label(row, UpdateVersionCaption(mod), layout.xVersion, 4, 103, 34, 20);
                version.color = OverviewUi.Ivory;
                // A non-empty PreparedVersion switches the version text from ivory to an amber
                // tone.
                if (mod.PreparedVersion.Length > 0) version.color = new Color(0.88f, 0.72f, 0.43f);
                string versionHint = UpdateVersionHint(mod); version.gameObject.AddComponent<OverviewTextClick>().Clicked =
                    data =>
                    {
                        // A double-click or right-click opens the version view; any other single
                        // click only sends the hint, passed through SingleLine, to the status
                        // callback.
                        if (data.clickCount >= 2 || data.button == PointerEventData.InputButton.Right) view.ShowVersion(mod);
                        else view._status(SingleLine(versionHint));
                    };
                view.AddHint(version.gameObject, versionHint);
                string authorHint = OverviewLanguageBridge.GetAuthor(mod);
                TextMeshProUGUI author = view.Label(row, authorHint, layout.xAuthor, 4, Mathf.Max(1, layout.authorWidth - 8), 34, 18);
                // Author and description labels are still created in compact layout but hidden.
                // The author hint explains a missing author, or appends a homepage note when
                // AuthorSource is "homepage".
                author.gameObject.SetActive(!layout.compact); view.AddHint(author.gameObject, string.IsNullOrWhiteSpace(mod.Author)
                    ? T("The local manifest does not declare an author and no project team is known.", "本地清单没有声明作者，也未找到项目所属团队。", "本地清單沒有聲明作者，也未找到項目所屬團隊。")
                    : mod.Author + (mod.AuthorSource == "homepage" ? T("\nShown from the project homepage's owner/team.", "\n按项目主页所属作者／团队显示。", "\n按項目主頁所屬作者／團隊顯示。") : ""));
                string description = OverviewLanguageBridge.GetDescription(mod);
                TextMeshProUGUI desc = view.Label(row, description, layout.xDescription, 4,
                    Mathf.Max(40, layout.width - layout.xDescription - FooterHintHeight), 34, 16);
                desc.color = OverviewUi.Muted; desc.gameObject.SetActive(!layout.compact);
                view.AddHint(desc.gameObject, description); view.BindGamepadDescription(desc.gameObject, mod);
                desc.gameObject.AddComponent<OverviewTextClick>().Clicked = modScope.DescriptionClicked;
                yield return null;
                // The checkbox starts from the planned enablement and routes every toggle through
                // SetModRequest.
                Toggle checkbox = OverviewUi.Check(row, view._repo.PlannedEnabled(mod), value => view.SetModRequest(mod, value));
                checkbox.interactable = true;
                // Centers the 24-pixel checkbox in the goal column and the row. For example,
                // goalWidth 64 and row height 42 place it at xEnable + 20, 9.
                OverviewUi.Place((RectTransform)checkbox.transform, layout.xEnable + (layout.goalWidth - 24) / 2, (row.rect.height - 24) / 2, 24, 24);
                binding.Checkbox = checkbox;
                yield return null;
                // A mod counts as configurable when its own GUID or any of its plugin GUIDs is in
                // layout.configurable. The settings button also needs the mod loaded, and the
                // tooltip checks loaded first when explaining which condition failed.
                bool manuallyConfigurable = layout.configurable.Contains(mod.Guid) || mod.PluginGuids.Any(layout.configurable.Contains);
                bool canOpenSettings = mod.Loaded && manuallyConfigurable;
                string settingsTooltip = canOpenSettings
                    ? T("Click to open this mod's settings page.", "点击跳转到该模组的模组设置页", "點擊跳轉到該模組的模組設置頁")
                    : !mod.Loaded ? T("The mod is not loaded; its settings page is unavailable.", "该模组当前未加载，没有可打开的设置页", "該模組當前未加載，沒有可打開的設置頁")
                    : T("This mod does not expose any settings to ModConfig.", "该模组未向 ModConfig 提供可显示的设置项", "該模組未向 ModConfig 提供可顯示的設置項");
                OverviewRowActions.Settings(row, layout.xSettings + 2, (row.rect.height - 30) / 2,
                    () => view._openSettings?.Invoke(mod), canOpenSettings, settingsTooltip, view.AddHint);
                yield return null;
                bool homeAvailable = HomeUri(mod) != null;
                // Centers the 30-pixel button in the home column after excluding 9 pixels;
                // homeWidth 69 gives an offset of 15.
                OverviewRowActions.Home(row, layout.xHome + (layout.homeWidth - 9 - 30) / 2, (row.rect.height - 30) / 2,
                    () => view.OpenHome(mod), homeAvailable ? mod.HomeUrl : null, homeAvailable
                        ? T("Click to open this mod's homepage:\n", "点击打开该模组的主页：\n", "點一下開啟這個模組的首頁：\n") + mod.HomeUrl
                        : T("This mod does not declare a homepage.", "该模组没有声明主页。", "這個模組沒有提供首頁。"), view.AddHint);
                yield return null;
                string folderPath = ModFolder(mod);
                // folder is declared before assignment so the click lambda can capture it and
                // anchor the shortcut menu on the button; the null check covers a click before
                // assignment. The button is enabled for the self row or whenever a folder path was
                // found.
                UnityEngine.UI.Button folder = null; folder = OverviewRowActions.Folder(row, layout.xFolder + (layout.folderWidth - 9 - 30) / 2, (row.rect.height - 30) / 2,
                    () => { if (folder != null) FolderShortcuts.Open(mod, (RectTransform)folder.transform, view._status); },
                    isSelf || folderPath != null, isSelf ? Loc.T("Folder shortcuts", "目录快捷方式", "資料夾捷徑")
                        : folderPath != null ? T("Click to open this mod's folder:\n", "点击打开该模组所在的文件夹：\n", "點擊打開該模組所在的文件夾：\n") + folderPath : T("This mod's folder was not found.", "找不到该模组所在的文件夹。", "找不到該模組所在的文件夾。"), view.AddHint);
                yield return null;
                RectTransform nameMarkers = OverviewUi.Rect("NameMarkers", row);
                // The marker strip spans from the name column to xPack and is at least 1 wide,
                // covering the markerWidth gap the name label leaves before xPack.
                OverviewUi.Place(nameMarkers, layout.xName, 0, Mathf.Max(1, xPack - layout.xName), GroupHeight);
                if (nested)
                {
                    RectTransform chip = StatusChip.Create(nameMarkers, 4, StatusChip.Nested, true);
                    // The hint names the outer mod that contains this one.
                    view.AddHint(chip.gameObject,
                        T("Amber: nested inside ", "琥珀色：内嵌于「", "琥珀色：內嵌於「") + OverviewLanguageBridge.GetDisplayName(mod.Outer)
                        + T(". Nested groups are recommended instead of nesting mod folders.",
                            "」。建议用嵌套分组代替文件夹嵌套。", "」。建議用巢狀分組代替資料夾巢狀。"));
                }
                if (directPack)
                {
                    // When a mod is flagged as both resource pack and loose file, the resource
                    // pack chip and hint win.
                    RectTransform chip = StatusChip.Create(nameMarkers, 5, mod.ResourcePack ? StatusChip.ResourcePack : StatusChip.LooseFile, true);
                    view.AddHint(chip.gameObject, mod.ResourcePack
                        ? T("Teal: resource pack — a package with no DLL (bundles, textures or data used by other mods).",
                            "青色：资源包——没有 DLL 的包（给其他模组用的资源、贴图或数据）。", "青色：資源包——沒有 DLL 的套件（給其他模組用的資源、貼圖或資料）。")
                        : T("Pink: loose DLL directly in plugins/.",
                            "粉色：直接放在 plugins 根下的单个 DLL。", "粉色：直接放在 plugins 根目錄下的單個 DLL。"));
                }
                // Capture and Refresh run last because the binding's Checkbox is only set above
                // and the enablement status is built here.
                view.BuildEnablementStatus(checkbox, mod);
                binding.Capture(); binding.Refresh();
            }
        }

        /// <summary>
        /// Holds lists and parent/group/order tuples gathered elsewhere; Apply replays them into
        /// the shared state.
        /// </summary>
        private sealed class RenderSession
        {
            public OverviewState state;
            public List<OverviewGroup> list;
            public List<(OverviewGroup Group, string ParentId, int Order)> groups;
            public List<OverviewModRule> ruleList;
            public List<(OverviewModRule Rule, string GroupId, int Order)> rules;
            public List<string> collapsed;
            public List<(OverviewMod Mod, OverviewModRule Rule)> rows;
            public OverviewListView owner;

            /// <summary>
            /// Restores state in place. Each state list is cleared and refilled, so existing
            /// references to it stay valid. Then group parents and orders, rule groups and orders,
            /// and each mod's Rule are written back. InvalidateGroupTree runs before Render is
            /// queued on _pump, so the next render rebuilds the tree from the restored values.
            /// </summary>
            internal void Apply()
            {
                state.groups.Clear();
                state.groups.AddRange(list);
                foreach ((OverviewGroup group, string parentId, int order) in groups) { group.parentId = parentId; group.order = order; }
                state.mods.Clear();
                state.mods.AddRange(ruleList);
                foreach ((OverviewModRule rule, string group, int order) in rules) { rule.groupId = group; rule.order = order; }
                state.collapsedGroups.Clear();
                state.collapsedGroups.AddRange(collapsed);
                foreach ((OverviewMod mod, OverviewModRule value) in rows) mod.Rule = value;
                owner.InvalidateGroupTree();
                owner._pump.Enqueue(owner.Render);
            }
        }

        /// <summary>
        /// Holds layout positions and widths copied for the package rows, plus the collapsed state
        /// shown on the header icon.
        /// </summary>
        private sealed class InfrastructureSection
        {
            public OverviewListView owner;
            public bool collapsed;
            public InfrastructureOverviewModel[] rows;
            public float width;
            public float xEnable;
            public float goalWidth;
            public float nameWidth;
            public float xName;
            public float xVersion;
            public float versionWidth;
            public float xAuthor;
            public float authorWidth;
            public bool compact;
            public float xDescription;
            public float xSettings;
            public float xHome;
            public float xFolder;

            internal bool Matches(InfrastructureOverviewModel p)
            {
                // A package passes when it matches the search query and, only while _relatedMods
                // is non-null, its Key is in _relatedPackages.
                return p.Matches(owner._searchQuery) && (owner._relatedMods == null || owner._relatedPackages.Contains(p.Key));
            }

            internal void DecorateHeader(RectTransform header)
            {
                header.GetComponent<Image>().color = ModConfigLook.Surface(new Color(0.12f, 0.18f, 0.21f, 0.95f));
                OverviewUi.Place((RectTransform)OverviewUi.IconButton(header, collapsed ? "triangle-right" : "triangle-down", ToggleCollapsed, 22, 26).transform,
                    7, 4, 22, 26);
                // The header text counts components and sums their locations: three packages with
                // 1, 2 and 1 locations read "Components: 3 · Locations: 4".
                TextMeshProUGUI section = owner.Label(header, InfrastructureOverviewModel.GroupTitle + " · "
                    + Loc.F("Components: {0} · Locations: {1}", "组件 {0} 个 · 安装位置 {1} 处", "組件 {0} 個 · 安裝位置 {1} 處",
                        rows.Length, rows.Sum(p => p.LocationCount)),
                    35, 0, width - 65, GroupHeight, 21);
                owner.AddHint(section.gameObject, T(
                    "Packages are grouped across Core and Patcher. Hover for a summary; click a name for the full tree.",
                    "同一资源包合并显示 Core 和 Patcher 位置。悬停看摘要，点击名称看完整依赖树。",
                    "同一資源包合併顯示 Core 和 Patcher 位置。懸停看摘要，點擊名稱看完整依賴樹。"));
            }

            internal void ToggleCollapsed()
            {
                // Flips the owner's flag, not this section's collapsed field, which is only a copy
                // read when the header is drawn. RenderFold then redraws using the new value.
                owner._infrastructureCollapsed = !owner._infrastructureCollapsed;
                owner.RenderFold();
            }
        }

        private sealed class InfrastructurePackageRow
        {
            public InfrastructureOverviewModel package;
            public InfrastructureSection section;

            internal void OpenDetails()
            {
                ComponentDetailsView.Open(section.owner._repo, section.owner._mods, package, package.Key, OverviewDependencyGraphCache.Graph, section.owner._infrastructure, null);
            }

            /// <summary>
            /// Builds a read-only package row. Enablement is shown as a mark rather than a toggle,
            /// and both the name and the version open the details view.
            /// </summary>
            internal IEnumerator BuildRow(RectTransform row)
            {
                OverviewListView view = section.owner;
                TextMeshProUGUI enabledLabel = view.Label(row, package.Enabled ? "✓" : "○", section.xEnable, 4, section.goalWidth, GroupHeight, 20);
                enabledLabel.alignment = TextAlignmentOptions.Midline;
                enabledLabel.color = package.Enabled ? OverviewUi.Green : OverviewUi.Muted;
                view.AddHint(enabledLabel.gameObject, (package.Enabled ? Loc.T("Enabled", "已启用", "已啟用") : Loc.T("Disabled", "已停用", "已停用"))
                    + " · " + Loc.T("Read only. Click the name for its dependency tree.",
                        "只读；点名称看依赖树。", "唯讀；點名稱看依賴樹。"));
                float packageNameWidth = Mathf.Max(20, section.nameWidth - 24);
                // Package text goes through EscapeRich because the label renders rich text.
                TextMeshProUGUI name = view.Label(row, EscapeRich(package.Name), section.xName, 4, packageNameWidth, 34, 19);
                name.richText = true; OverviewUi.PlaceClipped(name, section.xName, 4, packageNameWidth, 34);
                view.BindDependencyCard(name.gameObject, package);
                name.gameObject.AddComponent<OverviewTextClick>().Clicked = _ => OpenDetails();
                // An empty version shows a localized "Unknown version" placeholder.
                TextMeshProUGUI version = view.Label(row, EscapeRich(package.Version.Length > 0 ? package.Version : Loc.T("Unknown version", "版本未知", "版本未知")), section.xVersion, 4, section.versionWidth - 7, 34, 20);
                // Lists any stale manifest copies below the type and version, one per line; with
                // none, the hint is just type · version.
                string versionHint = EscapeRich(package.TypeTitle + " · " + package.Version) +
                    (package.StaleManifests.Count == 0 ? "" : "\n" + Loc.T("Old manifest.json copies (ignored for the version):", "旧说明文件残留（不参与版本判断）：", "舊說明檔案殘留（不參與版本判斷）：")
                    + "\n" + string.Join("\n", package.StaleManifests.Select(EscapeRich)));
                view.AddHint(version.gameObject, versionHint);
                version.gameObject.AddComponent<OverviewTextClick>().Clicked = _ => OpenDetails();
                TextMeshProUGUI author = view.Label(row, EscapeRich(package.Author), section.xAuthor, 4, Mathf.Max(1, section.authorWidth - 8), 34, 18);
                author.gameObject.SetActive(!section.compact);
                view.AddHint(author.gameObject, EscapeRich(package.Author));
                // An unconfirmed identity replaces the description. Otherwise a non-empty
                // description is shortened by ShortText and appended.
                string description = package.TypeTitle
                    + (!package.IdentityConfirmed ? " · " + Loc.T("Identity unconfirmed", "身份未确认", "身分未確認")
                       : package.Description.Length == 0 ? "" : " · " + InfrastructureOverviewModel.ShortText(package.Description));
                TextMeshProUGUI desc = view.Label(row, EscapeRich(description), section.xDescription, 4, Mathf.Max(40, section.width - section.xDescription - FooterHintHeight), 34, 16);
                desc.color = OverviewUi.Muted; desc.gameObject.SetActive(!section.compact);
                view.AddHint(desc.gameObject, EscapeRich(description));
                yield return null;
                // The settings button is always disabled with a no-op click, since packages have
                // no ModConfig settings.
                OverviewRowActions.Settings(row, section.xSettings + 2, (row.rect.height - 30) / 2, () => { },
                    false, Loc.T("No ModConfig settings.", "没有 ModConfig 设置项。", "沒有 ModConfig 設定項。"), view.AddHint);
                yield return null;
                // An empty store string means no store page: the button gets no URL and the click
                // does nothing.
                string store = ComponentStorePage(package);
                OverviewRowActions.Home(row, section.xHome + 2, (row.rect.height - 30) / 2,
                    () => { if (store.Length > 0) { Application.OpenURL(store); view._status(Loc.T("Opened: ", "已打开：", "已開啟：") + store); } },
                    store.Length > 0 ? store : null, store.Length > 0
                        ? Loc.T("Click to open its store page:\n", "点击打开它的商店页：\n", "點一下開啟它的商店頁面：\n") + store
                        : Loc.T("Package identity unconfirmed; no store page.", "包身份未确认，没有商店页。", "套件身分未確認，沒有商店頁面。"), view.AddHint);
                yield return null;
                // As with mod rows, folder is captured before assignment. The button is enabled
                // only when the package has at least one location, and its hint lists each one as
                // area · path.
                UnityEngine.UI.Button folder = null; folder = OverviewRowActions.Folder(row, section.xFolder + 2, (row.rect.height - 30) / 2,
                    () => { if (folder != null) FolderShortcuts.Open(package, (RectTransform)folder.transform, view._status); },
                    package.LocationCount > 0, EscapeRich(string.Join("\n", package.Locations.Select(l => l.Area + " · " + l.Path))), view.AddHint);
            }
        }
    }
}
