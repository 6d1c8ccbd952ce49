using System.Diagnostics;
using System.IO;
using System.Linq;
using MelvaRex.Screen;
using Player;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>The start: splash, main menu with its submenus, exit; typed as the player's commands.</summary>
    public class StartTests : PlayerScene
    {
        private const string ConsentTitle = "ANONYMOUS STATISTICS";
        private const string QuitQuestion = "Leaving already? Quit the game?";

        /// <summary>Frames until the main menu has taken over; how many it took.</summary>
        private static int StepToMainMenu()
        {
            int frames = 0;
            for (; frames < 900 && (Current != BaseScreen.Type.MAIN_MENU || ScreenManager.Instance.IsTransitioning); frames++)
                EngineHost.Step();
            Assert.Equal(BaseScreen.Type.MAIN_MENU, Current);
            return frames;
        }

        /// <summary>The main menu once its entries have flown in and a first start's statistics question is up.</summary>
        private void MainMenuAnswered()
        {
            StepToMainMenu();
            Run("frames 120");
            Assert.Contains(ConsentTitle, Texts);
            Run("click buttonNo", "frames 30");
            Assert.DoesNotContain(ConsentTitle, Texts);
        }

        [Fact]
        public void StartShowsTheSplashThenTheMainMenuOnItsOwn()
        {
            Run("frames 5");
            Assert.Equal(BaseScreen.Type.SPLASH_SCREEN, Current);
            Assert.Contains("Loading…", Texts);

            // The splash holds for 3 s after its entrance before it moves on by itself.
            Assert.InRange(StepToMainMenu(), 180, 600);
            Assert.Equal(new[] { "Play", "Hi-scores", "Replays", "Level editor", "Options", "Help", "Credits", "Exit" },
                Texts.Take(8));
            Assert.DoesNotContain("Loading…", Texts);
        }

        [Fact]
        public void AKeySkipsTheSplash()
        {
            Run("frames 5", "key Space");
            Assert.InRange(StepToMainMenu(), 0, 60);
        }

        [Fact]
        public void PlayOpensItsSubmenuStoryItsOwnAndBackReturnsStepByStep()
        {
            MainMenuAnswered();

            // The cursor starts on Play.
            Run("key Enter", "frames 30");
            Assert.Contains("Player vs CPU", Texts);
            Assert.DoesNotContain("Exit", Texts);

            Run("click storyButton", "frames 30");
            Assert.Contains("New game", Texts);
            Assert.DoesNotContain("Player vs CPU", Texts);

            Run("key Escape", "frames 30");
            Assert.Contains("Player vs CPU", Texts);
            Run("key Escape", "frames 30");
            Assert.Contains("Exit", Texts);
            Assert.DoesNotContain("Player vs CPU", Texts);
            Assert.Equal(BaseScreen.Type.MAIN_MENU, Current);
        }

        [Fact]
        public void ExitAsksNoStaysYesQuits()
        {
            MainMenuAnswered();

            // Up from Play wraps round to Exit.
            Run("key UpArrow", "key Enter", "frames 30");
            Assert.Contains(QuitQuestion, Texts);
            Run("click buttonNo", "frames 30");
            Assert.DoesNotContain(QuitQuestion, Texts);
            Assert.Contains("Exit", Texts);
            Assert.False(EngineHost.QuitRequested);

        }

        [Fact]
        public void ExitYesEndsTheProgram()
        {
            // The game ends its own process at Yes (GameUtils.QuitApplication), so the start
            // program runs on its own here: the question shows, and the screen command after Yes
            // is never answered.
            var start = new ProcessStartInfo("dotnet", Path.Combine(System.AppContext.BaseDirectory, "Player.dll"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = System.AppContext.BaseDirectory,
            };
            start.Environment["UNITY_PERSISTENT_DATA_PATH"] = DataPath;
            using Process player = Process.Start(start);
            player.StandardInput.Write("key Space\nframes 200\nclick buttonNo\nframes 30\nclick exitButton\nframes 30\nscreen\nclick button\nframes 5\nscreen\n");
            player.StandardInput.Flush();
            string output = player.StandardOutput.ReadToEnd();
            Assert.True(player.WaitForExit(60000));
            Assert.NotEqual(0, player.ExitCode);
            Assert.Contains(QuitQuestion, output);
            Assert.Single(output.Split("[screen").Skip(1));
        }

        [Fact]
        public void ASecondStartReadsWhatTheFirstSaved()
        {
            // The answer to the statistics question is saved; the next start does not ask again.
            MainMenuAnswered();
            Restart();
            StepToMainMenu();
            Run("frames 120");
            Assert.Contains("Exit", Texts);
            Assert.DoesNotContain(ConsentTitle, Texts);
        }
    }
}
