using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Scripting;

namespace Brivatia
{
    /// <summary>
    /// We require execute always so that the audio system can be loaded during edit mode
    /// VO previewing, setting buses for Mixers or anything like that
    /// </summary>
    [ExecuteAlways]
    public class AudioSystem : MonoBehaviour
    {
        /// <summary>
        /// Static, so it outlives any AudioSystem instance. Its currentDevice is cleared when the
        /// sound engine terminates.
        /// </summary>
        public static AudioDeviceEnumerator deviceEnumerator { get; } = new AudioDeviceEnumerator();

        public static bool isEnabled
        {
            get
            {
                // Unity's bool conversion also treats a destroyed instance as absent.
                if(!instance)
                {
                    return false;
                }

                return instance.enabled;
            }
        }

        public static AudioSystem instance { get; private set; }
        public const string kMotionBusName = "Wwise_Motion";
        static List<IAudioSystemListener> audioSystemListeners = new List<IAudioSystemListener>();

        /// <summary>
        /// Listeners hear the enable in priority order, highest first, and the disable in reverse order
        /// </summary>
        public static void AddAudioSystemListener(IAudioSystemListener listener)
        {
            // Inserts before the first listener with a lower priority, so equal priorities keep
            // registration order. For example, with 5,3 adding 4 gives 5,4,3, and adding 3 goes
            // after the existing 3.
            int index = audioSystemListeners.FindIndex(other => other.priority < listener.priority);
            audioSystemListeners.Insert(index < 0 ? audioSystemListeners.Count : index, listener);
        }

        public static void RemoveAudioSystemListener(IAudioSystemListener listener)
        {
            audioSystemListeners.Remove(listener);
        }

        public static event Action enableCompleted;
        public static event Action disableStarted;

        GameObject audioSystemPrefab;
        BrivatiaAudioSettings audioSettings;
        GameObject builtInAudioSystems;
        GameObject gameAudioSystems;

        /// <summary>
        /// Runs after assemblies load and before the first scene, so the engine is up before scene
        /// objects need it.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterAssembliesLoaded), Preserve]
        static void OnRuntimeStarted()
        {
            CreateInstance();
        }

        public static void CreateInstance()
        {
            // don't try creating if we're already there
            // this can happen if in the Editor you disable and reenable and the AudioSystem is reenabled
            // also the Editor Update loop seems to call the Awake, OnEnable, Start functions a few more times
            // after recompiling, even when the objects are still alive
            if (instance == null)
            {
                // Adding the component here runs its OnEnable at once. That starts the sound
                // engine and sets audioSettings before the prefabs below are created.
                var go = new GameObject("Audio System", typeof(AudioSystem));
                // Kept out of saved scenes and builds, so edit-mode instances never end up in
                // assets.
                go.hideFlags = HideFlags.DontSave | HideFlags.DontSaveInBuild;
                if(Application.IsPlaying(go))
                {
                    DontDestroyOnLoad(go);
                }
                instance = go.GetComponent<AudioSystem>();

                instance.audioSystemPrefab = Resources.Load<GameObject>("AudioSubsystems");

                if (instance.audioSystemPrefab)
                {
                    instance.builtInAudioSystems = Instantiate(instance.audioSystemPrefab);
                    instance.builtInAudioSystems.hideFlags = HideFlags.DontSave | HideFlags.DontSaveInBuild;

                    if(Application.isPlaying)
                    {
                        DontDestroyOnLoad(instance.builtInAudioSystems);
                    }
                }
                
                if (instance.audioSettings && instance.audioSettings.audioSystemPrefab)
                {
                    // Parented under the audio system object, so it is destroyed along with it.
                    instance.gameAudioSystems = Instantiate(instance.audioSettings.audioSystemPrefab, instance.transform);
                    instance.gameAudioSystems.hideFlags = HideFlags.DontSave | HideFlags.DontSaveInBuild;

                    if (Application.isPlaying)
                    {
                        DontDestroyOnLoad(instance.gameAudioSystems);
                    }
                }
                
                // we notify the listeners here after the Wwise prefabs are been instantiated
                // and potentially called their Awake functions
                enableCompleted?.Invoke();
            }
        }

        /// <summary>
        /// frameLate delays destruction by timeBeforeDestroy seconds instead of the end of the
        /// frame. It only applies in play mode.
        /// </summary>
        public static void DestroyInstance(bool frameLate = false)
        {
            if (instance)
            {
                if (Application.IsPlaying(instance.gameObject))
                {
                    if (frameLate)
                    {
                        const float timeBeforeDestroy = 0.1f;

                        // we destroy the prefabs in case the user didn't put them inside another monobehaviour
                        // in reality since both objects are now marked as DontDestroyOnLoad, it isn't that necessary 
                        if (instance.gameAudioSystems)
                        {
                            Destroy(instance.gameAudioSystems, timeBeforeDestroy);
                            instance.gameAudioSystems = null;
                        }

                        if (instance.builtInAudioSystems)
                        {
                            Destroy(instance.builtInAudioSystems, timeBeforeDestroy);
                            instance.builtInAudioSystems = null;
                        }

                        Destroy(instance.gameObject, timeBeforeDestroy);
                    }
                    else
                    {
                        // we destroy the prefabs in case the user didn't put them inside another monobehaviour
                        // in reality since both objects are now marked as DontDestroyOnLoad, it isn't that necessary 
                        if (instance.gameAudioSystems)
                        {
                            Destroy(instance.gameAudioSystems);
                            instance.gameAudioSystems = null;
                        }

                        if (instance.builtInAudioSystems)
                        {
                            Destroy(instance.builtInAudioSystems);
                            instance.builtInAudioSystems = null;
                        }

                        Destroy(instance.gameObject);
                    }
                }
                else
                {
                    // Disabling first runs OnDisable, so the engine terminates before the
                    // subsystem objects are destroyed. Edit mode needs DestroyImmediate because
                    // Destroy is only allowed while playing.
                    instance.enabled = false;

                    // we destroy the prefabs in case the user didn't put them inside another monobehaviour
                    // in reality since both objects are now marked as DontDestroyOnLoad, it isn't that necessary 
                    if (instance.gameAudioSystems)
                    {
                        DestroyImmediate(instance.gameAudioSystems);
                        instance.gameAudioSystems = null;
                    }

                    if (instance.builtInAudioSystems)
                    {
                        DestroyImmediate(instance.builtInAudioSystems);
                        instance.builtInAudioSystems = null;
                    }

                    DestroyImmediate(instance.gameObject);
                }

                // Cleared right away even when destruction is delayed, so CreateInstance can build
                // a new instance in the meantime.
                instance = null;
            }
        }

        public static void ResetAudioSystem()
        {
            if (instance && instance.enabled)
            {
                if ((int)BrivatiaAudioSettings.instance.wwiseLogLevel >= (int)WwiseLogLevel.Reporting)
                {
                    Debug.Log($"Audio System Reset requested");
                }

                // Toggling runs OnDisable and then OnEnable, which fully terminates and
                // reinitializes the sound engine and re-notifies the listeners.
                instance.enabled = false;
                instance.enabled = true;

                // the subsystems restart with the engine, then the listeners are told as at start
                if (instance.builtInAudioSystems)
                {
                    instance.builtInAudioSystems.SetActive(false);
                    instance.builtInAudioSystems.SetActive(true);
                }
                enableCompleted?.Invoke();
            }
        }
        
        void OnSceneClosing(Scene sceneUnloaded, bool removingScene)
        {
            if (gameObject.scene == sceneUnloaded)
            {
                AudioSystem.DestroyInstance();
            }
        }
        
        void OnApplicationQuit()
        {
            AudioSystem.DestroyInstance(true);
        }

        /// <summary>
        /// Called by Unity Editor when the code is compiled and the references are reinitialized.
        /// This is the perfect time to make a new instance of the audio manager.
        /// </summary>
        
        void OnEnable()
        {
            // Set before anything else so the log messages during enabling already follow the
            // configured level.
            UnityWwiseDebug.logLevel = BrivatiaAudioSettings.instance.wwiseLogLevel;

            if ((int)BrivatiaAudioSettings.instance.wwiseLogLevel >= (int)WwiseLogLevel.Reporting)
            {
                Debug.Log($"AudioSystem enabling...");
            }

            BrivatiaWwiseBasePathGetter.RegisterCustomBasePathGetter();
            audioSettings = BrivatiaAudioSettings.instance;

            // force Wwise unity addon to run it's editor setup code
            // which assigns if we're enabling the project via the forcing mode or finding the project file
            // method is hardcoded unfortunately
            Resources.Load("AkWwiseInitializationSettings");

            // if not initialized, we initialize it here
            if (!AkSoundEngine.IsInitialized())
            {
                AkWwiseInitializationSettings.Instance.InitializeSoundEngine();
            }
            else
            {
                // With the engine already running, only the init bank is reloaded, and the engine
                // is not reinitialized.
                AkBankManager.UnloadInitBank();
                AkBankManager.LoadInitBank(true);
            }

            // Needs the initialized engine. After a termination the current device is gone, so
            // this falls back to the default device.
            deviceEnumerator.EnumerateDevices();

            using (AkOutputSettings akOutputSettings = new AkOutputSettings(kMotionBusName))
            {
                UnityWwiseDebug.Assert(AkSoundEngine.AddOutput(akOutputSettings) == AKRESULT.AK_Success, 
                    $"Failed to register motion bus {kMotionBusName}, check it exists in the Wwise Project");

                if ((int)BrivatiaAudioSettings.instance.wwiseLogLevel >= (int)WwiseLogLevel.Reporting)
                {
                    Debug.Log($"AudioSystem enabled");
                }

                // Ascending index is highest priority first, as kept by AddAudioSystemListener.
                for (int i = 0; i < audioSystemListeners.Count; ++i)
                {
                    audioSystemListeners[i].OnAudioSystemEnableCompleted();
                }
            }
        }

        /// <summary>
        /// Called by Unity Editor after the compilation is done.
        ///
        /// We can actually destroy the audioSystem gameobject here.
        /// </summary>
        void OnDisable()
        {
            if ((int)BrivatiaAudioSettings.instance.wwiseLogLevel >= (int)WwiseLogLevel.Reporting)
            {
                Debug.Log($"AudioSystem disabling...");
            }

            if (disableStarted != null)
            {
                // Handlers run last-subscribed first, mirroring the reverse listener order below.
                var invocations = disableStarted.GetInvocationList();

                for (int i = 0; i < invocations.Length; ++i)
                {
                    invocations[invocations.Length - i - 1].DynamicInvoke();
                }
            }
            
            // Reverse order, so the lowest priority hears the disable first.
            for (int i = 0; i < audioSystemListeners.Count; ++i)
            {
                audioSystemListeners[audioSystemListeners.Count - i - 1].OnAudioSystemDisableStarted();
            }

            // Sounds are stopped and banks unloaded, then one render pass flushes those requests
            // before the engine terminates.
            AkSoundEngine.StopAll();
            AkBankManager.DoUnloadBanks();

            AkSoundEngine.RenderAudio();

            TerminateSoundEngine();
            
            if ((int)BrivatiaAudioSettings.instance.wwiseLogLevel >= (int)WwiseLogLevel.Reporting)
            {
                Debug.Log($"AudioSystem disabled");
            }
        }

        void TerminateSoundEngine()
        {
            // auto executed so the sound engine may not be initialized!
            if(!AkSoundEngine.IsInitialized())
            {
                // OnDisable can run without a prior successful init, for example during edit-mode
                // reloads.
                return;
            }

            AkSoundEngine.StopAll();
            AkSoundEngine.ClearBanks();
            AkSoundEngine.RenderAudio();

            const int terminationIterations = 5;

            // Only a pass with no callbacks counts, so the loop keeps pumping while callbacks
            // still arrive. For example, returns of 3,0,2,0,0,0,0 take 7 calls to finish.
            for (int i = 0; i < terminationIterations;)
            {
                if (AkCallbackManager.PostCallbacks() == 0)
                    i++;
            }

            AkCallbackManager.Term();
            AkSoundEngine.Term();
            // The chosen device does not survive termination. The next enumeration picks the
            // default again.
            deviceEnumerator.currentDevice = null;
        }

        /// <summary>
        /// We call this manually so that we have better control over when the bank is purged from memory.
        /// In the Wwise Unity Implementation they unload the banks at the end of the LateUpdate. 
        /// This could cause some banks to get unloaded just as they were needed the frame before the late update.
        /// By manually unloading this happens when it should, on either (scene changes, subsystem shutdown, or explicit memory changes).
        /// </summary>
        public void LateUpdate()
        {
            // Edit-mode updates can run before init or after termination.
            if (!AkSoundEngine.IsInitialized())
            {
                return;
            }

            // Callbacks are processed before unloading and rendering, so callbacks for the frame
            // arrive before the banks they refer to are unloaded.
            AkCallbackManager.PostCallbacks();
            AkBankManager.DoUnloadBanks();
            AkSoundEngine.RenderAudio();
        }

        /// <summary>
        /// HACK, the application focus is specifically used for suspending and resuming wwise so that memory beatsaber gives an alert (will result in crash if not handled) isn't triggered
        /// unescessarily.
        /// </summary>
        /// <param name="focus"></param>
        void OnApplicationFocus(bool focus)
        {
            // Suspend and wake-up only apply while the engine is initialized.
            if (AkSoundEngine.IsInitialized())
            {
                if (focus)
                {
                    AkSoundEngine.WakeupFromSuspend();
                }
                else
                {
                    AkSoundEngine.Suspend();
                }
            }
        }
    }
}
