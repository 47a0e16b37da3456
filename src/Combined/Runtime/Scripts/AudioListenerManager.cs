/*
 * Tracks the scene's audio listener components in one manager instance and mirrors them into the
 * sound engine: registration marks default and spatial listeners, and per-emitter overrides swap
 * an emitter's default listeners for one chosen listener. Listener components join through
 * AddListener and leave through RemoveListener. The static methods act on the instance set in
 * OnEnable and do nothing while no manager is enabled. The overrides map is shared state:
 * FindListenerForEmitter reads it, and it is pruned when the audio object manager reports an
 * emitter unregistered. Update drives each listener's DoUpdate every frame, in edit mode too.
 */
using System;
using UnityEngine;
using System.Collections.Generic;


namespace Brivatia
{
    [ExecuteAlways]
    public class AudioListenerManager : MonoBehaviour
    {
        /// <summary>
        /// Set by the most recently enabled manager, and cleared only by that same manager when it
        /// disables.
        /// </summary>
        public static AudioListenerManager instance;
        List<AudioListenerBase> listeners = new List<AudioListenerBase>();
        List<AudioListenerBase> defaultListeners = new List<AudioListenerBase>();  // include here to save looping, could be extended with weights
        /// <summary>
        /// The one listener registered for spatial audio; later spatial-flagged listeners get no
        /// spatial registration while this is set.
        /// </summary>
        AudioListenerBase spatialAudioListener;
        /// <summary>
        /// Maps an emitter's handle to the handle of the listener that overrides its defaults;
        /// FindListenerForEmitter checks it before falling back to defaultListeners.
        /// </summary>
        Dictionary<AudioObjectHandle, AudioObjectHandle> emittersToListenerOverrides = new Dictionary<AudioObjectHandle, AudioObjectHandle>();

        public static void AddListener(AudioListenerBase listener)
        {
            if (instance == null)
            {
                return;
            }

            // Registers only on the first add, so a duplicate call leaves the engine untouched.
            if (!instance.listeners.Contains(listener))
            {
                instance.listeners.Add(listener);
                instance.RegisterListener(listener);
            }
        }

        public static void RemoveListener(AudioListenerBase listener)
        {
            if (instance == null) {
                return;
            }

            if (instance.listeners.Contains(listener)) 
            {
                instance.UnregisterListener(listener);
                instance.listeners.Remove(listener);
            }
        }

        public static void OverrideListenerForObject(AudioListenerAsset overrideListenerAsset, AudioObjectHandle audioObjectHandle)
        {
            if (instance == null)
            {
                return;
            }

            if (overrideListenerAsset == null)
            {
                return;
            }

            if (!audioObjectHandle.isValid)
            {
                return;
            }

            // The first listener whose asset matches wins; with no match the call does nothing and
            // the emitter keeps its current listeners.
            var newListener =
                instance.listeners.Find((AudioListenerBase listener) => listener.audioListenerAsset == overrideListenerAsset);
            if (newListener != null)
            {
                var emitter = AudioObjectManager.GetGameObject(audioObjectHandle);
                // a previous override stops hearing the emitter
                if (instance.emittersToListenerOverrides.TryGetValue(audioObjectHandle, out AudioObjectHandle previousListenerHandle))
                {
                    AkSoundEngine.RemoveListener(emitter, AudioObjectManager.GetGameObject(previousListenerHandle));
                }
                // The manager doesn't discriminate between default and override listeners, it just registers both against the same object,
                // but this means that overriding the listener will override the default.
                // We need to remove the default listeners that were registered against this object.
                for(int i = 0; i < instance.defaultListeners.Count; ++i)
                {
                    var defaultListenerGameObj = AudioObjectManager.GetGameObject(instance.defaultListeners[i].audioObjectHandle);
                    AkSoundEngine.RemoveListener(emitter, defaultListenerGameObj);
                }
                var newListenerGameObj = AudioObjectManager.GetGameObject(newListener.audioObjectHandle);
                AkSoundEngine.AddListener(emitter, newListenerGameObj);
                // Recording the handle lets the next override remove this listener first, e.g.
                // overriding to A and then to B leaves the emitter heard by B alone.
                instance.emittersToListenerOverrides[audioObjectHandle] = newListener.audioObjectHandle;
            }
        }

        public static bool FindListener(AudioListenerAsset asset, out AudioListenerBase listener)
        {
            listener = null;

            // Uses Unity's object truth test, so a destroyed asset or manager counts as missing
            // and the out value stays null.
            return asset && instance && instance.FindListenerInternal(asset, out listener);
        }

        public static bool FindListenerForEmitter(AudioObjectHandle audioObjectHandle, out AudioListenerBase listener)
        {
            listener = null;
            
            if (instance == null)
            {
                return false;
            }

            AudioObjectHandle overrideListenerHandle;
            // An override wins even if its listener has since been removed: the lookup then yields
            // null and the method returns false rather than falling back to a default, e.g.
            // emitter overridden to L, then L removed, gives false.
            if (instance.emittersToListenerOverrides.TryGetValue(audioObjectHandle, out overrideListenerHandle))
            {
                instance.FindListenerInternal(overrideListenerHandle, out listener);
            }
            else if (instance.defaultListeners.Count > 0)
            {
                // Without an override, the first accepted default listener answers, e.g. with
                // defaults [A, B] the result is A.
                listener = instance.defaultListeners[0];
            }
            
            return listener != null;
        }

        bool FindListenerInternal(AudioListenerAsset asset, out AudioListenerBase listener)
        {
            // Linear scan that returns the first match by asset; the overload below does the same
            // by audio object handle.
            for (int i = 0 ; i < listeners.Count ; ++i)
            {
                AudioListenerBase l = listeners[i];
                if (l.audioListenerAsset == asset)
                {
                    listener = l;
                    return true;
                }
            }

            listener = null;
            return false;
        }

        bool FindListenerInternal(AudioObjectHandle listenerAudioObjectHandle, out AudioListenerBase listener)
        {
            for (int i = 0 ; i < listeners.Count ; ++i)
            {
                AudioListenerBase l = listeners[i];
                if (l.audioObjectHandle == listenerAudioObjectHandle)
                {
                    listener = l;
                    return true;
                }
            }

            listener = null;
            return false;
        }

        // AudioListenerManager.Delegates

        protected virtual bool IsDefaultListener(AudioListenerBase audioListenerBase) {
            // Virtual so a subclass can choose which listeners count as default or spatial;
            // registration and unregistration both ask these, so the answers must stay the same
            // over a listener's lifetime.
            return audioListenerBase.properties.HasFlag(AudioListenerFlags.Default);
        }
        protected virtual bool IsSpatialListener(AudioListenerBase audioListenerBase) {
            return audioListenerBase.properties.HasFlag(AudioListenerFlags.Spatial);
        }

        // AudioListenerManager.Methods

        void RegisterListener(AudioListenerBase audioListener)
        {
            GameObject go = AudioObjectManager.GetGameObject(audioListener.audioObjectHandle);

            // A default listener enters defaultListeners only when the engine accepts it, which
            // keeps the list in step with the engine.
            if (IsDefaultListener(audioListener)) {
                AKRESULT err = AkSoundEngine.AddDefaultListener(go);
                if (err != AKRESULT.AK_Success) {
                    UnityWwiseDebug.LogError($"Failed to register default listener {audioListener.name} with error: {err}", go);
                }
                else
                {
                    defaultListeners.Add(audioListener);
                }
            }

            // Only the first spatial listener is registered; a second one is still kept in
            // listeners but gets no spatial registration.
            if (IsSpatialListener(audioListener) && spatialAudioListener == null) 
            {
                AKRESULT err = AkSoundEngine.RegisterSpatialAudioListener(go);
                if (err != AKRESULT.AK_Success)
                {
                    UnityWwiseDebug.LogError($"Failed to register spatial listener {audioListener.name} with error: {err}", go);
                }
                else
                {
                    spatialAudioListener = audioListener;
                    // Clear default room assignment 
                    AkSoundEngine.SetGameObjectInRoom(go, AkRoom.INVALID_ROOM_ID);
                }
            }

            // Unlinks the new listener and each other listener in both directions, so no listener
            // object ends up listening to another; each removal is asserted to succeed.
            foreach (var other in listeners)
            {
                if(other != audioListener)
                {
                    var otherGO = AudioObjectManager.GetGameObject(other.audioObjectHandle);
                    UnityWwiseDebug.Assert(
                        AkSoundEngine.RemoveListener(go, otherGO) == AKRESULT.AK_Success, 
                        "Failed to remove listener duplication", go);

                    UnityWwiseDebug.Assert(
                        AkSoundEngine.RemoveListener(otherGO, go) == AKRESULT.AK_Success, 
                        "Failed to remove listener duplication", otherGO);
                }
            }
        }

        void UnregisterListener(AudioListenerBase audioListener)
        {
            GameObject go = AudioObjectManager.GetGameObject(audioListener.audioObjectHandle);

            // Spatial unregistration happens only for the listener that holds the slot, which
            // frees the slot for the next spatial listener to register.
            if (IsSpatialListener(audioListener) && spatialAudioListener == audioListener)
            {
                AKRESULT err = AkSoundEngine.UnregisterSpatialAudioListener(go);
                if (err != AKRESULT.AK_Success)
                {
                    UnityWwiseDebug.LogError($"Failed to unregister spatial listener {audioListener.name} with error: {err}", go);
                }
                else
                {
                    spatialAudioListener = null;
                }
            }

            if (IsDefaultListener(audioListener)) {
                AKRESULT err = AkSoundEngine.RemoveDefaultListener(go);
                if (err != AKRESULT.AK_Success) {
                    UnityWwiseDebug.LogError($"Failed to unregister default listener {audioListener.name} with error: {err}", go);
                }
                else
                {
                    defaultListeners.Remove(audioListener);
                }
            }
        }

        #region MonoBehaviour
        void OnEnable()
        {
            instance = this;
            // Removing before adding keeps a single subscription when OnEnable runs again after
            // OnDisable.
            AudioSystem.disableStarted -= OnAudioSystemShuttingDown;
            AudioSystem.disableStarted += OnAudioSystemShuttingDown;
            AudioObjectManager.audioObjectUnregistered -= OnAudioObjectUnregistered;
            AudioObjectManager.audioObjectUnregistered += OnAudioObjectUnregistered;
        }

        private void OnAudioSystemShuttingDown()
        {
            // Unsubscribes on shutdown, so unregistration events after the system stops no longer
            // reach the overrides map.
            AudioObjectManager.audioObjectUnregistered -= OnAudioObjectUnregistered;
            AudioSystem.disableStarted -= OnAudioSystemShuttingDown;
        }

        private void OnAudioObjectUnregistered(AudioObjectHandle audioObjectHandle)
        {
            // Drops the emitter's override, so FindListenerForEmitter no longer reports one for
            // that handle.
            emittersToListenerOverrides.Remove(audioObjectHandle);
        }

        void OnDisable(){
            // Leaves instance alone if another manager has replaced it, e.g. enabling B and then
            // disabling A keeps B.
            instance = (instance == this) ? null : instance;
        }

        void Update() {
            // Runs in edit mode too because of ExecuteAlways; each listener's per-frame work
            // happens through its DoUpdate here.
            for(int i = 0; i < listeners.Count; i++)
            {
                listeners[i].DoUpdate();
            }
        }
        #endregion
    }

}
