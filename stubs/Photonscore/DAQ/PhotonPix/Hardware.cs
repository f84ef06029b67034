/*
 * Stand-in for the maker's Photonscore.DAQ.PhotonPix.Hardware: the detector and hub interfaces the
 * program drives, and the hardware hub. No detector can be attached to these machines, so the
 * hardware hub's list stays empty.
 */
using System.Collections.Generic;

namespace Photonscore.DAQ.PhotonPix.Hardware;

public interface IPhotonPix
{
    string SerialNumber { get; }
    bool? PhotocathodeOn { get; set; }
    int? HighVoltage { get; set; }
    int? ZeroCross { get; set; }
    int? Threshold { get; set; }
    bool AlarmOff { get; }
}

public interface IPhotonPixHub
{
    IReadOnlyList<IPhotonPix> PhotonPixList { get; }
    void UpdatePhotonPixList();
}

public class PhotonPixHub : IPhotonPixHub
{
    public IReadOnlyList<IPhotonPix> PhotonPixList { get; } = [];

    public void UpdatePhotonPixList() { }
}
