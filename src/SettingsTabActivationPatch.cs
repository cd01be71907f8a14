using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ModConfigEnhance
{
    /// <summary>仅移除设置页面标签激活回调中的重复 SetActive；文字过渡动画等其他主机代码保持原状。</summary>
    internal static class SettingsTabActivationPatch
    {
        /// <summary>先锁定目标方法，再只替换其中唯一的重复 SetActive。</summary>
        internal static void Install(Harmony harmony)
        {
            try
            {
                Type settingsTabType = AccessTools.TypeByName("SettingsTABSButton");
                MethodInfo update = settingsTabType == null ? null : AccessTools.DeclaredMethod(settingsTabType, "Update", Type.EmptyTypes);
                if (update == null)
                {
                    Plugin.Log.LogWarning("[设置页] 未找到 SettingsTABSButton.Update；保留原生行为。");
                    return;
                }
                harmony.Patch(update, transpiler: new HarmonyMethod(typeof(SettingsTabActivationPatch), nameof(Transpile)));
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[设置页] 页签激活优化未应用；保留原生行为：" + ex); }
        }

        /// <summary>除单个可验证的重复 SetActive 外一律返回原始 IL。</summary>
        internal static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = instructions.ToList();
            MethodInfo setActive = AccessTools.Method(typeof(GameObject), nameof(GameObject.SetActive), new[] { typeof(bool) });
            CodeInstruction[] setCalls = code.Where(i => (i.opcode == OpCodes.Call || i.opcode == OpCodes.Callvirt) && Equals(i.operand, setActive)).ToArray();
            // With zero or several matches the call to change cannot be singled out, so the IL
            // stays unchanged.
            if (setCalls.Length != 1)
            {
                Plugin.Log.LogWarning("[设置页] 页签 SetActive 匹配数为 " + setCalls.Length + "（预期1）；保留全部原始IL。");
                return code;
            }
            MethodInfo helper = AccessTools.Method(typeof(SettingsTabActivationPatch), nameof(SetActiveIfChanged));
            List<CodeInstruction> replacement = code.Select(i => new CodeInstruction(i)).ToList();
            // IndexOf finds the matched object itself, and Select kept the order, so the same
            // index addresses its copy in replacement.
            int at = code.IndexOf(setCalls[0]);
            // The helper is static with parameters (GameObject, bool), matching the instance and
            // argument already on the stack for SetActive, so only the opcode and operand change.
            replacement[at].opcode = OpCodes.Call;
            replacement[at].operand = helper;
            Plugin.Log.LogInfo("[设置页] 已限定优化 SettingsTABSButton.Update 的唯一 SetActive；文字渐变及其他IL保持原样。");
            return replacement;
        }

        /// <summary>只在最终可见状态不同才调用 Unity。</summary>
        internal static void SetActiveIfChanged(GameObject target, bool active)
        {
            // activeSelf is the flag SetActive writes, so the parent's state does not affect this
            // check.
            if (target.activeSelf != active) target.SetActive(active);
        }
    }
}
