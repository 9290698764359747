/*
 * JSON settings documents keyed by an area string and a Guid. Every operation except IsConfigured
 * comes in two overloads: one standalone and one that runs inside a caller's ISettingsUnitOfWork.
 * The Try methods report success as a bool instead of throwing on a miss.
 */
using System;
using System.Collections.Generic;

namespace Ixrovik.Settings.Sql;

public interface ISettingsDocumentStore
{
	bool IsConfigured { get; }
	SettingsDocument Get(string area, Guid id);
	SettingsDocument Get(ISettingsUnitOfWork unitOfWork, string area, Guid id);
	IReadOnlyList<SettingsDocument> GetArea(string area);
	IReadOnlyList<SettingsDocument> GetArea(ISettingsUnitOfWork unitOfWork, string area);
	bool TryInsert(string area, Guid id, string json);
	bool TryInsert(ISettingsUnitOfWork unitOfWork, string area, Guid id, string json);
	/// <summary>
	/// The update and delete pairs below take an expectedRevision, unlike Upsert and Delete, which
	/// overwrite or remove without one.
	/// </summary>
	bool TryUpdateWithRevision(string area, Guid id, string json, int expectedRevision);
	bool TryUpdateWithRevision(
		ISettingsUnitOfWork unitOfWork,
		string area,
		Guid id,
		string json,
		int expectedRevision
	);
	bool TryDeleteWithRevision(string area, Guid id, int expectedRevision);
	bool TryDeleteWithRevision(
		ISettingsUnitOfWork unitOfWork,
		string area,
		Guid id,
		int expectedRevision
	);
	/// <summary>
	/// Upsert and Delete return void, so a caller cannot tell from the return whether a row
	/// existed.
	/// </summary>
	void Upsert(string area, Guid id, string json);
	void Upsert(ISettingsUnitOfWork unitOfWork, string area, Guid id, string json);
	void Delete(string area, Guid id);
	void Delete(ISettingsUnitOfWork unitOfWork, string area, Guid id);
}
