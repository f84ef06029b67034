/*
 * Tests MainViewModel on the simulated hub, built as the app builds it: the settings are loaded
 * from the simulated-run file in stubs/ into the one configuration registered in Ioc.Default, and
 * the view model's own 100 ms timer drives each tick while the headless dispatcher runs.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.DependencyInjection;
using LINPixCtrlMulti.Configuration;
using LINPixCtrlMulti.Models;
using LINPixCtrlMulti.ViewModels;
using LINPixCtrlMulti.Views;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(LINPixCtrlMulti.Tests.MainViewModelTests))]

namespace LINPixCtrlMulti.Tests;

public class MainViewModelTests
{
    /// <summary>
    /// One configuration is shared by every test here, because Ioc.Default accepts
    /// ConfigureServices only once; that is why each test reloads or overwrites it rather than
    /// registering a fresh one.
    /// </summary>
    private static readonly LinPixCtrlMultiConfiguration Config = new();

    static MainViewModelTests() =>
        Ioc.Default.ConfigureServices(new ServiceCollection().AddSingleton(Config).BuildServiceProvider());

    /// <summary>
    /// The assembly attribute points at this class, and the headless platform means no real window
    /// is shown.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new());

    private static MainViewModel Start(bool ignorePhotocathode = false)
    {
        // The file is reloaded on every start because earlier tests change the shared Detectors
        // list, and the load replaces that list whole.
        Config.InterpolateFromConfigJSON(Path.Combine(AppContext.BaseDirectory, "LINPixCtrlMulti_config.json"));
        // The flag is set after loading so that it overrides whatever the file holds.
        Config.IgnorePhotocathodeSettingFromConfig = ignorePhotocathode;
        var viewModel = new MainViewModel();
        // The hub reports SIM0003 first, so SIM0001 at the top proves the rows are sorted, and its
        // 1500 shows the saved entry has been applied.
        Until(() => viewModel.LinPixes.Count == 3 && viewModel.LinPixes[0].Description == "SIM0001"
                    && viewModel.LinPixes[0].HighVoltage == 1500);
        return viewModel;
    }

    /// <summary>
    /// Runs the dispatcher, and with it the view model's timer, until the condition holds.
    /// </summary>
    private static void Until(Func<bool> condition, double seconds = 3)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition() && DateTime.UtcNow < deadline)
        {
            // A nested frame that a one-shot 20 ms timer ends lets the dispatcher run queued work,
            // the view model's timer included, before the condition is checked again.
            var frame = new DispatcherFrame();
            DispatcherTimer.RunOnce(() => frame.Continue = false, TimeSpan.FromMilliseconds(20));
            Dispatcher.UIThread.PushFrame(frame);
        }
        // This final assert makes a timeout fail the test instead of returning quietly.
        Assert.True(condition());
    }

    private static LINPixRowEntry Row(MainViewModel viewModel, string serial) =>
        viewModel.LinPixes.Single(row => row.Description == serial);

    [AvaloniaFact]
    public void RowsFollowTheSimulatedHubSortedWithTheSavedEntryApplied()
    {
        var viewModel = Start();

        Assert.Equal(["SIM0001", "SIM0002", "SIM0003"], viewModel.LinPixes.Select(row => row.Description));
        var saved = Row(viewModel, "SIM0001");
        Assert.Equal((true, 1500, 700, 300, "Bench A", true), (saved.PhotoCathode, saved.HighVoltage,
            saved.ZeroCrossing, saved.Threshold, saved.Label, saved.LoadedFromConfig));
        Assert.False(Row(viewModel, "SIM0003").LoadedFromConfig);
        Assert.True(viewModel.HasAtLeastOneDetector);

        // The simulated hub drops SIM0002 only on its 50th update, so the wait is stretched to 8 s
        // to leave room for that many 100 ms ticks.
        Until(() => viewModel.LinPixes.All(row => row.Description != "SIM0002"), 8);
    }

    [AvaloniaFact]
    public void WithoutARunSimEntryTheHardwareHubFindsNoDetector()
    {
        // Emptying Detectors also removes the Run-Sim entry, so the view model falls back to the
        // hardware hub, whose list stays empty.
        Config.Detectors = [];
        var viewModel = new MainViewModel();
        var waited = DateTime.UtcNow.AddMilliseconds(500);

        // Half a second gives several ticks the chance to add rows before the test checks that
        // none appeared.
        Until(() => DateTime.UtcNow > waited);

        Assert.Empty(viewModel.LinPixes);
        Assert.False(viewModel.HasAtLeastOneDetector);
    }

    [AvaloniaFact]
    public void IgnoredPhotocathodeSettingLeavesTheSavedDetectorOffWithItsLevels()
    {
        // The saved entry has the photocathode on, yet with the flag set it stays off while the
        // saved levels are still written.
        var viewModel = Start(ignorePhotocathode: true);

        var saved = Row(viewModel, "SIM0001");
        Assert.Equal((false, 1500, 700, 300), (saved.Controller.PhotocathodeOn, saved.Controller.HighVoltage,
            saved.Controller.ZeroCross, saved.Controller.Threshold));
    }

    [AvaloniaFact]
    public void SelectingARowOpensItAndClosingResetsTheEditValues()
    {
        var viewModel = Start();
        var saved = Row(viewModel, "SIM0001");

        viewModel.SelectedLinPix = saved;

        Assert.Equal((true, "SIM0001", 1500, 700, 300, true), (viewModel.IsOpen, viewModel.CurrentDescription,
            viewModel.HvValue, viewModel.Z0Value, viewModel.LlValue, viewModel.PhotocathodeOn));
        // Active catches up only on a later tick, so the test waits for it here and again after
        // closing.
        Until(() => saved.Active);

        viewModel.CloseActiveDetectorCommand.Execute(null);

        Assert.Equal((false, null, 0, 0, 0, false), (viewModel.IsOpen, viewModel.CurrentDescription,
            viewModel.HvValue, viewModel.Z0Value, viewModel.LlValue, viewModel.PhotocathodeOn));
        Until(() => !saved.Active);
    }

    [AvaloniaFact]
    public void TypedAndSteppedLevelsAreClampedAndWrittenOnTheNextTick()
    {
        var viewModel = Start();
        var detector = Row(viewModel, "SIM0003").Controller;
        viewModel.SelectedLinPix = Row(viewModel, "SIM0003");

        viewModel.SetHvCommandCommand.Execute("-12a3");
        viewModel.SetZ0CommandCommand.Execute("5000");
        viewModel.SetLlCommandCommand.Execute(42);
        viewModel.IncrementLlCommand.Execute(null);
        viewModel.IncrementZ0Command.Execute(null);
        viewModel.DecrementHvCommand.Execute(null);

        // The strings already hold the clamped results before any tick has run, and the detector
        // gets them only on a later tick.
        Assert.Equal(("23", "4095", "100"), (viewModel.HvString, viewModel.Z0String, viewModel.LlString));
        Until(() => detector.HighVoltage == 23 && detector.ZeroCross == 4095 && detector.Threshold == 100);

        // An eleven-digit value, too large for an int, still ends as the 4095 maximum.
        viewModel.SetHvCommandCommand.Execute("12345678901");
        Assert.Equal("4095", viewModel.HvString);
    }

    [AvaloniaFact]
    public void PhotocathodeOfTheOpenDetectorIsWrittenOnTheNextTick()
    {
        var viewModel = Start();
        var detector = Row(viewModel, "SIM0003").Controller;
        viewModel.SelectedLinPix = Row(viewModel, "SIM0003");

        viewModel.PhotocathodeOn = true;

        // Setting the property changes only the view model, and the write reaches the simulated
        // detector on a later tick.
        Until(() => detector.PhotocathodeOn == true);
    }

    [AvaloniaFact]
    public void ToggleSwitchesAllPhotocathodesOnUnlessAllAreOn()
    {
        var viewModel = Start();
        // SIM0001 is saved as on but the other two are off, so the status reads false and the
        // first toggle turns all of them on, while the second, with all on, turns them off.
        Until(() => !viewModel.MasterPhotocathodeStatus);

        viewModel.ToggleMasterPhotocathodesCommand.Execute(null);
        Until(() => viewModel.LinPixes.All(row => row.Controller.PhotocathodeOn == true) && viewModel.MasterPhotocathodeStatus);

        viewModel.ToggleMasterPhotocathodesCommand.Execute(null);
        Until(() => viewModel.LinPixes.All(row => row.Controller.PhotocathodeOn == false) && !viewModel.MasterPhotocathodeStatus);
    }

    [AvaloniaFact]
    public void MasterAlarmFollowsAnyDetectorsAlarm()
    {
        var viewModel = Start();
        Until(() => !viewModel.MasterAlarm);
        viewModel.SelectedLinPix = Row(viewModel, "SIM0001");

        // SIM0001's photocathode is on, so a high voltage of 4000 meets the simulated alarm
        // condition, and switching the photocathode off clears it again.
        viewModel.SetHvCommandCommand.Execute("4000");
        Until(() => viewModel.MasterAlarm && Row(viewModel, "SIM0001").Alarm);

        viewModel.PhotocathodeOn = false;
        Until(() => !viewModel.MasterAlarm);
    }

    [AvaloniaFact]
    public void MirrorStateToConfigUpdatesSavedEntriesAndAppendsNewDetectors()
    {
        var viewModel = Start();
        Row(viewModel, "SIM0001").Label = "Bench B";
        Row(viewModel, "SIM0003").Label = "Bench C";

        viewModel.MirrorStateToConfig();

        // Order() makes the check independent of list order: Run-Sim is kept, SIM0002 and SIM0003
        // are appended, and SIM0001 stays a single updated entry.
        Assert.Equal(["Run-Sim", "SIM0001", "SIM0002", "SIM0003"], Config.Detectors.Select(d => d.Description).Order());
        var saved = Config.Detectors.Single(d => d.Description == "SIM0001");
        Assert.Equal((true, 1500, "Bench B"), (saved.PhotoCathode, (int)saved.HighVoltage, saved.Label));
        Assert.Equal("Bench C", Config.Detectors.Single(d => d.Description == "SIM0003").Label);
    }

    [AvaloniaFact]
    public void MainWindowListsTheDetectorsAndOpensTheSelectedOne()
    {
        var viewModel = Start();
        var window = new MainWindow { DataContext = viewModel };
        window.Show();
        var list = window.GetVisualDescendants().OfType<ListBox>().Single();

        // The list fills only once binding has run after Show, and index 2 is SIM0003 because the
        // rows are sorted.
        Until(() => list.ItemCount == 3);
        list.SelectedIndex = 2;

        Assert.Equal("SIM0003", viewModel.CurrentDescription);
    }
}
