/*
 * Base component that ties a game object into the audio system as a listener. On enable it
 * subscribes to the system's enable and disable events, and it registers at once if the system is
 * already running. Registering obtains an object handle, turns on continuous position updates for
 * that handle and adds the listener to the listener manager. Teardown reverses those steps, either
 * when the system starts shutting down or when the component is disabled. Subclasses supply
 * OnUpdate, which is reached through DoUpdate.
 */
using UnityEngine;


namespace Brivatia
{
    [ExecuteAlways]
    public abstract class AudioListenerBase : MonoBehaviour
    {
        // Fields

#pragma warning disable 414 // Suppress "assigned but its value is never used"
        [Header("Identification")]
        [Tooltip("Use this to set up properties, and to identify this listener so you can have sounds listened to by different listeners")]
        [AudioListenerSelection(leaveDefaultAsNull = false)]
        public AudioListenerAsset audioListenerAsset;
#pragma warning restore 414

        AudioObjectHandle m_audioObjectHandle = AudioObjectHandle.Invalid;

        // Methods


        protected abstract void OnUpdate();

        public AudioObjectHandle audioObjectHandle
        {
            get { return m_audioObjectHandle; }
            private set { m_audioObjectHandle = value; }
        }

        public virtual AudioListenerFlags properties
        {
            // Falls back to no flags when no asset is assigned, so a listener without an asset
            // still registers and runs.
            get { return audioListenerAsset ? audioListenerAsset.properties : AudioListenerFlags.None; }
        }

        internal void DoUpdate() { OnUpdate(); }

        #region MonoBehaviour
        protected virtual void OnEnable()
        {
            AudioSystem.enableCompleted += AudioSystemEnabled;
            AudioSystem.disableStarted += AudioSystemShuttingDown;

            if (AudioSystem.isEnabled)
            {
                AudioSystemEnabled();
            }
        }

        private void AudioSystemEnabled()
        {
            // The handle must exist before the listener is added, so the manager can reach this
            // listener's audio object.
            audioObjectHandle = AudioObjectManager.Register(gameObject);
            AudioObjectManager.SetContinuousPositionUpdate(audioObjectHandle, true);
            AudioListenerManager.AddListener(this);
        }

        private void AudioSystemShuttingDown()
        {
            AudioListenerManager.RemoveListener(this);
            AudioObjectManager.Unregister(ref m_audioObjectHandle);
        }

        protected virtual void OnDisable()
        {
            // A valid handle means registration happened and was not already undone by a system
            // shutdown, so removal is not repeated.
            if (m_audioObjectHandle.isValid)
            {
                AudioListenerManager.RemoveListener(this);
                AudioObjectManager.Unregister(ref m_audioObjectHandle);
            }

            AudioSystem.enableCompleted -= AudioSystemEnabled;
            AudioSystem.disableStarted -= AudioSystemShuttingDown;
        }

        #endregion
    }
}
