// Example: how another service uses the label printer client library (003). It registers the
// clients with AddLabelPrinterClient, sends one packaging label and a heartbeat.
// Run: dotnet run --project examples/LabelPrinterClientExample -- [serverUrl] [labelId]
// (defaults: http://127.0.0.1:5080, the stand-in server of stubs/LabelPrinterServer; a new label id).
using Microsoft.Extensions.DependencyInjection;
using Norlalor.LabelPrinter.Client;
using Norlalor.LabelPrinter.Contracts;
using Norlalor.Primitives;

var serverUrl = new Uri(args.Length > 0 ? args[0] : "http://127.0.0.1:5080");
var labelId = args.Length > 1 ? args[1] : Uuid.CreateVersion7().ToString();

await using var services = new ServiceCollection()
    .AddLabelPrinterClient(new LabelPrinterClientOptions(serverUrl))
    .BuildServiceProvider();
var client = services.GetRequiredService<ILabelPrinterClient>();

var now = DateTime.Now;
var request = new PrintPackagingLabelRequest(labelId, "packaging_58x40", new Dictionary<string, object>
{
    ["ProductName"] = "Pizza dough 30 cm",
    ["PackedAt"] = now.ToString("dd.MM HH:mm"),
    ["UseBy"] = now.AddHours(48).ToString("dd.MM HH:mm"),
    ["Weight"] = "250 g",
});
await client.PrintPackagingLabel(request, CancellationToken.None);
Console.WriteLine($"Packaging label {labelId} sent to {serverUrl}");

await client.SendHeartbeat(CancellationToken.None);
Console.WriteLine("Heartbeat sent");
