/*
 * Defines the single JSON message shape whose Sender is either VBE or VSCode, with static
 * factories that fill in only the fields each message type needs. Every factory stamps Timestamp
 * with the current UTC time in Unix milliseconds, and many also set Sender. Fields a factory
 * leaves out keep their defaults: strings, lists and nullable values stay null, and Success and
 * Force stay false. Serialize and Deserialize wrap Newtonsoft.Json, and Deserialize turns any
 * failure into null instead of an exception.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using soldador;

/// <summary>
/// One flat class serves every message type. Which properties matter depends on Type, so a reader
/// must expect null on any property a given type does not set.
/// </summary>
internal sealed class SyncMessage
{
    [JsonProperty("type")]
    public SyncMessageType Type { get; set; }

    [JsonProperty("projectId")]
    public string ProjectId { get; set; }

    [JsonProperty("workspacePath")]
    public string WorkspacePath { get; set; }

    [JsonProperty("hostFilePath")]
    public string HostFilePath { get; set; }

    [JsonProperty("sender")]
    public SyncSender Sender { get; set; }

    [JsonProperty("changedFiles")]
    public List<string> ChangedFiles { get; set; }

    [JsonProperty("changedFolders")]
    public List<string> ChangedFolders { get; set; }

    [JsonProperty("timestamp")]
    public long Timestamp { get; set; }

    /// <summary>
    /// Non-nullable, so messages that never set it carry false rather than leaving the field
    /// absent.
    /// </summary>
    [JsonProperty("success")]
    public bool Success { get; set; }

    [JsonProperty("message")]
    public string Message { get; set; }

    [JsonProperty("conflictedFiles")]
    public List<ConflictEntry> ConflictedFiles { get; set; }

    /// <summary>
    /// Unlike OperationType and ModuleType, ResolveOption and Status are not nullable. Every
    /// message therefore carries a value, which is the enum's zero value when no factory set it.
    /// </summary>
    [JsonProperty("resolveOption")]
    public ConflictResolveOption ResolveOption { get; set; }

    [JsonProperty("status")]
    public ConnectionStatus Status { get; set; }

    /// <summary>
    /// Nullable, so messages without a file operation leave it null instead of reporting the enum's
    /// zero value.
    /// </summary>
    [JsonProperty("operationType")]
    public FileOperationType? OperationType { get; set; }

    [JsonProperty("moduleType")]
    public VbaModuleType? ModuleType { get; set; }

    [JsonProperty("moduleName")]
    public string ModuleName { get; set; }
    /// <summary>
    /// Force, RequestId, SyncedModules, SkippedModules, OldModuleName, OldFilePath, MacroArgs and
    /// Data are set by none of the factories below. Only code that builds a message directly fills
    /// them.
    /// </summary>
    [JsonProperty("force")]
    public bool Force { get; set; }

    [JsonProperty("requestId")]
    public string RequestId { get; set; }


    [JsonProperty("syncedModules")]
    public List<string> SyncedModules { get; set; }

    [JsonProperty("skippedModules")]
    public List<string> SkippedModules { get; set; }
    [JsonProperty("oldModuleName")]
    public string OldModuleName { get; set; }

    [JsonProperty("filePath")]
    public string FilePath { get; set; }
    [JsonProperty("oldFilePath")]
    public string OldFilePath { get; set; }
    [JsonProperty("content")]
    public string Content { get; set; }
    // ==================== 宏执行相关属性 ====================
    /// <summary>
    /// 宏参数列表
    /// </summary>
    [JsonProperty("macroArgs")]
    public List<string> MacroArgs { get; set; }
    /// <summary>
    /// 行号
    /// </summary>
    [JsonProperty("lineNumber")]
    public int? LineNumber { get; set; }

    /// <summary>
    /// 列号
    /// </summary>
    [JsonProperty("columnNumber")]
    public int? ColumnNumber { get; set; }

    /// <summary>
    /// 顶端行号
    /// </summary>
    [JsonProperty("topLineNumber")]
    public int? TopLineNumber { get; set; }

    /// <summary>
    /// 选区信息列表
    /// </summary>
    [JsonProperty("selectionRanges")]
    public List<CellReference> SelectionRanges { get; set; }

    /// <summary>
    /// 对话框信息列表
    /// </summary>
    [JsonProperty("dialogInfo")]
    public List<AlertInfo> DialogInfo { get; set; }
    // ==================== 文件操作相关属性 ====================
    [JsonProperty("data")]
    public string Data { get; set; }

    /// <summary>
    /// Among the factories, only CreateFileOperationResponse sets OpId, and none sets OpSeq.
    /// </summary>
    [JsonProperty("opId")]
    public string OpId { get; set; }

    [JsonProperty("opSeq")]
    public long? OpSeq { get; set; }
    // ==================== 静态工厂方法 ====================

    public static SyncMessage Deserialize(string json)
    {
        // Any exception from JsonConvert, including one from malformed JSON or a null input, is
        // swallowed and reported as null. Callers must null-check the result and cannot tell which
        // failure occurred.
        try
        {
            return JsonConvert.DeserializeObject<SyncMessage>(json);
        }
        catch
        {
            return null;
        }
    }

    public string Serialize()
    {
        // Uses default settings, so unset reference and nullable properties are written as
        // explicit nulls.
        return JsonConvert.SerializeObject(this);
    }

    public static SyncMessage CreateConnect(string projectId, string workspacePath, string hostFilePath)
    {
        // The only factory that fills HostFilePath. Sender is fixed to VBE.
        return new SyncMessage
        {
            Type = SyncMessageType.CONNECT,
            ProjectId = projectId,
            WorkspacePath = workspacePath,
            HostFilePath = hostFilePath,
            Sender = SyncSender.VBE,
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
    }

    public static SyncMessage CreateConfirm(string projectId, bool success, string message)
    {
        // Sets no Sender, so the message carries the enum's zero value. CreateSyncResponse,
        // CreateConflictDetect, CreateConflictResolve, CreateStatusUpdate, CreateHeartbeat and
        // CreateDisconnect also leave Sender unset.
        return new SyncMessage
        {
            Type = SyncMessageType.CONFIRM,
            ProjectId = projectId,
            Success = success,
            Message = message,
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
    }

    public static SyncMessage CreateSyncRequest(string projectId, SyncSender sender, List<string> changedFiles, List<string> changedFolders)
    {
        // Null lists become empty lists, so a serialized sync request always contains both arrays.
        // Non-null lists are stored as the caller's own instances, so later edits by the caller
        // show up in the message.
        return new SyncMessage
        {
            Type = SyncMessageType.SYNC_REQUEST,
            ProjectId = projectId,
            Sender = sender,
            ChangedFiles = changedFiles ?? new List<string>(),
            ChangedFolders = changedFolders ?? new List<string>(),
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
    }

    public static SyncMessage CreateSyncResponse(string projectId, bool success, string message)
    {
        return new SyncMessage
        {
            Type = SyncMessageType.SYNC_RESPONSE,
            ProjectId = projectId,
            Success = success,
            Message = message,
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
    }

    public static SyncMessage CreateConflictDetect(string projectId, List<ConflictEntry> conflictedFiles)
    {
        // Unlike CreateSyncRequest, this keeps a null conflict list as null.
        return new SyncMessage
        {
            Type = SyncMessageType.CONFLICT_DETECT,
            ProjectId = projectId,
            ConflictedFiles = conflictedFiles,
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
    }

    public static SyncMessage CreateConflictResolve(string projectId, ConflictResolveOption resolveOption, List<string> conflictedFiles)
    {
        // The file names being resolved go into ChangedFiles. ConflictedFiles holds ConflictEntry
        // objects and stays null here.
        return new SyncMessage
        {
            Type = SyncMessageType.CONFLICT_RESOLVE,
            ProjectId = projectId,
            ResolveOption = resolveOption,
            ChangedFiles = conflictedFiles,
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
    }

    public static SyncMessage CreateStatusUpdate(string projectId, ConnectionStatus status)
    {
        // The only factory that sets Status. Every other factory leaves it at the enum's zero
        // value.
        return new SyncMessage
        {
            Type = SyncMessageType.STATUS_UPDATE,
            ProjectId = projectId,
            Status = status,
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
    }

    /// <summary>
    /// Carries only Type, ProjectId and Timestamp. CreateDisconnect has the same shape with a
    /// different Type.
    /// </summary>
    public static SyncMessage CreateHeartbeat(string projectId)
    {
        return new SyncMessage
        {
            Type = SyncMessageType.HEARTBEAT,
            ProjectId = projectId,
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
    }

    public static SyncMessage CreateDisconnect(string projectId)
    {
        return new SyncMessage
        {
            Type = SyncMessageType.DISCONNECT,
            ProjectId = projectId,
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
    }

    public static SyncMessage CreateExportRequest(string projectId, string moduleName, VbaModuleType? moduleType, string filePath)
    {
        // Sender is VSCode, while the matching CreateExportResponse is marked VBE. A null
        // moduleType is kept and serializes as null.
        return new SyncMessage
        {
            Type = SyncMessageType.EXPORT_REQUEST,
            ProjectId = projectId,
            Sender = SyncSender.VSCode,
            ModuleName = moduleName,
            ModuleType = moduleType,
            FilePath = filePath,
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
    }

    public static SyncMessage CreateExportResponse(string projectId, bool success, string msg)
    {
        return new SyncMessage
        {
            Type = SyncMessageType.EXPORT_RESPONSE,
            ProjectId = projectId,
            Sender = SyncSender.VBE,
            Success = success,
            Message = msg,
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
    }
    /// <summary>
    /// Carries no payload. CreateExportEnd has the same shape and differs only in Type.
    /// </summary>
    public static SyncMessage CreateExportStart(string projectId)
    {
        return new SyncMessage
        {
            Type = SyncMessageType.EXPORT_START,
            ProjectId = projectId,
            Sender = SyncSender.VBE,
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
    }

    public static SyncMessage CreateExportEnd(string projectId)
    {
        return new SyncMessage
        {
            Type = SyncMessageType.EXPORT_END,
            ProjectId = projectId,
            Sender = SyncSender.VBE,
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
    }

    public static SyncMessage CreateFileOperationResponse(string projectId, bool success, string message,
        FileOperationType? operationType, string opId)
    {
        // Copies the caller's opId into OpId and leaves OpSeq null. A null operationType is kept
        // as null.
        return new SyncMessage
        {
            Type = SyncMessageType.FILE_OPERATION_RESPONSE,
            ProjectId = projectId,
            Sender = SyncSender.VBE,
            Success = success,
            Message = message,
            OperationType = operationType,
            OpId = opId,
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
    }
    /// <summary>
    /// Same shape as the export start and end messages, differing only in Type.
    /// </summary>
    public static SyncMessage CreateSyncStart(string projectId)
    {
        return new SyncMessage
        {
            Type = SyncMessageType.SYNC_START,
            ProjectId = projectId,
            Sender = SyncSender.VBE,
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
    }

    public static SyncMessage CreateSyncEnd(string projectId)
    {
        return new SyncMessage
        {
            Type = SyncMessageType.SYNC_END,
            ProjectId = projectId,
            Sender = SyncSender.VBE,
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
    }

    /// <summary>
    /// 创建模块选择通知消息
    /// </summary>
    public static SyncMessage CreateModuleSelect(
        string projectId,
        string moduleName,
        VbaModuleType? moduleType = null,
        string filePath = null,
        int? lineNumber = null,
        int? columnNumber = null,
        int? topLineNumber = null)
    {
        // Every position argument is optional and stays null when omitted, so a selection can be
        // reported with just a module name. ModuleType and the line and column fields stay null
        // rather than zero.
        return new SyncMessage
        {
            Type = SyncMessageType.MODULE_SELECT,
            ProjectId = projectId,
            Sender = SyncSender.VBE,
            ModuleName = moduleName,
            ModuleType = moduleType,
            FilePath = filePath,
            LineNumber = lineNumber,
            ColumnNumber = columnNumber,
            TopLineNumber = topLineNumber,
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
    }
    public static SyncMessage CreateModuleRequest(string projectId)
    {
        return new SyncMessage
        {
            Type = SyncMessageType.MODULE_REQUEST,
            ProjectId = projectId,
            Sender = SyncSender.VBE,
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
    }
    public static SyncMessage CreateRunMacro(string projectId, string macroName)
    {
        // The macro name travels in ModuleName because SyncMessage has no separate macro-name
        // field. MacroArgs is not set here.
        return new SyncMessage
        {
            Type = SyncMessageType.RUN_MACRO,
            ProjectId = projectId,
            Sender = SyncSender.VSCode,
            ModuleName = macroName,
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
    }

    /// <summary>
    /// 创建执行宏的响应消息
    /// </summary>
    public static SyncMessage CreateRunMacroResponse(
        string projectId,
        bool success,
        string message,
        List<AlertInfo> dialogInfo)
    {
        // dialogInfo is stored as given, so a null list serializes as null rather than an empty
        // array.
        return new SyncMessage
        {
            Type = SyncMessageType.RUN_MACRO_RESPONSE,
            ProjectId = projectId,
            Sender = SyncSender.VBE,
            Success = success,
            Message = message,
            DialogInfo = dialogInfo,
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
    }
    /// <summary>
    /// 创建获取选区提示词请求消息
    /// </summary>
    public static SyncMessage CreateSelectionPrompt(string projectId)
    {
        // Sender is VSCode. The reply built by CreateSelectionPromptResponse is marked VBE and
        // carries the ranges in SelectionRanges.
        return new SyncMessage
        {
            Type = SyncMessageType.GET_SELECTION_PROMPT,
            ProjectId = projectId,
            Sender = SyncSender.VSCode,
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
    }

    /// <summary>
    /// 创建选区提示词响应消息
    /// </summary>
    public static SyncMessage CreateSelectionPromptResponse(
        string projectId,
        bool success,
        string message,
        List<CellReference> selectionRanges)
    {
        return new SyncMessage
        {
            Type = SyncMessageType.SELECTION_PROMPT_RESPONSE,
            ProjectId = projectId,
            Sender = SyncSender.VBE,
            Success = success,
            Message = message,
            SelectionRanges = selectionRanges,
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
    }


    /// <summary>
    /// 创建检查模块是否存在的响应消息
    /// </summary>
    public static SyncMessage CreateCheckModuleExistsResponse(
        string projectId,
        string moduleName,
        bool exists,
        string message)
    {
        // The existence result is carried in Success. A false Success here only means exists was
        // false, and no separate field tells absence apart from a failed check.
        return new SyncMessage
        {
            Type = SyncMessageType.CHECK_MODULE_EXISTS_RESPONSE,
            ProjectId = projectId,
            Sender = SyncSender.VBE,
            ModuleName = moduleName,
            Success = exists,
            Message = message,
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
    }

    /// <summary>
    /// 创建获取模块内容的响应消息
    /// </summary>
    public static SyncMessage CreateGetModuleContentResponse(
        string projectId,
        string moduleName,
        string content,
        bool success,
        string message)
    {
        // content is stored regardless of success, so a failed response can still carry whatever
        // text was passed.
        return new SyncMessage
        {
            Type = SyncMessageType.GET_MODULE_CONTENT_RESPONSE,
            ProjectId = projectId,
            Sender = SyncSender.VBE,
            ModuleName = moduleName,
            Content = content,
            Success = success,
            Message = message,
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
    }

    /// <summary>
    /// 创建重新连接请求消息
    /// </summary>
    public static SyncMessage CreateReconnectRequest(string projectId)
    {
        return new SyncMessage
        {
            Type = SyncMessageType.RECONNECT_REQUEST,
            ProjectId = projectId,
            Sender = SyncSender.VBE,
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
    }

    /// <summary>
    /// 创建开始AI编程消息
    /// </summary>
    public static SyncMessage CreateStartAiProgramming(string projectId, string projectName)
    {
        // projectName is stored in WorkspacePath because the message has no project-name field.
        return new SyncMessage
        {
            Type = SyncMessageType.START_AI_PROGRAMMING,
            ProjectId = projectId,
            Sender = SyncSender.VBE,
            WorkspacePath = projectName,
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
    }

    /// <summary>
    /// 创建开始AI编程响应消息
    /// </summary>
    public static SyncMessage CreateStartAiProgrammingResponse(string projectId, bool success, string message)
    {
        // Sender is VSCode here, the opposite of CreateStartAiProgramming, which is marked VBE.
        return new SyncMessage
        {
            Type = SyncMessageType.START_AI_PROGRAMMING_RESPONSE,
            ProjectId = projectId,
            Sender = SyncSender.VSCode,
            Success = success,
            Message = message,
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
    }
}
