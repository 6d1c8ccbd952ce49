using System;
using System.IO;
using Player;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Game.Tests
{
    /// <summary>
    /// Each test starts the player's scene afresh, with its own empty persistentDataPath.
    /// </summary>
    public abstract class PlayerScene : IDisposable
    {
        protected readonly string DataPath;

        protected PlayerScene()
        {
            DataPath = Path.Combine(Path.GetTempPath(), "game-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataPath);
            Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", DataPath);
            EngineHost.LogWriter = null;
            EngineHost.Reset();
            GameScene.Load();
        }

        private readonly Commands commands = new Commands(TextWriter.Null);

        /// <summary>Typed commands, as a user gives them to the start program.</summary>
        protected void Run(params string[] lines)
        {
            foreach (string line in lines) commands.Run(line);
        }

        protected static MelvaRex.Screen.BaseScreen.Type? Current => MelvaRex.Screen.ScreenManager.Instance.GetCurrentScreen()?.type;

        /// <summary>What `screen` would print under the screen's name: the visible texts, top to bottom.</summary>
        protected static string[] Texts => System.Linq.Enumerable.ToArray(EngineHost.VisibleTexts());

        /// <summary>For a part tested alone: the start (Init and the screens) is set aside, so no screen takes the keys.</summary>
        protected static void SetStartAside()
        {
            UnityEngine.Object.FindObjectOfType<MelvaRex.Init>().gameObject.SetActive(false);
            MelvaRex.Screen.ScreenManager.Instance.transform.root.gameObject.SetActive(false);
        }

        /// <summary>A second start of the program over the same saved data.</summary>
        protected void Restart()
        {
            EngineHost.Shutdown();
            EngineHost.Reset();
            GameScene.Load();
        }

        public virtual void Dispose()
        {
            EngineHost.Reset();
            try { Directory.Delete(DataPath, true); } catch (IOException) { }
        }
    }
}
