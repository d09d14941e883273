/*
 * Builds the program's service collection from an in-memory JSON config. It checks that the graph
 * resolves with the real or the dummy updater, depending on DisableApplicationUpdater. A second
 * test registers fakes for the application manager and the settings activator. It then reads the
 * tray icon view's private menu by reflection and clicks its items, checking that Settings
 * activates once and Exit reaches the manager.
 */
extern alias App;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using App::Norlalor.LabelPrinterDesktop.Windows;
using App::Norlalor.LabelPrinterDesktop.Windows.TrayIcon;
using App::Norlalor.LabelPrinterDesktop.Windows.UI;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Norlalor.LabelPrinterDesktop.Core;
using Norlalor.LabelPrinterDesktop.Core.TrayIcon;
using Norlalor.LabelPrinterDesktop.Core.UI;
using Norlalor.LabelPrinterDesktop.Core.Update;
using Norlalor.LabelPrinterDesktop.Infrastructure.Configuration;

namespace Norlalor.LabelPrinterDesktop.Tests;

public class StartTests
{
    [Theory]
    [InlineData(false, typeof(ApplicationUpdater))]
    [InlineData(true, typeof(DummyApplicationUpdater))]
    public void Program_graph_resolves_the_root_interactor(bool disableUpdater, Type updater)
    {
        // ValidateOnBuild also checks the forms the activators resolve later.
        using var provider = ProgramServices(disableUpdater).BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true });

        // The activator is taken from the root provider and the interactor from inside a scope.
        Assert.NotNull(provider.GetRequiredService<RootActivator>());
        using (var scope = provider.CreateScope())
            Assert.NotNull(scope.ServiceProvider.GetRequiredService<RootInteractor>());
        Assert.IsType(updater, provider.GetRequiredService<IApplicationUpdater>());
    }

    [Fact]
    public void Tray_menu_opens_one_settings_window_and_exit_reaches_the_application_manager()
    {
        var fake = new FakeWindows();
        var services = ProgramServices(disableUpdater: true);
        // These registrations come after the program's own, so single-service resolution returns
        // the fakes.
        services.AddSingleton<IApplicationManager>(fake);
        services.AddScoped<IRootSettingsActivator>(_ => fake);
        using var provider = services.BuildServiceProvider();
        using var scope = provider.CreateScope();
        scope.ServiceProvider.GetRequiredService<RootInteractor>();
        // As RootTrayIconActivator joins them: the view and its interactor from one scope.
        var view = scope.ServiceProvider.GetRequiredService<TrayIconView>();
        scope.ServiceProvider.GetRequiredService<TrayIconInteractor>();
        // The menu is a private field, read by reflection to reach the items to click.
        var menu = (ContextMenuStrip)typeof(TrayIconView).GetField("_menu", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(view);

        Click("Settings");
        Click("Settings");
        // Two Settings clicks give a single activation.
        Assert.Equal(1, fake.SettingsActivations);
        Assert.Equal(0, fake.Exits);
        Click("Exit");
        Assert.Equal(1, fake.Exits);

        void Click(string text) => menu.Items.Cast<ToolStripItem>().Single(i => i.Text == text).PerformClick();
    }

    /// <summary>As Program.RunApplication registers the services.</summary>
    private static ServiceCollection ProgramServices(bool disableUpdater)
    {
        // Drops the opening brace of the shared config and prepends the updater flag, so both end
        // up in one JSON object.
        var json = $"{{\"DisableApplicationUpdater\":{(disableUpdater ? "true" : "false")}," + CoreHost.Config.Substring(1);
        var config = new ConfigurationBuilder().AddJsonStream(new MemoryStream(Encoding.UTF8.GetBytes(json))).Build();
        var services = new ServiceCollection();
        services.RegisterOptions(config);
        services.AddLabelPrinterDesktopCore(config);
        services.AddLabelPrinterDesktopWindows(config);
        return services;
    }
}
