/*
 * Stand-in for the maker's simulated hub (Photonscore.DAQ.PhotonPix.Testing), rebuilt small. It
 * reports three simulated detectors, SIM0003, SIM0001 and SIM0002, in that order. Each starts with
 * its photocathode off and every level 0, keeps what is written to it (levels masked to 12 bits)
 * and reads it back; its alarm is on while the photocathode is on and the high voltage is 4000 or
 * more. Every 50th update SIM0002 is unplugged if present, or plugged back in as new if absent.
 */
using System.Collections.Generic;
using Photonscore.DAQ.PhotonPix.Hardware;

namespace Photonscore.DAQ.PhotonPix.Testing;

public class CrazyFuckerHub : IPhotonPixHub
{
    private readonly List<IPhotonPix> _list = [new SimulatedPhotonPix("SIM0003"),
        new SimulatedPhotonPix("SIM0001"), new SimulatedPhotonPix("SIM0002")];
    private int _updates;

    public IReadOnlyList<IPhotonPix> PhotonPixList => _list;

    public void UpdatePhotonPixList()
    {
        if (++_updates % 50 != 0) return;
        if (_list.RemoveAll(p => p.SerialNumber == "SIM0002") == 0)
            _list.Add(new SimulatedPhotonPix("SIM0002"));
    }

    private class SimulatedPhotonPix(string serialNumber) : IPhotonPix
    {
        private int? _highVoltage = 0, _zeroCross = 0, _threshold = 0;

        public string SerialNumber => serialNumber;
        public bool? PhotocathodeOn { get; set; } = false;
        public int? HighVoltage { get => _highVoltage; set => _highVoltage = value & 0xFFF; }
        public int? ZeroCross { get => _zeroCross; set => _zeroCross = value & 0xFFF; }
        public int? Threshold { get => _threshold; set => _threshold = value & 0xFFF; }
        public bool AlarmOff => !(PhotocathodeOn == true && HighVoltage >= 4000);
    }
}
