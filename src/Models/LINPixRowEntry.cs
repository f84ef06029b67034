/*
 * Holds what one detector row shows. The toolkit generates change-notifying properties from the
 * underscored fields, and Controller keeps the IPhotonPix used to drive that detector.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Photonscore.DAQ.PhotonPix.Hardware;

namespace LINPixCtrlMulti.Models;

public partial class LINPixRowEntry : ObservableObject
{
    [ObservableProperty]
    public string _description;
    [ObservableProperty]
	public bool _active;
    [ObservableProperty]
    public bool _photoCathode;
    [ObservableProperty] 
    public bool _loadedFromConfig;
    [ObservableProperty]
    public bool _alarm;
    [ObservableProperty]
	public int _highVoltage;
    [ObservableProperty]
    public int _zeroCrossing;
    [ObservableProperty]
    public int _threshold;
    [ObservableProperty] 
    public string _label = "";

    public IPhotonPix Controller;

	public LINPixRowEntry(string description, IPhotonPix controller)
	{
		_description = description;
		Controller = controller;
	}
}
