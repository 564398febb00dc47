namespace soldador.src.Utils
{
    /// <summary>
    /// Fixed names of the workspace: the root folder, its config file and the per-project META
    /// file.
    /// </summary>
    internal static class WorkspaceNames
    {
        /// <summary>
        /// 工作空间根文件夹名称
        /// </summary>
        public static string RootFolderName()
        {
            return "selrizo";
        }

        /// <summary>
        /// 工作空间根目录下的配置文件名称
        /// </summary>
        public static string ConfigFileName()
        {
            return "config.json";
        }

        /// <summary>
        /// 每个工程存储文件夹中的 META 文件名称
        /// </summary>
        public static string MetaFileName()
        {
            return "META.json";
        }
    }
}
