/*
 * Builds a modal panel that shows one component's relationships as a collapsible tree, with tabs
 * for what it depends on and which installed mods depend on it. Open resolves the key against a
 * shared relationship snapshot, then defines local helpers that share the panel, scroll view and
 * expansion state. Build clears and redraws the whole body each time, stacking rows downward with
 * a running y offset, and restores scroll and focus afterward. A ComponentDetailsRefresh on the
 * panel runs a check every frame: it rebuilds when the snapshot or translation revision changes,
 * and closes the modal when the graph cache context changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ModConfigEnhance.Updating;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace ModConfigEnhance.Overview;

internal static class ComponentDetailsView
{
    /// <summary>
    /// Creates a clipped, vertical-only scroll viewport with a top-anchored content rect whose
    /// pivot sits at its top-left, so rows grow downward; the caller sets the content height
    /// through sizeDelta.y.
    /// </summary>
    private static RectTransform Rows(RectTransform panel,float top,float height,out ScrollRect scroll)
    {
        PublicationNavigation.Invalidate(panel);
        var viewport=OverviewUi.Rect("Scroll",panel);OverviewUi.Place(viewport,20,top,panel.rect.width-40,height);
        viewport.gameObject.AddComponent<RectMask2D>();
        viewport.gameObject.AddComponent<Image>().color=ModConfigLook.Surface(new Color(0,0,0,.08f));
        scroll=viewport.gameObject.AddComponent<ScrollRect>();scroll.horizontal=false;scroll.movementType=ScrollRect.MovementType.Clamped;scroll.scrollSensitivity=40;
        var content=OverviewUi.Rect("Rows",viewport);content.anchorMin=new(0,1);content.anchorMax=Vector2.one;content.pivot=new(0,1);content.sizeDelta=Vector2.zero;
        scroll.viewport=viewport;scroll.content=content;return content;
    }

    internal static void Open(OverviewRepository repo,IReadOnlyList<OverviewMod> mods,InfrastructureOverviewModel? owner,string key,
        ComponentDependencyGraph? rawGraph,IReadOnlyList<InfrastructureOverviewModel> components,Action? changed=null)
    {
        var graph=SharedRelationshipSnapshot.Get(mods,components,rawGraph);components=SharedRelationshipSnapshot.Components(graph);
        // The requested key is kept so the refresh tick can canonicalise it again against a newer
        // graph.
        var requestedKey=key;key=SharedRelationshipSnapshot.Canonical(graph,key);
        var rootMod=SharedRelationshipSnapshot.Metadata(graph,key)?.Mod;
        var panel=OverviewUi.CreateModalPanel("MCE_ComponentDetails",940,680);if(panel==null)return;
        var labels=new ComponentRelationshipLabels(graph,mods,components);
        var heading=OverviewUi.Text(panel,owner?.Name??labels?.Name(key)??key,22);
        OverviewUi.PlaceClipped(heading,22,10,panel.rect.width-44,32);
        var content=Rows(panel,50,Mathf.Max(28,panel.rect.height-110),out var scroll);float width=panel.rect.width-40;
        RectTransform body=OverviewUi.Rect("ComponentBody",content);Button? folderButton=null;
        // Opens on the dependants tab only when the key has no outgoing edges but at least one
        // incoming edge.
        var reverse=graph.Edges.All(e=>!e.From.Equals(key,StringComparison.OrdinalIgnoreCase))&&graph.Edges.Any(e=>e.To.Equals(key,StringComparison.OrdinalIgnoreCase));
        var collapsed=new HashSet<string>(StringComparer.Ordinal);
        var allRows=Array.Empty<ComponentRelationshipTree.Row>();
        var defaultExpansion=true;
        // Children are deactivated before Destroy because Destroy runs at the end of the frame.
        // Deactivating them keeps the old buttons out of the active-only selectable search in
        // Build.
        void Clear()
        {for(var i=body.childCount-1;i>=0;i--){var child=body.GetChild(i).gameObject;child.SetActive(false);UnityEngine.Object.Destroy(child);}}
        // The label's height grows to the measured text height plus 4, never below the requested
        // height. The width is at least 20.
        TextMeshProUGUI Label(string text,float x,float y,float w,float height,float size=17,bool wrap=false,bool rich=false)
        {var l=OverviewUi.Text(body!,text,size);l.richText=rich;l.textWrappingMode=wrap?TextWrappingModes.Normal:TextWrappingModes.NoWrap;l.overflowMode=TextOverflowModes.Ellipsis;
         var preferredWidth=Mathf.Max(20,w);var preferred=Mathf.Ceil(l.GetPreferredValues(text,preferredWidth,0).y)+4f;OverviewUi.Place(l.rectTransform,x,y,preferredWidth,Mathf.Max(height,preferred));return l;}
        // Each button is named from its title so Build can find the same control again and restore
        // keyboard or gamepad focus after a rebuild.
        Button Action(string title,Action clicked,float x,float y,float w,bool enabled=true,UiActionRole role=UiActionRole.Neutral)
        {var button=OverviewUi.Button(body!,title,clicked,w,32,role);button.gameObject.name="ComponentAction_"+title;OverviewUi.Place((RectTransform)button.transform,x,y,w,32);button.interactable=enabled;
         var text=button.GetComponentInChildren<TextMeshProUGUI>(true);if(text!=null){text.alignment=TextAlignmentOptions.Center;text.overflowMode=TextOverflowModes.Ellipsis;}return button;}
        void Folder()
        {if(owner==null||folderButton==null)return;
         FolderShortcuts.Open(owner,(RectTransform)folderButton.transform,_=>{});}

        void Build(bool resetScroll=false)
        {var current=UnityEngine.EventSystems.EventSystem.current?.currentSelectedGameObject;var focus=current!=null && current.transform.IsChildOf(body!) ? current.name : null;
         var preservedScroll=scroll.verticalNormalizedPosition;Clear();var y=0f;
         var subtitle=Label((owner?.TypeTitle??Loc.T("Component details","组件详情","組件詳情"))+" · "+(owner?.Version??labels?.Version(key)??""),6,y,width-12,24,15,false);
         subtitle.color=OverviewUi.Muted;y+=subtitle.rectTransform.rect.height+4;
         var confirmed=owner?.IdentityConfirmed??ShopInstalled.Key(key);
             if(owner!=null)
         {var columns=width>=720?4:2;var buttonWidth=Mathf.Min(185f,(width-(columns-1)*10-12)/columns);int index=key.IndexOf('-');
          string store=confirmed&&index>0?OverviewCatalogue.StorePageUrl(key.Substring(0,index),key.Substring(index+1)):"";
          // Slot i goes to column i%columns and row i/columns, with rows 36 apart.
          Button ActionAt(int i,string title,Action clicked,bool enabled=true,UiActionRole role=UiActionRole.Neutral)=>
          Action(title,clicked,6+i%columns*(buttonWidth+10),y+i/columns*36,buttonWidth,enabled,role);
          ActionAt(0,Loc.T("Store page","商店网页","商店網頁"),()=>{if(store.Length>0)Application.OpenURL(store);},store.Length>0);
          folderButton=ActionAt(1,Loc.T("Open folder","打开文件夹","開啟資料夾"),Folder);
                        // Only one row of actions exists, so a single 38-pixel step is enough.
                        y+=38;
         }
         var disabledReason=confirmed?"":Loc.T("Package identity is unconfirmed; no store page.","包身份尚未确认，没有商店页。","套件身分尚未確認，沒有商店頁。");
         if(disabledReason.Length>0){var disabledLabel=Label(disabledReason,6,y,width-12,24,14,true);disabledLabel.color=OverviewUi.Muted;y+=disabledLabel.rectTransform.rect.height+4;}
         float tabWidth=Mathf.Min(195f,(width-22)/2);
         var dependencies=Action(Loc.T("Dependencies","依赖的模组","依賴的模組"),() => { reverse=false;defaultExpansion=true;collapsed.Clear();Build(true); },6,y,tabWidth,true,UiActionRole.Neutral);
         var dependants=Action(Loc.T("Installed dependants","依赖它的已安装模组","依賴它的已安裝模組"),() => { reverse=true;defaultExpansion=true;collapsed.Clear();Build(true); },16+tabWidth,y,tabWidth,true,UiActionRole.Neutral);
         UiActionStyle.Select(dependencies,!reverse);UiActionStyle.Select(dependants,reverse);
         bool wide=width>=720;
         // When wide, the expand and collapse buttons share the tab row to the right of the tabs;
         // otherwise they take a second row, which is why y then advances by 72 instead of 36.
         float primaryLeft=wide?26+tabWidth*2:6;float primaryY=wide?y:y+36;
         Action(Loc.T("Expand all","全部展开","全部展開"),() => { collapsed.Clear();defaultExpansion=false;Build(false); },primaryLeft,primaryY,105,true,UiActionRole.Neutral);
         // Uses allRows from the previous build, so every branch currently in the tree is
         // collapsed.
         Action(Loc.T("Collapse all","全部折叠","全部摺疊"),() => { defaultExpansion=false;foreach(var row in allRows.Where(r=>r.HasChildren)) collapsed.Add(row.Path);Build(false); },primaryLeft+115,primaryY,105,true,UiActionRole.Neutral);
         y+=wide?36:72;

         if(graph==null || labels==null){var loadingLabel=Label(Loc.T("Reading relationships…","正在读取依赖关系……","正在讀取依賴關係……"),10,y,width-20,30,17,false);y+=loadingLabel.rectTransform.rect.height+6;}
         else
         {allRows=ComponentRelationshipTree.Build(graph,key,reverse,16,2048,labels.Canonical).ToArray();
          // On first show, or after a tab or graph change, every branch at depth 2 or deeper
          // starts collapsed, so only the first two levels are visible. The flag is then cleared
          // so later toggles persist.
          if(defaultExpansion)
          {foreach(var row in allRows.Where(r=>r.Depth>=2 && r.HasChildren))collapsed.Add(row.Path);defaultExpansion=false;}
          var hidden=new HashSet<string>(StringComparer.Ordinal);
          if(allRows.Length==0){var emptyLabel=Label(Loc.T("No relationships found.","暂无依赖关系。","暫無依賴關係。"),10,y,width-20,30,17,false);y+=emptyLabel.rectTransform.rect.height+6;}
          // Rows are assumed to come parent-first. A row whose parent is hidden is hidden too and
          // passes that state on to its own children.
          foreach(var row in allRows)
          {if(hidden.Contains(row.Parent)){hidden.Add(row.Path);continue;}
           // A collapsed row is still drawn, but its path is marked hidden so its descendants are
           // skipped.
           var isCollapsed=collapsed.Contains(row.Path);if(isCollapsed)hidden.Add(row.Path);
           // Indent steps cap at (width-400)/14, clamped to 0..8. At width 900 the cap is 8, so a
           // depth-3 row indents 2*14 = 28.
           float indent=Mathf.Min(row.Depth-1,Mathf.Max(0,Mathf.Min(8,(width-400)/14)))*14;
           var rowPanel=OverviewUi.Panel("Relationship",body!,ModConfigLook.Surface(new Color(.08f,.11f,.12f,.5f)));
           // At width 900, statusWidth is clamp(171, 100, 165) = 165 and a depth-3 titleWidth is
           // 900-58-28-165 = 649.
           float statusWidth=Mathf.Clamp(width*.19f,100,165);float titleWidth=Mathf.Max(60,width-58-indent-statusWidth);
           var rowTitle=Label("",34+indent,y+2,titleWidth,24,16,false,true);
           // FitName measures candidate strings with this label's own preferred width, so
           // shortening matches the real font and size.
           rowTitle.text=DependencyDepthStyle.Wrap(OverviewDependencyHints.TreeArrow()+" "+DependencyRowText.FitName(labels.Name(row.Id),labels.Original(row.Id),labels.Version(row.Id),titleWidth-20,value=>rowTitle.GetPreferredValues(value).x),row.Depth-1);
           float titleHeight=Mathf.Max(24f,Mathf.Ceil(rowTitle.GetPreferredValues(rowTitle.text,titleWidth,0).y)+2f);
           OverviewUi.Place(rowTitle.rectTransform,34+indent,y+2,titleWidth,titleHeight);
           var state=Label(labels.State(row),width-statusWidth-12,y+2,statusWidth,24,13,false);state.color=OverviewUi.Muted;
           float rowHeight=Mathf.Max(titleHeight,state.rectTransform.rect.height)+4;
           rowTitle.alignment=state.alignment=TextAlignmentOptions.Left;
           // The title is placed a second time at the final row height so the title and state
           // columns align to the taller of the two.
           OverviewUi.Place(rowTitle.rectTransform,34+indent,y+2,titleWidth,rowHeight-4);
           OverviewUi.Place(state.rectTransform,width-statusWidth-12,y+2,statusWidth,rowHeight-4);
           OverviewUi.Place(rowPanel,6,y,width-12,rowHeight);
           // Truncated rows get no toggle even if they report children.
           if(row.HasChildren && !row.Truncated)
           {var toggle=OverviewUi.IconButton(body!,isCollapsed?"triangle-right":"triangle-down",() => { if(!collapsed.Add(row.Path))collapsed.Remove(row.Path);Build(false); },18,20);
            if(ColorUtility.TryParseHtmlString(DependencyDepthStyle.Ink(row.Depth-1),out var ink))foreach(var icon in toggle.GetComponentsInChildren<OverviewIconGraphic>(true))icon.color=ink;
            toggle.gameObject.name="Relationship_"+row.Path;OverviewUi.Place((RectTransform)toggle.transform,10+indent,y+(rowHeight-20)/2,18,20);GamepadSupport.MarkSelectable(toggle.gameObject,scroll,toggle.transform,true);}
           y+=rowHeight+1;
          }
          if(allRows.Any(r=>r.Truncated)){var truncatedLabel=Label(Loc.T("Relationship limit reached.","其余关系已省略。","其餘關係已省略。"),10,y,width-20,28,15,false);y+=truncatedLabel.rectTransform.rect.height+4;}
         }
         y+=4;
         var note=Label(Loc.T("These relationships describe installed files. Uninstall still requires a fresh safety check.","此处显示已安装文件的关系；卸载前会重新核查。","此處顯示已安裝檔案的關係；解除安裝前會重新核查。"),10,y,width-20,22,12,true);
         note.color=OverviewUi.Muted;y+=note.rectTransform.rect.height+4;
         // The canvas is forced to update so the ScrollRect sees the new content height before the
         // normalized position is set; 1 means the top.
         OverviewUi.Place(body!,0,0,width,y);content.sizeDelta=new(0,y);Canvas.ForceUpdateCanvases();scroll.verticalNormalizedPosition=resetScroll?1:preservedScroll;
         // Focus is restored only to an active, interactable control with the remembered name.
         // Navigation is re-attached because the panel was invalidated when the scroll view was
         // created.
         if(focus!=null){var selectable=body!.GetComponentsInChildren<Selectable>(false).FirstOrDefault(s=>s.gameObject.name==focus && s.IsInteractable());if(selectable!=null)UnityEngine.EventSystems.EventSystem.current?.SetSelectedGameObject(selectable.gameObject);}PublicationNavigation.Attach(panel);
        }

        Build(true);
        OverviewUi.Bottom((RectTransform)OverviewUi.Button(panel,Loc.T("Close","关闭","關閉"),OverviewUi.CloseModal,115,34,UiActionRole.Neutral).transform,panel.rect.width-137,16);
        // These values are snapshots compared each frame by the refresh tick.
        var language=Loc.TranslationRevision;var context=OverviewDependencyGraphCache.Context;
        panel.gameObject.AddComponent<ComponentDetailsRefresh>().Tick=() =>
        {
            // A different cache context closes the modal instead of rebuilding it.
            if(context!=OverviewDependencyGraphCache.Context) { OverviewUi.CloseModal();return; }
            var newGraph=SharedRelationshipSnapshot.Get(mods,Array.Empty<InfrastructureOverviewModel>(),OverviewDependencyGraphCache.Graph);
            // A new snapshot is detected by reference, so an identical instance with unchanged
            // language skips the rebuild.
            if(ReferenceEquals(newGraph,graph)&&language==Loc.TranslationRevision)return;

            var graphChanged=!ReferenceEquals(newGraph,graph);
            graph=newGraph;language=Loc.TranslationRevision;
            // When the root mod is known, its id is looked up again in the new graph. Otherwise
            // the original requested key is canonicalised again.
            key=rootMod==null?SharedRelationshipSnapshot.Canonical(graph,requestedKey):SharedRelationshipSnapshot.RootId(rootMod,graph);
            components=SharedRelationshipSnapshot.Components(graph);labels=new(graph,mods,components);
            // Only a graph change resets expansion to the default. A language change keeps the
            // collapse state, and the scroll position is kept because resetScroll is false.
            if(graphChanged) { collapsed.Clear();defaultExpansion=true; }heading.text=owner?.Name??labels?.Name(key)??key;Build();
        };
        PublicationNavigation.Attach(panel);
    }
}

/// <summary>
/// Update invokes the tick every frame. OnDestroy drops the closure so the captured panel state is
/// released with the modal.
/// </summary>
internal sealed class ComponentDetailsRefresh:MonoBehaviour{internal Action? Tick;void Update()=>Tick?.Invoke();void OnDestroy()=>Tick=null;}
