/*
 * Registers the desktop client's core services with the dependency injection container and returns
 * the same collection so calls can be chained. Most services are singletons, while interactors and
 * presenters are scoped per resolution scope. Typed and named HTTP clients come from the client
 * factory, and some get extra handlers or policies. The order matters in two places: the label
 * processor decorators must follow their base registration, and the tray icon publisher must
 * resolve to the one RootChannel instance.
 */
using Norlalor.LabelPrinterDesktop.Core.Auth;
using Norlalor.LabelPrinterDesktop.Core.Common;
using Norlalor.LabelPrinterDesktop.Core.Labels;
using Norlalor.LabelPrinterDesktop.Core.Labels.Deduplication;
using Norlalor.LabelPrinterDesktop.Core.Labels.Timeout;
using Norlalor.LabelPrinterDesktop.Core.Server.Caching;
using Norlalor.LabelPrinterDesktop.Core.Server.Heartbeat;
using Norlalor.LabelPrinterDesktop.Core.Logging;
using Norlalor.LabelPrinterDesktop.Core.Printing;
using Norlalor.LabelPrinterDesktop.Core.Rendering;
using Norlalor.LabelPrinterDesktop.Core.Server;
using Norlalor.LabelPrinterDesktop.Core.Server.Auth;
using Norlalor.LabelPrinterDesktop.Core.Server.LabelFetching;
using Norlalor.LabelPrinterDesktop.Core.Settings;
using Norlalor.LabelPrinterDesktop.Core.TrayIcon;
using Norlalor.LabelPrinterDesktop.Core.UI;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Options;
using Scrutor;
using Serilog;

namespace Norlalor.LabelPrinterDesktop.Core;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddLabelPrinterDesktopCore(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddSingleton<JsonSerializerOptionsProvider>();

        // Named client for the logging sink. The retry policy applies only to clients created
        // under this name.
        services
            .AddHttpClient(Constants.NamedHttpClients.LoggingSink)
            .AddPolicyHandler(ResiliencePolicies.GetLoggingSinkRetryPolicy());

        services.AddSingleton<IAsyncHelper, AsyncHelper>();

        services.AddMemoryCache();

        services.AddLogging(builder =>
        {
            // With dispose set to true, the logging provider owns the Serilog logger and disposes
            // it together with the provider.
            builder.AddSerilog(dispose: true);
        });

        // Registered as transient because the client factory builds a new handler chain for each
        // pipeline it creates and needs a fresh handler instance each time.
        services.AddTransient<CachingHttpMessageHandler>();

        services.AddScoped<SettingsInteractor>();
        services.AddScoped<PrinterTypesFetcher>();
        services.AddSingleton<IPrinterTypesFetcherClient, PrinterTypesFetcherClient>();

        services
            .AddHttpClient<ITemplatesClient, TemplatesClient>()
            .AddHttpMessageHandler<CachingHttpMessageHandler>();

        services.AddScoped<AuthInteractor>();
        services.AddSingleton<IAuthManager, AuthManager>();
        services.AddHttpClient<IAuthClient, AuthClient>();
        services.AddScoped<AuthPresenter>();

        services.AddScoped<TrayIconInteractor>();

        services.AddSingleton<RootChannel>();
        // Resolves the interface to the same RootChannel singleton, so tray icon calls raise
        // events on the instance that other code subscribes to.
        services.AddSingleton<ITrayIconPublisher>(x => x.GetRequiredService<RootChannel>());
        services.AddScoped<RootInteractor>();

        services.AddSingleton<DeferredLogsWorker>();
        services.AddSingleton<ServerEndpointsManager>();
        services.AddSingleton<ISettingsStore, SettingsStore>();

        services.AddSingleton<ITemplateProvider, TemplateProvider>();
        services.AddSingleton<IHtmlTemplater, HtmlTemplater>();

        services.AddSingleton<ILabelProcessor, LabelProcessor>();
        // Decorate wraps the registration made before it, so the order matters. The resolved
        // ILabelProcessor is DeduplicationFilter around TimeoutFilter around LabelProcessor, and
        // Scrutor throws if no ILabelProcessor is registered yet.
        services.Decorate<ILabelProcessor, TimeoutFilter>();
        services.Decorate<ILabelProcessor, DeduplicationFilter>();
        services.AddSingleton<ICopiesPrintModeProvider, CopiesPrintModeProvider>();

        services.AddSingleton<IAuthTokenStore, AuthTokenStore>();
        services.AddTransient<IAuthStateContext, AuthStateContext>();
        services.AddSingleton<ILabelFetcherClient, LabelFetcherClient>();
        services.AddSingleton<LabelFetcher>();
        services.AddSingleton<IClock, Common.Clock>();
        services.AddSingleton<HeadersManager>();

        // As an options configurator, this runs when the factory configures each client it builds,
        // whether named or typed.
        services.AddSingleton<IConfigureOptions<HttpClientFactoryOptions>, HttpClientDefaultHeadersConfigurator>();
        
        services.AddHeartbeat();

        return services;
    }
}
