/*
 * Manages reference-counted asynchronous loads of sound bank assets and raises events when an
 * asset starts loading, finishes loading or is unloaded. Each load is a request that holds the
 * asset, an internal id returned inside a handle, a count of banks reported loaded and a reference
 * count. Requests whose assets contain the same banks are reused. Requests start in
 * bankLoadsInProgress, and Update moves them to loadedBanks once every bank in the asset has
 * loaded successfully. UnloadBank drops one reference and unloads the banks when the count reaches
 * zero, and the audio system's shutdown event unloads everything.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using AK.Wwise;

namespace Brivatia
{
    /// <summary>
    /// Runs in edit mode as well, so loads are started and promoted by Update outside play mode
    /// too.
    /// </summary>
    [ExecuteAlways]
    public class AudioDataManager : MonoBehaviour
    {
        /// <summary>
        /// Post-incremented for each new request; an id equal to invalidId is bumped by one so that
        /// a returned handle never reads as invalid.
        /// </summary>
        static int bankLoadId; // generate internal bank ids

        const int bankLoadListsInitialCapacity = 4;
        List<SoundBankLoadRequest> bankLoadsInProgress = new List<SoundBankLoadRequest>(bankLoadListsInitialCapacity);
        List<SoundBankLoadRequest> loadedBanks = new List<SoundBankLoadRequest>(bankLoadListsInitialCapacity);

        public static bool isEnabled
        {
            get { return instance != null; }
        }

        public static AudioDataManager instance { get; private set; }

        public static event Action<SoundBankAsset> soundBankAssetStartedLoading;
        public static event Action<SoundBankAsset> soundBankAssetLoaded;
        public static event Action<SoundBankAsset> soundBankAssetUnloaded;

        /// <summary>
        /// Carries a request id. default(SoundBankHandle) has id 0, which counts as valid, so
        /// Invalid is what signals that no bank was loaded.
        /// </summary>
        public struct SoundBankHandle
        {
            public const int invalidId = -1;
            public static SoundBankHandle Invalid
            {
                get
                {
                    return new SoundBankHandle()
                    {
                        handleId = invalidId
                    };
                }
            }

            public SoundBankHandle(int handleId)
            {
                this.handleId = handleId;
            }

            public int handleId { get; private set; }
            public bool isValid { get { return handleId != invalidId; } }
        }

        internal class SoundBankLoadRequest
        {
            public SoundBankAsset soundBankAsset { get; private set; }
            public int bankId { get; private set; }
            public int loadedBankCount { get; private set; }
            public int totalBankCount { get { return soundBankAsset.soundBanks.Length; } }
            public int refCount { get; private set; }

            /// <summary>
            /// Counts only successful callbacks, so a request with a failed bank never completes
            /// and stays in progress. An asset with no banks is complete at once, since 0 equals 0.
            /// </summary>
            public bool isComplete
            {
                get { return loadedBankCount == totalBankCount; }
            }

            public SoundBankLoadRequest(SoundBankAsset soundBankAsset, int bankId)
            {
                this.bankId = bankId;
                this.soundBankAsset = soundBankAsset;
                loadedBankCount = 0;
                // Starts at 1 for the handle returned by the load that creates the request.
                refCount = 1;
            }

            public int IncRef()
            {
                return ++refCount;
            }

            public int DecRef()
            {
                return --refCount;
            }

            /// <summary>
            /// Starts every bank in the asset; each one reports back through BankLoadedCallback.
            /// </summary>
            public void StartLoadingAsync()
            {
                for (int i = 0; i < soundBankAsset.soundBanks.Length; ++i)
                {
                    var wwiseBank = soundBankAsset.soundBanks[i];
                    wwiseBank.LoadAsync(BankLoadedCallback);
                }
            }

            /// <summary>
            /// Cancelling is done the same way as unloading, one bank at a time.
            /// </summary>
            public void CancelAsyncLoading()
            {
                Unload();
            }

            public void Unload()
            {
                for (int i = 0; i < soundBankAsset.soundBanks.Length; ++i)
                {
                    var wwiseBank = soundBankAsset.soundBanks[i];

                    wwiseBank.Unload();
                }
            }

            /// <summary>
            /// A failure is only logged, with the bank name if the id matches one of this asset's
            /// banks; loadedBankCount is left unchanged.
            /// </summary>
            void BankLoadedCallback(uint in_bankID, IntPtr in_InMemoryBankPtr, AKRESULT in_eLoadResult, object in_Cookie)
            {
                if (in_eLoadResult == AKRESULT.AK_Success)
                {
                    ++loadedBankCount;
                }
                else
                {
                    for (int i = 0; i < soundBankAsset.soundBanks.Length; ++i)
                    {
                        var bank = soundBankAsset.soundBanks[i];
                        if (bank.Id == in_bankID)
                        {
                            Debug.LogError("Async Sound Bank loading failed for soundbank " + bank.Name + " with error " + in_eLoadResult.ToString());
                            return;
                        }
                    }
                    Debug.LogError("Async Sound Bank loading failed for unknown sound bank ID " + in_bankID.ToString() + " with error " + in_eLoadResult.ToString());
                }
            }
        }

        /// <summary>
        /// Searches loaded requests first, then in-progress ones, matching by bank contents rather
        /// than by asset identity. It reads instance without checking, so callers test isEnabled
        /// first.
        /// </summary>
        static bool TryFindLoadRequestForAsset(SoundBankAsset soundBankAsset, out SoundBankLoadRequest soundBankLoadRequest)
        {
            soundBankLoadRequest = instance.loadedBanks.Find((lr) => { return lr.soundBankAsset.ContainsSameBanksAs(soundBankAsset); });
            if (soundBankLoadRequest == null)
            {
                soundBankLoadRequest = instance.bankLoadsInProgress.Find((lr) => { return lr.soundBankAsset.ContainsSameBanksAs(soundBankAsset); });
            }
            return soundBankLoadRequest != null;
        }

        /// <summary>
        /// Returns Invalid when the asset is null or no manager is enabled.
        /// </summary>
        public static SoundBankHandle LoadBankAsync(SoundBankAsset soundBankAsset)
        {
            if (soundBankAsset != null && isEnabled)
            {
                if (TryFindLoadRequestForAsset(soundBankAsset, out SoundBankLoadRequest soundBankLoadRequest))
                {
                    // An asset with the same banks shares this request and its id. The started
                    // event is raised even if the banks are already loaded.
                    soundBankLoadRequest.IncRef();
                    soundBankAssetStartedLoading?.Invoke(soundBankAsset);
                    return new SoundBankHandle(soundBankLoadRequest.bankId);
                }
                else
                {
                    int bankId = bankLoadId++;
                    if (bankId == SoundBankHandle.invalidId)
                    {
                        bankId++;
                    }

                    var bankLoadReq = new SoundBankLoadRequest(soundBankAsset, bankId);
                    bankLoadReq.StartLoadingAsync();
                    instance.bankLoadsInProgress.Add(bankLoadReq);
                    soundBankAssetStartedLoading?.Invoke(soundBankAsset);

                    return new SoundBankHandle(bankId);
                }
            }

            return SoundBankHandle.Invalid;
        }

        public static void UnloadBank(SoundBankHandle handle)
        {
            if (handle.isValid && isEnabled)
            {
                // The handle's id is looked up among in-progress requests first, then among loaded
                // ones.
                SoundBankLoadRequest soundBankLoadRequest = instance.bankLoadsInProgress.Find((loadReq) => { return loadReq.bankId == handle.handleId; });
                if (soundBankLoadRequest != null)
                {
                    soundBankLoadRequest.DecRef();
                    // At zero, loading is cancelled and the request is dropped. The unloaded event
                    // fires on every call, even while other handles still hold the request.
                    if (soundBankLoadRequest.refCount <= 0)
                    {
                        soundBankLoadRequest.CancelAsyncLoading();
                        instance.bankLoadsInProgress.Remove(soundBankLoadRequest);
                    }
                    soundBankAssetUnloaded?.Invoke(soundBankLoadRequest.soundBankAsset);
                    return;
                }
                else
                {
                    soundBankLoadRequest = instance.loadedBanks.Find((loadReq) => { return loadReq.bankId == handle.handleId; });
                    if (soundBankLoadRequest != null)
                    {
                        soundBankLoadRequest.DecRef();
                        if (soundBankLoadRequest.refCount <= 0)
                        {
                            // Banks are unloaded only when the last handle is released; earlier
                            // calls just lower the count.
                            soundBankLoadRequest.Unload();
                            instance.loadedBanks.Remove(soundBankLoadRequest);
                        }
                        soundBankAssetUnloaded?.Invoke(soundBankLoadRequest.soundBankAsset);
                        return;
                    }
                    else
                    {
                        UnityWwiseDebug.LogWarning("Trying to unload sound bank with handle ID " + handle.handleId + " but couldn't find a matching sound bank load request - ignoring");
                    }
                }
            }
        }

        public static bool IsBankLoaded(SoundBankAsset soundBankAsset)
        {
            // Only fully loaded requests count, so an asset that is still loading reports false.
            return soundBankAsset && isEnabled && instance.loadedBanks.Find((lr) => { return lr.soundBankAsset.ContainsSameBanksAs(soundBankAsset); }) != null;
        }

        // Note that this is the ref count for how many loaded AudioDataManager SoundBankHandles there are, not the ref count on an actual SoundBank
        public static int GetRefCountForBank(SoundBankAsset soundBankAsset)
        {
            // Counts handles on the matching request, whether it is still loading or already
            // loaded; returns 0 when nothing matches or the manager is disabled.
            if(isEnabled && TryFindLoadRequestForAsset(soundBankAsset, out SoundBankLoadRequest soundBankLoadRequest))
            {
                return soundBankLoadRequest.refCount;
            }
            return 0;
        }

        /// <summary>
        /// True if any loaded request's asset contains this bank, even when that asset holds other
        /// banks as well.
        /// </summary>
        public static bool IsBankLoaded(Bank bank)
        {
            if (bank != null && bank.IsValid() && isEnabled)
            {
                for (int i = 0; i < instance.loadedBanks.Count; ++i)
                {
                    if (instance.loadedBanks[i].soundBankAsset.ContainsBank(bank))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// With no dependencies the asset is playable. Otherwise one loaded bank matching any
        /// dependency id is enough; for example, dependencies {A, B} with only B loaded returns
        /// true.
        /// </summary>
        public static bool CanPlaySoundAsset(SoundAsset soundAsset)
        {
            if(!isEnabled)
            {
                return false;
            }

            if (soundAsset.soundBankDependencies != null && soundAsset.soundBankDependencies.Length > 0)
            {
                for (int i = 0; i < instance.loadedBanks.Count; ++i)
                {
                    var loadedBank = instance.loadedBanks[i];
                    for (int j = 0; j < loadedBank.soundBankAsset.soundBanks.Length; ++j)
                    {
                        var bank = loadedBank.soundBankAsset.soundBanks[j];
                        for(int k = 0; k < soundAsset.soundBankDependencies.Length; ++k)
                        {
                            if(bank.Id == soundAsset.soundBankDependencies[k])
                            {
                                return true;
                            }
                        }
                    }
                }

                return false;
            }

            return true;
        }

        private void OnEnable()
        {
            instance = this;
            // Removing before adding keeps the handler subscribed only once when the component is
            // enabled more than once.
            AudioSystem.disableStarted -= OnAudioSystemShuttingDown;
            AudioSystem.disableStarted += OnAudioSystemShuttingDown;
        }

        /// <summary>
        /// Unloads every request regardless of its reference count and raises one unloaded event
        /// per request. The handler then unsubscribes itself, and OnEnable subscribes it again.
        /// </summary>
        private void OnAudioSystemShuttingDown()
        {
            for (int i = 0; i < bankLoadsInProgress.Count; ++i)
            {
                var bankLoadReq = bankLoadsInProgress[i];
                bankLoadReq.Unload();
                soundBankAssetUnloaded?.Invoke(bankLoadReq.soundBankAsset);
            }
            bankLoadsInProgress.Clear();

            for (int i = 0; i < loadedBanks.Count; ++i)
            {
                var bankLoadReq = loadedBanks[i];
                bankLoadReq.Unload();
                soundBankAssetUnloaded?.Invoke(bankLoadReq.soundBankAsset);
            }
            loadedBanks.Clear();

            AudioSystem.disableStarted -= OnAudioSystemShuttingDown;
        }

        void OnDisable()
        {
            // Clears instance only if it still points to this component, so disabling an older
            // component does not clear a newer one.
            if(instance == this)
            {
                instance = null;
            }
        }

        void Update()
        {
            // Check to see if any loads have finished
            int i = 0;
            // i advances only when nothing is removed, because RemoveAt shifts the next request
            // into slot i.
            while (i < bankLoadsInProgress.Count)
            {
                var bankLoadReq = bankLoadsInProgress[i];
                if (bankLoadReq.isComplete)
                {
                    bankLoadsInProgress.RemoveAt(i);
                    loadedBanks.Add(bankLoadReq);
                    soundBankAssetLoaded?.Invoke(bankLoadReq.soundBankAsset);
                }
                else
                {
                    ++i;
                }
            }
        }
    }
}
