/*
 * Checks three parts of ChatComms. A JSON text survives a round trip through CompressAndEncode and
 * DecodeAndDecompress unchanged. IsValidJson rejects cut-off JSON and also a well-formed object
 * whose id is a string. AddResponder and RemoveResponder add and remove entries in the private
 * rspResponders map, which is read through reflection.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;
using TallaVex;
using Xunit;

[Collection("Plug-in")]
public class ChatCommsTests
{
    [Fact]
    public void ChatComms_EncodesChecksJsonAndKeepsResponders()
    {
        string json = "{\"cmd\":\"response\",\"id\":7,\"status\":\"STATUS_SUCCESS\",\"extra\":{\"a\":1}}";
        string packed = ChatComms.CompressAndEncode(json);
        Assert.NotEqual(json, packed);
        Assert.Equal(json, ChatComms.DecodeAndDecompress(packed));

        Assert.True(ChatComms.IsValidJson(json));
        Assert.False(ChatComms.IsValidJson("{\"id\":"));
        Assert.False(ChatComms.IsValidJson("{\"id\":\"seven\"}"));

        var responders = (ConcurrentDictionary<int, Action<CrowdResponse.Status>>)typeof(ChatComms)
            .GetField("rspResponders", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        // Starting at RETRY means SUCCESS can only come from calling the stored responder.
        CrowdResponse.Status seen = CrowdResponse.Status.STATUS_RETRY;
        ChatComms.AddResponder(7, s => seen = s);
        responders[7](CrowdResponse.Status.STATUS_SUCCESS);
        Assert.Equal(CrowdResponse.Status.STATUS_SUCCESS, seen);
        ChatComms.RemoveResponder(7);
        Assert.False(responders.ContainsKey(7));
    }
}
