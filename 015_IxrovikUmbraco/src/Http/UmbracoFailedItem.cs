namespace Ixrovik.Umbraco.Http;

/// <summary>Одна отказанная запись: её ключ и статус операции.</summary>
public sealed record UmbracoFailedItem(Guid Id, string OperationStatus);
