extern alias App;
using System.Text;
using App::Norlalor.LabelPrinterDesktop.Windows;
using App::Norlalor.LabelPrinterDesktop.Windows.UI;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Norlalor.LabelPrinterDesktop.Core;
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
        var json = $"{{\"DisableApplicationUpdater\":{(disableUpdater ? "true" : "false")}," + CoreHost.Config.Substring(1);
        var config = new ConfigurationBuilder().AddJsonStream(new MemoryStream(Encoding.UTF8.GetBytes(json))).Build();
        // As Program.RunApplication builds it; ValidateOnBuild also checks the forms the activators resolve later.
        var services = new ServiceCollection();
        services.RegisterOptions(config);
        services.AddLabelPrinterDesktopCore(config);
        services.AddLabelPrinterDesktopWindows(config);
        using var provider = services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true });

        Assert.NotNull(provider.GetRequiredService<RootActivator>());
        using (var scope = provider.CreateScope())
            Assert.NotNull(scope.ServiceProvider.GetRequiredService<RootInteractor>());
        Assert.IsType(updater, provider.GetRequiredService<IApplicationUpdater>());
    }
}
