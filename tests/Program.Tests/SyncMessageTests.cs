using System.Collections.Generic;
using soldador;
using Xunit;

public class SyncMessageTests
{
    [Fact]
    public void RoundTripKeepsFieldsAndEnumNames()
    {
        var message = SyncMessage.CreateSyncRequest("p1", SyncSender.VBE, new List<string> { "A.bas" }, null);
        string json = message.Serialize();

        // Type and sender are written as enum names, not numbers.
        Assert.Contains("\"type\":\"SYNC_REQUEST\"", json);
        Assert.Contains("\"sender\":\"VBE\"", json);
        var back = SyncMessage.Deserialize(json);
        Assert.Equal(SyncMessageType.SYNC_REQUEST, back.Type);
        Assert.Equal("p1", back.ProjectId);
        Assert.Equal(new[] { "A.bas" }, back.ChangedFiles);
        // A null folder list comes back as an empty list.
        Assert.Empty(back.ChangedFolders);
        Assert.Equal(message.Timestamp, back.Timestamp);
    }

    [Fact]
    public void UnknownTypeOrBadJsonIsDroppedNotThrown()
    {
        // Unknown types, text that is not JSON, and a JSON null all give null instead of an
        // exception.
        Assert.Null(SyncMessage.Deserialize("{\"type\":\"NO_SUCH_TYPE\",\"projectId\":\"p1\"}"));
        Assert.Null(SyncMessage.Deserialize("not json"));
        Assert.Null(SyncMessage.Deserialize("null"));
    }
}
