/*
 * Defines the enums shared by sync messages between the VSCode and VBE sides: message kinds, file
 * operation kinds, sender, connection state, conflict choices and VBA module types. Each enum in
 * this namespace carries StringEnumConverter, so Json.NET writes and reads its members by name
 * rather than by number.
 */
using Newtonsoft.Json;

namespace soldador
{
    /// <summary>
    /// 业务枚举 - 冲突解决方式
    /// </summary>
    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    enum ConflictResolveOption
    {
        KeepLocal,  // 保留本地版本
        UseRemote,  // 使用远程版本
        Cancel      // 取消操作
    }

    /// <summary>
    /// 连接状态枚举
    /// </summary>
    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    enum ConnectionStatus
    {
        Disconnected,  // 未连接
        Connecting,    // 连接中
        Connected,     // 已连接
        Reconnecting   // 重连中
    }

    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    enum SyncMessageType
    {
        CONNECT,
        CONFIRM,
        SYNC_REQUEST,
        SYNC_RESPONSE,
        CONFLICT_DETECT,
        CONFLICT_RESOLVE,
        STATUS_UPDATE,
        HEARTBEAT,
        DISCONNECT,
        EXPORT_REQUEST,
        EXPORT_RESPONSE,
        EXPORT_START,
        EXPORT_END,
        FILE_OPERATION,  // 文件操作通知
        FILE_OPERATION_RESPONSE,  // 文件操作响应
        SYNC_START,     // 开始同步
        SYNC_END,       // 结束同步
        MODULE_SELECT,   // 模块选择请求
        MODULE_REQUEST,  // 模块同步请求（包含用户选择）
        RUN_MACRO,       // 运行宏请求
        RUN_MACRO_RESPONSE,  // 运行宏响应
        GET_SELECTION_PROMPT,  // 获取选中文本提示
        SELECTION_PROMPT_RESPONSE,  // 选中文本提示响应
        CHECK_MODULE_EXISTS,      // 检查模块是否存在请求
        CHECK_MODULE_EXISTS_RESPONSE,  // 检查模块是否存在响应
        RECONNECT_REQUEST,  // 重连请求（VBE主动发起）
        START_AI_PROGRAMMING,  // 启动AI编程窗口请求
        START_AI_PROGRAMMING_RESPONSE,  // 启动AI编程窗口响应
        GET_MODULE_CONTENT,  // 获取模块文件内容请求
        GET_MODULE_CONTENT_RESPONSE,  // 获取模块文件内容响应
        REQUEST_SYNC_TO_VBE,  // VSCode 请求 VBE 推送文档同步
        REQUEST_SYNC_TO_VBE_RESPONSE,  // VBE 响应同步请求
        VBA_LOG  // VBA 执行日志回传（VBE → VSCode）
    }

    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    enum FileOperationType
    {
        CREATE,
        DELETE,
        RENAME,
        CHANGE
    }

    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    enum SyncSender
    {
        VSCode,
        VBE
    }



    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum VbaModuleType
    {
        StandardModule,
        ClassModule,
        UserForm,
        Document
    }

}
