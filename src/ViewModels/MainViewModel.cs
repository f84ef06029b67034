/*
 * Keeps a sorted list of detector rows in step with the detectors the hub reports, and pushes the
 * operator's edited values to the one selected detector. The list is polled every 100 ms on the UI
 * thread. Each tick adds rows for new serial numbers (applying any matching saved settings), drops
 * rows whose detector is gone, refreshes every row from its controller, applies any pending
 * all-photocathodes request, and recomputes the master alarm and photocathode state. Selecting a
 * row copies its values into the edit properties, which later ticks write to hardware when they
 * differ. The timer and the toggle command share _lock, and MirrorStateToConfig copies row values
 * back into the configuration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Threading;
using LINPixCtrlMulti.Configuration;
using LINPixCtrlMulti.Models;
using Photonscore.DAQ.PhotonPix.Hardware;
using Photonscore.DAQ.PhotonPix.Testing;
using Photonscore.FTDI;
using Photonscore.FTDI.Devices;
using Photonscore.Base.Utils;
using System.Collections.ObjectModel;

namespace LINPixCtrlMulti.ViewModels;

public partial class MainViewModel : ObservableObject
{
    LinPixCtrlMultiConfiguration _config;

    IDisposable _timer;

    /// <summary>
    /// Serializes the timer tick with ToggleMasterPhotocathodes, so the pending photocathode flags
    /// are never set while a tick is between applying and clearing them.
    /// </summary>
    object _lock;

    public MainViewModel()
    {
        _config = Ioc.Default.GetRequiredService<LinPixCtrlMultiConfiguration>();

        // The alternative hub is chosen when any configured detector has the description
        // "Run-Sim"; otherwise the PhotonPixHub is used.
        _hub = _config.Detectors.Any(d => d.Description == "Run-Sim")
            ? new CrazyFuckerHub()
            : new PhotonPixHub();
        _lock = new object();

        // The callback returns true, so the timer keeps firing every 100 ms. The reference is held
        // in _timer.
        _timer = DispatcherTimer.Run(() =>
        {
            OnTimer();
            return true;
        }, TimeSpan.FromMilliseconds(100));


    }

    [ObservableProperty] public ObservableCollection<FtDeviceInfo> _ftdiDevices = [];
    [ObservableProperty] public ObservableCollection<LINPixRowEntry> _linPixes = [];

    private void OnTimer()
    {
        lock (_lock)
        {
            _hub.UpdatePhotonPixList();
            var photonPixList = _hub.PhotonPixList;

            var dev_serials = photonPixList.Select(o => o.SerialNumber).ToList();
            var elementsToRemove = new List<LINPixRowEntry>();
            // Row Description holds the serial number (see the constructor call below), so rows
            // whose serial the hub no longer reports are collected for removal.
            foreach (var row in LinPixes)
            {
                if (!dev_serials.Contains(row.Description))
                {
                    elementsToRemove.Add(row);
                }
            }
            for (int i = 0; i < elementsToRemove.Count; i++)
            {
                var tempDetToRemove = elementsToRemove[i];
                // Removals and additions are posted rather than done inline, so they take effect
                // after this tick. The value loop below first sees a new row on the next tick.
                Dispatcher.UIThread.Post(() =>
                {
                    LinPixes.Remove(tempDetToRemove);
                });
            }

            var existingDevSerials = LinPixes.Select(o => o.Description).ToList();
            for (var i = 0; i < dev_serials.Count; i++)
            {
                if (!existingDevSerials.Contains(dev_serials[i]))
                {
                    Console.WriteLine("Adding: " + dev_serials[i]);
                    // photonPixList[i] matches dev_serials[i] because dev_serials was built from
                    // photonPixList in the same order.
                    var linPixRowEntry = new LINPixRowEntry(dev_serials[i], photonPixList[i]);
                    Dispatcher.UIThread.Post(() => { LinPixes.Add(linPixRowEntry); });

                    // Only the first config entry with this serial is applied, its photocathode
                    // state only while the override flag is off. If applying it throws, the
                    // queued row is removed again after its queued add.
                    var savedConfigs = _config.Detectors.Where(x => x.Description == dev_serials[i]).ToList();
                    if (savedConfigs.Count != 0)
                    {
                        var savedConfig = savedConfigs.First();
                        try
                        {
                            if (!_config.IgnorePhotocathodeSettingFromConfig) linPixRowEntry.Controller.PhotocathodeOn = savedConfig.PhotoCathode;
                            linPixRowEntry.Controller.HighVoltage = savedConfig.HighVoltage;
                            linPixRowEntry.Controller.ZeroCross = savedConfig.ZeroCross;
                            linPixRowEntry.Controller.Threshold = savedConfig.Threshold;
                            linPixRowEntry.LoadedFromConfig = true;
                            linPixRowEntry.Label = savedConfig.Label;
                        }
                        catch (Exception ex)
                        {
                            Dispatcher.UIThread.Post(() => { LinPixes.Remove(linPixRowEntry); });
                            Console.WriteLine("Sth. really bad happened at creating the LINPix Row Entry VM: " + ex.ToString());
                        }
                    }
                }
            }

            // Keeps rows ordered by serial using ordinal comparison, so for example "A10" sorts
            // before "A9".
            ObservableCollectionTools.Sort(LinPixes, (a, b) => String.Compare(a.Description, b.Description, StringComparison.Ordinal));

            HasAtLeastOneDetector = LinPixes.Count > 0;

            bool tempMasterAlarm = false;
            // Starts true, so an empty list reports photocathodes as on. A controller reading of
            // null also counts as on, because only an explicit false clears the flag.
            bool tempMasterPhotocathodeStatus = true;

            for (var i = 0; i < LinPixes.Count; i++)
            {
                try
                {
                    var row = LinPixes[i];
                    // The shared PhotocathodeOn is set as well, so the selected row's sync at the
                    // end of this iteration does not switch its photocathode back.
                    if (_allPhotoCathodesOnPending)
                    {
                        row.Controller.PhotocathodeOn = true;
                        PhotocathodeOn = true;
                    }

                    if (_allPhotoCathodesOffPending)
                    {
                        row.Controller.PhotocathodeOn = false;
                        PhotocathodeOn = false;
                    }

                    tempMasterAlarm |= !row.Controller.AlarmOff;
                    if (row.Controller.PhotocathodeOn == false)
                    {
                        tempMasterPhotocathodeStatus = false;
                    }

                    row.Active = false;
                    // Controller readings that are null are shown as false or 0.
                    row.PhotoCathode = row.Controller.PhotocathodeOn ?? false;
                    row.Alarm = !row.Controller.AlarmOff;
                    row.HighVoltage = row.Controller.HighVoltage ?? 0;
                    row.ZeroCrossing = row.Controller.ZeroCross ?? 0;
                    row.Threshold = row.Controller.Threshold ?? 0;

                    if (row.Description == CurrentDescription)
                    {
                        row.Active = true;
                    }

                    // Only the selected detector receives the edit values. A null controller
                    // reading always differs, so the edit value is written.
                    if (row.Description != CurrentDescription) continue;

                    var ctrl = row.Controller;
                    if (LlValue != ctrl.Threshold)
                    {
                        ctrl.Threshold = LlValue;
                    }

                    if (HvValue != ctrl.HighVoltage)
                    {
                        ctrl.HighVoltage = HvValue;
                    }

                    if (Z0Value != ctrl.ZeroCross)
                    {
                        ctrl.ZeroCross = Z0Value;
                    }

                    if (PhotocathodeOn != ctrl.PhotocathodeOn)
                    {
                        ctrl.PhotocathodeOn = PhotocathodeOn;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Exception in Value, getter & Setter Section: " + ex.ToString());
                    var linPixRowEntry = LinPixes[i];
                    Dispatcher.UIThread.Post(() =>
                    {
                        LinPixes.Remove(linPixRowEntry);
                    });
                }
            }

            // The flags are cleared only after a full pass, so every row present in this tick gets
            // the bulk photocathode change exactly once.
            _allPhotoCathodesOffPending = false;
            _allPhotoCathodesOnPending = false;
            MasterAlarm = tempMasterAlarm;
            MasterPhotocathodeStatus = tempMasterPhotocathodeStatus;


        }
    }

    // ---------------- State ----------------
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOpen))]
    private IPhotonPix? _controller;

    public bool IsOpen => Controller != null;

    [ObservableProperty] private string? _currentDescription;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LlString))]
    private int _llValue;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HvString))]
    private int _HvValue;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Z0String))]
    private int _Z0Value;

    [ObservableProperty]
    public bool _photocathodeOn;

    [ObservableProperty]
    public bool _alarmOn;

    [ObservableProperty] public bool _hasAtLeastOneDetector;

    [ObservableProperty] public LINPixRowEntry? _selectedLinPix;

    private bool _allPhotoCathodesOnPending = false;
    private bool _allPhotoCathodesOffPending = false;


    /// <summary>
    /// Copies the chosen row's current readings into the edit properties, so the next tick finds
    /// them equal to the hardware and writes nothing until the operator changes one.
    /// </summary>
    partial void OnSelectedLinPixChanged(LINPixRowEntry? value)
    {
        if (value == null)
        {
            // When nothing was open there is nothing to reset.
            if (Controller == null) return;
            Controller = null;
            CurrentDescription = null;
            HvValue = 0;
            Z0Value = 0;
            LlValue = 0;
            PhotocathodeOn = false;
            AlarmOn = false;
        }
        else
        {
            // First throws if no row with this Description remains in LinPixes.
            var entry = LinPixes.First(x => x.Description == value.Description);

            Controller = entry.Controller;
            CurrentDescription = value.Description;
            HvValue = entry.HighVoltage;
            Z0Value = entry.ZeroCrossing;
            LlValue = entry.Threshold;
            PhotocathodeOn = entry.PhotoCathode;
            AlarmOn = entry.Alarm;
        }
    }

    public string LlString => $"{LlValue}";

    [RelayCommand]
    public void SetLlCommand(object arg)
    {
        if (arg is not string str) return;
        // Typed text goes through ParseInt, so it is cleaned of non-digits and clamped to 0..4095.
        LlValue = ParseInt(str);
    }
    [RelayCommand]
    public void IncrementLl()
    {
        // Steps by 100 and clamps, for example 4050 → 4095 and 50 - 100 → 0.
        LlValue = Clamp12Bits(LlValue + 100);
    }
    [RelayCommand]
    public void DecrementLl()
    {
        LlValue = Clamp12Bits(LlValue - 100);
    }

    public string HvString => $"{HvValue}";

    [RelayCommand]
    public void SetHvCommand(object arg)
    {
        if (arg is not string str) return;
        HvValue = ParseInt(str);
    }
    [RelayCommand]
    public void IncrementHv()
        => HvValue = Clamp12Bits(HvValue + 100);
    [RelayCommand]
    public void DecrementHv()
        => HvValue = Clamp12Bits(HvValue - 100);

    public string Z0String => $"{Z0Value}";

    [RelayCommand]
    public void SetZ0Command(object arg)
    {
        if (arg is not string str) return;
        Z0Value = ParseInt(str);
    }
    [RelayCommand]
    public void IncrementZ0() => Z0Value = Clamp12Bits(Z0Value + 100);
    [RelayCommand]
    public void DecrementZ0() => Z0Value = Clamp12Bits(Z0Value - 100);

    /// <summary>
    /// Keeps only digit characters and ignores signs and separators, for example "-12a3" → 123.
    /// Then it clamps, so "5000" → 4095.
    /// </summary>
    private static int ParseInt(string str)
    {
        int v = 0;
        for (int i = 0; i < str.Length; i++)
            if (char.IsDigit(str[i])) { v *= 10; v += str[i] - '0'; v = Math.Min(v, 0x1000); }
        return Clamp12Bits(v);
    }

    /// <summary>
    /// Limits a value to the 12-bit range 0..0xFFF (4095).
    /// </summary>
    private static int Clamp12Bits(int value) => Math.Min(0xFFF, Math.Max(value, 0));

    public void MirrorStateToConfig()
    {
        // Row Descriptions must be unique, because ToDictionary throws on a duplicate key.
        var map = LinPixes.ToDictionary(p => p.Description, p => p);

        foreach (var d in _config.Detectors)
        {
            // Config entries without a live row are kept unchanged. Removing each matched key
            // means a second config entry with the same Description is skipped and not updated.
            if (!map.TryGetValue(d.Description, out var p)) continue;
            d.HighVoltage   = (ushort)Math.Clamp(p.HighVoltage,   0, ushort.MaxValue);
            d.ZeroCross     = (ushort)Math.Clamp(p.ZeroCrossing,  0, ushort.MaxValue);
            d.Threshold     = (ushort)Math.Clamp(p.Threshold,     0, ushort.MaxValue);
            d.PhotoCathode  =        p.PhotoCathode;
            d.Label         =        p.Label;
            map.Remove(d.Description);
        }

        // The rows still left in the map have no config entry yet, so each one is appended as a
        // new detector config.
        foreach (var (desc, p) in map)
        {
            _config.Detectors.Add(new SingleLinPixDetectorConfig
            {
                Description   = desc,
                HighVoltage   = (ushort)Math.Clamp(p.HighVoltage,   0, ushort.MaxValue),
                ZeroCross     = (ushort)Math.Clamp(p.ZeroCrossing,  0, ushort.MaxValue),
                Threshold     = (ushort)Math.Clamp(p.Threshold,     0, ushort.MaxValue),
                PhotoCathode  =        p.PhotoCathode,
                Label         =        p.Label
            });
        }
    }

    private LINPixController? OpenBySerial(string serial)
    {
        try   { return new LINPixController(Ft4222CnfMode1.Open(serial), true); }
        catch { return null; }
    }

    [RelayCommand]
    public void CloseActiveDetector() => SelectedLinPix = null;


    [RelayCommand]
    public void ToggleMasterPhotocathodes()
    {
        lock (_lock)
        {
            // Both checks read the same unchanged property, so exactly one request is set: off
            // when all are on, otherwise on. The next tick applies it.
            if (MasterPhotocathodeStatus)
            {
                _allPhotoCathodesOffPending = true;
            }
            if (!MasterPhotocathodeStatus)
            {
                _allPhotoCathodesOnPending = true;
            }
        }
    }
    [ObservableProperty] public bool _masterAlarm = false;
    /// <summary>
    /// Recomputed every tick. It is true only when no row reported its photocathode as explicitly
    /// off.
    /// </summary>
    [ObservableProperty] public bool _masterPhotocathodeStatus = false;

    private IPhotonPixHub _hub;
}
