/*
 * Plays interface sounds through a single AudioSource set in the inspector. Every play method
 * stops whatever the source is playing, sets the pitch, assigns the clip and starts it, so a new
 * sound always cuts off the previous one. Click and cursor sounds use random pitches from their
 * ranges, while denied sounds and arbitrary clips play at pitch 1. The click, denied and cursor
 * clips are read from GameSounds.Instance on each access. Mute and volume set here stay on the
 * source for every later sound.
 */
using MelvaRex.Utils;
using MelvaRex.Sound;
using UnityEngine;

namespace MelvaRex.UI
{
    /// <summary>
    /// Klikovy, denied a kurzorovy zvuk rozhrani. Pred kazdym prehranim se
    /// pitch explicitne nastavi.
    /// </summary>
    public class UiSfx : Singleton<UiSfx>
    {
        [SerializeField] private AudioSource audioSource;

        private AudioClip clickSound => GameSounds.Instance.uiClick;
        private AudioClip deniedSound => GameSounds.Instance.uiDenied;
        private AudioClip cursorMoveSound => GameSounds.Instance.menuCursorMoveDefault;

        /// <summary>
        /// x is the lower bound and y the upper bound passed to Random.Range, which includes both
        /// ends for floats.
        /// </summary>
        [SerializeField] private Vector2 pitchRange     = new Vector2(0.85f, 0.95f);
        [SerializeField] private Vector2 cursorMovePitchRange = new Vector2(0.95f, 1.05f);

        protected override bool DontDestroy => true;

        /// <summary>
        /// Klik s nahodnym pitchem z pitchRange.
        /// </summary>
        public void PlayClick()
        {
            if (audioSource == null || clickSound == null) 
            {
                return;
            }

            audioSource.Stop();
            audioSource.pitch = Random.Range(pitchRange.x, pitchRange.y);
            audioSource.clip = clickSound;
            audioSource.Play();
        }

        /// <summary>
        /// Zvuk posunu kurzoru v menu s nahodnym pitchem z cursorMovePitchRange.
        /// Vraci false, kdyz zvuk nebo prehravac chybi.
        /// </summary>
        public bool PlayCursorMove()
        {
            // false tells the caller that nothing was played.
            if (audioSource == null || cursorMoveSound == null)
            {
                return false;
            }

            audioSource.Stop();
            audioSource.pitch = Random.Range(cursorMovePitchRange.x, cursorMovePitchRange.y);
            audioSource.clip = cursorMoveSound;
            audioSource.Play();
            return true;
        }

        public void PlayDenied()
        {
            if (audioSource == null || deniedSound == null) 
            {
                return;
            }

            audioSource.Stop();
            // Reset to 1 because an earlier click or cursor move may have left a random pitch on
            // the shared source.
            audioSource.pitch = 1f;
            audioSource.clip = deniedSound;
            audioSource.Play();
        }

        public void PlayClip(AudioClip clip)
        {
            if (audioSource == null || clip == null)
            {
                return;
            }

            audioSource.Stop();
            audioSource.pitch = 1f;
            audioSource.clip = clip;
            audioSource.Play();
        }

        /// <summary>Zastavi prave hrany klip.</summary>
        public void StopSound()
        {
            if (audioSource != null) audioSource.Stop();
        }

        /// <summary>Vypne/zapne zvuky UI.</summary>
        public void SetMuted(bool muted)
        {
            if (audioSource != null) audioSource.mute = muted;
        }

        /// <summary>Nastavi hlasitost UI zvuku.</summary>
        public void SetVolume(float v)
        {
            if (audioSource != null) audioSource.volume = v;
        }
    }
}
