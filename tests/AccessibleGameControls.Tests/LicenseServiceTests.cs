/*
 * Runs LicenseService against local addresses given through AGC_LICENSE_SERVER. Each failure case
 * must return its own code, and a refused activation must store no key or modules. AppDataTest
 * gives each test an empty settings folder.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using AccessibleGameControls.Services;
using AccessibleGameControls.Stubs;
using Xunit;

namespace AccessibleGameControls.Tests;

public class LicenseServiceTests : AppDataTest
{
    /// <summary>
    /// Port 0 lets the OS pick a free loopback port. The listener stops at once, so nothing answers
    /// there unless a server is started on it.
    /// </summary>
    private static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    [Fact]
    public async Task Activation_against_the_stand_in_is_refused_and_nothing_is_stored()
    {
        using var server = new StandInLicenseServer(FreePort());
        Environment.SetEnvironmentVariable("AGC_LICENSE_SERVER", $"http://127.0.0.1:{server.Port}/");

        var (ok, code, message) = await LicenseService.ActivateAsync("ABCD-1234-EFGH-5678");
        Assert.False(ok);
        Assert.Equal("license_not_found", code);
        Assert.False(string.IsNullOrWhiteSpace(message));
        Assert.Equal((false, (string?)null), LicenseService.GetLocalStatus());
        Assert.Empty(LicenseService.GetLocalModules());
    }

    [Fact]
    public async Task An_empty_key_an_unreachable_server_and_no_stored_key_each_have_their_code()
    {
        Environment.SetEnvironmentVariable("AGC_LICENSE_SERVER", $"http://127.0.0.1:{FreePort()}");

        // A blank key is rejected before any request is made.
        Assert.Equal("INVALID_KEY", (await LicenseService.ActivateAsync("  ")).code);
        // Nothing listens on this port, so a non-empty key reaches the network step and fails
        // there.
        Assert.Equal("NETWORK_ERROR", (await LicenseService.ActivateAsync("ABCD-1234")).code);
        Assert.Equal("NO_KEY", (await LicenseService.ValidateAsync()).status);
        Assert.False(LicenseService.GetLocalStatus().isActivated);
    }
}
