/*
 * Tests LINPixHelper.LINPixesFromDevices: a detector with four channels at consecutive LocIds is
 * kept, also when its name is part of another's, and one with a gap in its LocIds or a missing
 * channel is dropped.
 */
using System.Collections.Generic;
using LINPixCtrlMulti.Models;
using Photonscore.FTDI;
using Xunit;

namespace LINPixCtrlMulti.Tests;

public class HelperTests
{
    private static IEnumerable<FtDeviceInfo> Channels(string serial, string channels, params uint[] locIds)
    {
        for (var i = 0; i < channels.Length; i++)
            yield return new FtDeviceInfo { Description = $"LINPix {serial} {channels[i]}", LocId = locIds[i] };
    }

    [Fact]
    public void OnlyCompleteDetectorsAtConsecutiveLocationsAreFound()
    {
        var devices = new List<FtDeviceInfo>();
        devices.AddRange(Channels("Q7", "DCBA", 20, 19, 18, 17));
        devices.AddRange(Channels("K2", "ABCD", 33, 34, 36, 37));
        devices.AddRange(Channels("M5", "ABC", 49, 50, 51));
        devices.AddRange(Channels("Q71", "ABCD", 65, 66, 67, 68));

        Assert.Equal(["Q7", "Q71"], LINPixHelper.LINPixesFromDevices(devices));
    }
}
