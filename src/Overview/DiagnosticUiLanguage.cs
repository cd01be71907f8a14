/*
 * Translates fixed Simplified Chinese interface phrases to English or Traditional Chinese by
 * substring replacement; text with no listed phrase comes back unchanged. The phrase table is
 * sorted once by source length, and each call then replaces every listed phrase in that order.
 */
using System.Collections.Generic;
using System.Linq;
namespace ModConfigEnhance.Overview {
    // The log source stays in its original display language. Only adapter-created text is localised.
    internal static class DiagnosticUiLanguage {
        // Longest source first so a shorter phrase cannot split a compound label.
        static readonly (string Zh,string En,string Tw)[] Phrases=new[]{
            ("运行日志","Runtime logs","執行日誌"),
            ("日志等级","Log level","日誌等級"),
            ("模组／来源","Mod / source","模組／來源"),
            ("日志正文","Log message","日誌內文"),
            ("时间（* 接收时间）","Time (* received)","時間（* 接收時間）"),
            ("搜索日志正文、模组名……","Search messages or mods...","搜尋日誌內文、模組名稱……"),
            ("暂停刷新","Pause","暫停重新整理"),("继续刷新","Resume","繼續重新整理"),
            ("跟随：开","Follow: on","跟隨：開"),("跟随：关","Follow: off","跟隨：關"),
            ("跳到顶部","Jump to top","跳到頂部"),("跳到底部","Jump to bottom","跳到底部"),
            ("重复报错 · 按首次出现排序","Repeated errors - first occurrence order","重複錯誤 · 依首次出現排序"),
            ("首次","First","首次"),("最近","Latest","最近"),("重复","Repeated","重複"),("新增","New","新增"),
            ("条/秒","entries/s","條/秒"),("条／秒","entries/s","條／秒"),("条","entries","條"),
            ("连续重复","Consecutive repeats","連續重複"),
            ("自定义日志来源","Custom log sources","自訂日誌來源"),("全部模组","All mods","全部模組"),("模组：","Mod: ","模組："),
            ("严重错误","Fatal","嚴重錯誤"),("未识别","Unknown","未識別"),("调试","Debug","除錯"),("信息","Info","資訊"),("警告","Warning","警告"),("错误","Error","錯誤"),("全部","All","全部"),
            ("复制选中","Copy selection","複製選取"),("复制整条","Copy record","複製整條"),("复制筛选结果","Copy filtered","複製篩選結果"),
            ("展开／收起栈","Toggle stack","展開／收合堆疊"),("调用栈已收起","Stack collapsed","呼叫堆疊已收合"),
            ("导出当前自定义日志","Export current custom log","匯出目前自訂日誌"),
            ("BepInEx 日志","BepInEx log","BepInEx 日誌"),("游戏日志","Game log","遊戲日誌"),("两种日志","Both logs","兩種日誌"),
            ("附带版本与模组信息","Include version and mod information","附帶版本與模組資訊"),("选择位置并导出","Choose location and export","選擇位置並匯出"),
            ("导出完整来源，不受搜索筛选影响。日志正文保留原文。","Exports the complete source, regardless of search filters. Log text is preserved.","匯出完整來源，不受搜尋篩選影響。日誌內文保留原文。"),
            ("仅用于 Debug 和故障排查：附带游戏、BepInEx 与 ModConfig Enhance 版本，模组列表及加载／启用状态，基础组件；不含任何配置值。","For debugging and troubleshooting only: includes game, BepInEx and ModConfig Enhance versions, the mod list with loaded/enabled states, and core components. No configuration values are included.","僅用於除錯和故障排查：附帶遊戲、BepInEx 與 ModConfig Enhance 版本，模組清單及載入／啟用狀態，基礎組件；不含任何設定值。"),
            ("旧日志无时间显示 —；导出完整来源","Historical entries without timestamps show -; export includes the full source","舊日誌無時間顯示 —；匯出完整來源"),("未接入自定义日志","No custom log source registered","未接入自訂日誌"),("已暂停刷新","Paused","已暫停重新整理"),("文字选择中，点击空白清除选择","Selecting text; click to clear","文字選取中，點擊空白處清除選取"),("导出失败：","Export failed: ","匯出失敗："),("导出完成：","Export complete: ","匯出完成："),("导出完成（固定位置）：","Export complete (fixed folder; the save dialog could not open): ","匯出完成（固定位置）："),
            ("正在后台导出……","Exporting in background...","正在背景匯出……"),
            ("未选择自定义日志来源。","No custom log source selected.","未選擇自訂日誌來源。"),("没有选择日志来源。","No log source selected.","沒有選擇日誌來源。"),
            ("采集期间日志被截断：","The log was truncated while exporting: ","匯出期間日誌被截斷："),("采集期间日志已轮换，请重试：","The log was rotated while exporting; try again: ","匯出期間日誌已輪換，請重試："),
            ("关闭","Close","關閉"),("取消","Cancel","取消"),(" 行"," lines"," 行")};
        /// <summary>
        /// Sorting by source length makes longer phrases go first: "条/秒" is replaced before "条",
        /// which would otherwise turn it into "entries/秒" so it could never match, and "全部模组" goes
        /// before "全部". OrderByDescending is stable, so phrases of equal length keep table order.
        /// </summary>
        static readonly (string Zh,string En,string Tw)[] Longest=Phrases.OrderByDescending(p=>p.Zh.Length).Select(p=>(p.Zh,p.En,p.Tw)).ToArray();
        /// <summary>
        /// Loc.T is given the three language codes; for zh-cn the text is already in the source
        /// language and is returned untouched.
        /// </summary>
        internal static string Text(string value){string language=Loc.T("en","zh-cn","zh-tw");
            if(language=="zh-cn")return value;bool english=language=="en";
            // String.Replace here is ordinal and replaces every occurrence; any language value
            // other than zh-cn or en gets the Traditional forms.
            foreach(var p in Longest)value=value.Replace(p.Zh,english?p.En:p.Tw);
            return value;}
        /// <summary>
        /// Script passes its argument straight to Text, so it follows the same rules.
        /// </summary>
        internal static string Script(string source)=>Text(source);
    }
}
