/*
 * Builds the list of the game's own key bindings from the InputSystem "Default" action map, each
 * with a localized display name. Actions goes through every action not in Skip and drops composite
 * bindings. It turns each binding path into a kind and key through OverviewHotkeyAdapter.TryPath
 * and stores one entry per distinct action and signature. The list is kept in static fields and
 * rebuilt at most once every 600 frames, and Name supplies the translated labels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ModConfigEnhance.Overview
{
    // Enumerates the game's own bindings from the InputSystem "Default" action map.
    internal static class GameBindings
    {
        /// <summary>
        /// One binding of one action: Signature is the lower-cased kind plus the canonical key,
        /// Label keeps the kind and key as read, and Display holds the translated action name.
        /// </summary>
        internal sealed class GameAction
        {
            public string Action = "", Signature = "", Label = "", Display = "";
        }
        private static List<GameAction> _cache;
        private static int _cacheFrame = -1000;
        /// <summary>
        /// Actions left out of the list, compared without regard to case.
        /// </summary>
        private static readonly HashSet<string> Skip = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "AnyKey", "Look", "Move", "Navigate", "Navigate Analog", "NavigateWheel", "Point", "Click", "RightClick", "MiddleClick", "ScrollWheel", "TrackedDevicePosition", "TrackedDeviceOrientation", "UIConfirm", "UICancel", "UITabLeft", "UITabRight", "OpenDebugMenu", "Submit", "Cancel", "TabLeft", "TabRight" };

        internal static System.Collections.Generic.IReadOnlyList<GameAction> Actions
        {
            get
            {
                // Returns the cached list when it is under 600 frames old. For example, a list
                // built at frame 100 is reused through frame 699 and rebuilt at frame 700.
                if (_cache != null && Time.frameCount - _cacheFrame < 600) return _cache;
                // The stamp is set before reading, so a failed read still holds off the next
                // rebuild for 600 frames.
                _cacheFrame = Time.frameCount;
                var findings = new List<GameAction>();
                try
                {
                    var map = InputSystem.actions != null ? InputSystem.actions.FindActionMap("Default", false) : null;
                    // With no action asset or no "Default" map, an empty list is cached.
                    if (map == null) return _cache = findings;
                    foreach (var action in map.actions)
                    {
                        if (Skip.Contains(action.name)) continue;
                        foreach (var b in action.bindings)
                        {
                            // Skips composite bindings and their parts, so only bindings to a
                            // single control are listed.
                            if (b.isComposite || b.isPartOfComposite) continue;
                            string kind, key;
                            // A null effective path is passed as an empty string, and any path
                            // that TryPath rejects is skipped.
                            if (!OverviewHotkeyAdapter.TryPath(b.effectivePath ?? "", out kind, out key)) continue;
                            // For a kind "Keyboard", the signature is "keyboard:" followed by the
                            // canonical key and a closing colon.
                            string signature = kind.ToLowerInvariant() + ":" + OverviewHotkeyAdapter.Canonical(key) + ":";
                            // Keeps only the first binding of an action that yields the same
                            // signature.
                            if (findings.Any(g => g.Action == action.name && g.Signature == signature)) continue;
                            findings.Add(new GameAction { Action = action.name, Signature = signature, Label = kind + " / " + key, Display = Name(action.name) });
                        }
                    }
                }
                catch (Exception e) { Plugin.Log.LogDebug("[hotkeys] reading game controls failed: " + e.Message); }
                // Whatever was collected before an exception is still cached.
                _cache = findings;
                return findings;
            }
        }

        /// <summary>
        /// Listed action names get English, Simplified Chinese and Traditional Chinese labels
        /// through Loc.T.
        /// </summary>
        internal static string Name(string action)
        {
            switch (action)
            {
                case "Jump": return Loc.T("Jump", "跳跃", "跳躍");
                case "Interact": return Loc.T("Interact", "交互", "互動");
                case "Drop": return Loc.T("Drop", "丢弃", "丟棄");
                case "Crouch": return Loc.T("Crouch", "蹲下", "蹲下");
                case "CrouchToggle": return Loc.T("Crouch (toggle)", "蹲下（切换）", "蹲下（切換）");
                case "Sprint": return Loc.T("Sprint", "疾跑", "衝刺");
                case "SprintToggle": return Loc.T("Sprint (toggle)", "疾跑（切换）", "衝刺（切換）");
                case "UsePrimary": return Loc.T("Use", "使用", "使用");
                case "UseSecondary": return Loc.T("Use (secondary)", "使用（副）", "使用（副）");
                case "Emote": return Loc.T("Emote", "表情", "表情");
                case "Ping": return Loc.T("Ping", "标记", "標記");
                case "PushToTalk": return Loc.T("Push to talk", "按键说话", "按鍵說話");
                case "Pause": return Loc.T("Pause", "暂停", "暫停");
                case "UnselectSlot": return Loc.T("Put away item", "收起物品", "收起物品");
                case "SelectSlotForward": return Loc.T("Next slot", "下一个物品格", "下一個物品格");
                case "SelectSlotBackward": return Loc.T("Previous slot", "上一个物品格", "上一個物品格");
                case "ScrollForward": return Loc.T("Scroll forward", "物品栏向前", "物品欄向前");
                case "ScrollBackward": return Loc.T("Scroll backward", "物品栏向后", "物品欄向後");
                case "SelectBackpack": return Loc.T("Backpack", "背包", "背包");
                case "SpectateLeft": return Loc.T("Spectate previous", "观战上一个", "觀戰上一個");
                case "SpectateRight": return Loc.T("Spectate next", "观战下一个", "觀戰下一個");
                case "MoveForward": return Loc.T("Move forward", "前进", "前進");
                case "MoveBackward": return Loc.T("Move back", "后退", "後退");
                case "MoveLeft": return Loc.T("Move left", "左移", "左移");
                case "MoveRight": return Loc.T("Move right", "右移", "右移");
                default:
                    // "Hotbar3" loses its six-letter prefix, leaving "3", which is formatted into
                    // "Slot {0}". Any other unlisted name is returned unchanged.
                    if (action.StartsWith("Hotbar", System.StringComparison.Ordinal)) return Loc.F("Slot {0}", "物品格 {0}", "物品格 {0}", action.Substring(6));
                    return action;
            }
        }
    }
}
