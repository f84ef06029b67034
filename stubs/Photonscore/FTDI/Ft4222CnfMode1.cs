/*
 * Stand-in for the FT4222 USB-SPI bridge in its four-channel mode (Photonscore.FTDI.Devices). No
 * device is attached here, so Open gives an in-memory device: each SPI channel keeps the bytes last
 * sent to it, the GPIO keeps its pin levels (all high until written), and Dispose is counted.
 */
using System;

namespace Photonscore.FTDI.Devices;

public class Ft4222CnfMode1 : IDisposable
{
    public Ft4222Spi[] Spi { get; } = [new(), new(), new(), new()];
    public Ft4222Gpio Gpio { get; } = new();
    public int DisposeCount { get; private set; }

    public static Ft4222CnfMode1 Open(string serial) => new();

    public void Dispose() => DisposeCount++;
}

public class Ft4222Spi
{
    public int SpiActriveCs { get; set; }
    public Ft4222SpiSlaveSelect SlaveSelect { get; private set; }
    public byte[] LastSent { get; private set; } = [];

    public void InitSpi(Ft4222SpiMode mode, Ft4222SpiClockRate rate, Ft4222SpiClockIdle idle,
        Ft4222SpiClockEdge edge, Ft4222SpiSlaveSelect slaveSelect) => SlaveSelect = slaveSelect;

    public void TransactSpi(byte[] bytes, bool end) => LastSent = (byte[])bytes.Clone();
}

public class Ft4222Gpio
{
    private readonly bool[] _pins = [true, true, true, true];

    public bool SuspendOut { get; set; }
    public bool WakeUpInterrupt { get; set; }

    public void InitGpio(int mask) { }

    public bool ReadGpio(int pin) => _pins[pin];

    public void WriteGpio(int pin, bool level) => _pins[pin] = level;
}
