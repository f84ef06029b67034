/*
 * The application. At start-up it loads the settings from the path given on the command line, or
 * from the first search name found in the current folder, registers them in Ioc.Default for the
 * view model, and shows the main window. At exit it mirrors the detector rows into the settings
 * and writes them as indented JSON to the path it started with, or to LINPixCtrlMulti_config.json.
 */
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using CommunityToolkit.Mvvm.DependencyInjection;
using LINPixCtrlMulti.Configuration;
using LINPixCtrlMulti.ViewModels;
using LINPixCtrlMulti.Views;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;

namespace LINPixCtrlMulti;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var path = desktop.Args?.FirstOrDefault();
            var config = new LinPixCtrlMultiConfiguration();
            config.InterpolateFromConfigJSON(path);
            Ioc.Default.ConfigureServices(new ServiceCollection().AddSingleton(config).BuildServiceProvider());

            var viewModel = new MainViewModel();
            desktop.MainWindow = new MainWindow { DataContext = viewModel };
            desktop.Exit += (_, _) =>
            {
                viewModel.MirrorStateToConfig();
                File.WriteAllText(path ?? "LINPixCtrlMulti_config.json",
                    JsonConvert.SerializeObject(config, Formatting.Indented));
            };
        }

        base.OnFrameworkInitializationCompleted();
    }
}
