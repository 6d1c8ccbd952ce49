/*
 * Plays sound effects and background music through AudioSource instances cloned from prefabs as
 * children of this object and cached per enum value. Sound effects play at once or after a
 * per-prefab delay. Music playback and stops are queued as actions in the "MUSIC" group, while
 * volume fades run as coroutines counted in runningFades. Two flags, stopMusicImmediately and
 * stopFadeCoroutine, let a stop request cut a running fade short or turn a pending fade-in into a
 * stop; the fade callbacks read and reset them. Mute flags block new playback and mute the current
 * source, and Init hooks music updates to screen switches.
 */
using System.Collections;
using System.Collections.Generic;
using MelvaRex.Game.Actions;
using MelvaRex.Screen;
using MelvaRex.Utils;
using MelvaRex.Utils.Actions;
using MelvaRex.Utils.Debug;
using UnityEngine;
using Action = System.Action;

namespace MelvaRex
{
    public class SoundManager : Singleton<SoundManager>
    {
        /// <summary>
        /// Default fade durations in seconds; a SoundDefinition on the source with a duration above
        /// zero overrides them for that source.
        /// </summary>
        public float musicFadeInTime = 0.75f;
        public float musicFadeOutTime = 0.25f;
        /// <summary>
        /// Holds one AudioSource per SoundType, created on first request and reused afterwards, so
        /// replaying a type uses the same source again.
        /// </summary>
        private readonly Dictionary<SoundType, AudioSource> soundCache = new Dictionary<SoundType, AudioSource>();
        private readonly Dictionary<MusicType, AudioSource> musicCache = new Dictionary<MusicType, AudioSource>();
        private bool muteMusic;
        private bool muteSound;

        /// <summary>
        /// Last source handed to PlaySound; MuteSound changes the mute state of this source only,
        /// not of other cached sources.
        /// </summary>
        public AudioSource currentSound;
        /// <summary>
        /// Set by FadeInMusic and cleared when StopCurrentMusic's fade-out finishes; FadeMusic
        /// fades this source out before bringing in the next one.
        /// </summary>
        public AudioSource currentMusic;
        private const string ACTION_GROUP_MUSIC = "MUSIC";

        /// <summary>
        /// Read by the fade-out, delayed fade-in and fade-in callbacks: when set, the source is
        /// stopped instead of being faded in, and the flag is reset to false.
        /// </summary>
        public bool stopMusicImmediately;
        /// <summary>
        /// One-shot signal: the first fade loop that sees it clears it and breaks, so it cuts short
        /// only one running fade.
        /// </summary>
        public bool stopFadeCoroutine;

        /// <summary>
        /// Handle of the wait started by FadeInMusicDelayed; StopCurrentMusicImmediately cancels it
        /// and runs startDelayCompleted, so callers of FadeMusic still get their callback.
        /// </summary>
        public Coroutine startDelayCoroutine;
        private Action startDelayCompleted;
        /// <summary>
        /// Number of fade coroutines currently inside their volume loop;
        /// StopCurrentMusicImmediately stops the music directly only when this is zero.
        /// </summary>
        private int runningFades;

        protected override void Awake()
        {
            // Runs the base Awake before subscribing, then Init adds the screen-switch handler.
            base.Awake();
            Init();
        }

        public void Init()
        {
            // Each call adds another subscription, so calling Init twice makes OnScreenSwitched
            // run twice per switch.
            ScreenManager.OnScreenSwitchedEvent += OnScreenSwitched;
        }

        private void OnScreenSwitched(BaseScreen.Type? screenFrom, BaseScreen.Type screenTo)
        {
            // MelvaRex nema hudebni ani zvukove assety (prefab zvuku neexistuje ->
            // MissingReferenceException). Cela zmena obrazovky NESMI na neuspechu hudby spadnout
            // (jinak FadeToScreen nikdy nedojde k callbacku -> cerny pad "cerna obrazovka, nic se nedeje").
            try
            {
                UpdateMusic(screenFrom, screenTo);
            }
            catch (System.Exception e)
            {
                DebugUtils.LogWarning("SoundManager.OnScreenSwitched selhalo (hudebni assety chybi) - prechod obrazovky pokracuje dal: " + e.Message);
            }
        }

        public bool IsSoundMuted()
        {
            return muteSound;
        }

        public void MuteSound(bool mute)
        {
            // The flag is stored first so later PlaySound calls are refused; the mute property is
            // changed on currentSound only.
            muteSound = mute;
            if (currentSound != null)
            {
                currentSound.mute = mute;
            }
        }

        public void PlaySound(SoundType type)
        {
            if (IsSoundMuted())
            {
                DebugGameUtils.LogSound("PlaySound " + type + " is muted!");
            }
            else
            {
                // The first request for a type instantiates its prefab; later requests reuse the
                // cached source.
                var audioSource = GetSound(type);
                var soundDefinition = audioSource.gameObject.GetComponent<SoundDefinition>();

                // Sounds whose definition sets countAsMusic also obey the music mute, so they stay
                // silent when only music is muted.
                if (soundDefinition != null && soundDefinition.countAsMusic && IsMusicMuted())
                {
                    DebugGameUtils.LogSound("PlaySound " + type + " is muted as music!");
                }
                else
                {
                    // currentSound is assigned before any delay, so muting during the delay still
                    // mutes this source.
                    currentSound = audioSource;
                    DebugGameUtils.LogSound("PlaySound " + type + " (" + audioSource + ")");
                    if (soundDefinition != null && soundDefinition.startDelaySeconds > 0)
                    {
                        // The wait handle is not stored, so StopCurrentMusicImmediately does not
                        // cancel a delayed sound effect.
                        ActionManager.Instance.WaitSeconds(soundDefinition.startDelaySeconds,
                            () =>
                            {
                                audioSource.Play();
                            });
                    }
                    else
                    {
                        audioSource.Play();
                    }
                }
            }
        }

        public void PlayRandomSound(string types)
        {
            // Takes comma-separated enum names, e.g. "A, B" becomes two entries after trimming; an
            // unknown name makes Parse throw before anything plays.
            var split = types.Split(',');
            var list = new List<SoundType>();

            foreach (var s in split)
            {
                list.Add(EnumUtils.Parse<SoundType>(s.Trim()));
            }
            // RandomUtils.FromList chooses the single type that is played.
            PlaySound(RandomUtils.FromList(list));
        }

        private AudioSource GetSound(SoundType type)
        {
            // TryGetValue leaves soundSource null on a miss, which sends the lookup to the prefab
            // named by the enum's name.
            soundCache.TryGetValue(type, out AudioSource soundSource);
            if (soundSource == null)
            {
                soundSource = Instantiate(Singleton<ResourcesManager>.Instance.GetSoundPrefab(type.ToString()),
                    transform);
                soundCache.Add(type, soundSource);
            }
            
            return soundSource;
        }

        public bool IsMusicMuted()
        {
            return muteMusic;
        }

        public void MuteMusic(bool mute)
        {
            // Only the current music source is muted or unmuted; the flag also gates later
            // PlayMusic and StopMusic calls.
            muteMusic = mute;
            if (currentMusic != null)
            {
                currentMusic.mute = mute;
            }
            else
            {
                // Unmuting with no current music re-runs the screen music selection for the
                // current screen, passing no previous screen.
                if (!mute)
                {
                    var currentScreen = ScreenManager.Instance.GetCurrentScreen();
                    if (currentScreen != null)
                    {
                        UpdateMusic(null, currentScreen.type);
                    }
                }
            }
        }

        private void UpdateMusic(BaseScreen.Type? screenFrom, BaseScreen.Type screenTo)
        {
            switch (screenTo)
            {
                case BaseScreen.Type.MAIN_MENU:
                    break;
                case BaseScreen.Type.GAME:
                    break;
                case BaseScreen.Type.SPLASH_SCREEN:
                    break;
            }
        }

        public void StopMusic()
        {
            // While music is muted no StopMusicAction is queued, even if a source is still
            // audible.
            if (IsMusicMuted())
            {
                DebugGameUtils.LogSound("StopMusic is muted!");
            }
            else
            {
                if (currentMusic != null)
                {
                    DebugGameUtils.LogSound("StopMusic " + currentMusic);
                    // The stop is queued in the same action group as PlayMusicAction.
                    ActionManager.Instance.AddAction(new StopMusicAction(), ACTION_GROUP_MUSIC);
                }
                else
                {
                    DebugGameUtils.LogSound("StopMusic currentMusic is null!");
                }
            }
        }

        public void PlayMusic(params MusicType[] type)
        {
            if (IsMusicMuted())
            {
                DebugGameUtils.LogSound("PlayMusic " + type + " is muted!");
                return;
            }

            // When several types are given, RandomUtils.FromArray chooses the one used.
            var audioSource = GetMusic(RandomUtils.FromArray(type));
            if (audioSource == null)
            {
                // MelvaRex nema hudebni prefaby (Resources hudba neexistuje) ->
                // bez null-guardu PlayMusicAction NullReferenceException do hlavniho vlakna
                // (chybni bootstrap / ladici tlacitka "Pregenerovat audio / zkusit znovu hrat").
                DebugGameUtils.LogSound("PlayMusic " + type + " - hudebni prefab nenalezen, preskakuji (MelvaRex ma vlastni zvukovy system).");
                return;
            }

            // A source that is already playing is not queued again, so repeated calls for the same
            // track do not restart it.
            if (!audioSource.isPlaying)
            {
                DebugGameUtils.LogSound("PlayMusic " + type + " (" + audioSource + ")");
                ActionManager.Instance.AddAction(new PlayMusicAction(audioSource), ACTION_GROUP_MUSIC);
            }
            else
            {
                DebugGameUtils.LogSound("PlayMusic isPLaying=" + audioSource.isPlaying);
            }
        }

        private bool IsPlaying(MusicType type)
        {
            var audioSource = GetMusic(type);
            return audioSource != null && audioSource.isPlaying;
        }

        /// <summary>
        /// Stops the music at once when no fade is running; otherwise only sets flags: a running
        /// fade exits early, and the pending fade-in callbacks stop the source instead of fading it in.
        /// </summary>
        public void StopCurrentMusicImmediately()
        {
            if (currentMusic != null)
            {
                if (currentMusic.isPlaying)
                {
                    DebugGameUtils.LogSound("StopCurrentMusicImmediately");
                    if (runningFades == 0)
                    {
                        currentMusic.Stop();
                    }
                    else
                    {
                        // With a fade running, the stop is deferred: the fade loop breaks on
                        // stopFadeCoroutine, and the fade callbacks then stop the source because
                        // stopMusicImmediately is set.
                        stopMusicImmediately = true;
                        stopFadeCoroutine = true;
                    }
                }
            }

            if (startDelayCoroutine != null)
            {
                ActionManager.Instance.StopWaitCoroutine(startDelayCoroutine);                
                startDelayCoroutine = null;
                // The callback is taken out and the field cleared before it runs, so it cannot be
                // invoked a second time by a later call.
                var delayedCompleted = startDelayCompleted;
                startDelayCompleted = null;
                if (delayedCompleted != null)
                {
                    delayedCompleted();
                }
            }
        }

        /// <summary>
        /// completed runs once the fade-out has stopped the source, or at once when there is no
        /// current music; currentMusic and stopMusicImmediately are cleared first.
        /// </summary>
        public void StopCurrentMusic(Action completed = null)
        {
            if (currentMusic != null)
            {
                FadeOutMusic(currentMusic, () =>
                {
                    DebugGameUtils.LogSound("StopMusic FadeOutMusic");
                    currentMusic = null;
                    stopMusicImmediately = false;

                    if (completed != null)
                    {
                        completed();
                    }
                });
            }
            else
            {
                if (completed != null)
                {
                    completed();
                }
            }
        }

        /// <summary>
        /// Fades out the current music, then either stops (when stopMusicImmediately was set
        /// meanwhile) or fades in audioSource after its start delay; completed is called without a
        /// null check on the stop paths, so callers pass an action.
        /// </summary>
        public void FadeMusic(AudioSource audioSource, Action completed)
        {
            if (currentMusic != null)
            {
                FadeOutMusic(currentMusic, () =>
                {
                    if (stopMusicImmediately)
                    {
                        currentMusic.Stop();
                        stopMusicImmediately = false;
                        completed();
                    }
                    else
                    {
                        // Only reached when no stop was requested during the fade-out.
                        FadeInMusicDelayed(audioSource, completed);
                    }
                });
            }
            else
            {
                FadeInMusicDelayed(audioSource, completed);
            }
        }

        private void FadeInMusicDelayed(AudioSource audioSource, Action completed)
        {
            var soundDefinition = audioSource.gameObject.GetComponent<SoundDefinition>();
            if (soundDefinition != null && soundDefinition.startDelaySeconds > 0)
            {
                DebugGameUtils.LogSound("FadeInMusicDelayed " + audioSource + ", musicFadeInTime=" + musicFadeInTime + ", startDelaySeconds="+soundDefinition.startDelaySeconds);

                // Stored so that StopCurrentMusicImmediately can still run it if it cancels this
                // wait.
                startDelayCompleted = completed;
                startDelayCoroutine = ActionManager.Instance.WaitSeconds(soundDefinition.startDelaySeconds,
                    () =>
                    {
                        // Cleared as soon as the wait fires, so a later
                        // StopCurrentMusicImmediately neither cancels a finished wait nor calls
                        // completed a second time.
                        startDelayCoroutine = null;
                        startDelayCompleted = null;

                        // A stop requested during the delay skips the fade-in entirely.
                        if (stopMusicImmediately)
                        {
                            audioSource.Stop();
                            stopMusicImmediately = false;
                            completed();
                        }
                        else
                        {
                            FadeInMusic(audioSource, completed);
                        }
                    });
            }
            else
            {                    
                FadeInMusic(audioSource, completed);
            }
        }

        private void FadeOutMusic(AudioSource audioSource, Action completed = null)
        {
            // The volume before the fade is restored after Stop, so the next playback of this
            // source starts from its own level instead of zero.
            var originalVolume = audioSource.volume;
            var fadeTime = musicFadeOutTime;
            var soundDefinition = audioSource.gameObject.GetComponent<SoundDefinition>();
            // Example: default 0.25 s with a definition value of 1.5 gives a 1.5 s fade-out; a
            // value of 0 or below keeps the default.
            if (soundDefinition != null && soundDefinition.musicFadeOutDurationSeconds > 0)
            {
                fadeTime = soundDefinition.musicFadeOutDurationSeconds;
            }

            DebugGameUtils.LogSound("FadeOutMusic " + audioSource + ", musicFadeOutTime=" + fadeTime);
            StartCoroutine(FadeAudioCoroutine(audioSource, 0, fadeTime,
                () =>
                {
                    DebugGameUtils.LogSound("FadeOutMusic FINISHED " + audioSource + ", musicFadeOutTime=" + fadeTime);
                    audioSource.Stop();
                    audioSource.volume = originalVolume;
                    if (completed != null)
                    {
                        completed();
                    }
                }));
        }

        private void FadeInMusic(AudioSource audioSource, Action completed = null)
        {
            // The source becomes current before the fade starts, so a stop requested during the
            // fade-in targets it.
            currentMusic = audioSource;
            DebugGameUtils.LogSound("currentMusic " + audioSource);

            // The current volume is the fade-in target; playback starts at 0, e.g. a source at 0.8
            // rises from 0 to 0.8 over musicFadeInTime (0.75 s by default).
            var originalVolume = audioSource.volume;
            audioSource.volume = 0f;
            audioSource.Play();

            var fadeTime = musicFadeInTime;
            var soundDefinition = audioSource.gameObject.GetComponent<SoundDefinition>();
            if (soundDefinition != null && soundDefinition.musicFadeInDurationSeconds > 0)
            {
                fadeTime = soundDefinition.musicFadeInDurationSeconds;
            }
            DebugGameUtils.LogSound("FadeInMusic " + audioSource + ", originalVolume="+originalVolume + ", musicFadeInTime=" + fadeTime);

            StartCoroutine(FadeAudioCoroutine(audioSource, originalVolume, fadeTime,
                () =>
                {
                    DebugGameUtils.LogSound("FadeInMusic FINISHED " + audioSource + ", originalVolume="+originalVolume+", musicFadeInTime=" + fadeTime);
                    // A stop requested while fading in ends with the source stopped at full target
                    // volume.
                    if (stopMusicImmediately)
                    {
                        audioSource.Stop();
                    }
                    // Reset in both cases, so a stop request applies to one fade only.
                    stopMusicImmediately = false;
                    if (completed != null)
                    {
                        completed();
                    }
                }));
        }

        private AudioSource GetMusic(MusicType type)
        {
            musicCache.TryGetValue(type, out AudioSource musicSource);
            // The null test covers both a cache miss and a missing prefab on earlier attempts.
            if (musicSource == null)
            {
                var musicPrefab = Singleton<ResourcesManager>.Instance.GetMusicPrefab(type.ToString());
                if (musicPrefab == null)
                {
                    // Nothing is cached for a missing prefab, so every later call looks the prefab
                    // up again.
                    return null;
                }
                musicSource = Instantiate(musicPrefab,
                    transform);
                // Music sources are cached like sound sources; a missing prefab returns null and
                // nothing is cached.
                musicCache.Add(type, musicSource);
            }

            return musicSource;
        }

        /// <summary>
        /// Fades an audio source in or out to a specified level.
        /// </summary>
        private IEnumerator FadeAudioCoroutine(AudioSource source, float volumeTarget, float fadeTime,
            Action completedAction = null)
        {
            // ignore fade if not set
            if (source == null)
            {
                // A null source ends the coroutine without invoking completedAction.
                yield break;
            }

            // clamp target
            volumeTarget = Mathf.Clamp01(volumeTarget);
            
            // fade if appropriate
            if ( (fadeTime > 0) && (source.volume != volumeTarget) )
            {
                // track time passed
                float time = 0;
                
                // starting volume
                var startVolume = source.volume;
                // Only fades that enter the loop are counted, i.e. fadeTime above zero and a
                // volume different from the target (clamped to 0..1); otherwise the volume is set
                // and the callback runs in the same frame.
                runningFades++;

                // precalculate inverse time
                float inverseTime = 1 / fadeTime;

                // fade the volume
                while (Mathf.Abs(volumeTarget - source.volume) > 0.001f)
                {
                    // stop fading if signalled to do so
                    if (stopFadeCoroutine)
                    {
                        // The flag is consumed here; the break still falls through to the
                        // decrement, the final volume assignment and the callback, so a cut-short
                        // fade jumps to its target.
                        stopFadeCoroutine = false;
                        break;
                    }

                    // adjust Lerp time by fade duration
                    var lerp = time * inverseTime;

                    // Mathf.Lerp clamps its factor to 1, so once time reaches fadeTime the volume
                    // equals the target and the loop ends; e.g. from 0 towards 0.8 over 0.75 s,
                    // the volume is 0.4 after 0.375 s.
                    source.volume = Mathf.Lerp(startVolume, volumeTarget, lerp);

                    // Time advances after the assignment, so the first frame sets the starting
                    // volume itself.
                    time += Time.deltaTime;

                    yield return null;
                }
                // Decremented on both the normal exit and the break.
                runningFades--;
            }

            // set final volume (always will be target)
            source.volume = volumeTarget;

            // Runs after the final volume is set, also for fades that were skipped or cut short.
            if (completedAction != null)
            {
                completedAction();
            }
        }
    }
}
