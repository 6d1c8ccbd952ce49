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

        private readonly StringWriter output = new StringWriter();

        private void Run(params string[] lines)
        {
            var commands = new Commands(output);
            foreach (string line in lines) commands.Run(line);
        }

        private static BaseScreen.Type? Current => ScreenManager.Instance.GetCurrentScreen()?.type;

        private static string[] Texts => EngineHost.VisibleTexts().ToArray();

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

            Run("click exitButton", "frames 30", "click button");
            Assert.True(EngineHost.QuitRequested);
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
