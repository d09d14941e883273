/*
 * Tests how the label printer HTTP client registers in dependency injection, using an in-memory
 * handler in place of the network so each call is recorded and never sent. A test builds a
 * provider, makes one named call through Send, then checks the recorded method, absolute URI,
 * media type and body. The cases cover each call's endpoint and JSON payload, how the response
 * status decides whether the call faults, keyed clients aimed at different hosts, and the refusal
 * of a relative host.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Norlalor.LabelPrinter.Contracts;
using Norlalor.LabelPrinter.Contracts.Settings;

namespace Norlalor.LabelPrinter.Client.Tests;

public class LabelPrinterClientTests
{
    /// <summary>
    /// Records every request and answers each one with Status. The factory returns this one
    /// instance for every client built from the provider, so all keyed and unkeyed clients write
    /// into the same Requests list.
    /// </summary>
    private sealed class Server : HttpMessageHandler
    {
        public readonly List<(HttpMethod Method, Uri Uri, string? ContentType, string Body)> Requests = new();
        public HttpStatusCode Status = HttpStatusCode.OK;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Content is read without a null check, so every call under test must send a body;
            // even the heartbeat case expects the body "{}".
            Requests.Add((request.Method, request.RequestUri!, request.Content?.Headers.ContentType?.MediaType, await request.Content!.ReadAsStringAsync(ct)));
            return new HttpResponseMessage(Status);
        }
    }

    private static ServiceProvider Provider(Server server, Action<IServiceCollection> register)
    {
        var services = new ServiceCollection();
        register(services);
        // ConfigureHttpClientDefaults applies to every client the register action added, so each
        // of them sends through the same recorder.
        services.ConfigureHttpClientDefaults(b => b.ConfigurePrimaryHttpMessageHandler(() => server));
        return services.BuildServiceProvider();
    }

    private static readonly Dictionary<string, object> Fields = new() { ["Name"] = "Pizza" };

    /// <summary>
    /// Maps a call name to one client method. A null key resolves the unkeyed client and settings
    /// client, any other key resolves the keyed pair. Any name not listed, such as "templates",
    /// falls through to SetPizzeriaTemplates on the settings client.
    /// </summary>
    private static Task Send(IServiceProvider sp, string call, object? key = null)
    {
        var client = key == null ? sp.GetRequiredService<ILabelPrinterClient>() : sp.GetRequiredKeyedService<ILabelPrinterClient>(key);
        var settings = key == null ? sp.GetRequiredService<ILabelPrinterSettingsClient>() : sp.GetRequiredKeyedService<ILabelPrinterSettingsClient>(key);
        return call switch
        {
            "packaging" => client.PrintPackagingLabel(new PrintPackagingLabelRequest("L1", "T1", Fields, 2), default),
            "drink" => client.PrintDrinkLabel(new PrintPackagingLabelRequest("L1", "T1", Fields), default),
            "snacks" => client.PrintSnacksLabel(new PrintPackagingLabelRequest("L1", "T1", Fields), default),
            "shelf life" => client.PrintShelfLifeLabel(new PrintShelfLifeLabelRequest("L1", "T1", Fields), default),
            "product details" => client.PrintProductDetailsLabel(new PrintProductDetailsLabelRequest("L1", "T1", Fields), default),
            "warehouse" => client.PrintManufactureWarehouseLabel(new PrintManufactureWarehouseLabelRequest("L1", "T1", Fields), default),
            "heartbeat" => client.SendHeartbeat(default),
            _ => settings.SetPizzeriaTemplates(new SetPizzeriaTemplatesRequest([new PizzeriaTemplate("T1", "Pizza box", "<b>{{Name}}</b>")]), default),
        };
    }

    [Theory]
    [InlineData("packaging", "/api/internal/print/packaging_label", "\"LabelId\":\"L1\"")]
    [InlineData("drink", "/api/internal/print/drink_label", "\"TemplateId\":\"T1\"")]
    [InlineData("snacks", "/api/internal/print/snacks_label", "\"Name\":\"Pizza\"")]
    [InlineData("shelf life", "/api/internal/print/shelf_life_label", "\"LabelId\":\"L1\"")]
    [InlineData("product details", "/api/internal/print/product_details_label", "\"LabelId\":\"L1\"")]
    [InlineData("warehouse", "/api/internal/print/manufacture_warehouse_label", "\"LabelId\":\"L1\"")]
    [InlineData("heartbeat", "/heartbeat", "{}")]
    [InlineData("templates", "/api/internal/settings/set_pizzeria_templates", "\"Content\":\"\\u003Cb\\u003E{{Name}}\\u003C/b\\u003E\"")]
    public async Task Each_request_is_posted_as_json_to_its_endpoint(string call, string path, string json)
    {
        var server = new Server();
        using var sp = Provider(server, s => s.AddLabelPrinterClient(new LabelPrinterClientOptions(new Uri("http://printer.test/base/"))));
        await Send(sp, call);
        var request = Assert.Single(server.Requests);
        // One tuple comparison covers the method, the full URI and the media type together.
        Assert.Equal((HttpMethod.Post, "http://printer.test" + path, "application/json"), (request.Method, request.Uri.ToString(), request.ContentType));
        // The snippet only has to appear somewhere in the body, and case is ignored, so
        // property-name casing and the case of escape hex digits do not matter.
        Assert.Contains(json, request.Body, StringComparison.OrdinalIgnoreCase);
    }

    [Theory]
    [InlineData(HttpStatusCode.NoContent, false)]
    [InlineData(HttpStatusCode.BadRequest, true)]
    public async Task A_non_success_status_faults_the_call(HttpStatusCode status, bool faults)
    {
        var server = new Server { Status = status };
        // Retries are turned off so the BadRequest row faults on its single attempt. The rows
        // expect 204 to count as success and 400 to raise HttpRequestException carrying that
        // status.
        using var sp = Provider(server, s => s.AddLabelPrinterClient(new LabelPrinterClientOptions(new Uri("http://printer.test/"), r => r.RetryCount = 0)));
        // The call starts before the branch, so both the throw assertion and the plain await
        // observe the same task.
        var call = Send(sp, "packaging");
        if (faults) Assert.Equal(status, (await Assert.ThrowsAsync<HttpRequestException>(() => call)).StatusCode);
        else await call;
    }

    [Theory]
    [InlineData("packaging")]
    [InlineData("templates")]
    public async Task Keyed_clients_each_reach_their_own_host(string call)
    {
        var server = new Server();
        // Both keyed clients share the one recorder, so the order of hosts in Requests shows which
        // host each key reached.
        using var sp = Provider(server, s => s
            .AddKeyedLabelPrinterClient("moscow", new LabelPrinterClientOptions(new Uri("http://moscow.test/")))
            .AddKeyedLabelPrinterClient("kazan", new LabelPrinterClientOptions(new Uri("http://kazan.test/"))));
        await Send(sp, call, "kazan");
        await Send(sp, call, "moscow");
        Assert.Equal(new[] { "kazan.test", "moscow.test" }, server.Requests.Select(r => r.Uri.Host));
        // The options are also resolvable under their key, with the host that was passed in.
        Assert.Equal(new Uri("http://kazan.test/"), sp.GetRequiredKeyedService<LabelPrinterClientOptions>("kazan").LabelPrinterHost);
    }

    /// <summary>
    /// ParamName must equal the constructor parameter's name, so renaming that parameter breaks
    /// this test.
    /// </summary>
    [Fact]
    public void A_relative_host_is_refused() =>
        Assert.Equal("labelPrinterHost", Assert.Throws<ArgumentException>(() => new LabelPrinterClientOptions(new Uri("/printer", UriKind.Relative))).ParamName);
}
