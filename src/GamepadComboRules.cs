/*
 * Engine-free rules for gamepad combos: a canonical key string for a held set plus trigger,
 * cleanup and size limits for held lists, preset conflict checks, and press tests that read button
 * state only through caller-supplied functions.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ModConfigEnhance;

/// <summary>
/// 手柄组合键的键约定与激活判定。与引擎零耦合，可单测。
/// 组合集的记法：按住的键按序数排序后以 '+' 连接，再以 '>' 接上触发键，如 <c>leftShoulder+rightShoulder&gt;start</c>。
/// </summary>
internal static class GamepadComboRules
{
    /// <summary>组合键总键数上限。</summary>
    internal const int MaxButtons = 4;

    /// <summary>可用的手柄键名（无设备前缀）。</summary>
    internal static readonly string[] Buttons =
    {
        "buttonSouth", "buttonEast", "buttonWest", "buttonNorth", "leftShoulder", "rightShoulder",
        "leftTrigger", "rightTrigger",
        "dpad/up", "dpad/down", "dpad/left", "dpad/right", "leftStickPress", "rightStickPress",
        "start", "select",
    };

    /// <summary>触发键集的记法：按序数排序后以 '+' 连接，再以 '>' 接上触发键。</summary>
    internal static string SetKey(IEnumerable<string> held, string button)
        => string.Join("+", held.OrderBy(h => h, StringComparer.Ordinal)) + ">" + button;

    /// <summary>把修饰键并入按住的键，去掉非法键名、触发键本身与重复项。</summary>
    internal static List<string> NormalizeHeld(List<string>? held, string? modifier, string button)
    {
        var set = held ?? new List<string>();
        // When held is non-null, the modifier is inserted at the front of that same list. Distinct
        // then keeps first occurrences, so the modifier stays first in the result.
        if (!string.IsNullOrEmpty(modifier) && !set.Contains(modifier)) set.Insert(0, modifier!);
        return set.Where(h => Buttons.Contains(h) && h != button).Distinct().ToList();
    }

    /// <summary>预设是否应用：已清空的绑定不灌回；id 或键集已存在时也不应用。</summary>
    internal static bool PackPresetApplies(string id, string setKey, IEnumerable<(string Id, string Set)> existing,
                                           ICollection<string> cleared)
    {
        if (cleared.Contains(id)) return false;
        // Either collision alone is enough to skip the preset, so it never duplicates an existing
        // id or an exact button set.
        foreach (var e in existing) if (e.Id == id || e.Set == setKey) return false;
        return true;
    }

    /// <summary>id 非空、触发键在 <see cref="Buttons"/> 之内，且总键数不超过 <see cref="MaxButtons"/>。</summary>
    internal static bool IsUsable(string? id, string? button, int heldCount)
        => !string.IsNullOrEmpty(id) && button != null && Buttons.Contains(button) && heldCount + 1 <= MaxButtons;

    /// <summary>触发判定：held 全按住，且除 button 与 held 之外的键都未按下。</summary>
    internal static bool Satisfied(IReadOnlyCollection<string> held, string button,
                                   IEnumerable<string> allHeld, Func<string, bool> pressed)
    {
        foreach (var h in held) if (!pressed(h)) return false;
        // Any other listed button being down fails the test, so holding leftShoulder and
        // rightShoulder does not satisfy a combo that holds only leftShoulder. The trigger
        // button's own state is not checked here.
        foreach (var b in allHeld)
            if (b != button && !held.Contains(b) && pressed(b)) return false;
        return true;
    }

    /// <summary>held 非空，且没有任何键晚于 <paramref name="pressedAt"/> 才按下时返回 true。</summary>
    internal static bool MaskLastButton(IReadOnlyCollection<string> held, int? pressedAt,
                                        Func<string, int?> heldSince)
    {
        if (held.Count == 0) return false;
        // heldSince 返回 null 的键不参与比较。
        if (pressedAt != null && held.Any(h => { var since = heldSince(h); return since != null && pressedAt < since; })) return false;
        return true;
    }
}
