/*
 * Exercises device sign-in in the desktop core: requesting a pairing code, polling for the
 * registration outcome, the pairing window's retry loop, switching servers during polling, reading
 * claims from a token, and a print mode that depends on the unit. Each test starts a CoreHost with
 * no stored token, scripts FakeHttp.Reply, then reads the recorded requests back by path. Tokens
 * pass through the fake protector, so a saved token shows up in the settings file as "enc:"
 * followed by the token.
 */
using System.Net;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Norlalor.LabelPrinterDesktop.Core.Auth;
using Norlalor.LabelPrinterDesktop.Core.Printing;
using Norlalor.LabelPrinterDesktop.Core.Server;
using Norlalor.LabelPrinterDesktop.Core.Server.Auth;

namespace Norlalor.LabelPrinterDesktop.Tests;

public class AuthTests
{
    /// <summary>
    /// Canned server replies. Registered carries confirmation code 42, which the window is expected
    /// to show as "0042", and an expiry ten minutes after the fake clock's starting time.
    /// </summary>
    private const string Registered = """{"pendingRegistrationId":"0123456789abcdef0123456789abcdef","confirmationCode":42,"expiresUtc":"2025-01-01T12:10:00+00:00"}""";
    private const string Pending = """{"status":"Pending"}""";
    private const string Success = """{"status":"Completed","result":"Success","token":"new-token"}""";
    private const string NoToken = """{"status":"Completed","result":"Success"}""";
    private const string Failed = """{"status":"Completed","result":"Error","errorCode":"E1"}""";

    /// <summary>
    /// The first register call gets 502 and every later one gets Registered, so the code must retry
    /// registration. Check replies are taken from checks in order, where "500" means an Internal
    /// Server Error response.
    /// </summary>
    private static CoreHost Unregistered(params string[] checks)
    {
        var host = new CoreHost(CoreHost.Settings(token: null)).Start();
        var registerReplies = 0;
        var queue = new Queue<string>(checks);
        host.Http.Reply = c =>
        {
            if (c.Uri.AbsolutePath == "/auth/devices/register")
                return ++registerReplies == 1 ? new HttpResponseMessage(HttpStatusCode.BadGateway) : FakeHttp.Json(Registered);
            // Once a single entry remains it is peeked rather than dequeued, so the last scripted
            // reply answers every later check.
            var next = queue.Count > 1 ? queue.Dequeue() : queue.Peek();
            return next == "500" ? new HttpResponseMessage(HttpStatusCode.InternalServerError) : FakeHttp.Json(next);
        };
        return host;
    }

    /// <summary>
    /// Each outcome is "result@check requests so far", and one CheckRegistration call keeps polling
    /// until it gets an outcome. In row four, four 500s and then Failed end the first call at the
    /// fifth request with False, and four more 500s and Success give True at the tenth. In the last
    /// row five 500s in a row make the first call throw, then four more 500s and Success give
    /// True@10. Row two shows that a success without a token keeps polling.
    /// </summary>
    [Theory]
    [InlineData("True@2", "new-token", Pending, Success)]
    [InlineData("True@2", "new-token", NoToken, Success)]
    [InlineData("False@1", null, Failed)]
    [InlineData("False@5,True@10", "new-token", "500", "500", "500", "500", Failed, "500", "500", "500", "500", Success)]
    [InlineData("HttpRequestException@5,True@10", "new-token", "500", "500", "500", "500", "500", "500", "500", "500", "500", Success)]
    public async Task Registration_polls_until_an_outcome_and_gives_up_after_five_errors_in_a_row(string outcomes, string? token, params string[] checks)
    {
        // GetCode must get past the first 502 register reply to return 42.
        using var host = Unregistered(checks);
        var manager = host.Get<IAuthManager>();
        Assert.Equal(42, await manager.GetCode(default));
        var results = new List<string>();
        // Stops once every scripted reply has been used; after that the last reply would only
        // repeat.
        while (host.Http.To("/auth/devices/check-registration").Length < checks.Length)
        {
            string outcome;
            try { outcome = (await manager.CheckRegistration(default)).ToString(); }
            catch (Exception e) { outcome = e.GetType().Name; }
            results.Add(outcome + "@" + host.Http.To("/auth/devices/check-registration").Length);
        }
        Assert.Equal(outcomes, string.Join(",", results));
        // The first check request must carry the pendingRegistrationId from the register reply.
        Assert.Contains("0123456789abcdef0123456789abcdef", host.Http.To("/auth/devices/check-registration")[0].Body);
        Assert.Equal(token, host.Get<IAuthTokenStore>().GetAuthToken());
        // The token is expected in the settings file only in its protected form.
        Assert.Equal(token != null, File.ReadAllText(host.SettingsPath).Contains("\"enc:new-token\""));
    }

    [Fact]
    public async Task Registration_cannot_be_checked_before_a_code_was_requested()
    {
        using var host = Unregistered(Success);
        // No code has been requested, so there is no pending registration to check.
        await Assert.ThrowsAsync<InvalidOperationException>(() => host.Get<IAuthManager>().CheckRegistration(default));
    }

    /// <summary>
    /// Success ends after one round with "0042" and one Complete call. With Failed, after three
    /// rounds the window shows "----" and the error code name, which is what the fake localizer
    /// returns. Register is called rounds + 1 times because the first register reply is 502.
    /// </summary>
    [Theory]
    [InlineData(Success, "0042", "", 1, 1)]
    [InlineData(Failed, "----", "RegistrationAttemptsLimitExceeded", 0, 3)]
    public async Task Pairing_window_shows_the_code_then_signs_in_or_stops_at_the_attempts_limit(string check, string pin, string error, int completed, int rounds)
    {
        using var host = Unregistered(check);
        using var scope = host.Provider.CreateScope();
        scope.ServiceProvider.GetRequiredService<AuthInteractor>().Activate();
        await CoreHost.Until(() => completed == 1 ? host.Ui.Completed == 1 : host.Ui.Error == error);
        Assert.Equal((pin, error, completed), (host.Ui.PinCode, host.Ui.Error, host.Ui.Completed));
        Assert.Equal(rounds + 1, host.Http.To("/auth/devices/register").Length);
        Assert.Equal(completed == 1 ? "new-token" : null, host.Get<IAuthTokenStore>().GetAuthToken());
    }

    /// <summary>
    /// Server a answers Failed to its first two checks and Pending after that, while server b only
    /// answers Pending.
    /// </summary>
    [Fact]
    public async Task Choosing_another_server_near_the_attempts_limit_leaves_the_new_session_polling_without_the_limit_error()
    {
        using var host = new CoreHost(CoreHost.Settings(token: null)).Start();
        var aChecks = 0;
        host.Http.Reply = c => c.Uri.AbsolutePath.EndsWith("/register") ? FakeHttp.Json(Registered)
            : FakeHttp.Json(c.Uri.Host == "a.test" && Interlocked.Increment(ref aChecks) <= 2 ? Failed : Pending);
        using var scope = host.Provider.CreateScope();
        scope.ServiceProvider.GetRequiredService<AuthInteractor>().Activate();
        // Waits until a has been checked more than three times, so its session is already past
        // both failures before the switch.
        await CoreHost.Until(() => Volatile.Read(ref aChecks) > 3);

        // Index 1 is OtherServer in CoreHost.Config, whose host is b.test.
        host.Ui.SelectServer(host.Get<ServerEndpointsManager>().GetServers()[1]);
        await CoreHost.Until(() => host.Http.To("/auth/devices/check-registration").Count(c => c.Uri.Host == "b.test") > 20);
        // The cancelled loop ends within milliseconds; it must not show the limit error then.
        await Assert.ThrowsAsync<TimeoutException>(() => CoreHost.Until(() => host.Ui.Error != "", 1000));
        // The new session still shows the code from the Registered reply.
        Assert.Equal("0042", host.Ui.PinCode);
    }

    /// <summary>
    /// Builds an unsigned token: base64url header with "alg":"none", base64url payload, and an
    /// empty signature after the last dot.
    /// </summary>
    internal static string Jwt(string payload) => B64("""{"alg":"none","typ":"JWT"}""") + "." + B64(payload) + ".";
    /// <summary>
    /// Base64url form: padding removed, '+' becomes '-' and '/' becomes '_'.
    /// </summary>
    private static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Row one reads all three claims. In row two each claim has the wrong type, so each reads as
    /// null. In row three "Country_Id" differs only in case and is not read, the unit is absent,
    /// and the boolean false is read.
    /// </summary>
    [Theory]
    [InlineData("""{"country_id":643,"unit_id":"000d3a25d54580e611e75b196d1b57f4","skip_negotiation":true}""", 643, "000d3a25d54580e611e75b196d1b57f4", true)]
    [InlineData("""{"country_id":"ru","unit_id":"not-a-uuid","skip_negotiation":"maybe"}""", null, null, null)]
    [InlineData("""{"Country_Id":1,"skip_negotiation":false}""", null, null, false)]
    public void Token_claims_are_read_from_the_unsigned_payload(string payload, int? country, string? unit, bool? skipNegotiation)
    {
        var token = Jwt(payload);
        Assert.Equal(country, token.GetCountryIdFromAuthToken());
        Assert.Equal(unit, token.GetUnitIdFromAuthToken()?.ToString());
        Assert.Equal(skipNegotiation, token.GetSkipNegotiationFromAuthToken());
    }

    [Theory]
    [InlineData("000d3a25d54580e611e75b196d1b57f4", true)]
    [InlineData("000d3a25d54580e611e75b196d1b57f5", false)]
    [InlineData(null, false)]
    public void Copies_print_as_pages_only_for_the_listed_unit(string? unit, bool asPages)
    {
        // Only the unit ending in f4 prints copies as pages; another unit, or a token that is not
        // a JWT, does not.
        using var host = new CoreHost(CoreHost.Settings(token: null)).Start();
        host.Get<IAuthTokenStore>().SetAuthToken(unit == null ? "not-a-jwt" : Jwt($"{{\"unit_id\":\"{unit}\"}}"));
        Assert.Equal(asPages, host.Get<ICopiesPrintModeProvider>().ShouldPrintCopiesAsPages());
    }
}
