/*
 * Collects string keys and fixed values shared across the client: JWT claim names, HTTP header
 * names, a named HTTP client, log field keys, a rendering density and a test template id.
 */
namespace Norlalor.LabelPrinterDesktop.Core;

public static class Constants
{
    public static class Claims
    {
        /// <summary>
        /// Claim types matched exactly by AuthTokenExtensions when reading the token.
        /// </summary>
        public const string SkipNegotiation = "skip_negotiation";
        public const string CountryId = "country_id";
        public const string UnitId = "unit_id";
    }

    public static class HeaderNames
    {
        /// <summary>
        /// Header names are sent as written; Accept-Language and User-Agent are standard HTTP
        /// headers.
        /// </summary>
        public const string AuthToken = "AuthToken";
        public const string AppVersion = "AppVersion";
        public const string AcceptLanguage = "Accept-Language";
        public const string UserAgent = "User-Agent";
        public const string AppInstanceId = "AppInstanceId";
    }

    public static class NamedHttpClients
    {
        public const string LoggingSink = "LoggingSink";
    }

    public static class LogEntryFieldKeys
    {
        /// <summary>
        /// Logs carry this field under its string value, which differs from the member name, so
        /// searches must use the value.
        /// </summary>
        public const string UnitId = "PizzeriaId";
        public const string LoggerName = "LoggerName";
        public const string PrinterType = "PrinterType";
        public const string LabelType = "LabelType";
        public const string LabelId = "LabelId";
        public const string TemplateId = "TemplateId";
        public const string Copies = "Copies";
        public const string SignalRMethod = "SignalRMethod";
        public const string PrinterName = "PrinterName";
        public const string LabelWidth = "LabelWidth";
        public const string LabelHeight = "LabelHeight";
        public const string LabelFieldCount = "LabelFieldCount";
        public const string DeviceModel = "DeviceModel";
        public const string ClientType = "ClientType";
        public const string AppLaunchId = "AppLaunchId";
        public const string Exception = "Exception";
        public const string AppVersion = "AppVersion";
    }

    public static class Rendering
    {
        /// <summary>
        /// At this density a 40 mm side comes to 320 pixels.
        /// </summary>
        public const int DefaultPixelsPerMillimeter = 8;
    }

    public static class TemplateIds
    {
        public const string TestTemplateId = "TestCommonTemplate";
    }
}
