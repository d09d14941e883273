/*
 * Exercises the server-facing parts of the core against a started CoreHost. Its fake HTTP client
 * records every call and answers through a Reply function. The tests cover the HTML templater
 * fetching, patching, caching and revalidating templates; TemplatePatcher on its own; JSON reading
 * of replies with their error mapping; and the heartbeat. The fake clock is moved by hand to drive
 * cache expiry and also records requested delays, so nothing waits on real time beyond polling
 * with CoreHost.Until.
 */
using System.Net;
using System.Net.Http.Headers;
using Microsoft.Extensions.DependencyInjection;
using Norlalor.LabelPrinter.Contracts.Authentication;
using Norlalor.LabelPrinterDesktop.Core.Common;
using Norlalor.LabelPrinterDesktop.Core.Labels;
using Norlalor.LabelPrinterDesktop.Core.Rendering;
using Norlalor.LabelPrinterDesktop.Core.Server;
using Norlalor.LabelPrinterDesktop.Core.Server.Auth;
using Norlalor.LabelPrinterDesktop.Core.Server.Heartbeat;

namespace Norlalor.LabelPrinterDesktop.Tests;

public class ServerTests
{
    /// <summary>
    /// Its template id T1 matches the id in the fake reply, and Name fills the {{Name}}
    /// placeholder.
    /// </summary>
    private static readonly Label PizzaLabel = new("L1", "T1", 0, new Dictionary<string, object> { ["Name"] = "Pizza" }, 1);

    /// <summary>
    /// Builds a template reply carrying an ETag and a 60-second max-age, which the caching test
    /// relies on for expiry and revalidation.
    /// </summary>
    private static HttpResponseMessage Template(string content, string etag)
    {
        var response = FakeHttp.Json($"{{\"id\":\"T1\",\"name\":\"t\",\"content\":\"{content}\"}}");
        response.Headers.ETag = new EntityTagHeaderValue(etag);
        response.Headers.CacheControl = new CacheControlHeaderValue { MaxAge = TimeSpan.FromSeconds(60) };
        return response;
    }

    [Theory]
    [InlineData(304, "<p style='color:red'>Pizza</p>")]
    [InlineData(200, "<b>New Pizza</b>")]
    [InlineData(500, "<p style='color:red'>Pizza</p>")]
    public async Task Server_templates_are_patched_cached_and_revalidated_with_their_ETag(int revalidation, string html)
    {
        using var host = new CoreHost(CoreHost.Settings()).Start();
        // A request without If-None-Match gets v1. A revalidation gets a new v2 template for 200,
        // or otherwise the bare status, where both 304 and 500 keep the cached v1 in use.
        host.Http.Reply = c => !c.Headers.ContainsKey("If-None-Match") ? Template("<p style='transform:rotate(90deg); color:red'>{{Name}}</p>", "\"v1\"")
            : revalidation == 200 ? Template("<b>New {{Name}}</b>", "\"v2\"") : new HttpResponseMessage((HttpStatusCode)revalidation);
        var templater = host.Get<IHtmlTemplater>();
        // The transform declaration is stripped from the fetched template before {{Name}} is
        // filled, leaving the red paragraph.
        Assert.Equal("<p style='color:red'>Pizza</p>", await templater.ToHtml(PizzaLabel, default));
        // At 30 s the 60-second max-age hasn't run out, so the second render comes from the cache
        // and there is still one HTTP call.
        host.Clock.UtcNow += TimeSpan.FromSeconds(30);
        Assert.Equal("<p style='color:red'>Pizza</p>", await templater.ToHtml(PizzaLabel, default));
        Assert.Single(host.Http.Calls);
        // 30 + 31 = 61 s passes the max-age, so this render sends a conditional request.
        host.Clock.UtcNow += TimeSpan.FromSeconds(31);
        Assert.Equal(html, await templater.ToHtml(PizzaLabel, default));
        var revalidated = host.Http.Calls[1];
        // The revalidation goes to the configured server's templates path and carries the v1 ETag
        // and the stored auth token.
        Assert.Equal(("http://a.test/templates/T1", "\"v1\"", "tok"), (revalidated.Uri.ToString(), revalidated.Headers["If-None-Match"], revalidated.Headers["AuthToken"]));
    }

    [Theory]
    [InlineData(null, "Attempt to get Template without serverBaseUri or authToken")]
    [InlineData("tok", "Unknown template id")]
    public async Task Server_template_needs_a_token_and_a_known_id(string? token, string error)
    {
        using var host = new CoreHost(CoreHost.Settings(token)).Start();
        // Without a token the error comes before any request (0 calls). With a token one request
        // is made, and its reply yields the unknown-id error.
        var e = await Assert.ThrowsAsync<Exception>(() => host.Get<IHtmlTemplater>().ToHtml(PizzaLabel, default));
        Assert.Equal(error, e.Message);
        Assert.Equal(token == null ? 0 : 1, host.Http.Calls.Length);
    }

    /// <summary>
    /// Only transform and transform-origin declarations are removed, along with their own semicolon
    /// and following space. text-transform is kept, and a semicolon ending the previous declaration
    /// stays, as in a{color:red;}.
    /// </summary>
    [Theory]
    [InlineData("a{transform:rotate(90deg); color:red}", "a{color:red}")]
    [InlineData("a{color:red;transform:rotate(90deg)}", "a{color:red;}")]
    [InlineData("a{transform-origin:0 0; transform:rotate(90deg);}", "a{}")]
    [InlineData("a{transform-origin:left}", "a{}")]
    [InlineData("a{color:red}", "a{color:red}")]
    [InlineData("a{text-transform:uppercase; color:red}", "a{text-transform:uppercase; color:red}")]
    public void Template_patcher_strips_transforms(string template, string patched) => Assert.Equal(patched, TemplatePatcher.Patch(template));

    /// <summary>
    /// A 401 maps to AuthTokenRejectedException, a 500 to HttpRequestException and a JSON null body
    /// to InvalidOperationException. A 200 with an object is deserialized.
    /// </summary>
    [Theory]
    [InlineData(401, "{}", typeof(AuthTokenRejectedException))]
    [InlineData(500, "{}", typeof(HttpRequestException))]
    [InlineData(200, "null", typeof(InvalidOperationException))]
    [InlineData(200, """{"token":"t"}""", null)]
    public async Task Replies_are_read_as_json_with_401_meaning_a_rejected_token(int status, string body, Type? error)
    {
        // The extension runs on a Task of the response, so the fake reply is wrapped in a finished
        // task.
        var read = () => Task.FromResult(FakeHttp.Json(body, (HttpStatusCode)status)).ReadResponseAsJson<RefreshTokenResponse>(new JsonSerializerOptionsProvider().ForHttpClient());
        if (error == null) Assert.Equal("t", (await read()).Token);
        else Assert.IsType(error, await Assert.ThrowsAnyAsync<Exception>(read));
    }

    [Fact]
    public async Task Heartbeat_posts_with_the_token_every_configured_interval()
    {
        using var host = new CoreHost(CoreHost.Settings()).Start();
        host.Http.Reply = _ => new HttpResponseMessage(HttpStatusCode.OK);
        // The service is resolved from a scope, and the test stays in that scope until two posts
        // are recorded.
        using (var scope = host.Provider.CreateScope())
        {
            scope.ServiceProvider.GetRequiredService<HeartbeatService>().Start();
            await CoreHost.Until(() => host.Http.Calls.Length >= 2);
        }
        var beat = host.Http.Calls[0];
        Assert.Equal((HttpMethod.Post, "http://a.test/heartbeat", "tok", "v1.2.3"), (beat.Method, beat.Uri.ToString(), beat.Headers["AuthToken"], beat.Headers["AppVersion"]));
        // The first delay requested from the fake clock is the 30-second heartbeat interval.
        Assert.Equal(TimeSpan.FromSeconds(30), host.Clock.Delays[0]);
    }
}
