using System;
using System.IO;
using ItemSearch.Example;
using Xunit;

// The engine stand-in is static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ItemSearch.Tests
{
    /// <summary>A fresh world in its own folder, played through the example's command reader.</summary>
    public abstract class World : IDisposable
    {
        private readonly TextWriter _console = System.Console.Out;
        private readonly StringWriter _out = new StringWriter();
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "itemsearch-" + Guid.NewGuid().ToString("N"));
        private Game _game;

        protected World()
        {
            Directory.CreateDirectory(_folder);
            Directory.SetCurrentDirectory(_folder);
            System.Console.SetOut(_out);
        }

        /// <summary>The game, started (and the plug-in loaded) on first use.</summary>
        protected Game Game => _game ??= new Game();

        /// <summary>Runs the lines and returns what they (and a start they caused) printed.</summary>
        protected string Run(params string[] lines)
        {
            int start = _out.GetStringBuilder().Length;
            foreach (var line in lines) Game.Run(line);
            return _out.ToString().Substring(start);
        }

        protected void Restart() => _game = null;

        public void Dispose()
        {
            System.Console.SetOut(_console);
            Directory.SetCurrentDirectory(Path.GetTempPath());
            Directory.Delete(_folder, true);
        }
    }
}
