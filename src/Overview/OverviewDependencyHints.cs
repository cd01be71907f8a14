/*
 * Shows a floating card that lists a mod's or an infrastructure component's dependencies and
 * installed dependants, and keeps it placed inside the visible part of the UI. Bind attaches hover
 * and selection callbacks to target objects. Hovering a target waits 0.2 seconds, then the
 * per-frame Update calls Show. Show puts up a placeholder and starts BuildDeferred, which builds
 * the rich-text lines, measures them through LayoutSteps over several frames, caches the
 * CardLayout under the binding's identity, applies it and positions the card. Cached layouts are
 * checked against recorded snapshot fields (graph, page cache revisions, language, fonts, bounds),
 * and any change clears the cache. Prewarm and TickPrewarm build layouts for a row ahead of
 * hovering, one step per tick.
 */
using System.Linq;

namespace ModConfigEnhance.Overview;

/// <summary>
/// Owns the card, its viewport, text, footer, the hidden measuring text and the driver object, all
/// created in the constructor and destroyed in Dispose.
/// </summary>
internal sealed class OverviewDependencyHints : System.IDisposable
{
    private readonly UnityEngine.RectTransform _parent;
    private readonly UnityEngine.RectTransform _card;
    private readonly UnityEngine.RectTransform _viewport;
    private readonly UnityEngine.Camera _camera;
    private readonly System.Action _beforeShow;
    private readonly OverviewRepository _repo;
    private readonly System.Func<System.Collections.Generic.IReadOnlyList<OverviewMod>> _mods;
    private readonly System.Func<OverviewMod, int?> _number;
    private readonly TMPro.TextMeshProUGUI _text,_footer,_measureText;
    private readonly UnityEngine.UI.ScrollRect _scroll;
    private readonly UnityEngine.CanvasGroup _canvasGroup;
    private readonly OverviewDependencyDriver _driver;
    /// <summary>
    /// Finished layouts keyed by binding identity with ordinal comparison; RefreshCard, Prewarm and
    /// InvalidateDisplay clear it wholesale rather than per entry.
    /// </summary>
    private readonly HintLru<string,CardLayout> _layouts=new(64,System.StringComparer.Ordinal);
    /// <summary>
    /// Reusable buffers for VisibleBounds, cleared and refilled on each recomputation instead of
    /// allocating new lists.
    /// </summary>
    private readonly System.Collections.Generic.List<UnityEngine.UI.RectMask2D> _sourceMasks=new();
    private readonly System.Collections.Generic.List<UnityEngine.UI.RectMask2D> _parentMasks=new();
    /// <summary>
    /// _graph only gates Show and Prewarm, which do nothing while it is null until Reload sets it;
    /// _rawAtShow is the raw cached graph reference the layout cache was last validated against.
    /// </summary>
    private ModConfigEnhance.Updating.ComponentDependencyGraph _graph,_rawAtShow;
    /// <summary>
    /// Snapshots of page-cache and translation revisions taken when the cache was validated; a
    /// mismatch with the live value means cached layouts are stale.
    /// </summary>
    private int _inventoryAtShow,_languageAtShow;
    private System.Func<bool,System.Collections.Generic.List<string>> _content;
    /// <summary>
    /// The pending pair holds a hover that is waiting out the show delay; the warm pair holds a
    /// prewarm job not yet expanded into lines.
    /// </summary>
    private System.Func<bool,System.Collections.Generic.List<string>> _pendingContent,_warmContent;
    private UnityEngine.GameObject _source,_pendingSource,_warmSource;
    private UnityEngine.Coroutine _layoutJob;
    private System.Collections.IEnumerator _warmSteps;
    private string _pendingKey,_sourceKey="",_warmKey="";
    /// <summary>
    /// _layoutEpoch is bumped by every CancelLayout; BuildDeferred and warm jobs capture it and
    /// stop once it moves. _boundsFrame of -1 forces VisibleBounds to recompute.
    /// </summary>
    private int _contentAtShow,_configurationAtShow,_layoutEpoch,_warmEpoch,_boundsFrame=-1;
    private TMPro.TMP_FontAsset _fontAtShow,_fallbackAtShow;
    /// <summary>
    /// _onSource, _onCard and _selected are the reasons to keep the card open that ScheduleHide
    /// checks; _scrollableLong is set by ApplyLayout when content overflows the viewport.
    /// </summary>
    private bool _onSource,_onCard,_selected,_fixed,_scrollableLong,_displayDirty;
    private bool _cacheFixed,_cacheChains;
    private bool _chains;
    /// <summary>
    /// _layoutBounds is the visible area at the last measure or apply, which Update compares to
    /// detect a resize; _cacheBounds is the area the layout cache was validated for.
    /// </summary>
    private UnityEngine.Rect _layoutBounds,_cacheBounds;
    private UnityEngine.GameObject _boundsSource;
    /// <summary>
    /// Per-frame memo of VisibleBounds, valid only for the frame count and source stored beside it.
    /// </summary>
    private UnityEngine.Rect _boundsValue;
    /// <summary>
    /// Last screen point given to Position, reused when the card is fixed in place.
    /// </summary>
    private UnityEngine.Vector2 _positionAnchor;
    /// <summary>
    /// Unscaled-time deadlines for the delayed hide and the delayed show; -1 means nothing is
    /// scheduled.
    /// </summary>
    private float _hideAt=-1,_showAt=-1;
    /// <summary>
    /// Every hover component bound so far, so Prewarm can find rows and Unbind and Dispose can
    /// detach callbacks.
    /// </summary>
    private readonly System.Collections.Generic.List<OverviewDependencyHover> _bindings=new();
    /// <summary>
    /// Shared four-element buffer that GetWorldCorners fills.
    /// </summary>
    private readonly UnityEngine.Vector3[] _corners=new UnityEngine.Vector3[4];
    private const string ArrowFontName="MCE_TreeArrow";
    /// <summary>
    /// Static, so the arrow markup is worked out once per process and shared by all instances.
    /// </summary>
    private static string _treeArrow;

    /// <summary>
    /// The card is a masked panel with a CanvasGroup and a ScrollRect whose content is the main
    /// text inside a second masked viewport. The measuring text sits under the parent, stays
    /// inactive and is used only for GetPreferredValues.
    /// </summary>
    internal OverviewDependencyHints(UnityEngine.RectTransform parent,OverviewRepository repo,System.Func<System.Collections.Generic.IReadOnlyList<OverviewMod>> mods,System.Func<OverviewMod,int?> displayNumber,System.Action beforeShow=null)
    {
        _parent=parent;_repo=repo;_mods=mods;_number=displayNumber;_beforeShow=beforeShow;
        var canvas=parent.GetComponentInParent<UnityEngine.Canvas>()?.rootCanvas;
        // Screen-space-overlay canvases take a null camera in RectTransformUtility conversions, so
        // the camera is kept only for the other render modes.
        _camera=canvas!=null && canvas.renderMode!=UnityEngine.RenderMode.ScreenSpaceOverlay?canvas.worldCamera:null;
        _card=OverviewUi.Panel("DependencyCard",parent,OverviewUi.Brown);
        HintCanvas.Attach(_card,true);
        _canvasGroup=_card.gameObject.AddComponent<UnityEngine.CanvasGroup>();
        _card.gameObject.AddComponent<UnityEngine.UI.RectMask2D>();
        _viewport=OverviewUi.Panel("Viewport",_card,UnityEngine.Color.clear);
        _viewport.gameObject.AddComponent<UnityEngine.UI.RectMask2D>();
        _text=OverviewUi.Text(_viewport,"",18);
        _text.richText=true;_text.fontStyle=TMPro.FontStyles.Normal;_text.lineSpacing=1;_text.textWrappingMode=TMPro.TextWrappingModes.Normal;_text.raycastTarget=false;
        _measureText=OverviewUi.Text(_parent,"",18);
        _measureText.richText=true;_measureText.lineSpacing=1;_measureText.textWrappingMode=TMPro.TextWrappingModes.Normal;
        _measureText.gameObject.SetActive(false);
        _footer=OverviewUi.Text(_card,"",14);
        _footer.fontStyle=TMPro.FontStyles.Normal;_footer.color=OverviewUi.Muted;
        _scroll=_card.gameObject.AddComponent<UnityEngine.UI.ScrollRect>();
        _scroll.horizontal=false;_scroll.scrollSensitivity=40;_scroll.movementType=UnityEngine.UI.ScrollRect.MovementType.Clamped;_scroll.inertia=false;
        _scroll.viewport=_viewport;_scroll.content=_text.rectTransform;
        var cardHover=_card.gameObject.AddComponent<OverviewDependencyHover>();
        // Pointer presence over the card counts only when the card can take input (fixed or long
        // and scrollable); otherwise leaving the source hides it even with the pointer on the
        // card. Entering also cancels a pending delayed hide.
        cardHover.Enter=()=>{if(!_fixed && !_scrollableLong)return;_onCard=true;_hideAt=-1;};
        cardHover.Exit=()=>{_onCard=false;ScheduleHide();};
        // The driver lives under the parent and calls Update every frame through Tick; layout
        // coroutines also run on it, so destroying it stops both.
        var driverObject=new UnityEngine.GameObject("DependencyHintDriver");
        driverObject.transform.SetParent(parent,false);
        _driver=driverObject.AddComponent<OverviewDependencyDriver>();
        _driver.Tick=Update;
        _card.gameObject.SetActive(false);
    }

    /// <summary>
    /// Returns the visible area in parent space with a top-left origin and y pointing down: the
    /// parent rect cut by the root canvas rect and every active RectMask2D above the source and
    /// above the parent. Example: a parent of 800x600 and a mask covering x 100..500, y 50..400
    /// give (100,50,400,350).
    /// </summary>
    private UnityEngine.Rect VisibleBounds()
    {
        // The memo is reused only within one frame and for the same source, because the masks
        // depend on which source is shown.
        if(_boundsFrame==UnityEngine.Time.frameCount && _boundsSource==_source) return _boundsValue;
        _boundsFrame=UnityEngine.Time.frameCount;
        _boundsSource=_source;
        var result=new UnityEngine.Rect(0,0,_parent.rect.width,_parent.rect.height);
        void Intersect(UnityEngine.RectTransform rect)
        {
            var c=_corners;rect.GetWorldCorners(c);
            var left=float.PositiveInfinity;var right=float.NegativeInfinity;var top=float.PositiveInfinity;var bottom=float.NegativeInfinity;
            foreach(var corner in c){
                var local=_parent.InverseTransformPoint(corner);
                // Converts parent-local points to the top-left convention: x measured from the
                // left edge, y measured down from the top edge.
                var x=local.x-_parent.rect.xMin;var y=_parent.rect.yMax-local.y;
                left=UnityEngine.Mathf.Min(left,x);right=UnityEngine.Mathf.Max(right,x);
                top=UnityEngine.Mathf.Min(top,y);bottom=UnityEngine.Mathf.Max(bottom,y);
            }
            var xMin=UnityEngine.Mathf.Max(result.xMin,left);var yMin=UnityEngine.Mathf.Max(result.yMin,top);
            // Width and height are clamped at 0, so a mask that does not overlap yields an empty
            // rect rather than a negative one.
            result=new UnityEngine.Rect(xMin,yMin,UnityEngine.Mathf.Max(0,UnityEngine.Mathf.Min(result.xMax,right)-xMin),UnityEngine.Mathf.Max(0,UnityEngine.Mathf.Min(result.yMax,bottom)-yMin));
        }
        var canvas=_parent.GetComponentInParent<UnityEngine.Canvas>()?.rootCanvas;
        if(canvas!=null && canvas.transform is UnityEngine.RectTransform canvasRect)Intersect(canvasRect);
        _sourceMasks.Clear();_parentMasks.Clear();
        if(_source!=null)_source.GetComponentsInParent(false,_sourceMasks);
        _parent.GetComponentsInParent(false,_parentMasks);
        foreach(var mask in _sourceMasks)if(mask.isActiveAndEnabled)Intersect(mask.rectTransform);
        foreach(var mask in _parentMasks)if(mask.isActiveAndEnabled)Intersect(mask.rectTransform);
        _boundsValue=result;
        return result;
    }

    internal void Bind(UnityEngine.GameObject target,InfrastructureOverviewModel component,System.Func<ModConfigEnhance.Updating.ComponentDependencyGraph> graph,System.Func<System.Collections.Generic.IReadOnlyList<InfrastructureOverviewModel>> components,System.Action beforeShow=null)
    {
        // The caller's beforeShow runs each time lines are built, and the "component:" key keeps
        // component layouts apart from mod layouts in the cache.
        Bind(target,chains=>{beforeShow?.Invoke();return ComponentLines(component,graph(),components(),chains);},"component:"+component.Key);
    }

    private System.Collections.Generic.List<string> ComponentLines(InfrastructureOverviewModel owner,ModConfigEnhance.Updating.ComponentDependencyGraph graph,System.Collections.Generic.IReadOnlyList<InfrastructureOverviewModel> components,bool chains)
    {
        var lines=new System.Collections.Generic.List<string>{"<size=23><color=#EEE8CE>"+Safe(owner.Name)+"</color></size>",Secondary(owner.TypeTitle+" · "+owner.Version)};
        // Replaces the passed graph with the shared snapshot that combines the current mods and
        // the components before listing relationships.
        graph=SharedRelationshipSnapshot.Get(_mods(),components,graph);
        AddRelationships(lines,graph,owner.Key,new(graph,_mods(),components));return lines;
    }
    /// <summary>
    /// Writes two sections, dependencies first and then installed dependants. Rows are grouped
    /// under headers, and each id is printed at most once across both groups and branches.
    /// </summary>
    private void AddRelationships(System.Collections.Generic.List<string> lines,ModConfigEnhance.Updating.ComponentDependencyGraph graph,string root,ComponentRelationshipLabels labels,string forwardEmpty=null)
    {
        void AddSection(bool reverse)
        {
            lines.Add(Section(reverse?Loc.T("Installed dependants","依赖它的已安装模组","依賴它的已安裝模組"):Loc.T("Dependencies","依赖的模组","依賴的模組")));
            // The depth argument drops from 2 to 1 when chains are off, and the forward section
            // gets a much larger bound (2048) than dependants (32).
            var rows=ComponentRelationshipTree.Build(graph,root,reverse,_chains?2:1,reverse?32:2048,labels.Canonical);
            var direct=new System.Collections.Generic.HashSet<string>(rows.Where(e=>e.Depth==1).Select(e=>e.Id),System.StringComparer.OrdinalIgnoreCase);
            // A deeper row whose id already appears as a direct row is dropped. Example: if A and
            // B are both direct and B also sits under A at depth 2, that second B row goes.
            rows=rows.Where(e=>e.Depth==1 || !direct.Contains(e.Id)).ToArray();
            // The caller's empty-text only replaces "None" in the forward section; dependants
            // always show "None".
            if(rows.Count==0){lines.Add(Secondary(!reverse && forwardEmpty!=null?forwardEmpty:Loc.T("None","无","無")));return;}
            var branches=new System.Collections.Generic.List<System.Collections.Generic.List<ComponentRelationshipTree.Row>>();
            // Each depth-1 row starts a new branch and deeper rows join the latest one; a leading
            // deeper row opens a branch of its own so none are lost.
            foreach(var row in rows){if(row.Depth==1 || branches.Count==0)branches.Add([]);branches[^1].Add(row);}
            // The root's canonical id is seeded so the item never lists itself, even through a
            // cycle.
            var seen=new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase){labels.Canonical(root)};
            string Group(System.Collections.Generic.List<ComponentRelationshipTree.Row> branch){
                // An ungrouped mod (not a resource pack) is headed "Ungrouped": no group has that key.
                var mod=labels.Mod(branch[0].Id);if(mod!=null)return mod.Rule.groupId.Length>0||mod.ResourcePack?mod.Rule.groupId:"@ungrouped";
                return labels.Component(branch[0].Id)!=null?"@infrastructure":"";
            }
            var tree=new GroupTree(_repo.State.groups);
            // Groups follow their position in the group tree; within a group, branches follow the
            // mod's rule order, and non-mod branches go last through int.MaxValue.
            foreach(var branchGroup in branches.GroupBy(Group).OrderBy(g=>tree.Position(g.Key))){
                // Header choice: infrastructure title, the resource-package header for the empty
                // key, the full path for a known group, and otherwise "Ungrouped".
                var groupName=branchGroup.Key=="@infrastructure"?InfrastructureOverviewModel.GroupTitle:branchGroup.Key.Length==0?Loc.T("Resource packages and unidentified items","资源包及未识别项目","資源包及未識別項目"):tree.Contains(branchGroup.Key)?tree.Path(branchGroup.Key," › "):Loc.T("Ungrouped","未分组","未分組");
                bool printed=false;
                foreach(var branch in branchGroup.OrderBy(b=>labels.Mod(b[0].Id)?.Rule.order??int.MaxValue))foreach(var row in branch){
                    if(!seen.Add(row.Id))continue;
                    // The header is written lazily on the first row that survives the seen filter,
                    // so a group whose rows were all printed earlier gets no empty header.
                    if(!printed){lines.Add("<size=15><color=#B4AE8B>["+Safe(groupName)+"]</color></size>");printed=true;}
                    // In the dependants section the version label is taken from the row's parent
                    // id rather than the row's own id.
                    var item=SharedRelationshipSnapshot.Item(graph,row,reverse);item.Name=labels.Name(row.Id);item.Version=labels.Version(reverse?row.ParentId:row.Id);item.Mod=labels.Mod(row.Id);
                    lines.Add(Format(item,row.Depth-1,""));
                    // A truncated row gets an ellipsis line indented one level deeper than the row
                    // itself (Depth*20 against (Depth-1)*20).
                    if(row.Truncated)lines.Add("<indent="+(row.Depth*20)+"><size=17>"+DependencyDepthStyle.Wrap(TreeArrow()+" …",row.Depth)+"</size></indent>");
                }
            }
        }
        AddSection(false);AddSection(true);
    }
    private UnityEngine.Camera Camera=>_camera;
    /// <summary>
    /// Constant false and true here; Show copies them into _fixed and _chains, and Update and
    /// BuildDeferred compare against them to detect a mode change.
    /// </summary>
    private static bool Fixed=>false;
    private static bool Chains=>true;
    /// <summary>
    /// Disposes the warm iterator when it supports IDisposable and drops the rest of the warm job.
    /// </summary>
    private void CancelWarm()
    {
        (_warmSteps as System.IDisposable)?.Dispose();
        _warmSteps=null;_warmSource=null;_warmContent=null;
    }
    private System.Collections.Generic.List<string> Lines(OverviewMod mod)
    {
        // Header is the display name, then the escaped GUID line.
        var lines=new System.Collections.Generic.List<string>{"<size=23><color=#EEE8CE>"+OverviewLanguageBridge.DisplayNameWithOriginal(mod)+"</color></size>","<size=14><color=#92998F>ID："+Safe(mod.Guid)+"</color></size>"};
        // Load state: not loaded shows installed or disabled depending on TargetEnabled; loaded
        // but not target-enabled shows that it turns off after restart; loaded and enabled adds
        // nothing.
        if(!mod.Loaded)lines.Add(Secondary(mod.TargetEnabled?Loc.T("Installed, currently not loaded","已安装，当前未加载","已安裝，當前未加載"):Loc.T("Disabled, currently not loaded","已停用，当前未加载","已停用，當前未加載")));
        else if(!mod.TargetEnabled)lines.Add(Secondary(Loc.T("Currently loaded; disabled after restarting","当前已加载，重启后停用","當前已加載，重啟后停用")));
        var graph=SharedRelationshipSnapshot.Get(_mods(),System.Array.Empty<InfrastructureOverviewModel>(),OverviewDependencyGraphCache.Graph);
        // The forward-empty text tells whether dependency metadata could not be read or the mod
        // simply declares none.
        AddRelationships(lines,graph,SharedRelationshipSnapshot.RootId(mod,graph),new(graph,_mods(),System.Array.Empty<InfrastructureOverviewModel>()),!mod.DependencyMetadataKnown?Loc.T("Dependency information could not be read.","依赖资料未能读取","依賴資料未能讀取"):Loc.T("No declared dependencies","无已声明依赖","無已聲明依賴"));
        return lines;
    }
    /// <summary>
    /// Both helpers pass text through Safe before wrapping it in size and color tags.
    /// </summary>
    private static string Secondary(string text)=>"<size=14><color=#A9ADA0>"+Safe(text)+"</color></size>";
    private static string Section(string text)=>"<size=18><color=#DDC374>"+Safe(text)+"</color></size>";
    /// <summary>
    /// Builds one indented row: arrow, display number, name and version, state, then a bracketed
    /// label list.
    /// </summary>
    private string Format(OverviewDependencyItem item,int depth,string note)
    {
        // State precedence is unknown source, installed tick, optional not enabled, then required
        // missing.
        string state=item.Unknown?Loc.T("<color=#B8B5A5>Source unconfirmed</color>","<color=#B8B5A5>来源未确认</color>","<color=#B8B5A5>來源未確認</color>"):item.Installed?"<color=#80C57D>√</color>":item.Optional?Loc.T("<color=#A9ADA0>Optional, not enabled</color>","<color=#A9ADA0>可选，未启用</color>","<color=#A9ADA0>可選，未啟用</color>"):Loc.T("<color=#EFAB80>Required dependency missing</color>","<color=#EFAB80>缺少必需依赖</color>","<color=#EFAB80>缺少必需依賴</color>");
        // Shows "—" both when the row has no mod and when the numbering function returns null for
        // it.
        var number=item.Mod!=null?_number(item.Mod)?.ToString()??"—":"—";
        var pluginName=item.Mod!=null?OverviewLanguageBridge.GetDisplayName(item.Mod):item.Name;
        // Falls back to Name when RawName is blank, and prefers the package version over the
        // plugin version when it is non-empty.
        var displayName=item.Mod!=null?string.IsNullOrWhiteSpace(item.Mod.RawName)?item.Mod.Name:item.Mod.RawName:item.Name;
        var displayVersion=item.Mod!=null?item.Mod.PackageVersion.Length>0?item.Mod.PackageVersion:item.Mod.PluginVersion:item.Version;
        var name=DependencyRowText.Name(pluginName,displayName,displayVersion,32,24);
        var labels=new System.Collections.Generic.List<string>();
        // "Optional" is added only for installed items; uninstalled optional items already say so
        // in their state.
        if(item.Optional && item.Installed) labels.Add(Loc.T("Optional","可选","可選"));
        if(item.Mod!=null){
            // Disabled takes precedence over Not loaded, so at most one of the two appears.
            if(!item.Mod.TargetEnabled)labels.Add(Loc.T("Disabled","已停用","已停用"));
            else if(!item.Mod.Loaded)labels.Add(Loc.T("Not loaded","未加载","未加載"));
            if(_number(item.Mod)==null)labels.Add(Loc.T("Not shown","未显示","未顯示"));
        }
        var version=OverviewDependencies.VersionState(item);
        if(version.Length>0)labels.Add(version);
        if(note.Length>0)labels.Add(note);
        // Indent is 20 units per depth level; the label block is omitted entirely when no labels
        // were collected.
        return "<indent="+(depth*20)+"><size=17>"+DependencyDepthStyle.Wrap(TreeArrow()+" #"+number+"  "+name,depth)+"  "+state+"</size>"+(labels.Count==0?"":Secondary("（"+string.Join("；",labels)+"）"))+"</indent>";
    }
    /// <summary>
    /// Falls back to "└" unless a dynamic TMP font built from a named game font contains '↳'.
    /// _treeArrow is assigned before the attempt, so a failed attempt is never retried.
    /// </summary>
    internal static string TreeArrow()
    {
        if(_treeArrow!=null)return _treeArrow;
        _treeArrow="└";
        try{
            var font=UnityEngine.Resources.FindObjectsOfTypeAll<UnityEngine.Font>().FirstOrDefault(f=>f!=null && f.name=="NotInter-Regular");
            if(font==null){Plugin.Log.LogInfo("[依赖链] 游戏未载入 NotInter-Regular，层级符号使用 └。");return _treeArrow;}
            var asset=TMPro.TMP_FontAsset.CreateFontAsset(font,64,6,UnityEngine.TextCore.LowLevel.GlyphRenderMode.SDFAA,128,128,TMPro.AtlasPopulationMode.Dynamic,false);
            if(asset==null || !asset.HasCharacter('↳',false,true)){Plugin.Log.LogInfo("[依赖链] NotInter-Regular 无法生成 ↳，层级符号使用 └。");return _treeArrow;}
            // DontDestroyOnLoad keeps the generated font asset alive across scene loads, since the
            // static markup keeps pointing at it.
            asset.name=ArrowFontName;UnityEngine.Object.DontDestroyOnLoad(asset);
            // Registers the asset in TMP's font lookup under the hash of its name so the
            // <font="..."> tag in the arrow markup resolves.
            TMPro.MaterialReferenceManager.instance.m_FontAssetReferenceLookup[TMPro.TMP_TextUtilities.GetHashCode(ArrowFontName)]=asset;
            _treeArrow="<font=\""+ArrowFontName+"\">↳</font>";
        }catch(System.Exception ex){Plugin.Log.LogWarning("[依赖链] 生成 ↳ 字形失败，层级符号使用 └："+ex.Message);}
        return _treeArrow;
    }
    private static string Safe(string value)=>DependencyRowText.Escape(value);
    /// <summary>
    /// Uses the Input System mouse when one exists, otherwise the legacy mouse position.
    /// </summary>
    private UnityEngine.Vector2 Pointer=>UnityEngine.InputSystem.Mouse.current!=null?UnityEngine.InputSystem.Mouse.current.position.ReadValue():(UnityEngine.Vector2)UnityEngine.Input.mousePosition;
    /// <summary>
    /// Reports the card's top-left in downward-y form and its size; the out values are always
    /// filled, but the result is true only while the card is visible for this source.
    /// </summary>
    internal bool CardBox(UnityEngine.GameObject source,out UnityEngine.Vector2 topLeft,out UnityEngine.Vector2 size)
    {topLeft=new(_card.anchoredPosition.x,-_card.anchoredPosition.y);size=_card.rect.size;return _card.gameObject.activeSelf && _source==source;}
    private UnityEngine.Vector2 FocusScreenPoint(UnityEngine.GameObject target)
    {
        var rect=(UnityEngine.RectTransform)target.transform;var c=_corners;rect.GetWorldCorners(c);
        // GetWorldCorners puts the bottom-left corner first, so a focus-shown card anchors at the
        // target's bottom-left in screen space.
        return UnityEngine.RectTransformUtility.WorldToScreenPoint(Camera,c[0]);
    }
    private void Position(UnityEngine.Vector2 screen)
    {
        // The anchor is stored even when the conversion below fails, so fixed-mode repositioning
        // still has a point to use.
        _positionAnchor=screen;
        if(!UnityEngine.RectTransformUtility.ScreenPointToLocalPointInRectangle(_parent,screen,Camera,out var point))return;
        // Converts the pointer to top-left coordinates and lets DependencyCardGeometry fit the
        // current card size inside the visible bounds.
        var bounds=VisibleBounds();var box=DependencyCardGeometry.Position(bounds.x,bounds.y,bounds.width,bounds.height,point.x-_parent.rect.xMin,_parent.rect.yMax-point.y,_card.rect.width,_card.rect.height);HintCanvas.Position(_card,box.X,box.Y);
    }
    internal void Reload()
    {
        // Hides first, so no running layout publishes into the cleared cache, then rebuilds
        // _graph, which is what enables Show again.
        HideNow();_layouts.Clear();SharedRelationshipSnapshot.InvalidateDisplay();
        _graph=SharedRelationshipSnapshot.Get(_mods(),System.Array.Empty<InfrastructureOverviewModel>(),OverviewDependencyGraphCache.Graph);
        // Drops bindings whose hover components Unity has since destroyed.
        _bindings.RemoveAll(b=>b==null);
    }
    internal void Bind(UnityEngine.GameObject target,OverviewMod mod)
    {
        // The identity joins id and package root, so two entries sharing an id but installed in
        // different roots cache separately.
        Bind(target,_=>Lines(mod),"mod:"+mod.Id+"\n"+mod.PackageRoot);
    }
    internal void Bind(UnityEngine.GameObject target,System.Func<bool,System.Collections.Generic.List<string>> content,string identity=null)
    {
        // The target must be a raycast target to get hover events, and gets a Selectable without
        // visual transition so keyboard or controller selection raises Selected/Deselected.
        var graphic=target.GetComponent<UnityEngine.UI.Graphic>();if(graphic!=null)graphic.raycastTarget=true;
        if(target.GetComponent<UnityEngine.UI.Selectable>()==null){var selectable=target.AddComponent<UnityEngine.UI.Selectable>();selectable.transition=UnityEngine.UI.Selectable.Transition.None;selectable.targetGraphic=graphic;}
        // Reuses an existing hover component, so binding the same object again replaces its
        // callbacks and content instead of stacking them.
        var hover=target.GetComponent<OverviewDependencyHover>() ?? target.AddComponent<OverviewDependencyHover>();
        if(!_bindings.Contains(hover))_bindings.Add(hover);
        // Without an explicit identity the key is the object's instance id, so layouts are cached
        // per view object.
        var key=identity??("view:"+target.GetInstanceID());
        hover.Content=content;hover.Identity=key;
        hover.Enter=()=>{
            // Entering a new target hides any current card at once and only schedules the new one
            // 0.2 seconds of unscaled time later.
            HideNow();
            _pendingSource=target;_pendingContent=content;_pendingKey=key;_showAt=UnityEngine.Time.unscaledTime+0.2f;
        };
        // Leaving cancels a show still pending for this target; if this target owns the visible
        // card, the pointer flag is cleared and hiding is scheduled.
        hover.Exit=()=>{if(_pendingSource==target)CancelPending();if(_source!=target)return;
            _onSource=false;ScheduleHide();
        };
        // Selection shows immediately with no delay; deselection of any target other than the
        // current source is ignored.
        hover.Selected=()=>Show(target,content,true,key);hover.Deselected=()=>{if(_source!=target)return;_selected=false;ScheduleHide();};
    }
    /// <summary>
    /// Shows the card for target right away with a placeholder and starts the deferred build.
    /// </summary>
    private void Show(UnityEngine.GameObject target,System.Func<bool,System.Collections.Generic.List<string>> content,bool selected,string key=null)
    {
        CancelPending();
        if(OverviewUi.HasModal || _graph==null || target==null)return;
        // Re-showing the same source keeps an earlier selected state; a hover show marks the
        // pointer as on the source.
        var sameSource=_source==target;CancelWarm();CancelLayout();_displayDirty=false;_beforeShow?.Invoke();_sourceKey=key??_sourceKey;_source=target;_boundsFrame=-1;_content=content;_selected=selected || sameSource && _selected;_onSource=!selected;_onCard=false;_hideAt=-1;
        _fixed=Fixed;_chains=Chains;
        _canvasGroup.blocksRaycasts=_fixed;_canvasGroup.interactable=_fixed;_scroll.enabled=_fixed;
        // The card is activated before RefreshCard because cached layouts are applied only to an
        // active card, and positioned afterwards so the new size is used.
        _card.gameObject.SetActive(true);_card.SetAsLastSibling();RefreshCard(content,deferred:true);
        if(selected)Position(FocusScreenPoint(target));else Position(Pointer);
    }
    /// <summary>
    /// Returns false when a cached layout was applied and true when layout work was started or run.
    /// </summary>
    private bool RefreshCard(System.Func<bool,System.Collections.Generic.List<string>> content,bool deferred=false)
    {
        var bounds=VisibleBounds();
        var fallback=FontFallbackSwapper.instance!=null?FontFallbackSwapper.instance.mainBaseFont:null;
        // Any difference between recorded and live context (graph, revisions, language, fonts,
        // bounds, mode) clears every cached layout before the lookup, and the live values are then
        // recorded.
        if(_rawAtShow!=OverviewDependencyGraphCache.Graph || _inventoryAtShow!=OverviewPageCache.Inventory || _contentAtShow!=OverviewPageCache.Content || _configurationAtShow!=OverviewPageCache.Configuration || _languageAtShow!=Loc.TranslationRevision || _fontAtShow!=_text.font || _fallbackAtShow!=fallback || _cacheBounds!=bounds || _cacheFixed!=_fixed || _cacheChains!=_chains){_layouts.Clear();}
        _rawAtShow=OverviewDependencyGraphCache.Graph;_inventoryAtShow=OverviewPageCache.Inventory;_contentAtShow=OverviewPageCache.Content;_configurationAtShow=OverviewPageCache.Configuration;_languageAtShow=Loc.TranslationRevision;_fontAtShow=_text.font;_fallbackAtShow=fallback;_cacheBounds=bounds;_cacheFixed=_fixed;_cacheChains=_chains;
        if(_layouts.TryGet(_sourceKey,out var cached)){if(_card.gameObject.activeSelf)ApplyLayout(cached);return false;}
        if(deferred){
            CancelLayout();
            var sourceText=_source!=null?_source.GetComponent<TMPro.TMP_Text>():null;
            var placeholder=sourceText!=null?sourceText.text:Loc.T("Dependencies","依赖关系","依賴關係");
            // A fixed 320x60 placeholder showing the source's own text, or "Dependencies", keeps
            // the card visible while the real layout is built over later frames.
            ApplyLayout(new CardLayout{Text=placeholder,Width=320,Height=60,ContentWidth=288,FullHeight=36,ViewHeight=36});
            // Epoch and key are captured now so a later cancel or source change stops the job and
            // its result lands under the right key.
            var epoch=_layoutEpoch;var key=_sourceKey;_layoutJob=_driver.StartCoroutine(BuildDeferred(content,key,epoch));return true;
        }
        var lines=content(_chains);
        // Non-deferred path: steps the same iterator to the end in this call.
        var job=LayoutSteps(lines,result=>{_layouts.Set(_sourceKey,result);if(_card.gameObject.activeSelf)ApplyLayout(result);});
        while(job.MoveNext());
        return true;
    }
    /// <summary>
    /// Bumping the epoch invalidates running BuildDeferred jobs and any warm job that TickPrewarm
    /// compares against.
    /// </summary>
    private void CancelLayout(){_layoutEpoch++;CancelWarm();if(_layoutJob!=null){_driver.StopCoroutine(_layoutJob);_layoutJob=null;}}
    /// <summary>
    /// Measures lines in stages and hands a CardLayout to complete. Width is preferred width plus
    /// 32 padding, clamped between min(220,max) and max = min(760, visible width - 16). Example:
    /// 600 visible width gives max 584; desired 300 gives width 300, desired 100 gives 220.
    /// </summary>
    private System.Collections.IEnumerator LayoutSteps(System.Collections.Generic.List<string> lines,System.Action<CardLayout> complete)
    {
        var bounds=VisibleBounds();_layoutBounds=bounds;
        _measureText.font=_text.font;_measureText.fontSize=_text.fontSize;
        var maxWidth=UnityEngine.Mathf.Max(1,UnityEngine.Mathf.Min(760,bounds.width-16));
        _measureText.text=DependencyCardGeometry.WrapTokens(string.Join("\n",lines));
        var desired=_measureText.GetPreferredValues(_measureText.text,UnityEngine.Mathf.Max(1,maxWidth-32),0).x+32;
        // Yields split the measuring across frames; synchronous callers simply step through them.
        yield return null;
        var width=UnityEngine.Mathf.Min(maxWidth,UnityEngine.Mathf.Max(UnityEngine.Mathf.Min(220,maxWidth),desired));
        var contentWidth=UnityEngine.Mathf.Max(1,width-32);
        // Viewport height is capped at 456 and at visible height minus 40.
        var maxViewport=UnityEngine.Mathf.Max(1,UnityEngine.Mathf.Min(456,bounds.height-40));
        var fullHeight=MeasureContent(lines,contentWidth);
        yield return null;
        var footer=Loc.T("Double-click a name to view dependency details.","双击名称查看依赖详情","雙擊名稱檢視依賴詳情");
        _footer.textWrappingMode=TMPro.TextWrappingModes.Normal;
        _footer.overflowMode=TMPro.TextOverflowModes.Truncate;
        var footerHeight=UnityEngine.Mathf.Min(UnityEngine.Mathf.Max(0,maxViewport-1),_footer.GetPreferredValues(footer,contentWidth,0).y+8);
        yield return null;
        var viewportLimit=UnityEngine.Mathf.Max(1,maxViewport-footerHeight);
        // Long when content exceeds the viewport limit. Example: visible height 700 gives 456,
        // minus a 26 footer is 430; content 900 is long, viewport 430, card 480.
        var longCard=fullHeight>viewportLimit;
        var viewportHeight=UnityEngine.Mathf.Min(fullHeight,viewportLimit);
        // Card height is viewport plus footer plus 24 of padding, never more than the visible
        // height minus 16 and never below 1.
        var cardHeight=UnityEngine.Mathf.Max(1,UnityEngine.Mathf.Min(bounds.height-16,viewportHeight+footerHeight+24));
        var layout=new CardLayout{Text=_measureText.text,Footer=footer,Width=width,Height=cardHeight,ContentWidth=contentWidth,FullHeight=fullHeight,ViewHeight=viewportHeight,FooterHeight=footerHeight,Long=longCard};
        complete(layout);
    }
    private System.Collections.IEnumerator BuildDeferred(System.Func<bool,System.Collections.Generic.List<string>> content,string key,int epoch)
    {
        // Snapshots everything a finished layout depends on; Current rejects the result when any
        // of it has changed, the source is gone or inactive, or a modal is open.
        var epochAtStart=epoch;
        var inventoryAtStart=OverviewPageCache.Inventory;
        var revisionAtStart=OverviewPageCache.Content;
        var configurationAtStart=OverviewPageCache.Configuration;
        var languageAtStart=Loc.TranslationRevision;
        var rawAtStart=OverviewDependencyGraphCache.Graph;
        var fontAtStart=_text.font;
        bool Current()=>epochAtStart==_layoutEpoch && inventoryAtStart==OverviewPageCache.Inventory &&
            revisionAtStart==OverviewPageCache.Content && configurationAtStart==OverviewPageCache.Configuration &&
            languageAtStart==Loc.TranslationRevision && rawAtStart==OverviewDependencyGraphCache.Graph && fontAtStart==_text.font && Fixed==_fixed && Chains==_chains &&
            _source!=null && _source.activeInHierarchy && !OverviewUi.HasModal;
        // Waits a frame before building lines and another before measuring, so the placeholder
        // gets drawn first.
        yield return null;
        if(!Current())yield break;
        var lines=content(_chains);
        yield return null;
        // Publishes under the key captured at start only if still current.
        void Publish(CardLayout result){if(Current()){_layouts.Set(key,result);ApplyLayout(result);}}
        var build=LayoutSteps(lines,Publish);
        while(Current() && build.MoveNext())yield return null;
        // Final placement: stored anchor when fixed, the source's bottom-left when selected,
        // otherwise the pointer.
        if(Current()){_layoutJob=null;Position(_fixed?_positionAnchor:_selected && _source!=null?FocusScreenPoint(_source):Pointer);}
    }
    private void ApplyLayout(CardLayout layout)
    {
        // Records the bounds used so Update can notice a later resize and rebuild.
        _layoutBounds=VisibleBounds();
        // Input and scrolling are enabled only for fixed or long cards, which also decides whether
        // ScheduleHide delays hiding.
        _scrollableLong=layout.Long;_canvasGroup.interactable=_canvasGroup.blocksRaycasts=_scroll.enabled=_fixed || _scrollableLong;
        _text.text=layout.Text;_text.overflowMode=TMPro.TextOverflowModes.Masking;
        _footer.gameObject.SetActive(true);
        _footer.text=layout.Footer;
        // The card is placed at a provisional offset; Position moves it afterwards.
        OverviewUi.Place(_card,8,8,layout.Width,layout.Height);
        OverviewUi.Place(_viewport,16,12,layout.ContentWidth,layout.ViewHeight);
        // The text gets the full content height inside the shorter viewport, which is what lets
        // the ScrollRect scroll long cards.
        OverviewUi.Place(_text.rectTransform,0,0,layout.ContentWidth,layout.FullHeight);
        OverviewUi.Place(_footer.rectTransform,16,12+layout.ViewHeight+4,layout.ContentWidth,UnityEngine.Mathf.Max(1,layout.FooterHeight-4));
        // Stops any motion and returns to the top, since a new layout may be shorter than the old
        // scroll offset.
        _scroll.StopMovement();_scroll.verticalNormalizedPosition=1;
    }
    private float MeasureContent(System.Collections.Generic.IReadOnlyList<string> lines,float width)
    {
        _measureText.text=DependencyCardGeometry.WrapTokens(string.Join("\n",lines));
        var height=_measureText.GetPreferredValues(_measureText.text,UnityEngine.Mathf.Max(1,width),0).y;
        // Returns at least 24: a NaN or infinite height becomes 24, otherwise 4 is added (a height
        // of 100 gives 104).
        return UnityEngine.Mathf.Max(24,float.IsNaN(height)||float.IsInfinity(height)?24:height+4);
    }
    private void CancelPending(){_pendingSource=null;_pendingContent=null;_pendingKey=null;_showAt=-1;}
    /// <summary>
    /// Also bumps the layout epoch through CancelLayout; the null check on _card lets Dispose call
    /// it safely during teardown.
    /// </summary>
    internal void HideNow(){CancelPending();CancelLayout();if(_card!=null)_card.gameObject.SetActive(false);_source=null;_content=null;_onSource=_onCard=_selected=false;_hideAt=-1;}
    /// <summary>
    /// Work remains while content waits to be expanded or its steps are still running.
    /// </summary>
    internal bool HasWarmWork=>_warmSteps!=null || _warmContent!=null;
    /// <summary>
    /// Runs one unit of warm work per call: the first call expands the content into lines and
    /// creates the steps, each later call advances one step, and a finished job is cleared.
    /// </summary>
    internal void TickPrewarm()
    {
        if(!HasWarmWork)return;
        // Abandons the job when the card is visible, a show is pending, a modal is open, the epoch
        // moved, the source vanished, or any context Prewarm recorded has changed.
        if(_card.gameObject.activeSelf || _pendingSource!=null || OverviewUi.HasModal || _warmEpoch!=_layoutEpoch || _warmSource==null || !_warmSource.activeInHierarchy ||
            _rawAtShow!=OverviewDependencyGraphCache.Graph || _inventoryAtShow!=OverviewPageCache.Inventory || _contentAtShow!=OverviewPageCache.Content ||
            _configurationAtShow!=OverviewPageCache.Configuration || _languageAtShow!=Loc.TranslationRevision ||
            _cacheFixed!=Fixed || _cacheChains!=Chains || _fontAtShow!=_text.font ||
            _fallbackAtShow!=(FontFallbackSwapper.instance!=null?FontFallbackSwapper.instance.mainBaseFont:null)){CancelWarm();return;}
        // Borrows the visible-source fields because VisibleBounds and LayoutSteps read _source;
        // the finally block resets them to null.
        _source=_warmSource;_sourceKey=_warmKey;_boundsFrame=-1;_fixed=Fixed;_chains=Chains;
        if(VisibleBounds()!=_cacheBounds){_source=null;CancelWarm();return;}
        try{
            if(_warmSteps==null && _warmContent!=null){
                var content=_warmContent;_warmContent=null;var lines=content(_chains);
                _warmSteps=LayoutSteps(lines,result=>_layouts.Set(_warmKey,result));
            } else if(_warmSteps!=null && !_warmSteps.MoveNext()) CancelWarm();
        } finally {_source=null;_boundsFrame=-1;}
    }
    /// <summary>
    /// Queues a warm job for the first bound hover under row, and returns true only when one was
    /// queued.
    /// </summary>
    internal bool Prewarm(UnityEngine.Transform row)
    {
        // Refuses while any warm job, layout, visible card, pending show or modal exists, or while
        // no graph is loaded.
        if(HasWarmWork || _layoutJob!=null || _card.gameObject.activeSelf || _pendingSource!=null || OverviewUi.HasModal || _graph==null)return false;
        foreach(var hover in _bindings){
            if(hover==null || hover.Content==null || !hover.transform.IsChildOf(row))continue;
            _source=hover.gameObject;_sourceKey=hover.Identity;_boundsFrame=-1;_fixed=Fixed;_chains=Chains;
            try{
                var bounds=VisibleBounds();
                // Refreshes the recorded context here so the checks in TickPrewarm compare against
                // the same values the job starts with.
                if(_cacheBounds!=bounds || _rawAtShow!=OverviewDependencyGraphCache.Graph || _inventoryAtShow!=OverviewPageCache.Inventory || _contentAtShow!=OverviewPageCache.Content || _configurationAtShow!=OverviewPageCache.Configuration || _languageAtShow!=Loc.TranslationRevision || _cacheFixed!=_fixed || _cacheChains!=_chains){
                    _layouts.Clear();_cacheBounds=bounds;_rawAtShow=OverviewDependencyGraphCache.Graph;_inventoryAtShow=OverviewPageCache.Inventory;_contentAtShow=OverviewPageCache.Content;_configurationAtShow=OverviewPageCache.Configuration;_languageAtShow=Loc.TranslationRevision;_cacheFixed=_fixed;_cacheChains=_chains;
                }
                var fallback=FontFallbackSwapper.instance!=null?FontFallbackSwapper.instance.mainBaseFont:null;
                if(_fontAtShow!=_text.font || _fallbackAtShow!=fallback){_layouts.Clear();}
                _fontAtShow=_text.font;_fallbackAtShow=FontFallbackSwapper.instance!=null?FontFallbackSwapper.instance.mainBaseFont:null;
                // Nothing to do when this identity already has a cached layout.
                if(_layouts.TryGet(_sourceKey,out _))return false;
                _warmSource=hover.gameObject;_warmKey=hover.Identity;_warmContent=hover.Content;_warmEpoch=_layoutEpoch;
                // Only the first binding under row is ever examined, since both branches return;
                // finally restores _source and the bounds memo.
                return true;
            } finally {_source=null;_boundsFrame=-1;}
        }
        return false;
    }
    /// <summary>
    /// Drops cached layouts and marks the visible card dirty so Update rebuilds it next frame.
    /// </summary>
    internal void InvalidateDisplay(){CancelLayout();_layouts.Clear();_boundsFrame=-1;_displayDirty=true;}
    /// <summary>
    /// Returns whether a visible card was closed.
    /// </summary>
    internal bool TryCloseLayer(){if(_card.gameObject.activeSelf){HideNow();return true;}return false;}
    /// <summary>
    /// The card stays while the pointer is on the source, the source is selected, or the pointer is
    /// on an interactive card. A non-interactive card hides immediately; an interactive one gets
    /// 0.35 seconds so the pointer can cross onto it.
    /// </summary>
    private void ScheduleHide(){if(_onSource || _selected || (_fixed || _scrollableLong) && _onCard)return;if(!_fixed && !_scrollableLong)HideNow();else _hideAt=UnityEngine.Time.unscaledTime+0.35f;}
    internal void Unbind(UnityEngine.Transform root)
    {
        // Hides when the shown or pending source is under root, since those objects may be going
        // away.
        if((_source!=null && _source.transform.IsChildOf(root)) || (_pendingSource!=null && _pendingSource.transform.IsChildOf(root)))HideNow();
        if(_warmSource!=null && _warmSource.transform.IsChildOf(root))CancelWarm();
        // Iterates backwards so RemoveAt does not skip entries; destroyed components are pruned
        // along the way.
        for(int i=_bindings.Count-1;i>=0;i--)
        {
            var b=_bindings[i];
            if(b==null){_bindings.RemoveAt(i);continue;}
            if(!b.transform.IsChildOf(root))continue;
            // Clears callbacks so a surviving component cannot call into this instance; unlike
            // Dispose, the component itself is left in place.
            b.Enter=b.Exit=b.Selected=b.Deselected=null;b.Content=null;
            _bindings.RemoveAt(i);
        }
    }
    public void Dispose()
    {
        HideNow();
        foreach(var hover in _bindings)if(hover!=null){hover.Enter=hover.Exit=hover.Selected=hover.Deselected=null;hover.Content=null;UnityEngine.Object.Destroy(hover);}
        _bindings.Clear();
        // Destroying the driver object also stops its coroutines and per-frame ticks.
        if(_driver!=null){_driver.Tick=null;UnityEngine.Object.Destroy(_driver.gameObject);}
        if(_card!=null)UnityEngine.Object.Destroy(_card.gameObject);
        if(_measureText!=null)UnityEngine.Object.Destroy(_measureText.gameObject);
    }
    /// <summary>
    /// Per frame: start a pending show whose delay has passed, hide when the source is gone,
    /// re-show on a mode change, apply the delayed hide, rebuild on context or bounds change, then
    /// follow the pointer.
    /// </summary>
    private void Update()
    {
        if(_pendingSource!=null){
            // A pending show is dropped if its source deactivated or a modal opened during the
            // delay.
            if(!_pendingSource.activeInHierarchy || OverviewUi.HasModal)CancelPending();
            else if(UnityEngine.Time.unscaledTime>=_showAt && _pendingContent!=null)Show(_pendingSource,_pendingContent,false,_pendingKey);
        }
        if(!_card.gameObject.activeSelf)return;
        if(_source==null || !_source.activeInHierarchy || OverviewUi.HasModal){HideNow();return;}
        // When the live mode differs from the mode the card was shown with, the card is shown
        // again with the same content and selection.
        if(_fixed!=Fixed || _chains!=Chains)
        {
            CancelLayout();
            if(_content!=null)Show(_source,_content,_selected,null);
            return;
        }
        if(_hideAt>=0 && UnityEngine.Time.unscaledTime>=_hideAt){HideNow();return;}
        // Mirrors the checks in RefreshCard; RefreshCard then clears the cache itself when it
        // finds a difference.
        var contextChanged=_inventoryAtShow!=OverviewPageCache.Inventory || _languageAtShow!=Loc.TranslationRevision || _contentAtShow!=OverviewPageCache.Content || _configurationAtShow!=OverviewPageCache.Configuration || _fontAtShow!=_text.font || _fallbackAtShow!=(FontFallbackSwapper.instance!=null?FontFallbackSwapper.instance.mainBaseFont:null);
        if(_displayDirty || VisibleBounds()!=_layoutBounds || _rawAtShow!=OverviewDependencyGraphCache.Graph || contextChanged)
        {
            if(_content!=null)
            {
                _displayDirty=false;
                CancelLayout();RefreshCard(_content,deferred:true);
                // In this path a selected card is anchored at the source transform's world
                // position converted to screen.
                Position(_fixed?_positionAnchor:_selected?UnityEngine.RectTransformUtility.WorldToScreenPoint(Camera,_source.transform.position):Pointer);
            }
        }
        // A plain hover card follows the pointer every frame until a hide is scheduled.
        if(!_fixed && !_selected && !_onCard && _hideAt<0)Position(Pointer);
    }
    /// <summary>
    /// One measured result: Text is the wrapped markup, FullHeight the content height, ViewHeight
    /// the visible part, and Long marks content taller than the viewport.
    /// </summary>
    private sealed class CardLayout{internal float Width,Height,ContentWidth,FullHeight,ViewHeight,FooterHeight;internal bool Long;internal string Text="",Footer="";}
}
