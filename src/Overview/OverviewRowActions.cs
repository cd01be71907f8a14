/*
 * Builds the square icon buttons of an overview row (settings, homepage and folder) through one
 * Create helper that places the button, tags its list column, colours every text and icon graphic
 * by enabled state and binds the hint. The homepage button's colour and enabled state come from
 * classifying its URL host. HighlightSelf colours a row's own text and attaches a tint component
 * holding that text, with the colour picked by the current light or dark look.
 */
using System;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ModConfigEnhance.Overview;
internal static class OverviewRowActions
{
    internal const float Size = 30;
    /// <summary>
    /// A property, so the grey is recomputed through ModConfigLook.Surface on every access.
    /// </summary>
    private static Color Disabled => ModConfigLook.Surface(new(0.37f, 0.39f, 0.37f));
    internal static readonly Color ThunderstoreInk = new Color32(46, 200, 168, 255);
    internal static readonly Color GitHubInk = new(0.88f, 0.89f, 0.90f);

    internal static Button Settings(Transform parent, float x, float y, Action clicked, bool enabled, string hint,
        Action<GameObject, string> bindHint) => Create(parent, "gear", x, y, clicked, enabled, OverviewUi.Ivory, hint, bindHint);

    internal static Button Home(Transform parent, float x, float y, Action clicked, string? url, string hint,
        Action<GameObject, string> bindHint)
    {
        var kind = HomeKindOf(url);
        // The button is enabled only for an http or https URL.
        var button = Create(parent, "home", x, y, clicked, kind != HomeKind.None, HomeInk(kind), hint, bindHint);
        // The marker is added only when missing, so calling this again on the same button does not
        // stack duplicates; inactive children are included.
        foreach (var graphic in button.GetComponentsInChildren<OverviewIconGraphic>(true))
            if (graphic.GetComponent<FixedInk>() == null)
                graphic.gameObject.AddComponent<FixedInk>();
        return button;
    }

    // 不是 http/https 链接时返回 None —— 调用处会判成“没有主页”、按钮置灰。
    internal static HomeKind HomeKindOf(string? url)
    {
        // A null URL becomes an empty string, which fails TryCreate and yields None.
        if (!Uri.TryCreate(url ?? "", UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            return HomeKind.None;
        var host = uri.Host.ToLowerInvariant();
        // The leading dot in the suffix check means a subdomain such as a.thunderstore.io matches,
        // while notthunderstore.io does not.
        if (host == "thunderstore.io" || host.EndsWith(".thunderstore.io", StringComparison.Ordinal))
            return HomeKind.Thunderstore;
        // Only these two exact hosts count, so gist.github.com is classed as Other.
        if (host == "github.com" || host == "www.github.com") return HomeKind.GitHub;
        return HomeKind.Other;
    }

    // 其它主页和没有主页都用灰色。
    internal static Color HomeInk(HomeKind kind) => kind switch
    {
        HomeKind.Thunderstore => ThunderstoreInk,
        HomeKind.GitHub => GitHubInk,
        _ => Disabled
    };

    internal static Button Folder(Transform parent, float x, float y, Action clicked, bool enabled, string hint,
        Action<GameObject, string> bindHint) => Create(parent, "folder", x, y, clicked, enabled, OverviewUi.Ivory, hint, bindHint);

    internal enum HomeKind { None, Other, Thunderstore, GitHub }

    internal sealed class FixedInk : MonoBehaviour { }

    private static Button Create(Transform parent, string icon, float x, float y, Action clicked, bool enabled,
        Color activeColor, string hint, Action<GameObject, string> bindHint)
    {
        var button = OverviewUi.IconButton(parent, icon, clicked, Size, Size);
        OverviewUi.Place((RectTransform)button.transform, x, y, Size, Size);
        button.interactable = enabled;
        // Any icon other than gear or home is tagged as the folder column.
        button.gameObject.AddComponent<OverviewRowColumn>().Column =
            icon == "gear" ? ListColumnPolicy.Settings : icon == "home" ? ListColumnPolicy.Home : ListColumnPolicy.Folder;
        // A disabled button is always grey, whatever activeColor was passed.
        var color = enabled ? activeColor : Disabled;
        foreach (var text in button.GetComponentsInChildren<TextMeshProUGUI>(true)) text.color = color;
        foreach (var graphic in button.GetComponentsInChildren<OverviewIconGraphic>(true)) graphic.color = color;
        // No hint is bound when it is null, empty or whitespace.
        if (!string.IsNullOrWhiteSpace(hint)) bindHint(button.gameObject, hint);
        return button;
    }

    internal static void HighlightSelf(TMP_Text text)
    {
        text.color = SelfRowColor();
        // Only TextMeshProUGUI gets the tint component, reused when already present; other
        // TMP_Text gets the colour alone.
        if (text is not TextMeshProUGUI t) return;
        (t.GetComponent<ModConfigSidebarWidgets.SelfRowTint>() ?? t.gameObject.AddComponent<ModConfigSidebarWidgets.SelfRowTint>()).Text = t;
    }

    private static Color SelfRowColor() => ModConfigLook.IsDark
        ? ModConfigSidebarWidgets.SelfRowTint.Night : ModConfigSidebarWidgets.SelfRowTint.Day;
}
