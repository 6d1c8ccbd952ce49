using System;
using UnityEngine;

namespace Player
{
    /// <summary>
    /// Plays the engine player's part: builds the scene, then runs frames as the typed commands say
    /// (one a line, see <see cref="Commands"/>) until `quit`, the end of input or the game's own quit.
    /// </summary>
    public static class Program
    {
        public static int Main()
        {
            GameScene.Load();
            var commands = new Commands(Console.Out);
            string line;
            while (!EngineHost.QuitRequested && (line = Console.ReadLine()) != null)
            {
                if (!commands.Run(line)) break;
            }
            EngineHost.Shutdown();
            return 0;
        }
    }
}
