/*
 * Plays screen music through two looping AudioSources on this GameObject, crossfading from the
 * outgoing clip to the incoming one. Each source's level is the base volume times its own fade
 * times a shared envelope: the per-source fades carry crossfades and single-clip fade-outs, while
 * the envelope carries pause, resume and stop. Public calls mostly set fade speeds and completion
 * flags, and Update advances them on unscaled time, finishing a pause or stop once a level reaches
 * zero. The sources are created lazily by the public calls, so Update does nothing until one of
 * them has run.
 */
using UnityEngine;
using MelvaRex.Utils;

namespace MelvaRex.Screen
{
    /// <summary>
    /// Hudebni prehravac obrazovek: dva zdroje + crossfade a obalka hlasitosti
    /// pro plynulou pauzu a zastaveni.
    /// </summary>
    public class ScreenMusicPlayer : Singleton<ScreenMusicPlayer>
    {
        /// <summary>
        /// Base level, multiplied into both sources by ApplyVolumes, which Update calls every frame
        /// unless the sources are paused.
        /// </summary>
        public float volume = 0.4f;

        /// <summary>Jak dlouho trva prolnuti stare hudby do nove (pri zmene obrazovky / soupere).</summary>
        [Tooltip("Jak dlouho trva prolnuti stare hudby do nove (pri zmene obrazovky / soupere).")]
        public float crossfadeDuration = 1f;

        /// <summary>Ztiseni/nabehnuti hudby pri pauze ve hre (0 = okamzite).</summary>
        [Tooltip("Ztiseni/nabehnuti hudby pri pauze ve hre (0 = okamzite).")]
        public float pauseFadeDuration = 0.35f;

        /// <summary>Ztiseni hudby, kdyz uplne konci (Stop; 0 = okamzite).</summary>
        [Tooltip("Ztiseni hudby, kdyz uplne konci (Stop; 0 = okamzite).")]
        public float stopFadeDuration = 0.6f;

        /// <summary>
        /// _current holds the clip being faded in or playing; _previous holds the outgoing clip
        /// while it fades out, and the two swap roles for each new clip.
        /// </summary>
        AudioSource _current;
        AudioSource _previous;
        /// <summary>
        /// Fades are 0..1 multipliers; speeds are change per second, where the sign gives the
        /// direction and zero means idle.
        /// </summary>
        float _currentFade = 1f;
        float _previousFade;
        float _currentFadeSpeed;
        float _previousFadeSpeed;
        bool _stopCurrentWhenSilent;

        // Obalka hlasitosti (pauza / zastaveni): nasobitel 0..1 nad fadem zdroju.
        float _envelope = 1f;
        float _envelopeSpeed;
        /// <summary>
        /// These say what TickEnvelope does once the envelope reaches zero: pause the sources or
        /// stop everything.
        /// </summary>
        bool _pauseWhenSilent;
        bool _stopAllWhenSilent;
        float _pitch = 1f;
        /// <summary>
        /// _paused is the requested state and is set at once; _sourcesPaused is set only when the
        /// AudioSources are actually paused, after the pause fade ends.
        /// </summary>
        bool _paused;
        bool _sourcesPaused;
        /// <summary>
        /// Kept so a source reloaded in Play gets the same pitch and mute as the other.
        /// </summary>
        bool _muted;

        void EnsureSource()
        {
            // Both sources are created together, so checking _current also covers _previous.
            if (_current != null) return;
            _current = CreateSource();
            _previous = CreateSource();
        }

        AudioSource CreateSource()
        {
            var a = gameObject.AddComponent<AudioSource>();
            a.loop = true;
            a.playOnAwake = false;
            a.volume = volume;
            return a;
        }

        /// <summary>
        /// Pusti klip se crossfadem. Stejny klip, ktery jeste hraje nebo je pauznuty,
        /// se jen odpauzuje a zrusi se jeho pripadne ztiseni do zastaveni.
        /// </summary>
        public void Play(AudioClip clip, bool loop = true, ulong delay = 0)
        {
            EnsureSource();
            if (clip == null)
            {
                FadeOutAndStop(crossfadeDuration);
                return;
            }
            // The clip already on _current is not restarted: it resumes if paused, any pending
            // fade-out is cancelled, and its fade climbs back. If paused, UnPause then sets the
            // envelope speed from pauseFadeDuration.
            if (_current.clip == clip && (_current.isPlaying || _paused))
            {
                RaiseEnvelope(crossfadeDuration);
                UnPause();
                _stopCurrentWhenSilent = false;
                _currentFadeSpeed = FadeSpeed(crossfadeDuration);
                return;
            }

            // Pauznute zdroje se pred prepnutim hned rozpauzuji; nabeh hlasitosti resi obalka.
            ResumeSourcesNow();

            // If the requested clip is still fading out on _previous, swapping makes it current
            // again, so it continues from its position and fade level instead of restarting.
            bool hadOldMusic = _previous.clip == clip && _previous.isPlaying;
            if (hadOldMusic)
            {
                SwapSources();
            }
            else
            {
                // The old current becomes previous, and the freed source is stopped and loaded
                // with the new clip.
                SwapSources();
                _current.Stop();
                _current.clip = clip;
                _current.loop = loop;
                _current.pitch = _pitch;
                _current.mute = _muted;
                // The new clip starts silent only when there is an audible source to crossfade
                // from; otherwise it starts at full fade.
                _currentFade = _previous.isPlaying ? 0f : 1f;
                _current.Play(delay);
            }

            _paused = false;
            _stopCurrentWhenSilent = false;
            // With crossfadeDuration 1, current rises and previous falls by 1 per second, so
            // starting at 0 and 1 they meet at 0.5 after half a second.
            _currentFadeSpeed = FadeSpeed(crossfadeDuration);
            _previousFadeSpeed = -FadeSpeed(crossfadeDuration);
            RaiseEnvelope(crossfadeDuration);
            ApplyVolumes();
        }

        /// <summary>Aktualni cas prehravani aktualniho zdroje (s); 0 bez hudby.</summary>
        public float CurrentTime => _current != null && _current.clip != null ? _current.time : 0f;

        /// <summary>
        /// Znovu spusti aktualni zdroj od daneho casu bez crossfadu.
        /// </summary>
        public void ReplayCurrentFrom(float time)
        {
            if (_current == null || _current.clip == null) return;
            _current.Stop();
            _current.Play();
            // The time is clamped to 0.05 s before the clip's end; for a 30 s clip, 40 becomes
            // 29.95.
            _current.time = Mathf.Clamp(time, 0f, Mathf.Max(0f, _current.clip.length - 0.05f));
            // A restart during a completed pause is paused again, so it stays silent.
            if (_sourcesPaused) _current.Pause();
            ApplyVolumes();
        }

        /// <summary>
        /// Fades are swapped with their sources so each fade stays with the same AudioSource.
        /// </summary>
        void SwapSources()
        {
            // _current se stava _previous.
            var swap = _previous;
            _previous = _current;
            _current = swap;
            var f = _previousFade;
            _previousFade = _currentFade;
            _currentFade = f;
        }

        static float FadeSpeed(float duration)
        {
            // Durations at or below 0.001 give 1000 per second, which covers the whole 0..1 range
            // in one millisecond and avoids dividing by zero. For example, 0.5 s gives 2 per
            // second.
            return duration <= 0.001f ? 1000f : 1f / duration;
        }

        /// <summary>Zastavi hudbu se ztisenim podle <see cref="stopFadeDuration"/>.</summary>
        public void Stop()
        {
            Stop(stopFadeDuration);
        }

        /// <summary>Zastavi hudbu s plynulym ztisenim (duration = sekundy fadu, 0 = okamzite).</summary>
        public void Stop(float duration)
        {
            EnsureSource();
            _stopCurrentWhenSilent = false;
            _pauseWhenSilent = false;
            // Nothing is audible if both sources are stopped, the sources are paused, or the
            // envelope is already at zero. In those cases a fade would be pointless, so the music
            // stops at once.
            bool wasPlaying = (_current.isPlaying || _previous.isPlaying) && !_sourcesPaused && _envelope > 0f;
            if (duration <= 0.001f || !wasPlaying)
            {
                StopNow();
                return;
            }
            // The envelope falls to zero and TickEnvelope then calls StopNow.
            _stopAllWhenSilent = true;
            _envelopeSpeed = -FadeSpeed(duration);
        }

        /// <summary>
        /// Resets every flag and speed, and sets the envelope and current fade to 1, so the next
        /// Play starts at full level.
        /// </summary>
        void StopNow()
        {
            _paused = false;
            _sourcesPaused = false;
            _stopCurrentWhenSilent = false;
            _stopAllWhenSilent = false;
            _pauseWhenSilent = false;
            _currentFadeSpeed = 0f;
            _previousFadeSpeed = 0f;
            _envelopeSpeed = 0f;
            _envelope = 1f;
            StopSource(_current);
            StopSource(_previous);
            _currentFade = 1f;
            _previousFade = 0f;
        }

        static void StopSource(AudioSource source)
        {
            source.UnPause();
            source.Stop();
            // With the clip cleared, CurrentTime reports 0 and a later Play of the same clip loads
            // it fresh instead of resuming it.
            source.clip = null;
        }

        /// <summary>Prehrava se prave aktualni zdroj?</summary>
        public bool IsPlaying()
        {
            return _current != null && _current.isPlaying;
        }

        /// <summary>Pozastavi s plynulym ztisenim (duration z pauseFadeDuration).</summary>
        public void Pause()
        {
            Pause(pauseFadeDuration);
        }

        /// <summary>Pozastavi hudbu s plynulym ztisenim (duration = sekundy fadu, 0 = okamzite).</summary>
        public void Pause(float duration)
        {
            EnsureSource();
            // _paused is recorded even when nothing is playing, and in that case no fade is
            // started.
            if (_paused) return;
            _paused = true;
            _stopAllWhenSilent = false;
            if (!_current.isPlaying && !_previous.isPlaying) return;
            if (duration <= 0.001f)
            {
                _envelopeSpeed = 0f;
                _envelope = 0f;
                PauseSourcesNow();
                return;
            }
            // Clearing _stopAllWhenSilent above turns a stop fade that is in progress into a pause
            // fade.
            _pauseWhenSilent = true;
            _envelopeSpeed = -FadeSpeed(duration);
        }

        /// <summary>Odpauzuje s nabehem hudby (duration z pauseFadeDuration).</summary>
        public void UnPause()
        {
            UnPause(pauseFadeDuration);
        }

        /// <summary>Odpauzuje hudbu s nabehem (duration = sekundy fadu, 0 = okamzite).</summary>
        public void UnPause(float duration)
        {
            // Has no effect unless a pause was requested. The sources resume at once even if the
            // pause fade has not finished, and the envelope climbs from its current level.
            if (_current == null || !_paused) return;
            _paused = false;
            _pauseWhenSilent = false;
            ResumeSourcesNow();
            if (duration <= 0.001f)
            {
                _envelopeSpeed = 0f;
                _envelope = 1f;
                ApplyVolumes();
                return;
            }
            RaiseEnvelope(duration);
        }

        void PauseSourcesNow()
        {
            if (_sourcesPaused) return;
            if (_current.isPlaying) _current.Pause();
            if (_previous.isPlaying) _previous.Pause();
            _sourcesPaused = true;
            ApplyVolumes();
        }

        void ResumeSourcesNow()
        {
            if (!_sourcesPaused) return;
            _current.UnPause();
            _previous.UnPause();
            _sourcesPaused = false;
        }

        void RaiseEnvelope(float duration)
        {
            _stopAllWhenSilent = false;
            // At full envelope any movement simply stops. Below it, for example at 0.4 during a
            // pause fade, the envelope rises back toward 1.
            if (_envelope >= 1f)
            {
                _envelopeSpeed = 0f;
                return;
            }
            _envelopeSpeed = FadeSpeed(duration);
        }

        public void SetVolume(float v)
        {
            volume = v;
            EnsureSource();
            ApplyVolumes();
        }

        public void SetMuted(bool muted)
        {
            EnsureSource();
            _muted = muted;
            _current.mute = muted;
            _previous.mute = muted;
        }

        public void SetSpeed(float speed)
        {
            EnsureSource();
            // Speed is applied as pitch, so tempo and pitch change together; 0 becomes 0.1.
            _pitch = Mathf.Clamp(speed, 0.1f, 20f);
            _current.pitch = _pitch;
            _previous.pitch = _pitch;
        }

        public void FadeOutAndStop(float duration)
        {
            EnsureSource();
            // Only the current source's fade falls, and the envelope is untouched. Update stops
            // that source when its fade reaches zero.
            if (!_current.isPlaying) return;
            _stopCurrentWhenSilent = true;
            _currentFadeSpeed = -FadeSpeed(duration);
        }

        void Update()
        {
            if (_current == null) return;
            // Unscaled time keeps fades moving while Time.timeScale is 0.
            float dt = Time.unscaledDeltaTime;
            TickEnvelope();
            // Pauznute zdroje se nefaduji ani nezastavuji; jejich hlasitost drzi obalka.
            if (_sourcesPaused) return;
            if (_currentFadeSpeed != 0f)
            {
                _currentFade = Mathf.Clamp01(_currentFade + _currentFadeSpeed * dt);
                // The speed resets at either end, so the fade stops exactly at 0 or 1.
                if (_currentFade <= 0f || _currentFade >= 1f) _currentFadeSpeed = 0f;
                if (_currentFade <= 0f && _stopCurrentWhenSilent)
                {
                    _stopCurrentWhenSilent = false;
                    StopSource(_current);
                    // The fade resets to 1 so the source is at full fade for whatever plays on it
                    // next.
                    _currentFade = 1f;
                }
            }
            if (_previousFadeSpeed != 0f)
            {
                _previousFade = Mathf.Clamp01(_previousFade + _previousFadeSpeed * dt);
                // Previous only ever fades downward. At zero its source is stopped and cleared.
                if (_previousFade <= 0f)
                {
                    _previousFadeSpeed = 0f;
                    StopSource(_previous);
                }
            }
            ApplyVolumes();
        }

        /// <summary>Obalka 0..1: nabeh po spusteni, ztiseni po Pause/Stop (s dokoncenim pauzy/stopu na nule).</summary>
        void TickEnvelope()
        {
            if (_envelopeSpeed == 0f) return;
            // With pauseFadeDuration 0.35 the speed is about 2.86 per second, so a full envelope
            // reaches 0 after 0.35 s.
            _envelope = Mathf.Clamp01(_envelope + _envelopeSpeed * Time.unscaledDeltaTime);
            if (_envelope <= 0f || _envelope >= 1f) _envelopeSpeed = 0f;
            ApplyVolumes();
            // The completion actions run only once clamping has brought the envelope exactly to
            // zero.
            if (_envelope > 0f) return;
            if (_stopAllWhenSilent)
            {
                StopNow();
                return;
            }
            if (_pauseWhenSilent)
            {
                _pauseWhenSilent = false;
                PauseSourcesNow();
            }
        }

        void ApplyVolumes()
        {
            if (_current == null) return;
            // With volume 0.4, fade 0.5 and envelope 1, the source plays at 0.2.
            _current.volume = volume * _currentFade * _envelope;
            _previous.volume = volume * _previousFade * _envelope;
        }
    }
}
