/*
 * Gives each test a freshly connected Harness through xunit's async lifetime and sends
 * SCRIPT_UPDATE and READ_SCRIPT operations, checking the edit rules on real files. The Update
 * helper sends one SCRIPT_UPDATE with a unique id and returns the success flag together with the
 * decoded payload. Together the tests cover match counting, line-ending keeping, batch checks that
 * must leave every file unchanged, and READ_SCRIPT line ranges.
 */
using System.Text.Json.Nodes;

namespace DalteDex.Bridge.Tests;

public class ScriptEditRuleTests : IAsyncLifetime
{
    /// <summary>
    /// Set in InitializeAsync before each test, so it is never null while a test runs.
    /// </summary>
    Harness h = null!;
    public async Task InitializeAsync() => h = await Harness.Connected();
    public Task DisposeAsync() { h.Dispose(); return Task.CompletedTask; }

    async Task<(bool Ok, JsonNode Payload)> Update(string parameters)
    {
        // A new "N" Guid gives each call its own 32-hex-digit operation id.
        await h.Relay.Send(Harness.Op(Guid.NewGuid().ToString("N"), "SCRIPT_UPDATE", parameters));
        var r = await h.Relay.Result();
        return (r["metadata"]!["success"]!.GetValue<bool>(), Harness.Payload(r));
    }

    [Fact]
    public async Task MatchRules_NotFoundAmbiguousAndReplaceAll()
    {
        h.Write("Assets/E.cs", "a();\na();\nb();\n");
        // No match means failure with an error rather than an unchanged success.
        var (ok, p) = await Update("{\"scriptPath\":\"Assets/E.cs\",\"oldText\":\"c();\",\"newText\":\"d();\"}");
        Assert.False(ok);
        Assert.Contains("oldText not found", p["error"]!.GetValue<string>());

        (ok, p) = await Update("{\"scriptPath\":\"Assets/E.cs\",\"oldText\":\"a();\",\"newText\":\"d();\"}");
        Assert.False(ok);
        Assert.Contains("matches 2 times (lines 1, 2)", p["error"]!.GetValue<string>());
        Assert.Equal("a();\na();\nb();\n", h.Read("Assets/E.cs"));

        (ok, p) = await Update("{\"scriptPath\":\"Assets/E.cs\",\"oldText\":\"a();\",\"newText\":\"d();\",\"replaceAll\":true}");
        Assert.True(ok);
        Assert.Equal(2, p["replaced"]!.GetValue<int>());
        Assert.Equal("d();\nd();\nb();\n", h.Read("Assets/E.cs"));
    }

    [Fact]
    public async Task CrlfFileStaysCrlf()
    {
        h.Write("Assets/F.cs", "x\r\ny\r\n");
        // oldText and newText use "\n", yet they match the CRLF file, and the result is written
        // back with CRLF: "x\r\ny\r\n" becomes "x\r\nz\r\n".
        var (ok, _) = await Update("{\"scriptPath\":\"Assets/F.cs\",\"oldText\":\"x\\ny\",\"newText\":\"x\\nz\"}");
        Assert.True(ok);
        Assert.Equal("x\r\nz\r\n", h.Read("Assets/F.cs"));
    }

    [Fact]
    public async Task BatchRules_DuplicateFileTooManyFilesAndEscapingPathLeaveDiskUntouched()
    {
        h.Write("Assets/G.cs", "g");
        // scriptPath Assets/G.cs and fileName G.cs reach the same file, so the batch is rejected
        // as a duplicate.
        var (ok, p) = await Update("{\"files\":[{\"scriptPath\":\"Assets/G.cs\",\"oldText\":\"g\",\"newText\":\"h\"},{\"fileName\":\"G.cs\",\"oldText\":\"g\",\"newText\":\"i\"}]}");
        Assert.False(ok);
        Assert.Contains("duplicate file", p["error"]!.GetValue<string>());

        // 21 entries, G0 to G20, none of which exist; the reply is the 20-file limit error.
        var many = string.Join(",", Enumerable.Range(0, 21).Select(i => $"{{\"fileName\":\"G{i}.cs\",\"oldText\":\"g\",\"newText\":\"h\"}}"));
        (ok, p) = await Update($"{{\"files\":[{many}]}}");
        Assert.False(ok);
        Assert.Contains("limited to 20", p["error"]!.GetValue<string>());

        // The second entry points at an absolute path outside the project. The whole batch fails,
        // and even the valid first entry is not written.
        var outside = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".cs");
        File.WriteAllText(outside, "g");
        try
        {
            (ok, p) = await Update($"{{\"files\":[{{\"scriptPath\":\"Assets/G.cs\",\"oldText\":\"g\",\"newText\":\"h\"}},{{\"scriptPath\":\"{outside}\",\"oldText\":\"g\",\"newText\":\"h\"}}]}}");
            Assert.False(ok);
            Assert.Contains("escapes project root", p["error"]!.GetValue<string>());
            Assert.Equal(("g", "g"), (h.Read("Assets/G.cs"), File.ReadAllText(outside)));
        }
        finally { File.Delete(outside); }
    }

    /// <summary>
    /// The file holds l1 to l9. Range 3 to 5 is inclusive, limit caps the count of lines, and
    /// offset is added to startLine, so 5 + 2 gives l7.
    /// </summary>
    [Theory]
    [InlineData("\"startLine\":3,\"endLine\":5", "l3\nl4\nl5", 3)]
    [InlineData("\"startLine\":2,\"limit\":2", "l2\nl3", 2)]
    [InlineData("\"startLine\":5,\"offset\":2,\"limit\":1", "l7", 7)]
    public async Task ReadScriptRanges(string range, string expected, int firstNumber)
    {
        // Joined with "\n" and no final newline, the file has exactly 9 lines.
        h.Write("Assets/R.cs", string.Join("\n", Enumerable.Range(1, 9).Select(i => $"l{i}")));
        await h.Relay.Send(Harness.Op("rr", "READ_SCRIPT", $"{{\"scriptPath\":\"Assets/R.cs\",{range}}}"));
        var p = Harness.Payload(await h.Relay.Result());
        Assert.Equal(expected, p["content"]!.GetValue<string>());
        // numberedContent starts with the first line number padded to width 4 and ": ", for
        // example "   7: ".
        Assert.StartsWith(firstNumber.ToString().PadLeft(4) + ": ", p["numberedContent"]!.GetValue<string>());
        // lines gives the whole file's line count, not the count of lines returned.
        Assert.Equal(9, p["lines"]!.GetValue<int>());
    }
}
