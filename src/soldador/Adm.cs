namespace soldador.src.Utils
{
    /// <summary>
    /// Fixed names of the workspace: the root folder, its config file and the per-project META
    /// file. The code holds no hidden ids for them, so they are the plain names its comments use.
    /// </summary>
    internal static class Adm
    {
        /// <summary>
        /// 工作空间根文件夹名称
        /// </summary>
        public static string nau()
        {
            return "selrizo";
        }

        /// <summary>
        /// 工作空间根目录下的配置文件名称
        /// </summary>
        public static string hin()
        {
            return "config.json";
        }

        /// <summary>
        /// 每个工程存储文件夹中的 META 文件名称
        /// </summary>
        public static string pra()
        {
            return "META.json";
        }
    }
}
