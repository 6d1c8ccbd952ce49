using System;
using System.Collections;
using System.Collections.Generic;
using MelvaRex;
using MelvaRex.Screen;
using MelvaRex.Sound;
using MelvaRex.UI;
using MelvaRex.Utils;
using UnityEngine;

/// <summary>
/// Central audio hub. Owns FOUR independent AudioSources so separate kinds of
/// sound never compete for one channel. Interruption rules:
///
///   - MUSIC         — the board's looping background music
///                     (GameSounds.Instance.boardMusic)
///   - SPEECH        — single speaker only. A new line always CUTS OFF whatever
///                     line was already playing.
///   - SFX           — one-shots; layered SFX get their own AudioSource so rapid
///                     repeats never cut off the previous sound
///   - CURSOR        — its own dedicated source for the cursor blip
///
/// Screens with their own music play it through ScreenMusicPlayer, whose
/// volume and mute follow the music settings applied here.
/// </summary>
public class NumberMatrixAudioSystem : MonoBehaviour
{
    [Header("SFX")]
    [Tooltip("Dedicated AudioSource for one-shot sound effects (pickup, select, turn, win/lose).")]
    public AudioSource sfxSource;

    [Header("CURSOR")]
    [Tooltip("Dedicated AudioSource for the moving cursor's blip sound.")]
    public AudioSource cursorSource;

    [Header("SPEECH")]
    [Tooltip("Dedicated AudioSource for voice lines. Always single-speaker: a new line cuts off whatever line is currently playing.")]
    public AudioSource speechSource;

    [Header("MUSIC")]
    [Tooltip("Dedicated AudioSource for background music (loops).")]
    public AudioSource musicSource;
    [Range(0f, 1f)] public float sfxVolume = 0.7f;
    public Vector2 cursorPitchRange = new Vector2(0.92f, 1.08f);
    [Range(0f, 1f)] public float speechVolume = 1f;
    [Range(0f, 1f)] public float musicVolume = 0.5f;

    public AudioClip musicClip { get { return GameSounds.Instance.boardMusic; } }

    // ── Runtime state ───────────────────────────────────────────────────────

    readonly HashSet<AudioClip> activeSfxClips = new HashSet<AudioClip>();
    readonly Dictionary<AudioSource, float> _layeredSfx = new Dictionary<AudioSource, float>();
    readonly Dictionary<AudioSource, float> _extraSfxSources = new Dictionary<AudioSource, float>();
    float _sfxBasePitch = 1f;
    float _cursorBasePitch = 1f;
    float _audioSpeed = 1f;
    bool _gameAudioPaused;
    int _audioGeneration;

    // ── Volume / mute (called from UI or keyboard) ──────────────────────────

    /// <summary>Master level for the whole game — drives <see cref="AudioListener.volume"/>.</summary>
    public void SetMasterVolume(float v)
    {
        AudioListener.volume = Mathf.Clamp01(v);
        if (PersistenceManager.Instance != null)
        {
            // Saves the clamped listener value, so an input of 1.4 is stored as 1.
            PersistenceManager.Instance.Model.SETTINGS_MASTER_VOLUME = AudioListener.volume;
        }
        BackgroundAudioMute.Refresh();
    }

    public void SetSfxVolume(float v)
    {
        sfxVolume = Mathf.Clamp01(v);
        if (cursorSource != null)
        {
            // The cursor blip shares the SFX level. There is no separate cursor volume.
            cursorSource.volume = sfxVolume;
        }
        if (UiSfx.Instance != null)
        {
            UiSfx.Instance.SetVolume(sfxVolume);
        }
        // Inactive cursors are included so that menus which are currently hidden pick up the level
        // before they are shown.
        foreach (MenuCursorController cursor in UnityEngine.Object.FindObjectsByType<MenuCursorController>(FindObjectsInactive.Include))
        {
            cursor.SetVolume(sfxVolume);
        }
        if (PersistenceManager.Instance != null)
        {
            PersistenceManager.Instance.Model.SETTINGS_SFX_VOLUME = sfxVolume;
        }
    }

    public void SetMusicVolume(float v)
    {
        musicVolume = Mathf.Clamp01(v);
        if (musicSource != null)
        {
            musicSource.volume = musicVolume;
        }
        if (ScreenMusicPlayer.Instance != null)
        {
            ScreenMusicPlayer.Instance.SetVolume(musicVolume);
        }
        if (PersistenceManager.Instance != null)
        {
            PersistenceManager.Instance.Model.SETTINGS_MUSIC_VOLUME = musicVolume;
        }
    }

    public void SetSpeechVolume(float v)
    {
        speechVolume = Mathf.Clamp01(v);
        if (speechSource != null)
        {
            speechSource.volume = speechVolume;
        }
        if (PersistenceManager.Instance != null)
        {
            PersistenceManager.Instance.Model.SETTINGS_SPEECH_VOLUME = speechVolume;
        }
    }

    // ── Mute switches ───────────────────────────────────────────────────────

    public void SetSfxMuted(bool muted)
    {
        if (sfxSource != null)
        {
            sfxSource.mute = muted;
        }
        // The cursor blip is part of the SFX mix -- the Settings "Sound" toggle has to silence it too.
        if (cursorSource != null)
        {
            cursorSource.mute = muted;
        }
        if (UiSfx.Instance != null)
        {
            UiSfx.Instance.SetMuted(muted);
        }
        foreach (MenuCursorController cursor in UnityEngine.Object.FindObjectsByType<MenuCursorController>(FindObjectsInactive.Include))
        {
            cursor.SetMuted(muted);
        }
        if (PersistenceManager.Instance != null)
        {
            PersistenceManager.Instance.Model.SETTINGS_MUTE_SOUND = muted;
        }
    }

    public void SetMusicMuted(bool muted)
    {
        if (musicSource != null)
        {
            musicSource.mute = muted;
        }
        if (ScreenMusicPlayer.Instance != null)
        {
            ScreenMusicPlayer.Instance.SetMuted(muted);
        }
        if (PersistenceManager.Instance != null)
        {
            PersistenceManager.Instance.Model.SETTINGS_MUTE_MUSIC = muted;
        }
    }

    public void SetSpeechMuted(bool muted)
    {
        if (speechSource != null)
        {
            speechSource.mute = muted;
        }
        if (PersistenceManager.Instance != null)
        {
            PersistenceManager.Instance.Model.SETTINGS_MUTE_SPEECH = muted;
        }
    }

    /// <summary>
    /// Re-reads every stored volume/mute preference and applies it to the live systems
    /// (sources, UiSfx, menu cursors, ScreenMusicPlayer and the speaker mode).
    /// </summary>
    public void LoadAndApplySavedSettings()
    {
        if (PersistenceManager.Instance == null)
        {
            return;
        }
        PersistenceManager.DataModel model = PersistenceManager.Instance.Model;

        // Stored values are applied as they are, without the Clamp01 the setters use, so the saved
        // model is expected to hold values already in 0..1.
        AudioListener.volume = model.SETTINGS_MASTER_VOLUME;
        // Refresh runs after the listener volume is set, matching the order used in
        // SetMasterVolume.
        BackgroundAudioMute.Refresh();

        sfxVolume = model.SETTINGS_SFX_VOLUME;
        musicVolume = model.SETTINGS_MUSIC_VOLUME;
        speechVolume = model.SETTINGS_SPEECH_VOLUME;

        if (cursorSource != null)
        {
            cursorSource.volume = sfxVolume;
            cursorSource.mute = model.SETTINGS_MUTE_SOUND;
        }
        if (sfxSource != null)
        {
            sfxSource.mute = model.SETTINGS_MUTE_SOUND;
        }
        if (UiSfx.Instance != null)
        {
            UiSfx.Instance.SetVolume(sfxVolume);
            UiSfx.Instance.SetMuted(model.SETTINGS_MUTE_SOUND);
        }
        foreach (MenuCursorController cursor in UnityEngine.Object.FindObjectsByType<MenuCursorController>(FindObjectsInactive.Include))
        {
            cursor.SetVolume(sfxVolume);
            cursor.SetMuted(model.SETTINGS_MUTE_SOUND);
        }
        if (musicSource != null)
        {
            musicSource.volume = musicVolume;
            musicSource.mute = model.SETTINGS_MUTE_MUSIC;
        }
        if (ScreenMusicPlayer.Instance != null)
        {
            ScreenMusicPlayer.Instance.SetVolume(musicVolume);
            ScreenMusicPlayer.Instance.SetMuted(model.SETTINGS_MUTE_MUSIC);
        }
        if (speechSource != null)
        {
            speechSource.volume = speechVolume;
            speechSource.mute = model.SETTINGS_MUTE_SPEECH;
        }
        // The speaker mode is resolved from the stored setting and applied last.
        SpeakerModeOptions.Apply(SpeakerModeOptions.Resolve(model.SETTINGS_SPEAKER_MODE));
    }

    /// <summary>
    /// Follows GameClock: pauses/unpauses all sources with the game-time pause
    /// and applies the game speed to every source's pitch.
    /// </summary>
    void Update()
    {
        // State is cached, so the sources are only touched when the clock's pause state actually
        // changes, not every frame.
        if (_gameAudioPaused != GameClock.Paused)
        {
            SetGameAudioPaused(GameClock.Paused);
        }
        // Uses an approximate comparison so tiny float differences don't reapply pitch every
        // frame.
        if (!Mathf.Approximately(_audioSpeed, GameClock.Speed))
        {
            SetAudioSpeed(GameClock.Speed);
        }
    }

    /// <summary>
    /// Pauses or resumes every game audio source, including layered and extra SFX sources.
    /// </summary>
    public void SetGameAudioPaused(bool paused)
    {
        _gameAudioPaused = paused;
        SetSourcePaused(sfxSource, paused);
        SetSourcePaused(cursorSource, paused);
        SetSourcePaused(speechSource, paused);
        SetSourcePaused(musicSource, paused);
        foreach (KeyValuePair<AudioSource, float> voice in _layeredSfx)
        {
            SetSourcePaused(voice.Key, paused);
        }
        foreach (KeyValuePair<AudioSource, float> voice in _extraSfxSources)
        {
            SetSourcePaused(voice.Key, paused);
        }
    }

    /// <summary>Hard-stops every game audio source.</summary>
    public void StopGameAudio()
    {
        // Bumping the generation makes every pending ClearActiveClipAfter from before this stop
        // skip its Remove, so it cannot drop a clip that is played again after the clear below.
        _audioGeneration++;
        StopSource(sfxSource);
        StopSource(cursorSource);
        StopSource(speechSource);
        StopSource(musicSource);
        foreach (KeyValuePair<AudioSource, float> voice in _layeredSfx)
        {
            if (voice.Key != null)
            {
                voice.Key.Stop();
                UnityEngine.Object.Destroy(voice.Key.gameObject);
            }
        }
        // Layered voices are destroyed outright. Extra sources belong to callers, so they are only
        // stopped and forgotten.
        _layeredSfx.Clear();
        foreach (KeyValuePair<AudioSource, float> voice in _extraSfxSources)
        {
            StopSource(voice.Key);
        }
        _extraSfxSources.Clear();
        // Clearing the set lets any clip play again immediately after a hard stop.
        activeSfxClips.Clear();
    }

    /// <summary>Playback rate for every audio source (scales each source's base pitch).</summary>
    public void SetAudioSpeed(float speed)
    {
        // Speed is clamped to 0.1..20 before it scales any pitch. For example, a cursor base pitch
        // of 1.05 at speed 2 gives 2.1, and a requested speed of 50 is treated as 20.
        _audioSpeed = Mathf.Clamp(speed, 0.1f, 20f);
        if (sfxSource != null)
        {
            sfxSource.pitch = _sfxBasePitch * _audioSpeed;
        }
        if (cursorSource != null)
        {
            cursorSource.pitch = _cursorBasePitch * _audioSpeed;
        }
        ApplySpeed(speechSource);
        ApplySpeed(musicSource);
        foreach (KeyValuePair<AudioSource, float> voice in _layeredSfx)
        {
            if (voice.Key != null)
            {
                voice.Key.pitch = voice.Value * _audioSpeed;
            }
        }
        foreach (KeyValuePair<AudioSource, float> voice in _extraSfxSources)
        {
            if (voice.Key != null)
            {
                voice.Key.pitch = voice.Value * _audioSpeed;
            }
        }
    }

    public float AudioSpeed => _audioSpeed;

    /// <summary>
    /// Plays a SFX on its own AudioSource so rapid repeats never cut off
    /// or overload a single shared source.
    /// </summary>
    public void PlayLayeredSfx(AudioClip clip, float pitch)
    {
        if (clip == null || sfxSource == null || GameClock.Paused)
        {
            return;
        }

        GameObject voiceObj = new GameObject("LayeredSfx");
        // Parented under this object, so destroying the audio system also takes any live layered
        // voices with it.
        voiceObj.transform.SetParent(transform, false);
        AudioSource voice = voiceObj.AddComponent<AudioSource>();
        voice.playOnAwake = false;
        voice.outputAudioMixerGroup = sfxSource.outputAudioMixerGroup;
        voice.priority = sfxSource.priority;
        voice.clip = clip;
        // The clamped pitch (0.5..2) is what gets stored and used for the lifetime. A request of 3
        // plays at 2, and at speed 1.5 that becomes 3.
        pitch = Mathf.Clamp(pitch, 0.5f, 2f);
        voice.pitch = pitch * _audioSpeed;
        // Scales by the shared source's own volume as well. With sfxVolume 0.7 and
        // sfxSource.volume 1, this gives 0.7.
        voice.volume = sfxVolume * sfxSource.volume;
        voice.mute = sfxSource.mute;
        // Stores the base pitch, not the sped-up one, so SetAudioSpeed can rescale the voice later
        // without compounding.
        _layeredSfx.Add(voice, pitch);
        voice.Play();
        if (GameClock.Paused)
        {
            voice.Pause();
        }
        // Lifetime is the clip length divided by the clamped pitch. For example, a 2 s clip at
        // pitch 1.25 is released after 1.6 game seconds.
        StartCoroutine(ReleaseLayeredSfx(voice, clip.length / pitch));
    }

    IEnumerator ReleaseLayeredSfx(AudioSource voice, float remaining)
    {
        try
        {
            while (voice != null && remaining > 0f)
            {
                // Counts down with GameClock.DeltaTime, so a paused game holds the voice alive
                // until it resumes.
                remaining -= GameClock.DeltaTime;
                // The mute and volume are re-read every frame, so settings changed mid-sound reach
                // voices that are already playing.
                voice.mute = sfxSource != null && sfxSource.mute;
                voice.volume = sfxVolume * (sfxSource != null ? sfxSource.volume : 1f);
                yield return null;
            }
        }
        finally
        {
            // The finally block removes the dictionary entry and destroys the object however the
            // loop ends, including when the voice was already destroyed by StopGameAudio.
            _layeredSfx.Remove(voice);
            if (voice != null)
            {
                UnityEngine.Object.Destroy(voice.gameObject);
            }
        }
    }

    /// <summary>
    /// Plays a one-shot on a caller-supplied source instead of the shared sfxSource.
    /// The source follows the SFX mute, volume, pause and game speed.
    /// </summary>
    public void PlayOnExtraSfxSource(AudioSource source, AudioClip clip, float pitch = 1f)
    {
        if (source == null || clip == null || GameClock.Paused)
        {
            return;
        }
        // The source stays in this map until StopGameAudio clears it, so pause and speed changes
        // keep reaching it between plays. Playing it again only overwrites its stored base pitch.
        _extraSfxSources[source] = pitch;
        source.mute = this.sfxSource != null && this.sfxSource.mute;
        source.pitch = pitch * _audioSpeed;
        // sfxVolume is passed as the one-shot scale, so the source's own volume still multiplies
        // it.
        source.PlayOneShot(clip, sfxVolume);
    }

    void ApplySpeed(AudioSource source)
    {
        if (source != null)
        {
            source.pitch = _audioSpeed;
        }
    }

    static void StopSource(AudioSource source)
    {
        if (source == null)
        {
            return;
        }
        // Unpausing first means the source ends up neither paused nor playing, whatever state it
        // was in.
        source.UnPause();
        source.Stop();
    }

    static void SetSourcePaused(AudioSource source, bool paused)
    {
        if (source == null)
        {
            return;
        }
        if (paused)
        {
            source.Pause();
        }
        else
        {
            source.UnPause();
        }
    }

    // ── Lifecycle ───────────────────────────────────────────────────────────

    void Awake()
    {
        // Validate only logs. Setup still continues with whatever sources are assigned.
        Validate();
        if (sfxSource != null)
        {
            sfxSource.playOnAwake = false;
        }
        if (cursorSource != null)
        {
            cursorSource.playOnAwake = false;
        }
        if (speechSource != null)
        {
            speechSource.playOnAwake = false;
        }
        if (musicSource != null)
        {
            musicSource.playOnAwake = false;
            // The music source is forced to loop regardless of how it was set up in the Inspector.
            musicSource.loop = true;
        }
        // Saved settings are applied once every source has been configured, so mute and volume
        // land on the final sources.
        LoadAndApplySavedSettings();
    }

    // ── Validation (catches the "all sources wired to one channel" bug) ──────

    [ContextMenu("Validate Audio Setup")]
    public void Validate()
    {
        CheckAssigned(sfxSource, nameof(sfxSource));
        CheckAssigned(cursorSource, nameof(cursorSource));
        CheckAssigned(speechSource, nameof(speechSource));
        CheckAssigned(musicSource, nameof(musicSource));

        // Pairwise check: every assigned channel must be a different component instance.
        List<(string name, AudioSource src)> channels = new List<(string, AudioSource)>
        {
            (nameof(sfxSource), sfxSource),
            (nameof(cursorSource), cursorSource),
            (nameof(speechSource), speechSource),
            (nameof(musicSource), musicSource),
        };

        // Checks each pair once (j starts after i). Four channels give six comparisons, and one
        // shared source assigned to three fields logs three errors.
        for (int i = 0; i < channels.Count; i++)
        {
            if (channels[i].src == null)
            {
                continue; // already reported as unassigned above
            }
            for (int j = i + 1; j < channels.Count; j++)
            {
                if (channels[j].src == null)
                {
                    continue;
                }
                if (channels[i].src == channels[j].src)
                {
                    Debug.LogError(
                        $"NumberMatrixAudioSystem: '{channels[i].name}' and '{channels[j].name}' point at the SAME AudioSource "
                        + "component. Each channel needs its own dedicated AudioSource - assign a separate one.",
                        this);
                }
            }
        }
    }

    void CheckAssigned(AudioSource source, string fieldName)
    {
        if (source == null)
        {
            Debug.LogError(
                $"NumberMatrixAudioSystem: '{fieldName}' is not assigned. Drag a dedicated AudioSource component onto this field in the Inspector.",
                this);
        }
    }

    // ── Public entry points ─────────────────────────────────────────────────

    /// <summary>Like <see cref="PlaySfx"/> but does NOT skip an identical clip already playing — for deliberate pickup cascades.</summary>
    public void PlaySfxNoDedup(AudioClip clip, float pitch = 1f)
    {
        if (sfxSource == null || clip == null || GameClock.Paused)
        {
            return;
        }
        // Remembering the base pitch lets a later speed change keep this pitch instead of
        // resetting it to 1.
        _sfxBasePitch = pitch;
        sfxSource.pitch = pitch * _audioSpeed;
        sfxSource.PlayOneShot(clip, sfxVolume);
    }

    public void PlaySfx(AudioClip clip)
    {
        if (sfxSource == null || clip == null || GameClock.Paused)
        {
            return;
        }
        // Skip an identical clip already playing (UI button spam).
        if (activeSfxClips.Contains(clip))
        {
            return;
        }

        activeSfxClips.Add(clip);
        // PlaySfx always plays at base pitch 1, so any pitch left over from PlaySfxNoDedup is
        // cleared here.
        _sfxBasePitch = 1f;
        sfxSource.pitch = _audioSpeed;
        // sfxSource is its own dedicated channel - never shares playback with
        // cursorSource or speechSource (see class summary), so this can't cut off a
        // moving-cursor blip or a voice line. PlayOneShot still polyphonically
        // layers two different clips if two callers race.
        sfxSource.PlayOneShot(clip, sfxVolume);
        StartCoroutine(ClearActiveClipAfter(clip, clip.length));
    }

    IEnumerator ClearActiveClipAfter(AudioClip clip, float delay)
    {
        // Captures the generation at start. If StopGameAudio runs during the wait, the generations
        // differ and the clip is left alone, because activeSfxClips was already cleared.
        int generation = _audioGeneration;
        // Waits in game seconds, so the dedup window follows the game clock rather than real time.
        yield return new WaitForGameSeconds(delay);
        if (generation == _audioGeneration)
        {
            activeSfxClips.Remove(clip);
        }
    }

    /// <summary>
    /// Dedicated cursor-blip channel, deliberately NOT activeSfxClips-deduped: every directional input
    /// re-triggers the blip, even when the same clip is still playing. cursorSource is its own channel
    /// (see class summary), so restarting its clip mid-play never cuts off another sound.
    /// </summary>
    public void PlayCursorMove(AudioClip clip)
    {
        if (cursorSource == null || clip == null || GameClock.Paused)
        {
            return;
        }
        // Re-roll the pitch on every call so repeated cursor moves don't ring at the same tone.
        _cursorBasePitch = UnityEngine.Random.Range(cursorPitchRange.x, cursorPitchRange.y);
        cursorSource.pitch = _cursorBasePitch * _audioSpeed;
        // Volume is reapplied on every blip because the cursor source has no other place where it
        // tracks sfxVolume during play.
        cursorSource.volume = sfxVolume;
        cursorSource.clip = clip;
        cursorSource.Play();
    }

    /// <summary>
    /// Plays a speech line on the dedicated speech source. Single-speaker only:
    /// any line already playing is cut off immediately - no clip dedup.
    /// </summary>
    public void PlaySpeech(AudioClip clip)
    {
        if (speechSource == null || clip == null || GameClock.Paused)
        {
            return;
        }

        // The stop comes before the new clip is assigned, so two lines never overlap on this
        // source.
        if (speechSource.isPlaying)
        {
            speechSource.Stop();
        }

        speechSource.volume = speechVolume;
        // Speech has no base pitch, so its pitch is the game speed alone.
        speechSource.pitch = _audioSpeed;
        speechSource.clip = clip;
        speechSource.Play();
    }

    /// <summary>
    /// A paused line still counts as playing while its time is inside the clip, so callers waiting
    /// on speech also wait through a game pause.
    /// </summary>
    public bool IsSpeechPlaying => speechSource != null
        && speechSource.clip != null
        && (speechSource.isPlaying || (speechSource.time > 0 && speechSource.time < speechSource.clip.length));

    public void StopSpeech()
    {
        if (speechSource != null)
        {
            StopSource(speechSource);
        }
    }

    /// <summary>
    /// Starts the board's looping BGM on the dedicated music source (not
    /// sfxSource - see class summary), unless it is already playing.
    /// </summary>
    public void StartMusic()
    {
        // Nothing starts while the game is paused. The caller has to call again after resuming.
        if (musicSource == null || musicClip == null || GameClock.Paused)
        {
            return;
        }
        // Returning early means a repeated call never restarts the track from the beginning.
        if (musicSource.isPlaying)
        {
            return;
        }
        musicSource.clip = musicClip;
        // Loop is set again here as well as in Awake, in case the source was reconfigured in
        // between.
        musicSource.loop = true;
        musicSource.volume = musicVolume;
        musicSource.Play();
    }

    public void StopMusic()
    {
        if (musicSource != null)
        {
            musicSource.Stop();
        }
    }
}
