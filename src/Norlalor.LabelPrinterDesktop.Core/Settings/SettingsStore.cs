/*
 * Persists the client's settings (auth token, printer settings, server base URI and app instance
 * id) as JSON in a file. Each value lives in a SettingsField whose callback writes the whole file.
 * Initialize must run first: it loads the file, rewrites legacy label types stored as names into
 * integers, and fills the fields. Until it finishes, writes are suppressed. It then writes the
 * file once, so migrated values and a newly generated instance id are saved.
 */
using Norlalor.LabelPrinterDesktop.Core.Common;
using Norlalor.LabelPrinterDesktop.Core.Server;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Norlalor.LabelPrinterDesktop.Core.Settings;

public class SettingsStore : ISettingsStore
{
    /// <summary>
    /// Gates FlushSettingsToFile; it stays false while LoadSettingsFromFile fills the fields, so
    /// loading does not write a partial file.
    /// </summary>
    private bool _initialized;
    private readonly ILogger<SettingsStore> _logger;
    private readonly IDataProtector _protector;
    private readonly PathOptions _pathOptions;
    private readonly JsonSerializerOptions _jsonSerializerOptions;
    /// <summary>
    /// Mirrors the file layout. PrinterName is the single-printer form read when Printers is
    /// absent.
    /// </summary>
    private class SettingsDto
    {
        public string? AuthTokeEncrypted { get; init; }
        public string? PrinterName { get; init; }
        public PrinterSettings[]? Printers { get; init; }
        public string? ServerBaseUri { get; init; }
        public string? AppInstanceId { get; init; }
    }

    public SettingsStore(IOptions<PathOptions> options, ILogger<SettingsStore> logger, IDataProtector protector, JsonSerializerOptionsProvider jsonSerializerOptionsProvider)
    {
        _logger = logger;
        _protector = protector;
        _pathOptions = options.Value;
        _jsonSerializerOptions = jsonSerializerOptionsProvider.Default();

        AuthToken = new SettingsField<string?>(FlushSettingsToFile);
        PrintSettings = new SettingsField<PrintSettings?>(FlushSettingsToFile);
        ServerBaseUri = new SettingsField<Uri?>(FlushSettingsToFile);
        AppInstanceId = new SettingsField<Guid?>(FlushSettingsToFile);
    }

    /// <summary>
    /// Runs at most once per instance; later calls return at once.
    /// </summary>
    public void Initialize()
    {
        if (_initialized)
            return;

        LoadSettingsFromFile();

        // Must be set before the flush below, because the flush returns early while the flag is
        // false.
        _initialized = true;
        FlushSettingsToFile();
    }

    public SettingsField<string?> AuthToken { get; }
    public SettingsField<PrintSettings?> PrintSettings { get; }
    public SettingsField<Uri?> ServerBaseUri { get; }
    public SettingsField<Guid?> AppInstanceId { get; }

    private void LoadSettingsFromFile()
    {
        // Falls back to empty settings when the file or its folder does not exist. Other errors,
        // such as malformed JSON or a read failure, propagate out of Initialize.
        SettingsDto ReadSettingsDto()
        {
            try
            {
                var jsonString = ReadSettingsFile();
                var settingsDto = MigrateAndDeserialize(jsonString);
                if (settingsDto == null)
                {
                    _logger.LogWarning("Settings file content was malformed - returning default setting values");
                    return new SettingsDto();
                }
                return settingsDto;
            }
            catch (FileNotFoundException)
            {
                // Nothing to do - just use default settings
                return new SettingsDto();
            }
            catch (DirectoryNotFoundException)
            {
                // Nothing to do - just use default settings
                return new SettingsDto();
            }
        }

        var settings = ReadSettingsDto();

        if (settings.AuthTokeEncrypted is not null)
        {
            // The token is stored encrypted and decrypted here through the data protector.
            AuthToken.Set(_protector.Decrypt(settings.AuthTokeEncrypted));
        }

        // Without a Printers array, settings come from PrinterName when present and are otherwise
        // empty.
        if (settings.Printers is null)
        {
            PrintSettings.Set(settings.PrinterName is not null
                ? new PrintSettings(settings.PrinterName)
                : new PrintSettings());
        }
        else
        {
            PrintSettings.Set(new PrintSettings(settings.Printers));
        }

        if (settings.ServerBaseUri is not null)
        {
            // Throws UriFormatException if the stored text is not a valid absolute URI.
            ServerBaseUri.Set(new Uri(settings.ServerBaseUri));
        }

        // A missing id is generated here and saved by Initialize's flush, so the same id is read
        // on later starts; a malformed id makes Guid.Parse throw.
        var appInstanceId = settings.AppInstanceId is null ? Guid.NewGuid() : Guid.Parse(settings.AppInstanceId);
        AppInstanceId.Set(appInstanceId);
    }

    private static SettingsDto? MigrateAndDeserialize(string json)
    {
        // The JSON literal null parses to a null node and yields empty settings.
        var root = JsonNode.Parse(json);
        if (root is null)
            return new SettingsDto();

        // Names of legacy label types and the integers that replace them.
        var map = new Dictionary<string, int>
        {
            ["Packaging"] = 0,
            ["MakingPreps"] = 1,
            ["ManufactureProduction"] = 2,
            ["ManufactureProductPicking"] = 3,
            ["ManufactureBakery"] = 4
        };

        var printers = root["Printers"];
        if (printers is not null)
        {
            // AsArray throws if Printers is not a JSON array. Entries that are not objects cause
            // an error at the LabelType lookup.
            foreach (var p in printers.AsArray())
            {
                if (p is null)
                    continue; // нечего трогать

                // Only a string found in the map is rewritten; for example "MakingPreps" becomes
                // 1, while numbers and unknown strings are left as they are.
                var node = p["LabelType"];
                if (node is not null &&
                    node.GetValueKind() == JsonValueKind.String &&
                    map.TryGetValue(node.GetValue<string>(), out var i))
                {
                    p["LabelType"] = i;
                }
            }
        }

        return JsonSerializer.Deserialize<SettingsDto>(root);
    }

    /// <summary>
    /// Writes the whole file each time, once Initialize has loaded every field. Errors are logged
    /// and swallowed, so in-memory values can differ from the file.
    /// </summary>
    private void FlushSettingsToFile()
    {
        if (!_initialized)
            return;

        try
        {
            // Writes both the default printer name and the full printer list.
            var printSettings = PrintSettings.Get();
            var settingsDto = new SettingsDto
            {
                AuthTokeEncrypted = AuthToken.Get() is null ? null : _protector.Encrypt(AuthToken.Get()!),
                PrinterName        = printSettings?.GetDefaultPrinterName(),
                Printers           = printSettings?.GetPrinters(),
                ServerBaseUri      = ServerBaseUri.Get()?.ToString(),
                AppInstanceId      = AppInstanceId.Get()?.ToString()
            };
            var settingsJsonString = JsonSerializer.Serialize(settingsDto, _jsonSerializerOptions);
            FlushSettingsToFile(settingsJsonString);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error saving settings to file");
        }
    }

    protected virtual void FlushSettingsToFile(string contentString)
    {
        // Creates the folder first, because File.WriteAllText fails when the directory is missing;
        // the file is then overwritten in full.
        Directory.CreateDirectory(_pathOptions.ApplicationDataFolderPath);
        File.WriteAllText(_pathOptions.SettingsFilePath, contentString);
    }

    protected virtual string ReadSettingsFile()
    {
        return File.ReadAllText(_pathOptions.SettingsFilePath);
    }
}
