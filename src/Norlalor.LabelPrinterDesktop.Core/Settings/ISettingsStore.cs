/*
 * Exposes the auth token, print settings, server base URI and app instance id, each as a
 * SettingsField, plus an Initialize step.
 */
using System;

namespace Norlalor.LabelPrinterDesktop.Core.Settings;

public interface ISettingsStore
{
    void Initialize();

    SettingsField<string> AuthToken { get; }
    SettingsField<PrintSettings> PrintSettings { get; }
    SettingsField<Uri> ServerBaseUri { get; }
    SettingsField<Guid?> AppInstanceId { get; }
}
