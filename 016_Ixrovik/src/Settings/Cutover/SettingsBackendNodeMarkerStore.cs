/*
 * Persists a per-node marker that records which settings backend this node expects and at which
 * epoch, as camel-case JSON at one fixed full path. Read sorts the file into absent, valid or
 * ambiguous, and it does not throw for read, access or parse failures. Write serialises a fresh
 * marker to a uniquely named sibling file and then swaps that file over the target, so a reader
 * sees either the old content or the new content.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ixrovik.Settings.Cutover
{
    public sealed class SettingsBackendNodeMarkerStore
    {
        /// <summary>
        /// Enums are written as camel-case strings, but the converter also accepts integers on
        /// read, which is why Read checks Enum.IsDefined on the backend.
        /// </summary>
        private static readonly JsonSerializerOptions SerializerOptions = CreateSerializerOptions();
        public SettingsBackendNodeMarkerStore(string path)
        {
            Path = !string.IsNullOrWhiteSpace(path)
                ? Path = System.IO.Path.GetFullPath(path)
                : throw new ArgumentException("A settings-backend marker path is required.", nameof(path));
        }

        public string Path { get; }

        public SettingsBackendNodeMarkerRead Read()
        {
            // If the file is removed between this check and the read, the read raises an
            // IOException, and Read reports Ambiguous rather than Absent.
            if (!File.Exists(Path))
                return new SettingsBackendNodeMarkerRead { Kind = SettingsBackendMarkerReadKind.Absent };
            try
            {
                SettingsBackendNodeMarker marker = JsonSerializer.Deserialize<SettingsBackendNodeMarker>(File.ReadAllText(Path), SerializerOptions)
                    ?? throw new JsonException("The marker deserialized to null.");
                // Semantic failures are raised as JsonException so that they take the same
                // Ambiguous path as parse errors.
                if (marker.Epoch < 0 || !Enum.IsDefined(typeof(SettingsBackendKind), marker.DesiredBackend))
                    throw new JsonException("The marker has an invalid desiredBackend or epoch.");
                return new SettingsBackendNodeMarkerRead { Kind = SettingsBackendMarkerReadKind.Valid, Marker = marker };
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
            {
                return new SettingsBackendNodeMarkerRead
                {
                    Kind = SettingsBackendMarkerReadKind.Ambiguous,
                    Diagnostic = ex.Message
                };
            }
        }

        public void Write(SettingsBackendKind backend, long epoch)
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path));
            // The temporary file sits beside the target, so the replace or move stays within one
            // directory. The random suffix stops concurrent writers from sharing a temp file.
            string temporaryPath = Path + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                var marker = new SettingsBackendNodeMarker
                {
                    DesiredBackend = backend,
                    Epoch = epoch,
                    WrittenAtUtc = DateTimeOffset.UtcNow
                };
                File.WriteAllText(temporaryPath, JsonSerializer.Serialize(marker, SerializerOptions), new UTF8Encoding(false));
                if (File.Exists(Path))
                    File.Replace(temporaryPath, Path, null);
                else
                    File.Move(temporaryPath, Path);
            }
            finally
            {
                // After a successful replace or move, the temp file no longer exists. This step
                // only removes a leftover when writing or swapping failed, and the original
                // exception still propagates.
                if (File.Exists(temporaryPath))
                    File.Delete(temporaryPath);
            }
        }

        private static JsonSerializerOptions CreateSerializerOptions()
        {
            return new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                WriteIndented = true,
                Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, true) }
            };
        }
    }
}
