using System.IO;
using System.Linq;
using MelvaRex.Controls;
using Player;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Game.Tests
{
    /// <summary>Options from the main menu, typed as the player's commands.</summary>
    public class OptionsTests : PlayerScene
    {
        /// <summary>Past the splash (and a first start's statistics question) into Options.</summary>
        private void OpenOptions(bool firstStart = true)
        {
            Run("key Space", "frames 200");
            if (firstStart) Run("click buttonNo", "frames 30");
            Run("click optionsButton", "frames 60");
        }

        /// <summary>The Controls tab, its cursor down to a row (1 = Menu up) and right to slot 2, waiting for a key.</summary>
        private void RebindSlot2(int row)
        {
            Run("key Q", "frames 5");
            for (int i = 0; i < row; i++) Run("key DownArrow");
            Run("key RightArrow", "key Enter", "frames 3");
        }

        [Fact]
        public void ASavedVolumeAndLanguageSurviveARestart()
        {
            OpenOptions();
            // Sound tab: down to the music slider, two steps left; Game tab: language one step left.
            Run("key E", "key E", "key E", "frames 5", "key DownArrow", "key DownArrow", "key LeftArrow", "key LeftArrow");
            Assert.Contains("Music: 40%", Texts);
            Run("key Q", "key Q", "key Q", "frames 5", "key LeftArrow", "click optionsSaveButton", "frames 30");
            Assert.Contains("Jazyk: Čeština", Texts);

            Restart();
            OpenOptions(firstStart: false);
            Run("key E", "key E", "key E", "frames 5");
            Assert.Contains("Hudba: 40%", Texts);
            Run("key Escape", "frames 30");
            Assert.Contains("Nastavení", Texts);
        }

        [Fact]
        public void DiscardDropsTheChange()
        {
            OpenOptions();
            // The value buttons are filled from the first opening on.
            Assert.Contains("Dialogue text: typewriter", Texts);
            Run("click dialogSpeedButton");
            Assert.Contains("Dialogue text: instant", Texts);
            Run("key Escape", "frames 30", "click buttonNo", "frames 30");
            Assert.Contains("Exit", Texts);

            Run("click optionsButton", "frames 60");
            Assert.Contains("Dialogue text: typewriter", Texts);
        }

        [Fact]
        public void AReboundKeyDrivesTheMenu()
        {
            OpenOptions();
            // Confirm (row 5), slot 2 := K; Back → Save.
            RebindSlot2(5);
            Run("key K", "frames 3", "key Escape", "frames 30", "click button", "frames 30");
            Assert.Contains("Exit", Texts);

            Run("key K", "frames 30");
            Assert.Contains("Player vs CPU", Texts);
        }

        [Fact]
        public void AKeyTakenElsewhereIsRefused()
        {
            OpenOptions();
            // Menu down (row 2), slot 2: Q is the previous tab key.
            RebindSlot2(2);
            Run("key Q", "frames 3");
            Assert.Contains("Already used by “Previous tab”. Press another key for “Menu down” (slot 2).", Texts);
            Assert.Equal((int)Key.S, KeyBinds.Get(InputScheme.KeyboardMouse, InputActionId.MenuDown, 2));
            Assert.Equal((int)Key.Q, KeyBinds.Get(InputScheme.KeyboardMouse, InputActionId.MenuTabPrev, 1));
        }
    }
}
