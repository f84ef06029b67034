/*
 * Stand-in for the maker's Photonscore.FTDI types: the USB device list entry and the FT4222 SPI
 * settings, with only the members and values that LINPixController and LINPixHelper name.
 */
namespace Photonscore.FTDI;

public class FtDeviceInfo
{
    public string Description { get; set; } = "";
    public uint LocId { get; set; }
}

public enum Ft4222SpiMode { SpiIoSingle }

public enum Ft4222SpiClockRate { Sys_Clk_16 }

public enum Ft4222SpiClockIdle { ClkIdleLow }

public enum Ft4222SpiClockEdge { ClkLeading }

/// <summary>
/// Slave-select lines are given by number, cast from the channel position.
/// </summary>
public enum Ft4222SpiSlaveSelect { }
