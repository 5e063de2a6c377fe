/*
 * Unit tests for two parts of phone traffic: PhoneToolContext.Bind, which turns an optional
 * context name into a thread ID, and Payloads. Payloads splits large messages into transport.chunk
 * parts and joins them again per peer, refusing malformed or excess chunks.
 */
using System.Text.Json;
using Talritor.Bridge;

namespace Agent.Tests;

public class PhoneRulesTests
{
    static JsonElement Parse(string text) => JsonDocument.Parse(text).RootElement;

    [Fact]
    public void BindFindsTheThreadOfTheContextOrRefusesAStaleOne()
    {
        var contexts = new Dictionary<string, string> { ["known"] = "thread-1", ["blank"] = " " };
        // Without a context key the whole object is taken as the arguments and no thread is bound.
        var plain = PhoneToolContext.Bind(Parse("""{"operation":"list"}"""), contexts);
        Assert.Equal("list", plain.Arguments.GetProperty("operation").GetString());
        Assert.Equal("", plain.ThreadId);
        // An empty string, a number or null as the context also leave the thread empty instead of
        // failing.
        foreach (var context in new[] { "\"\"", "5", "null" })
            Assert.Equal("", PhoneToolContext.Bind(Parse($"{{\"context\":{context},\"arguments\":{{\"operation\":\"read\"}}}}"), contexts).ThreadId);
        var bound = PhoneToolContext.Bind(Parse("""{"context":"known","arguments":{"operation":"read"}}"""), contexts);
        Assert.Equal(("thread-1", "read"), (bound.ThreadId, bound.Arguments.GetProperty("operation").GetString()));
        // A name missing from the table, or one mapped to a blank thread, is refused as stale.
        foreach (var context in new[] { "unknown", "blank" })
            Assert.Throws<InvalidOperationException>(() => PhoneToolContext.Bind(Parse($"{{\"context\":\"{context}\",\"arguments\":{{}}}}"), contexts));
    }

    [Fact]
    public void LargePayloadsTravelIn64KiBChunksJoinedInAnyOrder()
    {
        var small = new string('a', 128 * 1024);
        Assert.Equal([small], Payloads.Split(small));
        // 100,000 two-byte UTF-8 characters make 200,000 bytes, which take four 64 KiB chunks,
        // while the 131,072 one-byte characters above still go whole.
        var large = new string('é', 100_000);
        var chunks = Payloads.Split(large).ToArray();
        Assert.Equal(4, chunks.Length);
        var payloads = new Payloads();
        // A message that is not a chunk passes straight through.
        Assert.Equal("""{"type":"tool.result"}""", payloads.Accept("phone", """{"type":"tool.result"}"""));
        foreach (var chunk in chunks.Skip(1).Reverse()) Assert.Null(payloads.Accept("phone", chunk));
        // Chunks are kept per peer, so the first chunk arriving from another peer completes
        // nothing.
        Assert.Null(payloads.Accept("other", chunks[0]));
        Assert.Equal(large, payloads.Accept("phone", chunks[0]));
        // ToArray enumerates the split, so its refusal of an oversize payload is raised inside the
        // assertion.
        Assert.Throws<InvalidOperationException>(() => Payloads.Split(new string('a', Payloads.Maximum + 1)).ToArray());
    }

    [Fact]
    public void ChunksBreakingTheRulesAreRefused()
    {
        var chunks = Payloads.Split(new string('a', 200_000)).ToArray();
        var payloads = new Payloads();
        Assert.Null(payloads.Accept("phone", chunks[0]));
        // A repeated part discards the transfer, so the rest no longer completes it.
        Assert.Throws<InvalidOperationException>(() => payloads.Accept("phone", chunks[0]));
        foreach (var chunk in chunks.Skip(1)) Assert.Null(payloads.Accept("phone", chunk));
        string Chunk(string id, int index, int count) => JsonSerializer.Serialize(new { type = "transport.chunk", transferId = id, index, count, data = "" });
        // Refused headers: an ID of the wrong form, an index not below the count, and a count of
        // 257.
        Assert.Throws<InvalidOperationException>(() => payloads.Accept("phone", Chunk("short", 0, 2)));
        Assert.Throws<InvalidOperationException>(() => payloads.Accept("phone", Chunk(Crypto.Id(), 2, 2)));
        Assert.Throws<InvalidOperationException>(() => payloads.Accept("phone", Chunk(Crypto.Id(), 0, 257)));
        var first = Crypto.Id();
        Assert.Null(payloads.Accept("phone", Chunk(first, 0, 3)));
        // A chunk reusing an open transfer's ID with a different count is refused.
        Assert.Throws<InvalidOperationException>(() => payloads.Accept("phone", Chunk(first, 1, 2)));
        // Seven more open transfers beside first fill this peer's allowance, so one further new
        // transfer is refused.
        for (var i = 0; i < 7; i++) payloads.Accept("phone", Chunk(Crypto.Id(), 0, 2));
        Assert.Throws<InvalidOperationException>(() => payloads.Accept("phone", Chunk(Crypto.Id(), 0, 2)));
    }
}
