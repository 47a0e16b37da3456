/*
 * Defines a looping sound as an asset with separate Wwise start and stop events, and an instance
 * that plays it. The asset gathers the soundbank ids both events depend on whenever it is
 * validated, and reports continuous playback. The instance posts the start event on Play and the
 * stop event on Stop, both on the game object looked up from its audio object handle. The stop
 * event asks for an end-of-event callback, which clears the stop id and raises finished. Release
 * stops whichever playing ids are still nonzero.
 */
using AK.Wwise;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;

namespace Brivatia
{
    [CreateAssetMenu(fileName = "Sound Loop", menuName = "Brivatia/Audio/Sounds/Sound Loop")]
    public class SoundLoopAsset : SoundAsset
    {
        public AK.Wwise.Event startEvent;
        public AK.Wwise.Event stopEvent;

        [HideInInspector, SerializeField]
        uint[] requiredSoundBankIds;

        public override uint[] soundBankDependencies => requiredSoundBankIds;
        public override PlaybackType playbackType => PlaybackType.Continuous;

        private void OnValidate()
        {
            AddDependentSoundbanks();
        }

        /// <summary>
        /// Both events add into one list, but the stored array is replaced only when the call for
        /// stopEvent returns true; otherwise the previous array stays.
        /// </summary>
        public override void AddDependentSoundbanks()
        {
            var bankList = new List<uint>();

            SoundAssetUtils.AddDependentSoundbankIds(bankList, startEvent);
            
            if (SoundAssetUtils.AddDependentSoundbankIds(bankList, stopEvent))
            {
                requiredSoundBankIds = bankList.ToArray();
            }
        }
    }

    public class SoundLoopInstance : SoundInstance<SoundLoopAsset> 
    {
        /// <summary>
        /// Example: after Play the start id is nonzero; after Stop the stop id is nonzero and this
        /// is false until the end-of-event callback sets it to 0.
        /// </summary>
        public override bool isFinished => startEventPlaybackId != 0 && stopEventPlaybackId == 0 && stopEventTriggered;

        /// <summary>
        /// Limits the stop event's callback to end-of-event notifications, the only type
        /// AudioEventCallback handles.
        /// </summary>
        CallbackFlags callbackFlags = new CallbackFlags()
        {
            value = (uint)AkCallbackType.AK_EndOfEvent
        };

        uint startEventPlaybackId;
        uint stopEventPlaybackId;

        bool stopEventTriggered;

        void AudioEventCallback(object in_cookie, AkCallbackType in_type, AkCallbackInfo in_info)
        {
            if (in_type == AkCallbackType.AK_EndOfEvent)
            {
                stopEventPlaybackId = 0;
                FireFinishedEvent();
            }
        }

        protected override void OnPrepare(SoundLoopAsset soundAsset)
        {
            base.OnPrepare(soundAsset);

            // Zeroed ids mean "nothing posted", which both isFinished and OnAboutToRelease rely
            // on.
            startEventPlaybackId = 0;
            stopEventPlaybackId = 0;
            stopEventTriggered = false;
        }

        protected override void OnPlay()
        {
            var gameObject = AudioObjectManager.GetGameObject(audioObjectHandle);
            startEventPlaybackId = soundAsset.startEvent.Post(gameObject);
        }

        protected override void OnStop()
        {
            // Start and Stop events must be human controlled triggers
            // so we don't need to worry about checking the event IDs being the same here
            var gameObject = AudioObjectManager.GetGameObject(audioObjectHandle);
            stopEventPlaybackId = soundAsset.stopEvent.Post(gameObject, callbackFlags, AudioEventCallback);
            stopEventTriggered = true;
        }

        protected override void OnAboutToRelease()
        {
            base.OnAboutToRelease();

            // A zero id means no start event is playing, so there is nothing to stop.
            if(startEventPlaybackId != 0)
            {
                AkSoundEngine.StopPlayingID(startEventPlaybackId);
            }

            if (stopEventPlaybackId != 0)
            {
                // Cancelling first keeps AudioEventCallback from running and raising finished
                // while the instance is being released.
                AkSoundEngine.CancelEventCallback(stopEventPlaybackId);
                AkSoundEngine.StopPlayingID(stopEventPlaybackId);
            }
        }
    }
}
