using MelvaRex;
using MelvaRex.Controls;
using MelvaRex.Screen;
using MelvaRex.UI;
using MelvaRex.Utils.Actions;
using MelvaRex.Utils.TimeUtil;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Player
{
    public static partial class GameScene
    {
        /// <summary>The scene's service objects: the singletons and the event system.</summary>
        private static void BuildServices()
        {
            new GameObject("ActionManager").AddComponent<ActionManager>();
            new GameObject("TimeManager").AddComponent<TimeManager>();
            new GameObject("EventSystem").AddComponent<EventSystem>();

            new GameObject("PersistenceManager").AddComponent<PersistenceManager>();
            new GameObject("LocalizationManager").AddComponent<LocalizationManager>();
            new GameObject("ResourcesManager").AddComponent<ResourcesManager>();
            new GameObject("SoundManager").AddComponent<SoundManager>();
            // Its two crossfading sources are made by the player itself on first use.
            new GameObject("ScreenMusicPlayer").AddComponent<ScreenMusicPlayer>();
            SceneBuilder.Fill(new GameObject("UiSfx").AddComponent<UiSfx>());
            // The audio hub the options' volume and mute act on: one source for each channel.
            SceneBuilder.Fill(new GameObject("NumberMatrixAudioSystem").AddComponent<NumberMatrixAudioSystem>());
            new GameObject("InputModeWatcher").AddComponent<InputModeWatcher>();
            // Dialogs are shown under the manager, on a canvas of their own above the screens.
            SceneBuilder.Panel("DialogManager", null, typeof(Canvas), typeof(DialogManager))
                .GetComponent<Canvas>().sortingOrder = 100;
            // The icon that blinks on each load and save, above everything.
            GameObject loading = SceneBuilder.Panel("LoadingIndicator", null, typeof(Canvas), typeof(LoadingIndicator));
            loading.GetComponent<Canvas>().sortingOrder = 1000;
            SceneBuilder.Fill(loading.GetComponent<LoadingIndicator>());
        }
    }
}
