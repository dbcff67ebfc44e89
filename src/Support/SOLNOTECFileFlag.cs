/*
 * A flag that is set while its file exists: <folder>/<group>/<name>. The folder comes from the
 * SOLNOTEC_FLAGS environment variable, or "flags" beside the program. Start watches the file, and
 * its creation or deletion raises onChanged with the new state.
 */
using System;
using System.IO;

namespace SOLNOTEC.Support {
    /// <summary>
    /// A flag file watched for creation and deletion.
    /// </summary>
    public class SOLNOTECFileFlag : IDisposable {
        public Action<string, Exception> onException;
        public Action<bool> onChanged;

        readonly string _name;
        readonly string _folder;
        FileSystemWatcher _watcher;

        public SOLNOTECFileFlag(string group, string name) {
            _name = name;
            _folder = Path.Combine(Environment.GetEnvironmentVariable("SOLNOTEC_FLAGS") ?? Path.Combine(AppContext.BaseDirectory, "flags"), group);
        }

        /// <summary>Whether the flag file exists.</summary>
        public bool isSet {
            get {
                return File.Exists(Path.Combine(_folder, _name));
            }
        }

        public void Start() {
            try {
                Directory.CreateDirectory(_folder);

                _watcher = new FileSystemWatcher(_folder, _name);
                _watcher.Created += (s, e) => onChanged?.Invoke(isSet);
                _watcher.Deleted += (s, e) => onChanged?.Invoke(isSet);
                _watcher.Renamed += (s, e) => onChanged?.Invoke(isSet);
                _watcher.Error += (s, e) => onException?.Invoke(_name, e.GetException());
                _watcher.EnableRaisingEvents = true;
            } catch (Exception ex) {
                onException?.Invoke(_name, ex);
            }
        }

        public void Dispose() {
            _watcher?.Dispose();
        }
    }
}
