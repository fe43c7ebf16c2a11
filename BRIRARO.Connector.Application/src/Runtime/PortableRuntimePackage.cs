using System;
using System.Runtime.InteropServices;
namespace BRIRARO.Connector.Application.Runtime;

/// <summary>
/// Unveränderlicher Auslieferungsstand des portablen Rechenmoduls.
/// </summary>
/// <param name="Rid">RID dieses Auslieferungsstandes.</param>
/// <param name="FileName">Vom llama.cpp-Projekt ausgelieferte Archivdatei.</param>
/// <param name="SizeBytes">Erwartete Archivgröße in Byte.</param>
/// <param name="Sha256">Erwartete SHA-256-Prüfsumme im Hex-Format.</param>
public sealed record PortableRuntimePackage(string Rid, string FileName, long SizeBytes, string Sha256)
{
    /// <summary>llama.cpp-Build, aus dem die Archive stammen.</summary>
    public const string Version = "b12359";

    /// <summary>Download-Adresse des Archivs im llama.cpp-Release.</summary>
    public Uri Download => new(
        $"https://github.com/ggml-org/llama.cpp/releases/download/{Version}/{FileName}");

    /// <summary>Passender Auslieferungsstand für das laufende Betriebssystem und die Prozessorarchitektur.</summary>
    public static PortableRuntimePackage Current =>
        For(OperatingSystem.IsWindows() ? "win" : OperatingSystem.IsMacOS() ? "osx"
            : OperatingSystem.IsLinux() ? "linux" : "unsupported",
            RuntimeInformation.OSArchitecture);

    /// <summary>Liefert den Auslieferungsstand für Betriebssystem und Architektur; andere Kombinationen werden abgelehnt.</summary>
    public static PortableRuntimePackage For(string os, Architecture architecture) => (os, architecture) switch
    {
        ("win", Architecture.X64) => new(
            "win-x64-vulkan",
            "llama-b12359-bin-win-vulkan-x64.zip",
            38_090_643,
            "e8d18c6e4210cca87e7307c2ea78363ac8d158e4e1397358ec96ab70b53a0d5e"),
        ("linux", Architecture.X64) => new(
            "linux-x64-vulkan",
            "llama-b12359-bin-ubuntu-vulkan-x64.tar.gz",
            36_153_377,
            "19b60f00395a3f4954e46a5037695bc1d843404fc9d3124f82a612ecd8fbe9f0"),
        ("win", Architecture.Arm64) => new(
            "win-arm64-vulkan",
            "llama-b12359-bin-win-vulkan-arm64.zip",
            26_027_698,
            "62cd50089cffdd825524a91c5a8819041eb75d8e2beacd6eca68194dba50574f"),
        ("linux", Architecture.Arm64) => new(
            "linux-arm64-vulkan",
            "llama-b12359-bin-ubuntu-vulkan-arm64.tar.gz",
            29_435_221,
            "3f8ae812a58ac92e5a596ca9fbc988f52854d147c5a7fe1264dddc90c1d085b4"),
        ("osx", Architecture.Arm64) => new(
            "osx-arm64-metal",
            "llama-b12359-bin-macos-arm64.tar.gz",
            16_907_811,
            "82b00abc740160e1b9980e6cc79c117345fa34af058c80e6c0a69aa8ddccde75"),
        ("osx", Architecture.X64) => new(
            "osx-x64-metal",
            "llama-b12359-bin-macos-x64.tar.gz",
            12_661_621,
            "25320d529077ef5a3d16e7b5da26438f221d88c8c0930a32b0c79457f5eede56"),
        _ => throw new PlatformNotSupportedException(
            "Für dieses Betriebssystem und diese Prozessorarchitektur ist noch kein BRIRARO-Rechenmodul freigegeben.")
    };
}

/// <summary>Snapshot des lokalen Rechenmoduls zum Zeitpunkt der Abfrage.</summary>
public sealed record PortableRuntimeSnapshot(
    bool Installed, bool Running, string? ModelId, string Detail, int? ProcessId = null);

/// <summary>Ein Hardware-Gerät des Rechenmoduls.</summary>
public sealed record PortableRuntimeDevice(string Id, string Name, long MemoryMb, long? FreeMb = null);
