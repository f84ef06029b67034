/*
 * Drives one detector through a four-channel FT4222 device. The constructor sets up every SPI
 * channel and the GPIO pins, then forces the photocathode off and all three converter levels to
 * zero. Each level setter masks its value to 12 bits, stores it and sends it at once over its own
 * SPI channel as a three-byte command. Dispose drives the photocathode off and the high voltage to
 * zero before releasing the device, which it releases only once and only when owned.
 */
using System;
using Photonscore.FTDI;
using Photonscore.FTDI.Devices;
using System.Threading;

namespace LINPixCtrlMulti.Models;

public class LINPixController : IDisposable
{
    private readonly bool _ownDevice;
    private readonly Ft4222CnfMode1 _device;

    private static readonly int SpiHv = 0;
    private static readonly int SpiZ0 = 1;
    private static readonly int SpiLl = 2;
    private static readonly int GpioAlarm = 3;
    private static readonly int GpioPhotocathode = 2;

	private int _hv;
	private int _ll;
	private int _z0;
	
    public Ft4222CnfMode1 Device => _device;
    public bool OwnsDevice => _ownDevice;

    /// <summary>
    /// Initializes the device for use.
    /// </summary>
    /// <param name="device">The device to use.</param>
    /// <param name="ownDevice">Flag, if we own the device and should dispose of it.</param>
    public LINPixController(Ft4222CnfMode1 device, bool ownDevice)
    {
        _ownDevice = ownDevice;
        _device = device;
        var deviceIndex = 0;
        foreach (var dev in _device.Spi)
        {
            dev.SpiActriveCs = 0;
            // The slave-select value is 1 plus the channel's position, so the first SPI channel
            // gets select 1, the second select 2, and so on.
            dev.InitSpi(
                Ft4222SpiMode.SpiIoSingle,
                Ft4222SpiClockRate.Sys_Clk_16,
                Ft4222SpiClockIdle.ClkIdleLow,
                Ft4222SpiClockEdge.ClkLeading,
                (Ft4222SpiSlaveSelect)(1 + deviceIndex));
            deviceIndex++;
        }
        _device.Gpio.SuspendOut = false;
        _device.Gpio.WakeUpInterrupt = false;
        // With GpioAlarm at 3, the mask passed is 1 << 12, or 0x1000.
        _device.Gpio.InitGpio(1<<(GpioAlarm*4));
        
        PhotocathodeOn = false; // make sure the high voltage does not leak to photocathode
        HighVoltage = 0;        // low it before photocathode is turned back on!
        ZeroCrossing = 0;
        LowLevel = 0;
    }

    private byte[] Ltc2640Value(int value)
    {
        // Write to DAC Register + Update DAC
        value &= 0xFFF;        // Make sure that we are not beyond 4095
        // The 12-bit value is left-aligned in the last two bytes: 1000 (0x3E8) becomes 0x30, 0x3E,
        // 0x80.
        return new byte[] {0x30, (byte)(value >> 4), (byte)((value & 0xF) << 4)};
    }

    public int HighVoltage
    {
        get => _hv;
        set
        {
            // Masking wraps rather than clamps: 5000 is stored and sent as 904, and 4096 as 0, so
            // the getter always returns what the converter received.
            _hv = value & 0xFFF;
            _device.Spi[SpiHv].TransactSpi(Ltc2640Value(_hv), true);
        }
	}

	public int LowLevel
	{
        get => _ll;
        set
        {
		    _ll = value & 0xFFF;
            _device.Spi[SpiLl].TransactSpi(Ltc2640Value(_ll), true);
        }
	}

    public int ZeroCrossing
    {
        get => _z0;
        set
        {
            _z0 = value & 0xFFF;
            _device.Spi[SpiZ0].TransactSpi(Ltc2640Value(_z0), true);
        }
	}

    /// <summary>
    /// The alarm counts as active when the GPIO line reads false.
    /// </summary>
    public bool AlarmOn => !_device.Gpio.ReadGpio(GpioAlarm);

    private bool _photocathodeOn;
    public bool PhotocathodeOn
    {
        get => _photocathodeOn;
        set
        {
            _photocathodeOn = value;
            _device.Gpio.WriteGpio(GpioPhotocathode, _photocathodeOn);
        }
    }

    private int disposed_;

    protected virtual void Dispose(bool disposing)
    {
        if (!disposing)
            return;

        // Only the first call gets past here, even when calls race on different threads.
        if (Interlocked.Increment(ref disposed_) != 1)
            return;

        if (!_ownDevice)
            return;

        _device.Dispose();
    }

    public void Dispose()
    {
        // These writes run on every call, repeated ones included, and before the ownership check,
        // so the outputs are driven down even when the device belongs to someone else.
        PhotocathodeOn = false;
        HighVoltage = 0;

        Dispose(true);
        GC.SuppressFinalize(this);
    }
}
