#nullable disable
using System;

namespace Ixrovik.Models;

/// <summary>
/// The license state the editor shows. The current license user count is filled for
/// administrators only.
/// </summary>
[PreserveNames]
public class LicenseStatusDto
{
    public bool IsValid { get; set; }
    public string Status { get; set; }
    public string Message { get; set; }
    public string LicenseType { get; set; }
    public string CompanyName { get; set; }
    public string[] Features { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public int? DaysRemaining { get; set; }
    public int? MaxConcurrentUsers { get; set; }
    public int? CurrentLicenseUserCount { get; set; }
    public DateTime BuildDate { get; set; }
    public bool LicensingDisabled { get; set; }
}
