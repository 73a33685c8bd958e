// Stand-in for Unity Gaming Services Core (Unity.Services.Core): start-up and the base service error; the services' data lives in a local folder, TORRETOR_SERVICES or ".torretor-services" beside the data folder.
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Unity.Services.Core
{
    public static class UnityServices
    {
        /// <summary>"Reaching the service" is making sure its folder exists.</summary>
        public static Task InitializeAsync() => Task.Run(() => Directory.CreateDirectory(UnityEngine.StandIn.ServicesFolder.Path));
    }

    public class RequestFailedException : Exception
    {
        public RequestFailedException(string message) : base(message) { }
    }
}

namespace UnityEngine.StandIn
{
    /// <summary>
    /// The folder every player on this machine shares, so one player's accounts and public data
    /// are seen by another's. Read at each call: a new data folder (another test) gets its own.
    /// </summary>
    internal static class ServicesFolder
    {
        internal static string Path
        {
            get
            {
                string setting = Environment.GetEnvironmentVariable("TORRETOR_SERVICES");
                if (!string.IsNullOrWhiteSpace(setting)) return System.IO.Path.GetFullPath(setting);
                string data = System.IO.Path.GetFullPath(Application.persistentDataPath).TrimEnd('/', '\\');
                return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(data) ?? data, ".torretor-services");
            }
        }

        internal static JObject Read(string file)
        {
            string path = System.IO.Path.Combine(Path, file);
            return File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : new JObject();
        }

        /// <summary>Written beside, then moved over: another player never reads half a file.</summary>
        internal static void Write(string file, JObject data)
        {
            string path = System.IO.Path.Combine(Path, file);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temp, data.ToString());
            File.Move(temp, path, true);
        }

        /// <summary>
        /// Reads a services file, applies the change and writes it back, one change at a time across
        /// every player on this machine: a change read before another's write would undo that write
        /// (a host deleting its lobby while its players leave it).
        /// </summary>
        internal static T Change<T>(string file, Func<JObject, T> change)
        {
            Directory.CreateDirectory(Path);
            for (int tries = 0; ; tries++)
            {
                FileStream gate;
                try { gate = new FileStream(System.IO.Path.Combine(Path, file + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                catch (IOException) when (tries < 500) { Thread.Sleep(10); continue; }
                using (gate)
                {
                    JObject data = Read(file);
                    T result = change(data);
                    Write(file, data);
                    return result;
                }
            }
        }
    }
}
