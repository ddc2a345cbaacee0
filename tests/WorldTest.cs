using System;
using System.IO;
using Example;
using Xunit;

// The game and the plug-in are process-wide singletons, as in the game: one world at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TotemOfSongs.Tests
{
    /// <summary>A fresh world per test, with the plug-in loaded as the example host loads it.</summary>
    public abstract class WorldTest : IDisposable
    {
        private readonly TextWriter _console = Console.Out;
        protected readonly StringWriter Out = new StringWriter();
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "totemofsongs-" + Guid.NewGuid().ToString("N"));
        private Host _host;

        protected Host Host => _host ??= Start();

        protected string ConfigPath => Path.Combine(Folder, "config", "taltato.totemofsongs.cfg");

        private Host Start()
        {
            Console.SetOut(Out);
            return Host.Start(Folder);
        }

        /// <summary>
        /// Before the host starts: the config file as after the first run, so the soundtrack window stays shut
        /// and does not take the game's input three seconds in.
        /// </summary>
        protected void WithoutSoundtrackWindow()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllText(ConfigPath, "[Biomes]\nAskSoundtrack = false\n");
        }

        /// <summary>Runs each line as the example's commands.</summary>
        protected void Run(params string[] lines)
        {
            foreach (string line in lines)
            {
                Host.Run(line);
            }
        }

        public void Dispose()
        {
            _host?.Stop();
            Console.SetOut(_console);
            if (Directory.Exists(Folder))
            {
                Directory.Delete(Folder, true);
            }
        }
    }
}
