// Stand-in for the game's Zorro.Settings: setting base types and their input cells (float, int, bool, enum, text).
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zorro.Settings.UI;

namespace Zorro.Settings
{
    public abstract class Setting
    {
        // Builds the input cell of this setting under parent and binds it.
        public abstract SettingInputUICell CreateUI(Transform parent);
    }

    // A setting shown on a settings page: its label and the tab (category) it belongs to.
    public interface IExposedSetting
    {
        string GetDisplayName();
        string GetCategory();
    }

    public interface IConditionalSetting
    {
        bool ShouldShow();
    }

    public abstract class FloatSetting : Setting
    {
        public float Value;
        public float MinValue, MaxValue = 1f;
        public virtual void SetValue(float value) { Value = Mathf.Clamp(value, MinValue, MaxValue); OnValueChanged(); }
        protected virtual void OnValueChanged() { }
        public override SettingInputUICell CreateUI(Transform parent) => SettingInputUICell.Bind(FloatSettingUI.Create(parent), this);
    }

    public abstract class IntSetting : Setting
    {
        public int Value;
        public int MinValue, MaxValue = 100;
        public virtual void SetValue(int value) { Value = Mathf.Clamp(value, MinValue, MaxValue); OnValueChanged(); }
        protected virtual void OnValueChanged() { }
        public override SettingInputUICell CreateUI(Transform parent) => SettingInputUICell.Bind(IntSettingUI.Create(parent), this);
    }

    public abstract class BoolSetting : Setting
    {
        public bool Value;
        public virtual void SetValue(bool value) { Value = value; OnValueChanged(); }
        protected virtual void OnValueChanged() { }
        public override SettingInputUICell CreateUI(Transform parent) => SettingInputUICell.Bind(BoolSettingUI.Create(parent), this);
    }

    // An enum setting holds the index of its choice.
    public abstract class EnumSetting : Setting
    {
        public int Value;
        public abstract List<string> GetChoices();
        public virtual void SetValue(int value) { Value = value; OnValueChanged(); }
        protected virtual void OnValueChanged() { }
        public override SettingInputUICell CreateUI(Transform parent) => SettingInputUICell.Bind(EnumSettingUI.Create(parent), this);
    }

    public abstract class StringSetting : Setting
    {
        public string Value = "";
        public virtual void SetValue(string value) { Value = value ?? ""; OnValueChanged(); }
        protected virtual void OnValueChanged() { }
        public override SettingInputUICell CreateUI(Transform parent) => SettingInputUICell.Bind(StringSettingUI.Create(parent), this);
    }

    public abstract class SettingInputUICell : MonoBehaviour
    {
        public Setting _listeningSetting;

        public virtual void Setup(Setting setting) => _listeningSetting = setting;

        public static SettingInputUICell Bind(SettingInputUICell cell, Setting setting)
        {
            cell.Setup(setting);
            return cell;
        }
    }
}

namespace Zorro.Settings.UI
{
    public class FloatSettingUI : SettingInputUICell
    {
        public Slider slider;
        public TMP_InputField inputField;

        public static FloatSettingUI Create(Transform parent)
        {
            FloatSettingUI ui = GameUi.Rect("FloatSetting", parent, fill: true).gameObject.AddComponent<FloatSettingUI>();
            ui.slider = GameUi.Slider(ui.transform, 0f, 300f);
            ui.inputField = GameUi.InputField(ui.transform, 320f, 120f);
            return ui;
        }

        public override void Setup(Setting setting)
        {
            base.Setup(setting);
            FloatSetting value = (FloatSetting)setting;
            slider.minValue = value.MinValue;
            slider.maxValue = value.MaxValue;
            slider.SetValueWithoutNotify(value.Value);
            inputField.SetTextWithoutNotify(GetFormattedString(value.Value));
            slider.onValueChanged.AddListener(v => { value.SetValue(v); inputField.SetTextWithoutNotify(GetFormattedString(value.Value)); });
            // Each keystroke that parses sets the value, and the text is shown again in the game's format.
            inputField.onValueChanged.AddListener(text =>
            {
                if (!float.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out float typed)) return;
                value.SetValue(typed);
                slider.SetValueWithoutNotify(value.Value);
                inputField.SetTextWithoutNotify(GetFormattedString(value.Value));
            });
        }

        public string GetFormattedString(float value) => value.ToString("F1", CultureInfo.CurrentCulture);
    }

    public class IntSettingUI : SettingInputUICell
    {
        public Slider slider;
        public TMP_InputField inputField;

        public static IntSettingUI Create(Transform parent)
        {
            IntSettingUI ui = GameUi.Rect("IntSetting", parent, fill: true).gameObject.AddComponent<IntSettingUI>();
            ui.slider = GameUi.Slider(ui.transform, 0f, 300f);
            ui.slider.wholeNumbers = true;
            ui.inputField = GameUi.InputField(ui.transform, 320f, 120f);
            return ui;
        }

        public override void Setup(Setting setting)
        {
            base.Setup(setting);
            IntSetting value = (IntSetting)setting;
            slider.minValue = value.MinValue;
            slider.maxValue = value.MaxValue;
            slider.SetValueWithoutNotify(value.Value);
            inputField.SetTextWithoutNotify(value.Value.ToString(CultureInfo.CurrentCulture));
            slider.onValueChanged.AddListener(v => { value.SetValue(Mathf.RoundToInt(v)); inputField.SetTextWithoutNotify(value.Value.ToString(CultureInfo.CurrentCulture)); });
            inputField.onEndEdit.AddListener(text =>
            {
                if (int.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out int typed)) value.SetValue(typed);
                slider.SetValueWithoutNotify(value.Value);
                inputField.SetTextWithoutNotify(value.Value.ToString(CultureInfo.CurrentCulture));
            });
        }
    }

    public class BoolSettingUI : SettingInputUICell
    {
        public Toggle toggle;

        public static BoolSettingUI Create(Transform parent)
        {
            BoolSettingUI ui = GameUi.Rect("BoolSetting", parent, fill: true).gameObject.AddComponent<BoolSettingUI>();
            ui.toggle = GameUi.Toggle(ui.transform, 0f);
            return ui;
        }

        public override void Setup(Setting setting)
        {
            base.Setup(setting);
            BoolSetting value = (BoolSetting)setting;
            toggle.SetIsOnWithoutNotify(value.Value);
            toggle.onValueChanged.AddListener(value.SetValue);
        }
    }

    public class EnumSettingUI : SettingInputUICell
    {
        public TMP_Dropdown dropdown;

        public static EnumSettingUI Create(Transform parent)
        {
            EnumSettingUI ui = GameUi.Rect("EnumSetting", parent, fill: true).gameObject.AddComponent<EnumSettingUI>();
            ui.dropdown = GameUi.Dropdown(ui.transform, 0f, 440f);
            return ui;
        }

        public override void Setup(Setting setting)
        {
            base.Setup(setting);
            EnumSetting value = (EnumSetting)setting;
            dropdown.ClearOptions();
            dropdown.AddOptions(value.GetChoices());
            dropdown.SetValueWithoutNotify(value.Value);
            dropdown.onValueChanged.AddListener(value.SetValue);
        }
    }

    public class StringSettingUI : SettingInputUICell
    {
        public TMP_InputField inputField;

        public static StringSettingUI Create(Transform parent)
        {
            StringSettingUI ui = GameUi.Rect("StringSetting", parent, fill: true).gameObject.AddComponent<StringSettingUI>();
            ui.inputField = GameUi.InputField(ui.transform, 0f, 440f);
            return ui;
        }

        public override void Setup(Setting setting)
        {
            base.Setup(setting);
            StringSetting value = (StringSetting)setting;
            inputField.SetTextWithoutNotify(value.Value);
            inputField.onEndEdit.AddListener(value.SetValue);
        }
    }
}
