// Stand-in for the host's oscilloscope libraries: the scope window's settings
// (DD.SysDev.Scope.ScopeInterface: the scope type, per scope its channels, rate, duration, capture
// data and trigger sets) and the scope window's brick (ScopeGUI.ScopeGUIBrick).
using System;
using System.Collections.Generic;
using System.Globalization;

namespace DD.SysDev.Scope.ScopeInterface
{
    /// <summary>One setting of the scope window: a value of type T, as text too.</summary>
    public partial class ScopeAttribute<T>
    {
        public T Value { get; set; }

        public string AsString()
        {
            return Value == null ? null : Convert.ToString(Value, CultureInfo.InvariantCulture);
        }

        /// <summary>Takes the value, or its text, converted to T.</summary>
        public bool ChangeFrom(object source, object value)
        {
            Value = value is T || value == null ? (T)value : (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
            return true;
        }
    }

    /// <summary>The scope window's live settings.</summary>
    public partial class ScopeInterfaceAttributes
    {
        public ScopeConfigAttributes ScopeConfig { get; } = new ScopeConfigAttributes();
        public ScopeAcquisitionAttributes ScopeAcquisition { get; } = new ScopeAcquisitionAttributes();
    }

    /// <summary>The selected scope ("FastScope", "SlowScope") and each scope's settings by name.</summary>
    public partial class ScopeConfigAttributes
    {
        public ScopeAttribute<string> SelectedScopeAttr { get; } = new ScopeAttribute<string>();
        public Dictionary<string, ScopeSubConfigAttributes> ScopeSubConfigDic { get; } = new Dictionary<string, ScopeSubConfigAttributes>();
    }

    /// <summary>The acquisition's status text.</summary>
    public partial class ScopeAcquisitionAttributes
    {
        public ScopeAttribute<string> StatusAttr { get; } = new ScopeAttribute<string>();
    }

    /// <summary>The settings of one scope.</summary>
    public partial class ScopeSubConfigAttributes
    {
        public ScopeSubConfigAttributes(int channels)
        {
            ChannelsConfig.ChannelsArray = new ChannelAttributes[channels];
            for (int i = 0; i < channels; i++)
            {
                ChannelsConfig.ChannelsArray[i] = new ChannelAttributes();
            }
            CaptureDataDeviceNamesAttr.Value = new List<string>();
            CaptureDataPathsAttr.Value = new List<string>();
        }

        public ScopeTriggersConfigAttributes TriggersConfig { get; } = new ScopeTriggersConfigAttributes();
        public ScopeChannelsConfigAttributes ChannelsConfig { get; } = new ScopeChannelsConfigAttributes();
        public ScopeAttribute<bool> CaptureDataEnabledAttr { get; } = new ScopeAttribute<bool>();
        public ScopeAttribute<IList<string>> CaptureDataDeviceNamesAttr { get; } = new ScopeAttribute<IList<string>>();
        public ScopeAttribute<IList<string>> CaptureDataPathsAttr { get; } = new ScopeAttribute<IList<string>>();
        public ScopeAttribute<double> SelectedRateAttr { get; } = new ScopeAttribute<double>();
        public ScopeAttribute<double> SelectedDurationAttr { get; } = new ScopeAttribute<double>();
    }

    /// <summary>The selected trigger display ("Standard", "Expert") and each display's trigger set.</summary>
    public partial class ScopeTriggersConfigAttributes
    {
        public ScopeAttribute<string> SelectedDisplayAttr { get; } = new ScopeAttribute<string>();
        public Dictionary<string, ScopeTriggersSubConfigAttributes> TriggersSubConfigDic { get; } = new Dictionary<string, ScopeTriggersSubConfigAttributes>();
    }

    /// <summary>The scope's channels.</summary>
    public partial class ScopeChannelsConfigAttributes
    {
        public ChannelAttributes[] ChannelsArray { get; set; }
    }

    /// <summary>One channel: the device and the path of its parameter (empty when none is chosen).</summary>
    public partial class ChannelAttributes
    {
        public ScopeAttribute<string> ParameterDeviceName { get; } = new ScopeAttribute<string> { Value = string.Empty };
        public ScopeAttribute<string> ParameterPath { get; } = new ScopeAttribute<string> { Value = string.Empty };
    }

    /// <summary>A trigger set: its triggers (start, stop) and the mode ("Single", "Auto").</summary>
    public partial class ScopeTriggersSubConfigAttributes
    {
        public ScopeTriggersSubConfigAttributes(int triggers, int conditions)
        {
            ScopeTriggersArray = new ScopeTriggerAttributes[triggers];
            for (int i = 0; i < triggers; i++)
            {
                ScopeTriggersArray[i] = new ScopeTriggerAttributes(conditions);
            }
        }

        public ScopeTriggerAttributes[] ScopeTriggersArray { get; private set; }
        public ScopeAttribute<string> SelectedModeAttr { get; } = new ScopeAttribute<string>();
    }

    /// <summary>One trigger: its conditions, filter and delay.</summary>
    public partial class ScopeTriggerAttributes
    {
        public ScopeTriggerAttributes(int conditions)
        {
            TriggerConditionsArray = new TriggerConditionAttributes[conditions];
            for (int i = 0; i < conditions; i++)
            {
                TriggerConditionsArray[i] = new TriggerConditionAttributes();
            }
        }

        public TriggerConditionAttributes[] TriggerConditionsArray { get; private set; }
        public ScopeAttribute<int> SelectedFilterAttr { get; } = new ScopeAttribute<int>();
        public ScopeAttribute<double> SelectedDelayAttr { get; } = new ScopeAttribute<double>();
    }

    /// <summary>One trigger condition: selected or not, its parameter, type and values.</summary>
    public partial class TriggerConditionAttributes
    {
        public ScopeAttribute<bool> SelectedAttr { get; } = new ScopeAttribute<bool>();
        public ScopeAttribute<string> ParameterDeviceName { get; } = new ScopeAttribute<string> { Value = string.Empty };
        public ScopeAttribute<string> ParameterPath { get; } = new ScopeAttribute<string> { Value = string.Empty };
        public ScopeAttribute<string> TypeAttr { get; } = new ScopeAttribute<string>();
        public ScopeAttribute<string> Value1Attr { get; } = new ScopeAttribute<string>();
        public ScopeAttribute<string> Value2Attr { get; } = new ScopeAttribute<string>();
    }
}

namespace ScopeGUI
{
    using DD.SysDev.Scope.ScopeInterface;

    /// <summary>The scope window: the settings it shows, reloaded when the model changed.</summary>
    public partial class ScopeGUIBrick
    {
        public ScopeGUIBrick(string id, ScopeInterfaceAttributes attributes)
        {
            Id = id;
            Attributes = attributes;
        }

        public string Id { get; private set; }
        public ScopeInterfaceAttributes Attributes { get; private set; }

        /// <summary>How many times the window reloaded its settings.</summary>
        public int Reloads { get; private set; }

        public void ReloadScopeHmi()
        {
            Reloads++;
        }
    }
}
