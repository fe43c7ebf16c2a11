using BRIRARO.Connector;
using BRIRARO.Connector.Application.Runtime;

namespace Tests.Connector;

[Collection("Serial")]
public class StatusCommandTests
{
    /// <summary>
    /// Console.Out is restored in finally, so a failing assertion does not leave later tests
    /// writing into this buffer.
    /// </summary>
    private static string Run(string dataDir)
    {
        var output = new StringWriter();
        var before = Console.Out;
        Console.SetOut(output);
        try { Assert.Equal(0, StatusCommand.Run(dataDir)); }
        finally { Console.SetOut(before); }
        return output.ToString();
    }

    [Fact]
    public async Task StatusPrintsTheReportAndAsksTheModule()
    {
        using var dir = new TempDir();
        var missing = Run(dir.Path);
        Assert.Contains("Kein Statusbericht in " + dir.Path, missing);
        // Even with no module running the command returns 0 and prints that the fixed address does
        // not answer.
        Assert.Contains("Rechenmodul http://127.0.0.1:12349 antwortet nicht.", missing);

        File.WriteAllText(dir.Combine("status.txt"), "BRIRARO Connector Statusbericht\nStatus: Bereit\n");
        FleetHost.InstallModule(dir.Path);
        var model = dir.Combine("m.gguf");
        File.WriteAllBytes(model, "GGUF"u8.ToArray());
        using var http = new HttpClient();
        var runtime = new PortableRuntimeService(http, dir.Path, () => []);
        await runtime.StartAsync(model, "m", CancellationToken.None);
        try
        {
            var report = Run(dir.Path);
            Assert.Contains("Status: Bereit", report);
            Assert.Contains("Connector läuft.", report);
            Assert.Contains("/health antwortet: {\"status\":\"ok\"}", report);
        }
        finally { await runtime.StopAsync(CancellationToken.None); }
    }
}
