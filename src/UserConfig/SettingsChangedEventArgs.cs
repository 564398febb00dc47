using System;

namespace soldador.UserConfig
{
    /// <summary>
    /// 配置保存事件参数：携带刚保存的配置
    /// </summary>
    internal sealed class SettingsChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Keeps the reference passed in; no copy is made here.
        /// </summary>
        public SettingsChangedEventArgs(AppSettings settings)
        {
            Settings = settings;
        }

        public AppSettings Settings { get; }
    }
}
