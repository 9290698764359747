/*
 * A response body that returns only the id of a settings import batch.
 */
using System;

namespace Ixrovik.Models;

[PreserveNames]
public sealed class SettingsImportBatchResponse
{
    public Guid BatchId { get; set; }
}
