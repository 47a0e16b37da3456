using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.SceneManagement;

namespace Brivatia
{
    [ExecuteAlways]
    public class SoundBankLoader : MonoBehaviour
    {
        public SoundBankAsset soundBankAsset;

        AudioDataManager.SoundBankHandle handle = AudioDataManager.SoundBankHandle.Invalid;

        void StartLoadingBankAssetAsync()
        {
            handle = AudioDataManager.LoadBankAsync(soundBankAsset);
        }

        void InvalidateHandle()
        {
            handle = AudioDataManager.SoundBankHandle.Invalid;
        }

        #region MonoBehaviour
        void OnEnable()
        {
            AudioSystem.enableCompleted += OnAudioSystemEnabled;
            AudioSystem.disableStarted += OnAudioSystemDisabled;

            // Handle when the system has already been initialized
            if (AudioDataManager.isEnabled)
            {
                StartLoadingBankAssetAsync();
            }
        }

        void OnAudioSystemEnabled()
        {
            // Should not be loaded already
            if (!handle.isValid)
            {
                StartLoadingBankAssetAsync();
            }
        }

        void OnAudioSystemDisabled()
        {
            // Audio system shutdown will take down the bank load with it so no need to manually unload
            InvalidateHandle();
        }

        void OnDisable()
        {
            // This component may have been hot-reloaded in an editor, so try to unload anyway regardless of the system state here
            AudioDataManager.UnloadBank(handle);

            InvalidateHandle();

            AudioSystem.disableStarted -= OnAudioSystemDisabled;
            AudioSystem.enableCompleted -= OnAudioSystemEnabled;
        }
        #endregion
    }
}
