/*
 * Plays the Credits and Help screens from the main menu through typed commands and checks what the
 * visible texts show. Credits must scroll from their heading to the closing line and then return
 * to the menu by themselves, unless Back cuts them short. Help is checked in English and Czech:
 * after every bonus in the pool is marked discovered, it shows one card per bonus, pages with
 * PageDown and PageUp, and Escape leaves it.
 */
using System.IO;
using System.Linq;
using MelvaRex;
using MelvaRex.Screen;
using MelvaRex.Screen.Screens;
using MelvaRex.UI;
using Player;
using TMPro;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>Credits and Help opened from the main menu, typed as the player's commands.</summary>
    public class CreditsHelpTests : PlayerScene
    {
        /// <summary>The main menu past the splash, the statistics question answered.</summary>
        private void MainMenu() => Run("key Space", "frames 200", "click buttonNo", "frames 30");

        [Fact]
        public void CreditsRiseThroughTheScreenAndReturnToTheMenuAtTheirEnd()
        {
            MainMenu();
            Run("click creditsButton", "frames 360");
            Assert.Equal(BaseScreen.Type.CREDITS, Current);
            Assert.Contains("CREDITS", Texts);
            Assert.DoesNotContain("Thanks for playing!", Texts);

            // After 1500 more frames the heading has scrolled out of view and the closing line is
            // in view.
            Run("frames 1500");
            Assert.DoesNotContain("CREDITS", Texts);
            Assert.Contains("Thanks for playing!", Texts);

            int frames = 0;
            // Frames are counted from that point until the menu returns. The range requires at
            // least 300 frames, so the return is not immediate, and no more than 1500.
            for (; frames < 1500 && Current != BaseScreen.Type.MAIN_MENU; frames++) EngineHost.Step();
            Assert.Equal(BaseScreen.Type.MAIN_MENU, Current);
            Assert.InRange(frames, 300, 1500);
        }

        [Fact]
        public void BackLeavesTheCreditsEarly()
        {
            MainMenu();
            Run("click creditsButton", "frames 360", "click backButton", "frames 120");
            Assert.Equal(BaseScreen.Type.MAIN_MENU, Current);
        }

        [Theory]
        [InlineData("en", "HOW TO PLAY")]
        [InlineData("cs", "JAK HRÁT")]
        public void HelpShowsItsTextAndACardForEachBonusTheBuildHasPagesAndGoesBack(string language, string heading)
        {
            MainMenu();
            LocalizationManager localization = LocalizationManager.Instance;
            localization.SetLanguage(language);
            // Each bonus in the pool is marked discovered so that Help has a card for every one of
            // them.
            var bonuses = LevelData.RandomBonusPool(false);
            foreach (int bonus in bonuses) PersistenceManager.Instance.DiscoverBonus(bonus);

            Run("click helpButton", "frames 60");
            Assert.Equal(BaseScreen.Type.HELP, Current);
            Assert.Contains(heading, Texts);
            // Each card's name comes from its nameText child. Both sides are sorted before
            // comparing, so the card order does not matter, only that the two sets of names are
            // equal.
            var cards = ScreenManager.Instance.GetCurrentScreen().GetComponentsInChildren<BonusHelpCard>()
                .Select(card => card.transform.Find("nameText").GetComponent<TMP_Text>().text);
            var names = bonuses.Select(b => localization.Get($"bonus.{BonusHelpCard.LocalizationKeyFor(b)}.tooltip_name"));
            Assert.Equal(names.OrderBy(n => n), cards.OrderBy(n => n));

            // PageDown must move the heading out of view and PageUp must bring it back.
            Run("key PageDown", "frames 60");
            Assert.DoesNotContain(heading, Texts);
            Run("key PageUp", "frames 60");
            Assert.Contains(heading, Texts);

            Run("key Escape", "frames 60");
            Assert.Equal(BaseScreen.Type.MAIN_MENU, Current);
        }
    }
}
