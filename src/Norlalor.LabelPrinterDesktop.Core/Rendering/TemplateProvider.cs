/*
 * Supplies the compiled Mustache template for a label. A label whose template id equals the
 * test-template constant gets an HTML page embedded in this assembly. Any other label's template
 * is fetched from the selected server with the stored auth token, passed through TemplatePatcher,
 * then compiled. A server fetch needs both a selected server and a token, and any failure surfaces
 * as an exception.
 */
using Mustache;
using Microsoft.Extensions.Logging;
using Norlalor.LabelPrinterDesktop.Core.Labels;
using Norlalor.LabelPrinterDesktop.Core.Logging;
using Norlalor.LabelPrinterDesktop.Core.Server;
using Norlalor.LabelPrinterDesktop.Core.Server.Auth;
using System.Reflection;

namespace Norlalor.LabelPrinterDesktop.Core.Rendering;

public class TemplateProvider : ITemplateProvider
{
    private readonly ITemplatesClient _client;
    private readonly ServerEndpointsManager _serverEndpointsManager;
    private readonly IAuthTokenStore _authTokenStore;
    private readonly ILogger<TemplateProvider> _logger;

    public TemplateProvider(
        ITemplatesClient client,
        ServerEndpointsManager serverEndpointsManager,
        IAuthTokenStore authTokenStore,
        ILogger<TemplateProvider> logger)
    {
        _client = client;
        _serverEndpointsManager = serverEndpointsManager;
        _authTokenStore = authTokenStore;
        _logger = logger;
    }

    public async Task<Template> GetTemplate(Label label, CancellationToken ct)
    {
        // The test check runs first, so the test label needs no server or token and makes no
        // network call.
        return IsTestLabel(label)
            ? GetTemplateForTestLabel()
            : await GetTemplateForRealLabel(label, ct);
    }

    private async Task<Template> GetTemplateForRealLabel(Label label, CancellationToken ct)
    {
        // Patching runs on the raw fetched content before compiling, so transform rules are
        // stripped from server templates only, while the embedded test page is compiled unchanged.
        return Template.Compile(TemplatePatcher.Patch((await GetTemplateInfo(label, ct)).Content));
    }

    private Template GetTemplateForTestLabel()
    {
        _logger.EmbeddedTestTemplateSelected();
        const string path = "Norlalor.LabelPrinterDesktop.Core.Rendering.TestLabelTemplate.html";
        // If the resource is missing, GetManifestResourceStream returns null, and that null is
        // turned into an InvalidOperationException here.
        using var reader = new StreamReader(
            Assembly.GetExecutingAssembly().GetManifestResourceStream(path)
            ?? throw new InvalidOperationException()
        );
        var html = reader.ReadToEnd();
        return Template.Compile(html);
    }

    private static bool IsTestLabel(Label label)
    {
        return label.TemplateId.Equals(Constants.TemplateIds.TestTemplateId);
    }

    private async Task<TemplateInfo> GetTemplateInfo(Label label, CancellationToken ct)
    {
        // Both values are read on every call, so a server switch or a token change takes effect on
        // the next fetch.
        var serverBaseUri = _serverEndpointsManager.GetSelectedServer()?.BaseUri;
        var authToken = _authTokenStore.GetAuthToken();

        if (serverBaseUri is null || authToken is null)
        {
            _logger.TemplateContextMissing();
            throw new Exception("Attempt to get Template without serverBaseUri or authToken");
        }

        _logger.TemplateFetchStarted();
        try
        {
            return await _client.GetTemplateInfo(serverBaseUri, label.TemplateId, authToken, ct);
        }
        catch (Exception e)
        {
            // Every failure from the client, cancellation included, is rethrown as a new Exception
            // with this message and the original exception attached.
            _logger.TemplateFetchFailed();
            throw new Exception("Unknown template id", e);
        }
    }
}
