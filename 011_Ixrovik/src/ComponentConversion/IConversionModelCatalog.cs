using System;
using System.Collections.Generic;
using Ixrovik.Ai;

namespace Ixrovik.ComponentConversion;

/// <summary>
/// Centralized model catalog authority for conversion: stable identifiers,
/// enabled state, agent projection, and default preference. Centralizing closes
/// the historical mismatch where candidates used configured builders while the
/// model list scanned embedded resources.
/// </summary>
public interface IConversionModelCatalog
{
    (List<ConversionModelOption> Models, Guid? DefaultModelId) GetModels();

    /// <summary>Resolves a selected model through the shared default policy,
    /// falling back to configured defaults when none is selected.</summary>
    AiModel Resolve(Guid? modelId, out string error);
}
