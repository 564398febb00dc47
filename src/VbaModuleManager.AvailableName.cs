/*
 * Chooses a module name for a VBA components collection by asking GetModuleStatus about the base
 * name, then about numbered names from BuildUniqueModuleName. It returns the first name that is
 * either free or already held by a module of the requested type.
 */
using System;

namespace soldador
{
    /// <summary>
    /// VBA模块管理器 - 通过VBE接口管理VBA模块代码
    /// </summary>
    public partial class VbaModuleManager
    {
        /// <summary>
        /// 获取可用的模块名
        /// 如果模块名不存在，或已存在同类型的模块，返回原始名称；否则依次尝试带序号的名称
        /// </summary>
        private string FindAvailableName(dynamic components, string baseName, int moduleType)
        {
            try
            {
                if (string.IsNullOrEmpty(baseName))
                    baseName = "Module";

                // 检查基础名称是否已存在
                var baseStatus = GetModuleStatus(components, baseName);
                // When the name already belongs to a module of the same type, that name is
                // returned so the caller reuses the existing module.
                if (baseStatus.Exists && baseStatus.Type == moduleType)
                    return baseName;

                if (!baseStatus.Exists)
                    return baseName;

                // 尝试生成唯一名称
                for (int counter = 1; counter <= 200; counter++)
                {
                    var candidateName = BuildUniqueModuleName(baseName, counter);
                    var candidateStatus = GetModuleStatus(components, candidateName);

                    // Names held by a module of a different type are skipped.
                    if (candidateStatus.Exists)
                    {
                        if (candidateStatus.Type == moduleType)
                            return candidateName;
                        continue;
                    }

                    return candidateName;
                }

                // After counters 1 through 200 are all taken by other types, counter 999 is
                // returned without being checked.
                return BuildUniqueModuleName(baseName, 999);
            }
            catch (Exception)
            {
                // Any exception falls back to the base name, or "Module" when it is empty.
                return string.IsNullOrEmpty(baseName) ? "Module" : baseName;
            }
        }
    }

}
