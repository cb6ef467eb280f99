using System;
using System.IO;
using Eltedor.Player;
using UnityEngine.StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Eltedor.Tests
{
    /// <summary>Starts the game as the Player does, in a fresh data folder: the engine reset, the Player's
    /// scene table registered, the game booted into <paramref name="scene"/>.</summary>
    public sealed class TestGame : IDisposable
    {
        public readonly string DataPath = Path.Combine(Path.GetTempPath(), "eltedor-tests", Guid.NewGuid().ToString("N"));
        readonly string scene;

        public TestGame(string scene = Scenes.First)
        {
            this.scene = scene;
            Start();
        }

        void Start()
        {
            Engine.Reset();
            Engine.Configure(persistentDataPath: DataPath);
            Scenes.Register();
            Engine.Boot(typeof(Training.TrainingStamina).Assembly, scene);
        }

        /// <summary>Quits and starts again on the same data folder, as a player relaunching the game.</summary>
        public void Restart()
        {
            UnityEngine.Application.Quit();
            Start();
        }

        public void Frames(int count = 1)
        {
            for (int i = 0; i < count; i++) Engine.Step(1f / 60f);
        }

        public void Dispose()
        {
            Engine.Reset();
            try { Directory.Delete(DataPath, true); } catch (IOException) { }
        }
    }
}
