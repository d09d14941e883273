/*
 * Entry point. Main first lets CefSharp handle the call when the process is a browser sub-process.
 * Otherwise it takes the single-instance mutex and either signals the running instance or runs the
 * application. RunApplication builds configuration and the service container, initializes stores
 * and logging, activates the root UI scope and runs the Windows Forms message loop until
 * Application.Exit. The mutex is held until Main returns.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using CefSharp.BrowserSubprocess;
using Norlalor.LabelPrinterDesktop.Core;
using Norlalor.LabelPrinterDesktop.Core.Logging;
using Norlalor.LabelPrinterDesktop.Core.Server.Auth;
using Norlalor.LabelPrinterDesktop.Core.Settings;
using Norlalor.LabelPrinterDesktop.Core.UI;
using Norlalor.LabelPrinterDesktop.Infrastructure.Configuration;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Norlalor.LabelPrinterDesktop.Windows.UI;

namespace Norlalor.LabelPrinterDesktop.Windows;

class Program
{
    private static string ExecutableName => AppDomain.CurrentDomain.FriendlyName;
    
    [STAThread]
    static int Main(string[] args)
    {
        if (TryRunCefSharpBrowserSubProcess(args, out var exitCode))
        {
            return exitCode;
        }
        
        // The skip_mutex argument, passed by ApplicationManager.Restart, lets the new process
        // start while the exiting one may still hold the mutex.
        using var mutex = ApplicationMutex.TryAcquire(args.Contains("skip_mutex"));
        if (mutex == null)
        {
            ActivateRunningApp();
            // -1 marks a second instance that only asked the first one to come to the front.
            return -1;
        }

        RunApplication();
        return 0;
    }

    private static void ActivateRunningApp()
    {
        Console.Error.WriteLine($"{ExecutableName} is already running! Exiting the application.");
        ApplicationManager.ActivateRunningApp();
    }
    
    private static bool TryRunCefSharpBrowserSubProcess(string[] args, out int exitCode)
    {
        exitCode = SelfHost.Main(args);
        // Browser sub-processes always return non-negative exit code.
        return exitCode >= 0;
    }

    private static void RunApplication()
    {
        try
        {
            var services = new ServiceCollection();

            // Later files override keys from earlier ones, and only appsettings.json is required.
            var config = new ConfigurationBuilder()
                .AddJsonFile("appsettings.json")
                .AddJsonFile("appsettings.local.default.json", true)
                .AddJsonFile("appsettings.local.specific.json", true)
                .Build();

            services.RegisterOptions(config);
            services.AddLabelPrinterDesktopCore(config);
            services.AddLabelPrinterDesktopWindows(config);

            using var provider = services.BuildServiceProvider();

            // Resolved outside the inner try so the finally block can signal it; errors thrown
            // before the logger exists reach only the message box.
            var applicationManager = provider.GetRequiredService<IApplicationManager>();
            provider.GetRequiredService<ISettingsStore>().Initialize();
            provider.GetRequiredService<IAuthTokenStore>().Initialize();
            LoggerConfiguration.Initialize(provider);
            
            var logger = provider.GetRequiredService<ILogger<Program>>();
            try
            {
                logger.LogInformation("Application was started");
                // Must run before any form is created, since SetCompatibleTextRenderingDefault
                // throws once a window exists.
                ApplicationConfiguration.Initialize();
                using (provider.GetRequiredService<RootActivator>().Activate())
                {
                    // Application.Run with no form returns only after Application.Exit; the root
                    // scope is disposed after that.
                    Application.Run();
                }
            }
            catch (Exception error)
            {
                logger.LogError(error, "Fatal error was encountered during application execution");
                throw;
            }
            finally
            {
                applicationManager.NotifyApplicationStopping();
            }
        }
        catch (Exception error)
        {
            MessageBox.Show($"Fatal error was encountered during application execution: {error.Message}", "Fatal error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            throw;
        }
    }
}
