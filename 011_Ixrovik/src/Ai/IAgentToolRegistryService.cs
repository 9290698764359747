using System.Collections.Generic;
using System.Threading.Tasks;

namespace Ixrovik.Ai;

/// <summary>
/// Ordinary Agent* service boundary for compact agent-facing tool discovery.
///
/// Returns only Found, currently usable, OnDemand tools (never Default), projected
/// solely into the agent-facing AgentToolRegistry* DTOs — never operator/admin
/// enumeration and never Tools.SearchClient telemetry vocabulary.
/// </summary>
public interface IAgentToolRegistryService
{
    /// <summary>
    /// Returns only found, usable OnDemand tools as agent-facing DTOs, never Default tools.
    /// </summary>
    Task<List<AgentToolRegistryItemDto>> GetRegisteredToolsAsync();
}
