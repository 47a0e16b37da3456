using System;
using System.Collections.Generic;
using UnityEngine;

namespace Brivatia
{
    /// <summary>
    /// Manager object responsible for bookkeeping currently playing non-deterministic sounds triggered from methods like Play, as well
    /// as spawning sound instances and ensuring they eventually
    /// </summary>
    [ExecuteAlways]
    public class SoundManager : MonoBehaviour
    {
        /// <summary>
        /// Keyed by the exact runtime type, so a subclass of a registered asset type finds no
        /// factory and PlaySound returns null.
        /// </summary>
        static Dictionary<Type, ISoundInstanceCreator> instanceFactories = new Dictionary<Type, ISoundInstanceCreator>();

        public static SoundManager instance { get; private set; }
        List<ISoundInstance> soundsWaitingForBankLoad = new List<ISoundInstance>();
        List<ISoundInstance> playingSounds = new List<ISoundInstance>();

        
        internal static void LogEvent(ISoundInstance soundInstance, string message)
        {
        }
        
        /// <summary>
        /// Play a sound from the inspector.
        ///
        /// works in the editor as well if the SoundPlayer has ExecuteAlways on.
        /// </summary>
        /// <param name="soundAsset"></param>
        /// <param name="audioObjectHandle"></param>
        /// <returns></returns>
        public static ISoundInstance PlaySound(SoundAsset soundAsset, AudioObjectHandle audioObjectHandle)
        {
            // soundAsset and instance mappings are set on Domain Reload(Editor/Runtime)/AppStart(Runtime only)
            // if the instance is null or asset is null, there's nothing to do :(
            if (instance == null || soundAsset == null)
            {
                return null;
            }
            
            // Find the Factory for this sound asset type
            ISoundInstanceCreator factory;
            
            // Asset types without a factory return null and nothing is tracked.
            if (instanceFactories.TryGetValue(soundAsset.GetType(), out factory))
            {
                // Make an instance
                var instance = factory.CreateInstance(soundAsset, audioObjectHandle);

                // A null instance from the factory is neither queued nor played.
                if(instance != null)
                {
                    // if the soundbank the event plays isn't loaded yet
                    if(!AudioDataManager.CanPlaySoundAsset(soundAsset)) 
                    {
                        // The returned instance is queued and not yet playing. It starts when a
                        // bank it depends on is loaded.
                        SoundManager.instance.soundsWaitingForBankLoad.Add(instance);
                        return instance;
                    }

                    // The bank is loaded, just play the event :)
                    instance.Play();
                    LogEvent(instance, $"Play Immediate");
                   
                    SoundManager.instance.playingSounds.Add(instance);
                    return instance;
                }
            }
            return null;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterAssembliesLoaded)]
        static void SetupFactories()
        {
            // Cleared first so running this again after a domain reload does not throw on
            // duplicate keys.
            instanceFactories.Clear();
            instanceFactories.Add(typeof(SoundEventAsset), new SoundInstanceFactory<SoundEventAsset, SoundEventInstance>(64));
            instanceFactories.Add(typeof(SoundLoopAsset), new SoundInstanceFactory<SoundLoopAsset, SoundLoopInstance>(64));
        }

        // called at Runtime/EditMode Start
        void OnEnable()
        {
            instance = this;
            // Removing before adding keeps a single subscription when OnEnable runs more than
            // once.
            AudioSystem.disableStarted -= AudioSystemShuttingDown;
            AudioSystem.disableStarted += AudioSystemShuttingDown;
            AudioDataManager.soundBankAssetLoaded -= OnSoundBankAssetLoaded;
            AudioDataManager.soundBankAssetLoaded += OnSoundBankAssetLoaded;
        }

        void OnSoundBankAssetLoaded(SoundBankAsset obj)
        {   
            // The index only advances when nothing was removed, because RemoveAt shifts the
            // remaining entries down.
            for(int i = 0; i < soundsWaitingForBankLoad.Count;)
            {
                var soundInstance = soundsWaitingForBankLoad[i];

                // the bank was loaded, we can play the event now
                var foundBank = false;

                // go through all bank assets attached to the playing sound
                // and go through the list of sound banks it contains
                foreach(var eachSoundBank in obj.soundBanks)
                {
                    // check that it's dependencies contain this banks ID
                    // we are registered against the load event of this banks data
                    foreach (var soundId in soundInstance.soundAsset.soundBankDependencies)
                    {
                        // once again, if it contains an id from our dependent sounds
                        if (eachSoundBank.Id == soundId)
                        {
                            foundBank = true;
                        }
                    }
                }

                // One dependency matching this bank is enough to start the sound. Other
                // dependencies are not checked.
                if (foundBank)
                {
                    // if we're done all the banks, we can play now it's safe 
                    soundsWaitingForBankLoad.RemoveAt(i);
                    // Moved to playingSounds so Update tracks it from now on and releases it when
                    // it finishes.
                    playingSounds.Add(soundInstance);
                    soundInstance.Play();
                    LogEvent(soundInstance, "Play After Bank Load");
                }
                else
                {
                    i++;
                }
                
            }
        }

        /// <summary>
        /// Releases and forgets every tracked sound, then unsubscribes. Only OnEnable subscribes
        /// these handlers again.
        /// </summary>
        private void AudioSystemShuttingDown()
        {
            // release all the sounds to invalidate them
            // otherwise we'll get old/stale instances being played
            for (int i = 0; i < soundsWaitingForBankLoad.Count; ++i)
            {
                var soundInstance = soundsWaitingForBankLoad[i];
                LogEvent(soundInstance, $"Release on Shutdown");
                soundInstance.Release();
            }

            for (int i = 0; i < playingSounds.Count; ++i)
            {
                var soundInstance = playingSounds[i];
                LogEvent(soundInstance, $"Release on Shutdown");
                soundInstance.Release();
            }
            soundsWaitingForBankLoad.Clear();
            playingSounds.Clear();
                
            AudioSystem.disableStarted -= AudioSystemShuttingDown;
            AudioDataManager.soundBankAssetLoaded -= OnSoundBankAssetLoaded;
        }

        void OnDisable()
        {
            // Only the registered manager clears the static reference, so disabling an older one
            // never unsets a newer one.
            if (instance == this) instance = null;
        }

        /// <summary>
        /// Use this for keeping track of which sounds are done so that we can free them
        /// since SoundInstances are all being pooled ahead of time.
        /// </summary>
        void Update()
        {
            // go through the playing sounds and mark any that aren't playing anymore as free
            // easier than synchronizing freeing the sound object amongst the audio and unity's threads
            for (int i = 0; i < playingSounds.Count;)
            {
                var soundInstance = playingSounds[i];
                // Updated before the finished check, so the state read just below is current for
                // this frame.
                soundInstance.Update();

                // if it's not playing anymore, see if we can mark it as free
                if (soundInstance.isFinished)
                {
                    LogEvent(soundInstance, $"Release During Update");
                    soundInstance.Release();
                    // Not incrementing after removal keeps the next sound at the same index from
                    // being skipped.
                    playingSounds.RemoveAt(i);
                    continue;
                }

                i++;
            }
        }
    }
}
