/*
 * Groups the server, license and heartbeat settings, each optional, under one object.
 */
namespace Norlalor.LabelPrinterDesktop.Infrastructure.Configuration;

public class AppOptions
{
    public ServersOptions? Servers { get; set; }
    
    public LicenseConfig? License { get; set; }
    
    public HeartbeatOptions? Heartbeat { get; set; }
}
