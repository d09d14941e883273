/*
 * Registers the Windows implementations of the core services. Most services are singletons shared
 * for the whole run. Forms, views and activators are scoped, so each activator's scope gets its
 * own form and disposes it with the scope. Where a concrete class is registered and then mapped to
 * interfaces through a factory, each interface resolves to that same instance within its lifetime.
 */
using Norlalor.LabelPrinterDesktop.Core;
using Norlalor.LabelPrinterDesktop.Core.Auth;
using Norlalor.LabelPrinterDesktop.Core.Common;
using Norlalor.LabelPrinterDesktop.Core.Printing;
using Norlalor.LabelPrinterDesktop.Core.Rendering;
using Norlalor.LabelPrinterDesktop.Core.Server;
using Norlalor.LabelPrinterDesktop.Core.Settings;
using Norlalor.LabelPrinterDesktop.Core.TrayIcon;
using Norlalor.LabelPrinterDesktop.Core.UI;
using Norlalor.LabelPrinterDesktop.Core.Update;
using Norlalor.LabelPrinterDesktop.Windows.Auth;
using Norlalor.LabelPrinterDesktop.Windows.Common;
using Norlalor.LabelPrinterDesktop.Windows.Printing;
using Norlalor.LabelPrinterDesktop.Windows.Rendering;
using Norlalor.LabelPrinterDesktop.Windows.Server;
using Norlalor.LabelPrinterDesktop.Windows.Settings;
using Norlalor.LabelPrinterDesktop.Windows.TrayIcon;
using Norlalor.LabelPrinterDesktop.Windows.Update;
using Norlalor.LabelPrinterDesktop.Windows.UI;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Norlalor.LabelPrinterDesktop.Windows;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddLabelPrinterDesktopWindows(this IServiceCollection services, IConfigurationRoot config)
    {
        services.AddSingleton<IApplicationManager, ApplicationManager>();
        services.AddSingleton<IErrorLocalizer, ErrorLocalizer>();
        services.AddSingleton<CefSharpHtmlRenderer>();
        // Both interfaces resolve to the single CefSharpHtmlRenderer instance, so no separate
        // renderers are created.
        services.AddSingleton<IHtmlRenderer>(provider => provider.GetRequiredService<CefSharpHtmlRenderer>());
        services.AddSingleton<ICefSharpHtmlRenderer>(provider => provider.GetRequiredService<CefSharpHtmlRenderer>());
        services.AddSingleton<IDocumentRenderer, DocumentRenderer>();
        services.AddSingleton<IPrintSpooler, PrintSpooler>();
        services.AddSingleton<ApplicationUpdaterConfig>();
        services.AddSingleton<IFileSystem, FileSystem>();
        // A missing key reads as false, so the real updater is used unless the setting is true.
        // With the dummy updater, the update helpers below are not registered, and resolving any
        // of them then fails.
        if (config.GetValue<bool>("DisableApplicationUpdater"))
        {
            services.AddSingleton<IApplicationUpdater, DummyApplicationUpdater>();
        }
        else
        {
            services.AddSingleton<IApplicationUpdater, ApplicationUpdater>();
            services.AddSingleton<IInstallDirectoryCleaner, InstallDirectoryCleaner>();
            services.AddSingleton<IApplicationVersionClient, ApplicationVersionClient>();
            services.AddSingleton<IApplicationExtractor, ApplicationExtractor>();
            services.AddSingleton<IUpdateValidator, UpdateValidator>();
            services.AddSingleton<IPowershellClient, PowershellClient>();
        }
        services.AddSingleton<IPrinterJobsInfoProvider, PrinterJobsInfoProvider>();
        services.AddSingleton<IPrintQueueManager, PrintQueueManager>();
        services.AddSingleton<IClientInfoProvider, ClientInfoProvider>();
        services.AddSingleton<IDataProtector, DataProtector>();

        // Scoped: each scope created by an activator gets a fresh form, disposed when the scope
        // is.
        services.AddScoped<UpdateNotificationForm>();
        services.AddScoped<ISettingsUpdateNotificationActivator, SettingsUpdateNotificationActivator>();
        services.AddScoped<SettingsForm>();
        // Within one scope ISettingsView and SettingsForm are the same object, so code that asks
        // for the view and the activator that shows the form share one object.
        services.AddScoped<ISettingsView>(x => x.GetRequiredService<SettingsForm>());
        services.AddScoped<IRootSettingsActivator, RootSettingsActivator>();
        services.AddScoped<TrayIconView>();
        services.AddScoped<ITrayIconView>(x => x.GetRequiredService<TrayIconView>());
        services.AddScoped<IRootTrayIconActivator, RootTrayIconActivator>();
        services.AddScoped<AuthForm>();
        services.AddScoped<IAuthView>(x => x.GetRequiredService<AuthForm>());
        services.AddScoped<ISettingsAuthActivator, SettingsAuthActivator>();
        // Resolved from the root provider in Program, so it lives until that provider is disposed.
        services.AddScoped<RootActivator>();

        return services;
    }
}
