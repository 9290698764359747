/*
 * Response wrappers that carry either one QA check result under "check" or a list under "checks";
 * both may be null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Ixrovik.Models;

[PreserveNames]
public sealed class QaCheckResponse
{
    [JsonProperty("check")]
    public QaCheckResult? Check { get; set; }
}

[PreserveNames]
public sealed class QaChecksResponse
{
    [JsonProperty("checks")]
    public List<QaCheckResult>? Checks { get; set; }
}
