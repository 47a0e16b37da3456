using UnityEngine;

namespace Brivatia
{
    // This is a temporary component. We should have the ability to select a set of listeners that this sound is for
    // Each sound may play on a different set of platforms or at different indices for the RadioPhysicsData (streamed VO)
    // We should have a manager for this
    [ExecuteAlways]
    public class SoundPlayer : MonoBehaviour
    {
        [Header("Sound Asset")]
        public SoundAsset sound;

        [Tooltip("Use this to override the default listener")]
        [AudioListenerSelectionAttribute]
        public AudioListenerAsset overrideListener;

                
        // The AudioObjectManager contains all physical audio emitters (ie SoundPlayers like this)
        // Then any SoundSources, aka assets that create objects that own a set of them like Soundscapes, SplineAudios, and SoundSets all do so they can easily be handled globally
        AudioObjectHandle audioObjectHandle;
        ISoundInstance soundInstance;

        public enum AutoPlay
        {
            None,
            OnEnable
        }

        [Header("Playback")]
        public AutoPlay autoPlay = AutoPlay.OnEnable;
        [Header("Configuration")]
        [Tooltip("Should this sound player keep the position of the sound up to date? Enabled by default so things aren't broken, but if the object isn't going to move, this should be disabled for performance reasons.")]
        public bool updatePosition = true;

        public ISoundInstance playingSound 
        { 
            get { return soundInstance; }
        }

        void OnValidate()
        {
            if(enabled)
            {
                var validated = AudioSystem.isEnabled;
            }
        }

        void OnEnable()
        {
            AudioSystem.enableCompleted += AudioSystemEnabled;
            AudioSystem.disableStarted += AudioSystemShuttingDown;

            if(AudioSystem.isEnabled)
            {
                AudioSystemEnabled();
            }
        }

        void AudioSystemShuttingDown()
        {
            StopSoundInstance();

            AudioObjectManager.Unregister(ref audioObjectHandle);
            audioObjectHandle.Invalidate();
        }

        void AudioSystemEnabled()
        {
            audioObjectHandle = AudioObjectManager.Register(gameObject);
            AudioObjectManager.SetContinuousPositionUpdate(audioObjectHandle, updatePosition);

            if (autoPlay == AutoPlay.OnEnable)
            {
                StartSoundPlaying();
            }
        }

        void OnDisable()
        {
            StopSoundInstance();

            AudioObjectManager.Unregister(ref audioObjectHandle);

            AudioSystem.enableCompleted -= AudioSystemEnabled;
            AudioSystem.disableStarted -= AudioSystemShuttingDown;
        }

        void StartSoundPlaying()
        {
            if (sound)
            {
                soundInstance = SoundManager.PlaySound(sound, audioObjectHandle);
                if (soundInstance != null)
                {
                    soundInstance.finished += (ISoundInstance instance) => 
                    {
                        UnityWwiseDebug.Log($"{instance.soundAsset.name} on GameObject {gameObject.name} finished playing" ); 
                    };
                }

                // listener would be either a unique asset or the default asset,
                // which needs to be accessed in Edit Mode AND Play Mode
                // but normally to access the AudioSystem, you need PlayMode
                // the audioObjectHandle.OverrideListener() function requires the AudioSystem instance
                // so we access the internal dictionary that the AudioSystem would otherwise, use :(
                if (overrideListener)
                {
                    AudioListenerManager.OverrideListenerForObject(overrideListener, audioObjectHandle);
                }

                AudioPropagationManager.AddAudioObjectToSceneTesting(audioObjectHandle);
            }
        }

        void StopSoundInstance()
        {
            if(soundInstance != null)
            {
                soundInstance.Stop();
                // if not released, soundInstance's finish callback will set this when it finishes
                soundInstance = null;
            }
        }

        public void Play()
        {
            StartSoundPlaying();
        }

        public void Stop()
        {
            StopSoundInstance();
        }
    }
}
