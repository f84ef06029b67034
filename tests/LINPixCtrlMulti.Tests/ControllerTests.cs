/*
 * Tests LINPixController on the FT4222 stand-in: the SPI set-up, the three-byte LTC2640 command on
 * each level's channel with 12-bit masking, the photocathode and alarm pins, and Dispose.
 */
using LINPixCtrlMulti.Models;
using Photonscore.FTDI;
using Photonscore.FTDI.Devices;
using Xunit;

namespace LINPixCtrlMulti.Tests;

public class ControllerTests
{
    [Fact]
    public void LevelsAreSentAsTwelveBitCommandsOnTheirOwnChannels()
    {
        var device = Ft4222CnfMode1.Open("B431");
        var controller = new LINPixController(device, true);

        // Each of the four SPI channels gets its own slave-select line, numbered from one upwards.
        Assert.Equal([(Ft4222SpiSlaveSelect)1, (Ft4222SpiSlaveSelect)2, (Ft4222SpiSlaveSelect)3, (Ft4222SpiSlaveSelect)4],
            System.Array.ConvertAll(device.Spi, spi => spi.SlaveSelect));
        // Construction already sends a zero level on channel 0, so the command byte is 0x30 and
        // the two data bytes are zero.
        Assert.Equal(new byte[] { 0x30, 0, 0 }, device.Spi[0].LastSent);

        controller.HighVoltage = 1000;
        controller.ZeroCrossing = 0xABC;
        controller.LowLevel = 5000;

        // 1000 is 0x3E8; shifted left by four it becomes 0x3E80, which is sent after 0x30 as 0x3E
        // and 0x80.
        Assert.Equal(new byte[] { 0x30, 0x3E, 0x80 }, device.Spi[0].LastSent);
        Assert.Equal(new byte[] { 0x30, 0xAB, 0xC0 }, device.Spi[1].LastSent);
        // 5000 is 0x1388 and is masked to its low 12 bits, 0x388 (904), so 0x3880 is sent, and the
        // getter returns the masked value.
        Assert.Equal(new byte[] { 0x30, 0x38, 0x80 }, device.Spi[2].LastSent);
        Assert.Equal(904, controller.LowLevel);
    }

    [Fact]
    public void PhotocathodeDrivesPinTwoAndAlarmIsReadLowOnPinThree()
    {
        var device = Ft4222CnfMode1.Open("B431");
        var controller = new LINPixController(device, true);
        Assert.False(device.Gpio.ReadGpio(2));
        Assert.False(controller.AlarmOn);

        controller.PhotocathodeOn = true;
        // Pin 3 is pulled low by hand to play the alarm line, which AlarmOn reads as active-low.
        device.Gpio.WriteGpio(3, false);

        Assert.True(device.Gpio.ReadGpio(2));
        Assert.True(controller.AlarmOn);
    }

    [Theory]
    [InlineData(true, 1)]
    [InlineData(false, 0)]
    public void DisposeDrivesOutputsDownAndReleasesAnOwnedDeviceOnce(bool owned, int releases)
    {
        var device = Ft4222CnfMode1.Open("B431");
        var controller = new LINPixController(device, owned) { PhotocathodeOn = true, HighVoltage = 2000 };

        controller.Dispose();
        // The second Dispose checks repeat calls: an owned device is released exactly once, and a
        // borrowed one is never released.
        controller.Dispose();

        Assert.False(device.Gpio.ReadGpio(2));
        Assert.Equal(new byte[] { 0x30, 0, 0 }, device.Spi[0].LastSent);
        Assert.Equal(releases, device.DisposeCount);
    }
}
