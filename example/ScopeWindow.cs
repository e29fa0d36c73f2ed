using System;
using System.Globalization;
using DD.SysDev.Scope.ScopeInterface;

namespace Example
{
    /// <summary>
    /// The host's scope window: its settings (fast and slow scope, each with its channels and the
    /// Standard and Expert trigger sets, a start and a stop trigger of two conditions each), set by
    /// the user as key=value words: scope, rate, duration, display, mode, channel1..channel4 (a
    /// parameter path, empty for none), and for the first trigger's first condition trigger (a
    /// parameter path), type, value1, value2, filter, delay.
    /// </summary>
    public static class ScopeWindow
    {
        public const int Channels = 4;

        public static ScopeInterfaceAttributes Create()
        {
            ScopeInterfaceAttributes window = new ScopeInterfaceAttributes();
            foreach (string scope in new[] { "FastScope", "SlowScope" })
            {
                ScopeSubConfigAttributes settings = new ScopeSubConfigAttributes(Channels);
                foreach (string display in new[] { "Standard", "Expert" })
                {
                    settings.TriggersConfig.TriggersSubConfigDic[display] = new ScopeTriggersSubConfigAttributes(2, 2);
                }
                settings.TriggersConfig.SelectedDisplayAttr.Value = "Standard";
                window.ScopeConfig.ScopeSubConfigDic[scope] = settings;
            }
            window.ScopeConfig.SelectedScopeAttr.Value = "FastScope";
            return window;
        }

        /// <summary>Sets one key=value word on the selected scope's settings.</summary>
        public static void Set(ScopeInterfaceAttributes window, string word, string deviceId)
        {
            string key = word.Substring(0, word.IndexOf('='));
            string value = word.Substring(word.IndexOf('=') + 1);
            ScopeSubConfigAttributes settings = window.ScopeConfig.ScopeSubConfigDic[window.ScopeConfig.SelectedScopeAttr.Value];
            ScopeTriggersSubConfigAttributes triggers = settings.TriggersConfig.TriggersSubConfigDic[settings.TriggersConfig.SelectedDisplayAttr.Value];
            TriggerConditionAttributes condition = triggers.ScopeTriggersArray[0].TriggerConditionsArray[0];
            switch (key)
            {
                case "scope": window.ScopeConfig.SelectedScopeAttr.Value = value; break;
                case "rate": settings.SelectedRateAttr.ChangeFrom(null, value); break;
                case "duration": settings.SelectedDurationAttr.ChangeFrom(null, value); break;
                case "display": settings.TriggersConfig.SelectedDisplayAttr.Value = value; break;
                case "mode": triggers.SelectedModeAttr.Value = value; break;
                case "type": condition.TypeAttr.Value = value; break;
                case "value1": condition.Value1Attr.Value = value; break;
                case "value2": condition.Value2Attr.Value = value; break;
                case "filter": triggers.ScopeTriggersArray[0].SelectedFilterAttr.ChangeFrom(null, value); break;
                case "delay": triggers.ScopeTriggersArray[0].SelectedDelayAttr.ChangeFrom(null, value); break;
                case "trigger":
                    condition.ParameterPath.Value = value;
                    condition.ParameterDeviceName.Value = deviceId;
                    condition.SelectedAttr.Value = value.Length > 0;
                    break;
                default:
                    if (!key.StartsWith("channel", StringComparison.Ordinal))
                    {
                        throw new ArgumentException("unknown scope setting " + key);
                    }
                    ChannelAttributes channel = settings.ChannelsConfig.ChannelsArray[int.Parse(key.Substring(7), CultureInfo.InvariantCulture) - 1];
                    channel.ParameterPath.Value = value;
                    channel.ParameterDeviceName.Value = deviceId;
                    break;
            }
        }
    }
}
