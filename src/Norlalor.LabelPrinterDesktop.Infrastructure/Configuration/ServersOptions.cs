/*
 * Defines the server list settings and their checks: the list needs at least one entry, and at
 * least one entry must be marked Default and have a BaseUri.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace Norlalor.LabelPrinterDesktop.Infrastructure.Configuration;

public class ServersOptions : IValidatableObject
{
    [Required, MinLength(1, ErrorMessage = "At least one server must be configured")]
    public ServerConfig[] Servers { get; set; } = [];
    
    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        // Null entries are skipped, so with two servers where only the second is Default,
        // validation passes; an empty or omitted list fails here too.
        if (!Servers.Any(x => x != null && x.Default && x.BaseUri != null))
        {
            yield return new ValidationResult("Config must contain at least one default server with BaseUri", [nameof(Servers)]);
        }
    }
}

public class ServerConfig
{
    public required Uri BaseUri { get; init; }
    public string Name { get; set; } = string.Empty;
    public string Business { get; set; } = string.Empty;
    public bool Default { get; set; }
    /// <summary>
    /// Each server carries its own logging target, so logging settings can differ between servers.
    /// </summary>
    public required LoggingConfig Logging { get; init; }

    public class LoggingConfig
    {
        public required Uri Endpoint { get; init; }
        public required Uri OtlpEndpoint { get; init; }
        
        public required string Environment { get; init; }
        public required string Cluster { get; init; }
    }
}
