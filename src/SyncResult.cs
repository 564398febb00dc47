using System.Collections.Generic;

namespace soldador
{
    /// <summary>
    /// Outcome of a sync request. Callers use the Set/Get pairs (SyncService, SyncServer, McpServer)
    /// or the properties (SyncServer2). The missing modules of SyncService are the skipped modules
    /// of SyncServer.
    /// </summary>
    internal sealed class SyncResult
    {
        public bool Success { get; set; }

        public string Message { get; set; }

        public List<string> SyncedModules { get; set; } = new List<string>();

        public List<string> SkippedModules { get; set; } = new List<string>();

        public List<string> Errors { get; set; }

        public List<string> Output { get; set; }

        public void SetSuccess(bool value) => this.Success = value;

        public bool IsSuccess() => this.Success;

        public void SetMessage(string value) => this.Message = value;

        public string GetMessage() => this.Message;

        public void SetSyncedModules(List<string> value) => this.SyncedModules = value;

        public void SetMissingModules(List<string> value) => this.SkippedModules = value;

        public List<string> GetMissingModules() => this.SkippedModules;

        public List<string> GetSyncedModules() => this.SyncedModules;
    }
}
