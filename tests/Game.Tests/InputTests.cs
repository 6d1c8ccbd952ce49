using System.Collections.Generic;
using System.IO;
using Player;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Game.Tests
{
    /// <summary>Input through the start program (this file) and the real KeyBinds (InputTests.KeyBinds.cs).</summary>
    public partial class InputTests : PlayerScene
    {
        private class EscapeWatcher : MonoBehaviour
        {
            public readonly List<bool> Seen = new List<bool>();

            private void Update() => Seen.Add(Keyboard.current.escapeKey.wasPressedThisFrame);
        }

        /// <summary>Input alone: the start (Init and the screens) is set aside, so no screen takes the keys.</summary>
        public InputTests()
        {
            SetStartAside();
        }

        [Fact]
        public void KeyCommandPressesTheKeyForTheOneFrameItRuns()
        {
            var watcher = new GameObject("Watcher").AddComponent<EscapeWatcher>();
            var output = new StringWriter();
            var commands = new Commands(output);

            commands.Run("key escape");
            commands.Run("frames 2");
            Assert.Equal(new[] { true, false, false }, watcher.Seen);
            Assert.False(Keyboard.current.escapeKey.isPressed);

            commands.Run("key Shift");
            Assert.Contains("no key named 'Shift'", output.ToString());
            Assert.Equal(3, watcher.Seen.Count);
        }
    }
}
