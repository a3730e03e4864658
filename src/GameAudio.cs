/*
 * Plays looping background music and short sound effects, following the player's music and effect
 * toggles and a suspended state. Initialize must run first. It builds one music source and eight
 * effect voices as child objects. Until it has run, Update returns at once and Play returns false.
 * Play rate-limits each cue and spreads ordinary cues over the first seven voices. The last voice
 * is kept for clear, reward and fail cues, which also lower the music for the clip's length.
 * Update eases the music volume toward a target each frame and pauses the music once it is off and
 * silent.
 */
using System;
using UnityEngine;

namespace DiamondArrow
{
    /// <summary>
    /// Each cue's integer value indexes both theme.soundEffects and lastPlayed, so the order of
    /// these members must match the order of clips in the theme.
    /// </summary>
    public enum SoundCue
    {
        Tap,
        Slide,
        Blocked,
        Hammer,
        Hint,
        Heart,
        Reward,
        Clear,
        Fail,
        Countdown,
        ChestOpen
    }

    [DisallowMultipleComponent]
    public sealed class GameAudio : MonoBehaviour
    {
        public const int VoiceCount = 8;
        readonly AudioSource[] voices = new AudioSource[VoiceCount];
        /// <summary>
        /// Holds one last-play time per cue and is sized from the enum, so a new cue gets its own
        /// slot.
        /// </summary>
        readonly float[] lastPlayed = new float[Enum.GetValues(typeof(SoundCue)).Length];
        NeonTheme theme;
        bool musicEnabled, effectsEnabled, suspended, gameplay;
        float duckUntil;
        int nextVoice;

        public AudioSource MusicSource { get; private set; }
        public SoundCue LastCue { get; private set; }
        public int PlayedCount { get; private set; }

        public void Initialize(NeonTheme assets, bool musicOn, bool effectsOn)
        {
            // A second call is ignored once the music source exists, so sources are never created
            // twice.
            if (MusicSource) return;
            theme = assets;
            MusicSource = Source("Music");
            MusicSource.loop = true;
            MusicSource.priority = 32;
            // The music starts silent, and Update fades it up toward the theme volume.
            MusicSource.volume = 0;
            MusicSource.clip = theme.backgroundMusic;
            for (int index = 0; index < voices.Length; index++)
                voices[index] = Source("Effect " + index);
            for (int index = 0; index < lastPlayed.Length; index++)
                lastPlayed[index] = float.NegativeInfinity;
            if (!MusicSource.clip)
                Debug.LogError("Diamond Arrow: background music is unassigned. Run Diamond Arrow/Refresh audio assets.", this);
            ApplyPreferences(musicOn, effectsOn);
        }

        AudioSource Source(string label)
        {
            GameObject g = new GameObject("DiamondArrow " + label);
            g.transform.SetParent(transform, false);
            AudioSource source = g.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.spatialBlend = 0;
            source.dopplerLevel = 0;
            source.reverbZoneMix = 0;
            return source;
        }

        public void ApplyPreferences(bool musicOn, bool effectsOn)
        {
            musicEnabled = musicOn;
            effectsEnabled = effectsOn;
            // Turning effects off cuts any sounds still playing. Music is checked again because
            // musicOn may have changed.
            if (!effectsOn)
                foreach (AudioSource voice in voices) if (voice) voice.Stop();
            EnsureMusic();
        }

        public void SetGameplay(bool value) { gameplay = value; }

        public void StopMusic()
        {
            // Clearing the flag also stops EnsureMusic from restarting the music on the next
            // Update.
            musicEnabled = false;
            if (MusicSource) MusicSource.Stop();
        }

        public void SetSuspended(bool value)
        {
            suspended = value;
            // Suspending pauses the music so that resuming continues from the same point, while
            // effects are stopped outright.
            if (value)
            {
                if (MusicSource) MusicSource.Pause();
                foreach (AudioSource voice in voices) if (voice) voice.Stop();
            }
            else EnsureMusic();
        }

        void EnsureMusic()
        {
            if (!MusicSource || !MusicSource.clip || !musicEnabled || suspended || !isActiveAndEnabled) return;
            if (!MusicSource.isPlaying)
            {
                // UnPause resumes a paused clip. If the source was stopped rather than paused it
                // stays silent, so Play starts it from the beginning.
                MusicSource.UnPause();
                if (!MusicSource.isPlaying) MusicSource.Play();
            }
        }

        void Update()
        {
            if (!MusicSource) return;
            EnsureMusic();
            // With musicVolume 0.42, gameplay lowers the target to 0.336 and a duck lowers that to
            // about 0.151. The volume moves at most 1.2 per second, so rising from 0 to 0.42 takes
            // about 0.35 s.
            float target = musicEnabled && !suspended ? theme.musicVolume * (gameplay ? 0.8f : 1) : 0;
            if (Time.unscaledTime < duckUntil) target *= 0.45f;
            MusicSource.volume = Mathf.MoveTowards(MusicSource.volume, target, Time.unscaledDeltaTime * 1.2f);
            // Pausing only after the fade reaches zero lets the music fade out instead of cutting
            // off.
            if (!musicEnabled && MusicSource.volume == 0 && MusicSource.isPlaying) MusicSource.Pause();
        }

        public bool Play(SoundCue cue)
        {
            int index = (int)cue;
            if (!effectsEnabled || suspended || !isActiveAndEnabled || !theme || theme.soundEffects == null || index < 0 || index >= theme.soundEffects.Length) return false;
            AudioClip clip = theme.soundEffects[index];
            if (!clip) return false;
            // A repeat of the same cue inside its cooldown is dropped and reported as false. For
            // example, two Blocked cues 0.1 s apart play only once.
            float cooldown = cue == SoundCue.Blocked ? 0.12f : cue == SoundCue.Slide ? 0.055f : 0.045f;
            if (Time.unscaledTime - lastPlayed[index] < cooldown) return false;
            lastPlayed[index] = Time.unscaledTime;
            bool major = cue == SoundCue.Clear || cue == SoundCue.Reward || cue == SoundCue.Fail;
            // Major cues always use voice 7. The others cycle through voices 0 to 6, so nextVoice
            // 9 picks 9 % 7 = 2, and routine sounds never cut off a major one.
            int target = major ? VoiceCount - 1 : nextVoice++ % (VoiceCount - 1);
            AudioSource output = voices[target];
            // Stopping first lets a voice that is still sounding take the new clip.
            output.Stop();
            output.clip = clip;
            output.volume = theme.effectsVolume;
            output.pitch = cue == SoundCue.Slide || cue == SoundCue.Tap ? UnityEngine.Random.Range(0.97f, 1.035f) : 1;
            output.Play();
            // The music stays lowered for the clip's length in unscaled seconds. A later major cue
            // resets this end time.
            if (major) duckUntil = Time.unscaledTime + clip.length;
            LastCue = cue;
            PlayedCount++;
            return true;
        }

        /// <summary>
        /// EnsureMusic will not restart the music while the component is disabled, so after
        /// re-enabling, the next Update resumes it.
        /// </summary>
        void OnDisable()
        {
            if (MusicSource) MusicSource.Pause();
            foreach (AudioSource voice in voices) if (voice) voice.Stop();
        }
    }
}
