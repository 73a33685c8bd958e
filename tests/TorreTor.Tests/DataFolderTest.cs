using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.StandIn;

namespace TorreTor.Tests
{
    /// <summary>
    /// Gives each test an empty engine and its own data folder; the services folder sits beside it,
    /// inside the same temporary root.
    /// </summary>
    public abstract class DataFolderTest : IDisposable
    {
        protected readonly string Root = Path.Combine(Path.GetTempPath(), "torretor-tests", Guid.NewGuid().ToString("N"));

        protected DataFolderTest()
        {
            Engine.Reset();
            Engine.UseDataPath(Path.Combine(Root, "data"));
        }

        protected string DataPath(params string[] parts) => Path.Combine(Application.persistentDataPath, Path.Combine(parts));

        /// <summary>Cuts a stored JSON file short, so it can no longer be read; gives what it now holds.</summary>
        protected static string Truncate(string path)
        {
            string broken = File.ReadAllText(path).Substring(0, 40);
            File.WriteAllText(path, broken);
            return broken;
        }

        /// <summary>Runs frames, giving background work real time, until done (20 seconds at most); says whether it is.</summary>
        protected static bool FramesUntil(Func<bool> done)
        {
            for (DateTime until = DateTime.UtcNow.AddSeconds(20); !done() && DateTime.UtcNow < until; Thread.Sleep(1)) Engine.Frame();
            return done();
        }

        /// <summary>Starts the call inside the frame loop and runs frames until it is done, as the game awaits it.</summary>
        protected static T RunFrames<T>(Func<Task<T>> start)
        {
            Engine.Frame();
            Task<T> task = start();
            FramesUntil(() => task.IsCompleted);
            return task.GetAwaiter().GetResult();
        }

        public virtual void Dispose()
        {
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
