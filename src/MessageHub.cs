using System;
using System.Diagnostics;
using Newtonsoft.Json.Linq;

/// <summary>
/// The control channel of a running service: a pipe named "Program-hub-" followed by the process
/// id, framed like PipeServer's (a 4-byte little-endian length, then UTF-8 JSON). A command is a
/// JSON object whose type (the same key as the add-in's messages) is "shutdown", which stops the
/// service, or "attach", whose object goes to the attach handler (it carries the connection id).
/// </summary>
internal sealed class MessageHub
{
    private readonly PipeServer pipe = new PipeServer("Program-hub-" + Process.GetCurrentProcess().Id);
    private Action shutdownHandler;
    private Action<JObject> attachHandler;

    public MessageHub()
    {
        this.pipe.SubscribeMessageReceived(new Action<int, JObject>(this.OnCommand));
    }

    public void SetShutdownHandler(Action handler)
    {
        this.shutdownHandler = handler;
    }

    public void SetAttachHandler(Action<JObject> handler)
    {
        this.attachHandler = handler;
    }

    public void Start()
    {
        this.pipe.Start();
    }

    public void Stop()
    {
        this.pipe.Stop();
    }

    private void OnCommand(int clientId, JObject command)
    {
        var type = command.Value<string>(RuntimeProbe.GetString(720590447));
        if (type == "shutdown")
        {
            this.shutdownHandler?.Invoke();
        }
        else if (type == "attach")
        {
            this.attachHandler?.Invoke(command);
        }
        else
        {
            Logger.Warn(string.Format("control client {0} sent an unknown command: {1}", clientId, type));
        }
    }
}
