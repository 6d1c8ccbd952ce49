/*
 * Tests for saved settings, save slots, language, music and statistics, run inside a game-screen
 * scene. Most tests set values through the same calls the options or menus make, save, then start
 * again over the same data and check what the engine, audio sources and services hold. A start
 * again is Restart followed by LoadAll, so the saved data is read back in before any check. The
 * PersistenceManager instance, the files under DataPath and stored preferences carry the data from
 * one start to the next.
 */
using System;
using System.IO;
using System.Linq;
using MelvaRex;
using MelvaRex.Screen;
using MelvaRex.Screen.Screens;
using MelvaRex.Stats;
using MelvaRex.UI;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>Saved settings and progress, save slots, language and sound, through the scene's services.</summary>
    public class SettingsTests : GameScreenScene
    {
        /// <summary>
        /// Read anew on each use, so after a restart it gives whatever instance is current rather
        /// than one cached from before.
        /// </summary>
        private static PersistenceManager Persistence => PersistenceManager.Instance;
        /// <summary>
        /// Goes through Persistence each time, so it always reads the model of the current
        /// instance.
        /// </summary>
        private static PersistenceManager.DataModel Model => Persistence.Model;
        /// <summary>
        /// The damaged-file theory writes its content here, at DataPath joined with the product
        /// name and "_settings.dat".
        /// </summary>
        private string SettingsFile => Path.Combine(DataPath, Player.GameScene.ProductName + "_settings.dat");

        /// <summary>A start of the program over the same data, with the saved data loaded as Init loads it.</summary>
        private void StartAgain()
        {
            Restart();
            // Loading after Restart means the new start's services read what the previous start
            // saved; the checks that follow depend on this order.
            Persistence.LoadAll();
        }

        /// <summary>
        /// Inactive objects are included so components on disabled objects are still found; if
        /// several match, any one of them may come back.
        /// </summary>
        private static T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindAnyObjectByType<T>(FindObjectsInactive.Include);

        [Fact]
        public void SettingsSavedInOptionsAreAppliedAfterLoadInAFreshStart()
        {
            // The load comes first, so the model holds the current data before the changes below
            // are saved over it.
            Persistence.LoadAll();
            var audio = Find<NumberMatrixAudioSystem>();
            // As the options do: each control sets its value and the model, then the settings are saved.
            MainMenuScreen.fpsIndex = Array.IndexOf(Init.targetFPSs, 30);
            Init.SetTargetFrameRate(MainMenuScreen.fpsIndex);
            audio.SetMasterVolume(0.8f);
            audio.SetMusicVolume(0.2f);
            audio.SetSfxMuted(true);
            Model.SETTINGS_VSYNC_COUNT = 0;
            Model.SETTINGS_RUN_IN_BACKGROUND = false;
            Model.SETTINGS_WINDOW_MODE = FullScreenMode.Windowed;
            Model.SETTINGS_RESOLUTION_WIDTH = 1280;
            Model.SETTINGS_RESOLUTION_HEIGHT = 720;
            // Only the SETTINGS section is written; the model fields set above reach disk through
            // this one call.
            Persistence.Save(PersistenceManager.Section.SETTINGS);

            StartAgain();
            // The checks are read two engine frames after the load.
            EngineHost.Step(2);

            Assert.Equal(30, Application.targetFrameRate);
            Assert.Equal(0, QualitySettings.vSyncCount);
            Assert.False(Application.runInBackground);
            // One saved value has to reach each of its consumers: master volume the listener,
            // music both the audio system and the screen music player, SFX mute both the audio
            // system and the UI sound source.
            Assert.Equal(0.8f, AudioListener.volume);
            // Looked up again after the restart instead of reusing the earlier reference.
            Assert.Equal(0.2f, Find<NumberMatrixAudioSystem>().musicSource.volume);
            Assert.Equal(0.2f, ScreenMusicPlayer.Instance.volume);
            Assert.True(Find<NumberMatrixAudioSystem>().sfxSource.mute);
            Assert.True(Find<UiSfx>().GetComponentInChildren<AudioSource>().mute);
            Assert.Equal((1280, 720, FullScreenMode.Windowed), (UnityEngine.Screen.width, UnityEngine.Screen.height, UnityEngine.Screen.fullScreenMode));
        }

        /// <summary>
        /// Cases are no file at all, text in another format, JSON cut short, and text that starts
        /// like a header and then stops.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("an old save in another format")]
        [InlineData("{ \"SETTINGS_MUSIC_VOLUME\": 0.1, ")]
        [InlineData("CNR1 cut short after its header, not a save at all")]
        public void MissingOrDamagedSaveFileLoadsTheDefaults(string content)
        {
            // With null nothing is written, so the load runs over no file from this test.
            if (content != null) File.WriteAllText(SettingsFile, content);
            Persistence.LoadAll();
            EngineHost.Step(2);

            // Defaults: music 0.5, 60 frames a second, vsync 1, borderless full screen, and slot
            // 0, which the slot tests read as no slot active.
            Assert.Equal(0.5f, Model.SETTINGS_MUSIC_VOLUME);
            Assert.Equal(60, Application.targetFrameRate);
            Assert.Equal(1, QualitySettings.vSyncCount);
            Assert.Equal(FullScreenMode.FullScreenWindow, UnityEngine.Screen.fullScreenMode);
            Assert.Equal(0, Model.ACTIVE_SAVE_SLOT);
        }

        [Fact]
        public void SlotIsStartedSavedLoadedInAFreshStartAndDeleted()
        {
            Persistence.LoadAll();
            // Inventory and story progress go into slot 2, the slot just started; slot 1 stays
            // absent.
            Persistence.StartNewGameInSlot(2);
            Persistence.AddInventoryItem("key");
            Persistence.SaveStoryProgress(4);
            Assert.False(Persistence.SlotExists(1));

            StartAgain();
            // A newly started slot begins at story level 0; then loading slot 2 makes it active
            // again with its level 4 and item.
            Persistence.StartNewGameInSlot(1);
            Assert.Equal(0, Persistence.LoadStoryProgress());
            Assert.True(Persistence.LoadSlot(2));
            Assert.Equal((2, 4), (Persistence.ActiveSaveSlot, Persistence.LoadStoryProgress()));
            Assert.True(Persistence.PlayerHasInventoryItem("key"));

            // Deleting the active slot leaves no slot active (0), makes a later load of it fail,
            // and leaves slot 1 untouched.
            Persistence.DeleteSlot(2);
            Assert.False(Persistence.SlotExists(2));
            Assert.False(Persistence.LoadSlot(2));
            Assert.Equal(0, Persistence.ActiveSaveSlot);
            Assert.True(Persistence.SlotExists(1));
        }

        [Fact]
        public void OldProgressMovesIntoSlotOneOnceAndNeverOverAnExistingSlot()
        {
            // A save from before the slots: progress in the settings file only.
            Persistence.SaveStoryProgress(3);

            // Progress saved with no slot active is moved into slot 1 at the next start, and slot
            // 1 becomes active.
            StartAgain();
            Assert.Equal((1, 3), (Persistence.ActiveSaveSlot, Persistence.GetSlot(1).storyLevelIndex));
            Persistence.DeleteSlot(1);

            // Once slot 1 is deleted, the next start does not recreate it, so the move happens
            // only once.
            StartAgain();
            Assert.False(Persistence.SlotExists(1));

            // With slot 1 taken, old progress leaves it as it is.
            Persistence.StartNewGameInSlot(1);
            // The migration flag and active slot are reset so the old-format case comes back while
            // slot 1 exists; progress 7 is then saved with no slot active.
            Model.SAVE_SLOTS_MIGRATED = false;
            Model.ACTIVE_SAVE_SLOT = 0;
            Persistence.SaveStoryProgress(7);
            StartAgain();
            // Slot 1 keeps its level 0 and no slot is made active, so old progress never
            // overwrites an existing slot.
            Assert.Equal(0, Persistence.GetSlot(1).storyLevelIndex);
            Assert.Equal(0, Persistence.ActiveSaveSlot);
        }

        [Fact]
        public void LanguageSwitchGivesItsTextsNotifiesAndIsKeptForTheNextStart()
        {
            LocalizationManager localization = LocalizationManager.Instance;
            Assert.Equal(("en", "Exit"), (localization.CurrentLanguage, localization.Get("menu.exit")));
            int changes = 0;
            localization.OnLanguageChanged += () => changes++;

            localization.SetLanguage("cs");
            // Switching to "cs" gives the Czech text and fires the change event once.
            Assert.Equal(("Konec", 1), (localization.Get("menu.exit"), changes));
            // An unknown key comes back as the key itself.
            Assert.Equal("no.such.key", localization.Get("no.such.key"));
            // An unsupported code is ignored: the language stays "cs" and no change event fires.
            localization.SetLanguage("xx");
            Assert.Equal(("cs", 1), (localization.CurrentLanguage, changes));

            // Restart alone, with no LoadAll, is enough to bring back the chosen language.
            Restart();
            Assert.Equal("Konec", LocalizationManager.Instance.Get("menu.exit"));
        }

        [Theory]
        [InlineData("CZ", "cs")]
        [InlineData("EN", "en")]
        public void OldStoredLanguageValuesAreMapped(string stored, string expected)
        {
            // Older values stored under "language" are turned into the codes the manager uses now.
            PlayerPrefs.SetString("language", stored);
            Restart();
            Assert.Equal(expected, LocalizationManager.Instance.CurrentLanguage);
        }

        [Fact]
        public void MusicStartsCrossFadesAndStopsThroughItsActions()
        {
            // A looping, non-autoplaying source at volume 0.6 is registered for every MusicType,
            // so PlayMusic has a prefab for each type.
            foreach (MusicType type in Enum.GetValues(typeof(MusicType)))
            {
                GameObject prefab = EngineHost.CreatePrefab(type.ToString(), typeof(AudioSource));
                var source = prefab.GetComponent<AudioSource>();
                source.clip = Resources.Load<AudioClip>("Music/" + type);
                source.playOnAwake = false;
                source.loop = true;
                source.volume = 0.6f;
                EngineHost.RegisterPrefab("Prefabs/Music/" + type, prefab);
            }
            SoundManager sound = SoundManager.Instance;

            sound.PlayMusic(MusicType.Main_Menu);
            EngineHost.Step(10);
            AudioSource menu = sound.currentMusic;
            Assert.True(menu.isPlaying);
            // Ten frames in, the music plays but sits below its 0.6, so it fades in; sixty frames
            // later it has reached 0.6.
            Assert.InRange(menu.volume, 0.01f, 0.59f);
            EngineHost.Step(60);
            Assert.Equal(0.6f, menu.volume);

            sound.PlayMusic(MusicType.Ingame);
            EngineHost.Step(90);
            // After the cross-fade the old source is stopped with its volume back at 0.6, and a
            // different source plays.
            Assert.False(menu.isPlaying);
            Assert.Equal(0.6f, menu.volume);
            Assert.True(sound.currentMusic.isPlaying && sound.currentMusic != menu);

            AudioSource ingame = sound.currentMusic;
            sound.StopMusic();
            EngineHost.Step(30);
            // Thirty frames after StopMusic there is no current music and the source has stopped.
            Assert.Null(sound.currentMusic);
            Assert.False(ingame.isPlaying);

            // While music is muted, PlayMusic leaves no current music.
            sound.MuteMusic(true);
            sound.PlayMusic(MusicType.Main_Menu);
            EngineHost.Step(10);
            Assert.Null(sound.currentMusic);
        }

        [Fact]
        public void StatsAreRecordedOnlyWithConsentWhichIsKeptForTheNextStart()
        {
            string log = Path.Combine(DataPath, GameStats.FileName);
            Persistence.LoadAll();
            // Before any answer is saved, the consent question is still pending.
            Assert.True(GameStats.NeedsConsentQuestion);
            GameStats.SteamLinkClicked("menu");
            // Without consent a click writes nothing, and the log file is not even created.
            Assert.False(File.Exists(log));

            GameStats.SetConsent(true, saveNow: true);
            GameStats.SteamLinkClicked("menu");
            // Single also shows that the click made before consent left no line.
            Assert.Contains("\"store_link_clicked\"", File.ReadAllLines(log).Single());

            StartAgain();
            // Consent saved with saveNow is still there after a new start; withdrawing it stops
            // recording, so the log keeps one line.
            Assert.Equal(GameStats.Consent.Granted, GameStats.CurrentConsent);
            GameStats.SetConsent(false, saveNow: true);
            GameStats.SteamLinkClicked("menu");
            Assert.Single(File.ReadAllLines(log));
        }

        [Fact]
        public void AMatchLeftUnfinishedIsAbandonedOnceAndAMatchPlayedToItsEndIsNot()
        {
            string log = Path.Combine(DataPath, GameStats.FileName);
            ToMainMenu();
            GameStats.SetConsent(true, saveNow: true);
            // Counts the log lines that record an abandoned match.
            int Abandoned() => File.ReadAllLines(log).Count(l => l.Contains("\"match_abandoned\""));

            Run("click playButton", "frames 30", "click playerVsCpuButton");
            PlayUntil(() => PlayerToMove);
            // Leaves mid-match: pause with Escape, exit, then confirm in the question.
            Run("key Escape", "frames 10", "click pauseExitButton", "frames 30", "click button");
            StepUntil(() => Settled(BaseScreen.Type.MAIN_MENU));
            Run("frames 60");
            // Sixty frames after the menu has settled, exactly one abandonment has been logged.
            Assert.Equal(1, Abandoned());

            // The run's match is played to its end, lost, and the run leaves the Game screen for the menu.
            Run("click playButton", "frames 30", "click neverEndingButton");
            StepUntil(() => Settled(BaseScreen.Type.GAME) && Game != null);
            PlayUntil(() => Settled(BaseScreen.Type.MAIN_MENU));
            Assert.Contains(File.ReadAllLines(log), l => l.Contains("\"match_end\""));
            // A match played to its end logs match_end, and the abandon count stays at one.
            Assert.Equal(1, Abandoned());
        }
    }
}
