/*
 * File helpers used at service startup: FileManager reports whether a path exists, logging the
 * answer only in debug mode, and SharedSettingsWorker writes a settings template or reads one
 * back. Writing and reading share one serializer configuration, so names round-trip as snake_case,
 * for example Port as "port" and Sites as "sites". A read that fails is logged and returned as
 * null rather than thrown, so callers must check for null.
 */
using System;
using System.IO;
using Integrate.SharedSchemas.ServiceManagement;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Integrate.SharedFunctions
{
    public class FileManager
    {
        private readonly Log _log;

        public FileManager(Log log)
        {
            _log = log;
        }

        public bool DoesFileExist(string path)
        {
            var exists = File.Exists(path);
            _log.DebugLogMessage("FileManager", $"{path} exists: {exists}");
            return exists;
        }
    }

    /// <summary>
    /// Reads and writes the service's settings file, a snake_case JSON document.
    /// </summary>
    public class SharedSettingsWorker
    {
        /// <summary>
        /// Used for both writing and reading; if the naming strategy changed, names in existing
        /// files would no longer match and those properties would keep their defaults.
        /// </summary>
        private static readonly JsonSerializerSettings SettingsFormat = new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver { NamingStrategy = new SnakeCaseNamingStrategy() },
            Formatting = Formatting.Indented
        };

        private readonly Log _log;

        public SharedSettingsWorker(Log log)
        {
            _log = log;
        }

        /// <summary>
        /// Writes a template to fill in, creating its folder. Data analytics starts disabled.
        /// </summary>
        public void GeneratePmsServiceSettings(string path, MivabexServices service, int port, bool debug, string[] sites)
        {
            // GetDirectoryName gives an empty string for a bare file name, which CreateDirectory
            // rejects, so path must include a folder.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var settings = new PmsServiceSettings
            {
                Service = service,
                Port = port,
                Debug = debug,
                Sites = sites
            };
            // Any existing file at path is replaced.
            File.WriteAllText(path, JsonConvert.SerializeObject(settings, SettingsFormat));
        }

        /// <summary>
        /// Null when the file cannot be read or parsed.
        /// </summary>
        public PmsServiceSettings GetPmsServiceSettings(string path)
        {
            try
            {
                return JsonConvert.DeserializeObject<PmsServiceSettings>(File.ReadAllText(path), SettingsFormat);
            }
            catch (Exception e)
            {
                _log.LogError("SharedSettingsWorker", $"Could not read the settings file {path}: {e.Message}");
                return null;
            }
        }
    }
}
