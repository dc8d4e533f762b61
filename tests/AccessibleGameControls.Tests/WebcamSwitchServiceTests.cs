/*
 * Runs WebcamSwitchService with no camera. Start must report a status that does not contain
 * "active". The capture loop must then stop on its own, checked every 100 ms for up to 120
 * seconds. Later SetZones and Stop calls must leave the service stopped.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using AccessibleGameControls.Services;
using Xunit;

namespace AccessibleGameControls.Tests;

public class WebcamSwitchServiceTests : AppDataTest
{
    [Fact]
    public async Task Without_a_camera_Start_reports_its_status_and_the_service_ends_stopped()
    {
        using var service = new WebcamSwitchService { CameraIndex = 0 };
        service.SetZones(new[] { new WebcamZoneConfig(), new WebcamZoneConfig { Name = "Zone 2", X = 0.9, W = 0.5 } });
        var status = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // TrySetResult keeps only the first status; later ones are ignored.
        service.StatusChanged += s => status.TrySetResult(s);

        service.Start();
        var first = await status.Task.WaitAsync(TimeSpan.FromMinutes(2));
        Assert.False(string.IsNullOrWhiteSpace(first));
        Assert.DoesNotContain("active", first);

        // The capture loop clears IsRunning on its way out.
        for (int i = 0; i < 1200 && service.IsRunning; i++) await Task.Delay(100);
        Assert.False(service.IsRunning);

        // Stopping again and changing the zones leave it stopped.
        service.SetZones(Array.Empty<WebcamZoneConfig>());
        service.Stop();
        Assert.False(service.IsRunning);
    }
}
