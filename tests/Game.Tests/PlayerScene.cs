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
