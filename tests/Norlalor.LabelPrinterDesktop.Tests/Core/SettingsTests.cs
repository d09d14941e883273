/*
 * Covers how settings and the server list are read, validated, migrated and written. Bad server
 * configuration surfaces as an OptionsValidationException when ServerEndpointsManager is resolved.
 * Endpoints fall back to the default server when the stored one is missing or unknown. Older
 * settings files map onto the current printer list. The auth token is written in encrypted form
 * and read back by a second host built from the written file. The last two tests use PrintSettings
 * directly, with no host.
 */
using Microsoft.Extensions.Options;
using Norlalor.LabelPrinterDesktop.Core.Server;
using Norlalor.LabelPrinterDesktop.Core.Server.Auth;
using Norlalor.LabelPrinterDesktop.Core.Settings;
using Norlalor.LabelPrinterDesktop.Infrastructure.Configuration;

namespace Norlalor.LabelPrinterDesktop.Tests;

public class SettingsTests
{
    [Theory]
    [InlineData("{}", "At least one server must be configured")]
    [InlineData("{\"Servers\":[" + CoreHost.OtherServer + "]}", "at least one default server with BaseUri")]
    [InlineData("{\"Servers\":[{\"Name\":\"A\",\"Default\":true}]}", "at least one default server with BaseUri")]
    [InlineData(CoreHost.Config, null)]
    public void Server_list_is_validated_when_the_program_first_reads_it(string config, string? error)
    {
        // The host isn't started, so resolving the manager is the first read of the server options
        // and is where validation throws.
        using var host = new CoreHost(config: config);
        Func<ServerEndpointsManager> read = () => host.Get<ServerEndpointsManager>();
        // A valid config resolves to its default server A.
        if (error == null) Assert.Equal("A", read().GetSelectedOrDefaultServer().Name);
        else Assert.Contains(error, Assert.Throws<OptionsValidationException>(read).Message);
    }

    [Theory]
    [InlineData(null, "A", null)]
    [InlineData("http://b.test/api/", "B", "http://b.test/printer-types")]
    [InlineData("http://gone.test/", "A", null)]
    public void Endpoints_follow_the_stored_server_and_fall_back_to_the_default(string? stored, string server, string? printerTypesUri)
    {
        using var host = new CoreHost(CoreHost.Settings(server: stored)).Start();
        var endpoints = host.Get<ServerEndpointsManager>();
        Assert.Equal(server, endpoints.GetSelectedOrDefaultServer().Name);
        Assert.Equal(printerTypesUri == null, endpoints.NeedToSelectServer());
        // While no server is selected, the endpoint URIs aren't available and throw.
        if (printerTypesUri == null) Assert.Throws<InvalidOperationException>(() => endpoints.PrinterTypesUri);
        else Assert.Equal(new Uri(printerTypesUri), endpoints.PrinterTypesUri);
    }

    /// <summary>
    /// A lone PrinterName becomes a type-0 Label printer entry of 40 by 110. A Printers list wins
    /// over an old PrinterName. LabelType may be given by name (MakingPreps gives 1) or by number.
    /// </summary>
    [Theory]
    [InlineData("""{"PrinterName":"P1"}""", 0, "Label printer", "P1", 40, 110)]
    [InlineData("""{"PrinterName":"old","Printers":[{"LabelType":"MakingPreps","DisplayName":"Preps","PrinterName":"P2","LabelWidth":58,"LabelHeight":40}]}""", 1, "Preps", "P2", 58, 40)]
    [InlineData("""{"Printers":[{"LabelType":4,"DisplayName":"Bakery","PrinterName":"P3","LabelWidth":30,"LabelHeight":20}]}""", 4, "Bakery", "P3", 30, 20)]
    public void Older_settings_files_load_their_printers(string file, int type, string display, string printer, int width, int height)
    {
        using var host = new CoreHost(file).Start();
        var printers = host.Get<ISettingsStore>().PrintSettings.Get().GetPrinters();
        Assert.Equal(new PrinterSettings(type, display, printer, width, height), Assert.Single(printers));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("null")]
    public void Missing_or_empty_settings_give_defaults_and_a_new_instance_id(string? file)
    {
        using var host = new CoreHost(file).Start();
        var store = host.Get<ISettingsStore>();
        Assert.Empty(store.PrintSettings.Get().GetPrinters());
        Assert.Null(store.AuthToken.Get());
        // A new instance id is generated rather than left as Guid.Empty.
        Assert.NotEqual(Guid.Empty, store.AppInstanceId.Get()!.Value);
    }

    [Fact]
    public void Settings_are_written_with_the_token_encrypted_and_read_back()
    {
        using var host = new CoreHost().Start();
        var store = host.Get<ISettingsStore>();
        // The file is read right after these calls with no separate save, so each change has to
        // reach the file at once.
        host.Get<IAuthTokenStore>().SetAuthToken("secret");
        host.Get<ServerEndpointsManager>().SelectServer(new Uri("http://b.test/api/"));
        store.PrintSettings.Set(new PrintSettings(new[] { new PrinterSettings(2, "Production", "P", 58, 40) }));
        var file = File.ReadAllText(host.SettingsPath);
        // The token appears only in its enc:-prefixed form, never as the bare quoted value.
        Assert.Contains("\"enc:secret\"", file);
        Assert.DoesNotContain("\"secret\"", file);

        // A second host built from the written text must recover the token, the selected server,
        // the printers and the same instance id.
        using var again = new CoreHost(file).Start();
        var reread = again.Get<ISettingsStore>();
        Assert.Equal("secret", reread.AuthToken.Get());
        Assert.Equal("B", again.Get<ServerEndpointsManager>().GetSelectedServer()?.Name);
        Assert.Equal("P", reread.PrintSettings.Get().GetPrinter(2)?.PrinterName);
        Assert.Equal(store.AppInstanceId.Get(), reread.AppInstanceId.Get());
    }

    [Fact]
    public void Printer_types_replace_the_stored_types_keeping_chosen_printers()
    {
        var settings = new PrintSettings(new[] { new PrinterSettings(0, "Old", "P0", 40, 110), new PrinterSettings(5, "Gone", "P5", 1, 1) });
        // The new types replace the list. Names and sizes come from the types, a printer chosen
        // for a kept type stays (P0), a new type gets an empty printer name, and a type missing
        // from the new list (5) is dropped.
        settings.SetPrinterTypes(new[] { new PrinterType(0, "Packaging", 58, 40), new PrinterType(1, "Preps", 30, 20) });
        Assert.Equal(new[] { new PrinterSettings(0, "Packaging", "P0", 58, 40), new PrinterSettings(1, "Preps", "", 30, 20) },
            settings.GetPrinters().OrderBy(p => p.LabelType));
    }

    [Theory]
    [InlineData(false, "Zebra")]
    [InlineData(true, "P0")]
    public void Printer_name_is_set_only_over_the_entry_it_was_chosen_for(bool changedMeanwhile, string expected)
    {
        var shown = new PrinterSettings(0, "Packaging", "P0", 58, 40);
        var settings = new PrintSettings(new[] { shown });
        // The name is set only while the passed entry still equals the stored one. A copy with
        // another width no longer matches, so P0 stays.
        settings.SetPrinterName(changedMeanwhile ? shown with { LabelWidth = 30 } : shown, "Zebra");
        Assert.Equal(expected, settings.GetDefaultPrinterName());
    }
}
