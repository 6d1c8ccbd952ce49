using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Player
{
    /// <summary>
    /// The typed commands: `frames N`, `key NAME`, `click NAME`, `type TEXT`, `screen`, `quit`.
    /// Frames run only when a command runs them; `key`, `click` and `type` run the frame that
    /// sees their input.
    /// </summary>
    public class Commands
    {
        private readonly TextWriter output;

        public Commands(TextWriter output)
        {
            this.output = output;
        }

        /// <summary>Runs one command line; false once the player should stop.</summary>
        public bool Run(string line)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) return true;
            int space = line.IndexOf(' ');
            string name = space < 0 ? line : line.Substring(0, space);
            string argument = space < 0 ? "" : line.Substring(space + 1).Trim();
            switch (name)
            {
                case "frames":
                    if (!int.TryParse(argument, out int count) || count < 0)
                    {
                        output.WriteLine("frames: give a number of frames");
                        return true;
                    }
                    EngineHost.Step(count);
                    return true;
                case "key":
                    // NAME+NAME: keys held down together (LeftCtrl+Z).
                    string[] keyNames = argument.Split('+').Select(part => Enum.GetNames(typeof(Key))
                        .FirstOrDefault(n => n != nameof(Key.None) && string.Equals(n, part.Trim(), StringComparison.OrdinalIgnoreCase))).ToArray();
                    if (keyNames.Contains(null))
                    {
                        output.WriteLine("key: no key named '" + argument + "' (names of the Input System's Key enum, e.g. Enter, Escape, UpArrow, A)");
                        return true;
                    }
                    // Down for the one frame that sees it pressed; the next frame sees it released.
                    Key[] keys = keyNames.Select(n => (Key)Enum.Parse(typeof(Key), n)).ToArray();
                    foreach (Key key in keys) EngineHost.PressKey(key);
                    EngineHost.Step();
                    foreach (Key key in keys) EngineHost.ReleaseKey(key);
                    return true;
                case "click":
                    Click(argument);
                    return true;
                case "type":
                    if (!EngineHost.Type(argument)) output.WriteLine("type: no text field has the focus");
                    else EngineHost.Step(1);
                    return true;
                case "screen":
                    MelvaRex.Screen.BaseScreen current = MelvaRex.Screen.ScreenManager.Instance != null ? MelvaRex.Screen.ScreenManager.Instance.GetCurrentScreen() : null;
                    output.WriteLine("[screen " + (current != null ? current.type.ToString() : "none") + "]");
                    foreach (string text in EngineHost.VisibleTexts()) output.WriteLine(text);
                    return true;
                case "quit":
                    return false;
                default:
                    output.WriteLine("unknown command: " + name + " (frames N, key NAME, click NAME, type TEXT, screen, quit)");
                    return true;
            }
        }

        /// <summary>Clicks the active object of that name, then runs the frame that follows the click.</summary>
        private void Click(string name)
        {
            // NAME#N: the N-th active object of that name, top of the hierarchy first.
            int hash = name.LastIndexOf('#');
            GameObject target = hash > 0 && int.TryParse(name.Substring(hash + 1), out int nth)
                ? EngineHost.FindNth(name.Substring(0, hash), nth) : GameObject.Find(name);
            if (target == null)
                output.WriteLine("click: no active object named " + name);
            else if (!EngineHost.Click(target))
                output.WriteLine("click: " + name + " takes no clicks now");
            else
                EngineHost.Step(1);
        }
    }
}
