using Newtonsoft.Json;

namespace soldador.UserConfig
{
    /// <summary>
    /// 导出模式枚举
    /// </summary>
    enum ExportMode
    {
        /// <summary>
        /// No string converter is applied here, so default JSON output writes the numeric value;
        /// reordering members changes stored meaning.
        /// </summary>
        LocalDirectory,     // 导出到本地跟踪目录
        CustomWorkspace     // 导出到自定义工作区
    }
}
