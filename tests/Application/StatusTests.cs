/*
 * Unit checks for three pure mappings. ConnectorStatusPresenter turns the signed-in flag, gate
 * decision, job count, error and progress into an icon state and German texts. WindowSizing fits a
 * compact window into a working area. PortableRuntimePackage picks a llama-server build for an OS
 * and CPU architecture.
 */
using System.Runtime.InteropServices;
using BRIRARO.Connector.Application.Runtime;
using BRIRARO.Connector.Application.Status;
using LLMProxy2.Models;

namespace Tests.Application;

public class StatusTests
{
    /// <summary>
    /// A shared ready-and-idle decision; tests build their variants from it with `with`.
    /// </summary>
    private static readonly GateDecision Ready = new(true, GateState.ReadyIdle, true, PauseReason.None);

    [Fact]
    public void PresenterNamesEachStateInPlainWords()
    {
        var ready = ConnectorStatusPresenter.Present(new(true, Ready));
        Assert.Equal(("ready", "Bereit"), (ready.IconState, ready.Title));

        var paused = ConnectorStatusPresenter.Present(new(true, new(false, GateState.PausedUserActive, true, PauseReason.UserActive)));
        Assert.Equal("paused", paused.IconState);
        Assert.StartsWith("Du benutzt deinen Rechner", paused.Detail);

        var working = ConnectorStatusPresenter.Present(new(true, Ready with { State = GateState.AcceptingJob }, ActiveJobs: 2));
        Assert.Equal("working", working.IconState);
        Assert.StartsWith("2 Auftrag", working.Detail);

        // A blank error still explains itself, and running jobs stay visible beside an error.
        var blank = ConnectorStatusPresenter.Present(new(true, new(false, GateState.Problem, true, PauseReason.ModelUnavailable), Error: " "));
        Assert.Equal("Das Modell ist noch nicht betriebsbereit.", blank.Detail);
        var failing = ConnectorStatusPresenter.Present(new(true, Ready, ActiveJobs: 1, Error: "Relay nicht erreichbar."));
        Assert.Equal("error", failing.IconState);
        Assert.Contains("1 Auftrag/Aufträge sind noch aktiv", failing.Detail);

        var signedOut = ConnectorStatusPresenter.Present(new(false, Ready, Progress: 7));
        // Signed-out wins over a ready decision, and a progress of 7 comes out as 1.0.
        Assert.Equal(("signedout", 1.0), (signedOut.IconState, signedOut.Progress));
    }

    [Fact]
    public void WindowFitsTheWorkingArea()
    {
        // A 1920x1080 area at scale 1.5 yields 780, 500, 720, 460; at 1280x800 and scale 2 all
        // four values drop to 616 and 348, and a scale of 0 is rejected.
        Assert.Equal(new CompactWindowSize(780, 500, 720, 460), WindowSizing.ForWorkingArea(1920, 1080, 1.5));
        Assert.Equal(new CompactWindowSize(616, 348, 616, 348), WindowSizing.ForWorkingArea(1280, 800, 2));
        Assert.Throws<ArgumentOutOfRangeException>(() => WindowSizing.ForWorkingArea(1920, 1080, 0));
    }

    [Fact]
    public void RuntimePackageMatchesPlatform()
    {
        var linux = PortableRuntimePackage.For("linux", Architecture.X64);
        Assert.Equal("linux-x64-vulkan", linux.Rid);
        Assert.EndsWith("/b12359/llama-b12359-bin-ubuntu-vulkan-x64.tar.gz", linux.Download.AbsoluteUri);
        Assert.Equal("osx-arm64-metal", PortableRuntimePackage.For("osx", Architecture.Arm64).Rid);
        // 32-bit x86 has no package, so the lookup throws.
        Assert.Throws<PlatformNotSupportedException>(() => PortableRuntimePackage.For("linux", Architecture.X86));
    }
}
