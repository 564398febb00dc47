using System;

namespace soldador
{
    public partial class McpServer
    {
        private sealed partial class VbaRunContext
        {
            public void Run()
            {
                this.Error = new NotImplementedException("pending: MCP server");
            }
        }
    }
}
