using System.Formats.Tar;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using BRIRARO.Connector.Application.Runtime;
using BRIRARO.Connector.Application.Setup;
using LLMProxy2.Models;
using LLMProxy2.Services;

namespace Tests.Application;

/// <summary>Tests that share the compute module's fixed port or the process environment never run side by side.</summary>
[CollectionDefinition("Serial", DisableParallelization = true)]
public class ModuleCollection;

[Collection("Serial")]
public class SetupTests
{
    [Fact]
    public async Task ModelIsSetUpAndTheModuleServesIt()
    {
        await using var fleet = new FleetHost();
        using var dir = new TempDir();
        using var http = new HttpClient();
        // Single() throws unless the fleet's catalogue lists exactly one model.
        var setup = new SetupService(http, dir.Path, new Uri(fleet.Base, "api/catalog"));
        var model = (await setup.LoadCatalogAsync(CancellationToken.None)).Manifest.Models.Single();
        var folder = dir.Combine("BRIRARO", "models");
        Assert.True(SetupRequirements.FreeDiskBytes(folder) > model.SizeBytes);
        // Drives() must include the root filesystem with room for the model and a total no smaller
        // than its free space.
        Assert.Contains(SetupService.Drives(), d => d.Root == "/" && d.Free > model.SizeBytes && d.Total >= d.Free);

        var phases = new List<ProvisionPhase>();
        var result = await setup.InstallAsync(model, folder, new Progress<ProvisionProgress>(p => phases.Add(p.Phase)), null, CancellationToken.None);
        Assert.Equal(ProvisionOutcome.Installed, result.Outcome);
        Assert.True(SetupService.IsInstalled(model, folder));
        var chosen = new SetupPreferences(model.Id, folder, SetupService.ModelFile(model, folder));
        setup.SavePreferences(chosen);
        // A new SetupService over the same directory, built without a catalogue URL, reads back
        // the saved preferences unchanged.
        Assert.Equal(chosen, new SetupService(http, dir.Path).LoadPreferences());
        // Installing an already installed model reports Skipped instead of downloading it again.
        Assert.Equal(ProvisionOutcome.Skipped, (await setup.InstallAsync(model, folder, null, null, CancellationToken.None)).Outcome);

        FleetHost.InstallModule(dir.Path);
        // The GPU list is injected, so DeviceName comes from this fake card and not from the test
        // machine.
        var runtime = new PortableRuntimeService(http, dir.Path, () => [new GpuInfo { Name = "Test GPU", VramTotalMb = 8192 }]);
        await runtime.StartAsync(SetupService.ModelFile(model, folder), model.Id, CancellationToken.None);
        Assert.Equal((true, true, model.Id), (runtime.Snapshot.Installed, runtime.Snapshot.Running, runtime.Snapshot.ModelId));
        Assert.Equal("Test GPU", runtime.DeviceName);
        var answer = await (await http.PostAsJsonAsync(new Uri(PortableRuntimeService.Endpoint, "v1/chat/completions"),
            new { messages = new[] { new { role = "user", content = "eins zwei drei" } }, max_tokens = 2 })).Content.ReadFromJsonAsync<JsonObject>();
        Assert.Equal("eins zwei", answer!["choices"]![0]!["message"]!["content"]!.GetValue<string>());

        await runtime.StopAsync(CancellationToken.None);
        Assert.False(runtime.Snapshot.Running);
        // Once StopAsync returns, nothing listens on the endpoint, so the health request fails
        // with HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => http.GetAsync(new Uri(PortableRuntimeService.Endpoint, "health")));
    }

    [Fact]
    public async Task InstallerTakesOnlyThePinnedArchive()
    {
        using var dir = new TempDir();
        // Builds a gzip-compressed tar in memory holding one file at build/bin/llama-server;
        // leaveOpen keeps the MemoryStream usable for ToArray after the gzip writer is disposed.
        var archive = new MemoryStream();
        using (var gzip = new GZipStream(archive, CompressionLevel.Fastest, leaveOpen: true))
        using (var tar = new TarWriter(gzip))
            tar.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, "build/bin/llama-server") { DataStream = new MemoryStream("#!/bin/sh\n"u8.ToArray()) });
        var bytes = archive.ToArray();
        var server = new FileServer();
        using var http = new HttpClient(server);
        // The package pins this archive's length and SHA-256, and FileServer serves the bytes
        // under the package's download URL.
        var pinned = new PortableRuntimePackage("linux-x64-vulkan", "llama-test-bin.tar.gz", bytes.Length, FileServer.Sha256(bytes));
        server.Files[pinned.Download.AbsoluteUri] = bytes;

        // The same package with a wrong hash must throw InvalidDataException and must leave no
        // server binary that FindServer could find.
        var tampered = pinned with { Sha256 = FileServer.Sha256([1, 2, 3]) };
        await Assert.ThrowsAsync<InvalidDataException>(() => PortableRuntimeInstaller.InstallAsync(http, dir.Path, null, CancellationToken.None, tampered));
        Assert.Null(PortableRuntimeInstaller.FindServer(dir.Path));

        var installed = await PortableRuntimeInstaller.InstallAsync(http, dir.Path, null, CancellationToken.None, pinned);
        // The binary ends up under modules/llama-b12359 and keeps the inner path it had in the
        // archive.
        Assert.Equal(dir.Combine("modules", "llama-b12359", "build", "bin", "llama-server"), installed);
        Assert.Equal(dir.Combine("a", "b.gguf"), PortableRuntimeInstaller.Within(dir.Path, "a/b.gguf"));
        // A path that climbs out with ../ is not followed: ../../etc/passwd lands at passwd
        // directly inside the data directory.
        Assert.Equal(dir.Combine("passwd"), PortableRuntimeInstaller.Within(dir.Path, "../../etc/passwd"));
    }

    [Fact]
    public void SettingsAndMachineReadings()
    {
        using var dir = new TempDir();
        // Without operation.json the idle time defaults to 10 minutes.
        Assert.Equal(10, OperationSettings.LoadIdleMinutes(dir.Path));
        OperationSettings.SaveIdleMinutes(dir.Path, 30);
        Assert.Equal(30, OperationSettings.LoadIdleMinutes(dir.Path));
        // Saving 7 is rejected, and a hand-written file holding 7 is ignored on load, which falls
        // back to 10.
        Assert.Throws<ArgumentOutOfRangeException>(() => OperationSettings.SaveIdleMinutes(dir.Path, 7));
        File.WriteAllText(dir.Combine("operation.json"), "{\"idleMinutes\":7}");
        Assert.Equal(10, OperationSettings.LoadIdleMinutes(dir.Path));

        Assert.True(SystemMemory.AvailablePhysicalBytes() > 0);
        Assert.True(SystemMemory.FreeMemoryBytes() >= SystemMemory.AvailablePhysicalBytes());
        // A path on procfs is not backed by a disk, so the media kind is Unknown.
        Assert.Equal(StorageMedia.Unknown, StorageKind.Detect("/proc/self"));
        Assert.Contains(StorageKind.Detect(dir.Path), new[] { StorageMedia.Solid, StorageMedia.Spinning });
        // FormatBytes uses decimal gigabytes with one decimal place: 22,600,000,000 bytes is 22.6
        // GB.
        Assert.Equal("22.6 GB", SetupRequirements.FormatBytes(22_600_000_000));

        var model = new ManifestModel { SizeBytes = 20_000_000_000 };
        var small = new HostTelemetry { MemoryAvailable = true, RamTotalMb = 16_384, Gpus = [new GpuInfo { VramTotalMb = 4096 }] };
        Assert.StartsWith("Knapp:", SetupRequirements.Eligibility(model, small));
        var large = new HostTelemetry { MemoryAvailable = true, RamTotalMb = 65_536, Gpus = [new GpuInfo { VramTotalMb = 12_288 }] };
        // The VRAM and RAM figures are given in MiB and shown in decimal GB: 12,288 × 1,048,576
        // bytes ≈ 12.9 GB and 65,536 MiB ≈ 68.7 GB; the 4096 MiB card gave the Knapp verdict
        // above.
        Assert.Equal("Passt: 12.9 GB Grafikspeicher und 68.7 GB Arbeitsspeicher reichen für dieses Modell.", SetupRequirements.Eligibility(model, large));
    }
}
