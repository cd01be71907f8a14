// Sample mod (test data): a mod with a Han (Chinese) display name.
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace SampleTools;

[BepInPlugin("com.example.sampletools", "示例工具箱", "0.3.1")]
public class SampleToolsPlugin : BaseUnityPlugin
{
    private void Awake()
    {
        Config.Bind("界面", "显示浮层", false, "在屏幕角落显示浮层。");
        Config.Bind("界面", "快捷键", new KeyboardShortcut(KeyCode.F8, KeyCode.LeftShift), "打开工具箱。");
    }
}
