/*
 * Applies the paper style to this object's Image whenever it is enabled. Refresh reapplies that
 * style to every panel under a root, including inactive ones, and adds the wobble to each
 * PeakMenuButton panel it finds.
 */
using PEAKLib.UI.Elements;
using UnityEngine;
using UnityEngine.UI;

namespace ModConfigEnhance.Overview;

/// <summary>懒惰应用 Overview 白纸面板；激活/构建刷新均复用同一入口。</summary>
internal sealed class OverviewPaperPanel : MonoBehaviour
{
    private void OnEnable() => Apply();

    private void Apply()
    {
        Image image = GetComponent<Image>();
        if (image != null) ModConfigPaperStyle.Apply(image, 6f);
    }

    internal static void Refresh(Transform root)
    {
        foreach (OverviewPaperPanel panel in root.GetComponentsInChildren<OverviewPaperPanel>(true))
            panel.Apply();
        foreach (PeakMenuButton button in root.GetComponentsInChildren<PeakMenuButton>(true))
            if (button.Panel != null)
                ModConfigPaperStyle.ApplyWobble(button.Panel);
    }
}
