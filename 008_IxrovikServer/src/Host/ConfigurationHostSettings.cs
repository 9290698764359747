/*
 * Reads host settings and connection strings from an IConfiguration tree. Named settings sit under
 * one prefix section, which defaults to "Ixrovik:Settings". The typed getters and the
 * instance-name and data-folder properties all read through GetSetting and fall back to a caller
 * default. Connection strings come from the "ConnectionStrings" section, looked up one by name or
 * listed in full.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Extensions.Configuration;
using Ixrovik.Hosting;

namespace Ixrovik.Server.Host;

internal sealed class ConfigurationHostSettings : IHostSettings, IHostConnectionStringCatalog
{
    private readonly IConfiguration _configuration;
    private readonly string _settingsPrefix;

    public ConfigurationHostSettings(IConfiguration configuration, string settingsSection = "Ixrovik:Settings")
    {
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        if (string.IsNullOrWhiteSpace(settingsSection))
        {
            throw new ArgumentException("The settings section must be named.", nameof(settingsSection));
        }

        // Trimming and re-adding the colon makes "A:B" and "A:B:" both become "A:B:". The getters
        // can then append the setting name directly.
        _settingsPrefix = settingsSection.TrimEnd(':') + ":";
    }

    public string? GetSetting(string name) => _configuration[_settingsPrefix + name];

    public bool GetBoolSetting(string name, bool defaultValue)
    {
        var value = GetSetting(name);
        // A missing or empty value gives the default. Any other value is true only if it is
        // exactly "true", "1" or "yes", so "True" or "no" returns false rather than the default.
        return string.IsNullOrEmpty(value) ? defaultValue : value == "true" || value == "1" || value == "yes";
    }

    public int GetIntSetting(string name, int defaultValue)
    {
        var value = GetSetting(name);
        return int.TryParse(value, out var result) ? result : defaultValue;
    }

    public string? GetConnectionString(string name) => _configuration["ConnectionStrings:" + name];

    public string InstanceName => GetNonEmptySetting("InstanceName", Environment.MachineName);

    public string DataFolder => GetNonEmptySetting(
        "DataFolder",
        Path.Combine(AppContext.BaseDirectory, "App_Data"));

    /// <summary>
    /// Unlike GetSetting, this treats an empty value the same as a missing one, so a blank setting
    /// still yields the default.
    /// </summary>
    private string GetNonEmptySetting(string name, string defaultValue)
    {
        var value = GetSetting(name);
        return string.IsNullOrEmpty(value) ? defaultValue : value;
    }

    public IEnumerable<KeyValuePair<string, string?>> GetConnectionStrings()
    {
        foreach (var section in _configuration.GetSection("ConnectionStrings").GetChildren())
        {
            if (section.Key is null)
            {
                continue;
            }

            // A child section with no value is reported with an empty string instead of null.
            yield return new KeyValuePair<string, string?>(section.Key, section.Value ?? string.Empty);
        }
    }
}
