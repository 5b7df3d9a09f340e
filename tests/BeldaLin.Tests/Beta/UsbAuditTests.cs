/*
 * Verifies that the USB topology auditor groups raw devices by parent hub and warns about the hub
 * carrying the receiver and webcam. The warning names both devices. A second test shows that a
 * failing query is logged as an error and yields an empty, conflict-free result instead of
 * throwing.
 */
using BeldaLin.Core.Abstractions;
using BeldaLin.Core.Beta;
using BeldaLin.Tests.Fakes;
using Xunit;

namespace BeldaLin.Tests.Beta;

public class UsbAuditTests
{
    private const string Hub1 = @"USB\ROOT_HUB30\1", Hub2 = @"USB\ROOT_HUB30\2";

    [Fact]
    public async Task Groups_devices_by_hub_and_warns_on_a_crowded_one()
    {
        var query = new FakeUsbTopologyQuery();
        // Hub1 holds a receiver and a webcam, the pair the warning must name.
        query.Devices.Add(new UsbRawDevice(@"HID\VID_046D&PID_C547\1", "Lightspeed receiver", "HIDClass", "hidusb", Hub1));
        query.Devices.Add(new UsbRawDevice(@"USB\VID_046D&PID_085E\1", "Brio 4K webcam", "Camera", "usbvideo", Hub1));
        // Hub2 holds two keyboards and a hub device, and it must not be flagged.
        query.Devices.Add(new UsbRawDevice(@"HID\VID_1532\1", "Gaming keyboard", "Keyboard", "kbdhid", Hub2));
        query.Devices.Add(new UsbRawDevice(@"USB\VID_1234\1", "Generic USB Hub", "USB", "usbhub", Hub2));
        query.Devices.Add(new UsbRawDevice(@"HID\VID_045E\1", "Microsoft Wired Keyboard", "Keyboard", "kbdhid", Hub2));   // "mic" in the maker's name

        var result = await new UsbTopologyAuditorService(query, new FakeLogSink()).AuditAsync();

        Assert.Equal(new[] { Hub1, Hub2 }, result.HubGroups.Select(g => g.ParentId));
        var crowded = Assert.Single(result.ConflictingHubs);
        Assert.Equal(Hub1, crowded.ParentId);
        Assert.Contains("'Lightspeed receiver'", crowded.WarningMessage);
        Assert.Contains("'Brio 4K webcam'", crowded.WarningMessage);
        // The second device listed under Hub2 has to classify as Other.
        Assert.Equal(UsbDeviceClassification.Other, result.HubGroups[1].AllDevices[1].Classification);
    }

    [Fact]
    public void A_failed_query_is_logged_and_reads_as_no_devices()
    {
        var log = new FakeLogSink();
        // The synchronous Audit catches the query failure. The log line carries the exception
        // message after a fixed prefix.
        var result = new UsbTopologyAuditorService(new FakeUsbTopologyQuery { Failure = new InvalidOperationException("WMI down") }, log).Audit();

        Assert.Empty(result.HubGroups);
        Assert.False(result.HasConflict);
        Assert.Contains("Error: Failed to query USB topology: WMI down", log.Lines);
    }
}
