/*
 * Replays log entries stored one JSON object per line in the deferred log file through the regular
 * logger, then deletes the file. ProceedLogs checks that the file exists and calls
 * WriteDeferredLogs, which reads every line and logs each non-blank entry at its stored level. The
 * file is deleted only after all lines have been logged. Any exception, including one from a
 * malformed line, is caught and logged as an error and leaves the file in place, so entries logged
 * before the failure are logged again on the next call.
 */
using Microsoft.Extensions.Options;
using System.Text.Json;
using Norlalor.LabelPrinterDesktop.Core.Common;
using Norlalor.LabelPrinterDesktop.Core.Settings;
using Norlalor.LabelPrinterDesktop.Core.Update;
using Microsoft.Extensions.Logging;

namespace Norlalor.LabelPrinterDesktop.Core.Logging;

public class DeferredLogsWorker {
    private readonly PathOptions _pathOptions;
    private readonly IFileSystem _fileSystem;
    private readonly ILogger<DeferredLogsWorker> _logger;
    private readonly JsonSerializerOptions _jsonSerializerOptions;

    public class LogEntry {
        public LogLevel Level { get; set; }
        public string Message { get; set; } = null!;
    }

    public DeferredLogsWorker(IOptions<PathOptions> pathOptions, IFileSystem fileSystem, ILogger<DeferredLogsWorker> logger, JsonSerializerOptionsProvider jsonSerializerOptionsProvider) {
        _pathOptions = pathOptions.Value;
        _fileSystem = fileSystem;
        _logger = logger;
        _jsonSerializerOptions = jsonSerializerOptionsProvider.Default();
    }

    public async Task ProceedLogs(CancellationToken ct) {
        try {
            if (_fileSystem.FileExists(_pathOptions.DeferredLogFilePath)) {
                await WriteDeferredLogs(ct);
                // Deleting after the replay means a failure during reading or logging keeps the
                // file for a later attempt.
                _fileSystem.FileDelete(_pathOptions.DeferredLogFilePath);
            }
        } catch (Exception e) {
            _logger.LogError(e, "Error in DeferredLogsWorker");
        }
    }

    private async Task WriteDeferredLogs(CancellationToken ct) {
        var lines = await _fileSystem.ReadAllLinesAsync(_pathOptions.DeferredLogFilePath, ct);
        // Blank or whitespace-only lines, such as a trailing newline, are skipped before
        // deserialization.
        foreach (var line in lines.Where(x => !string.IsNullOrWhiteSpace(x))) {
            // Each line must be a complete JSON object with Level and Message, read with the
            // shared default serializer options; a line holding JSON null yields null and is
            // skipped.
            var logEntry = JsonSerializer.Deserialize<LogEntry>(line, _jsonSerializerOptions);
            if (logEntry != null) {
                _logger.Log(logEntry.Level, logEntry.Message);
            }
        }
    }
}
