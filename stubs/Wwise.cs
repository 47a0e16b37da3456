// Stand-in for the Wwise sound engine and its Unity integration (AkSoundEngine, AK.Wwise.Event/Bank):
// a sound engine that keeps in memory what it is told and renders no sound. Only what the package calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public enum AKRESULT { AK_Success = 1, AK_Fail = 2, AK_NotCompatible = 4, AK_InvalidParameter = 31, AK_FileNotFound = 66 }

[Flags]
public enum AkCallbackType { AK_EndOfEvent = 1 }

public enum AkActionOnEventType { AkActionOnEventType_Stop = 0 }

public enum AkMultiPositionType { MultiPositionType_SingleSource, MultiPositionType_MultiSources, MultiPositionType_MultiDirections }

[Flags]
public enum AkAudioDeviceState { AkDeviceState_Active = 1, AkDeviceState_Disabled = 2, AkDeviceState_NotPresent = 4, AkDeviceState_Unplugged = 8 }

public enum AkPanningRule { AkPanningRule_Speakers, AkPanningRule_Headphones }

public class AkCallbackInfo { }

public class AkChannelConfig { }

public class AkOutputSettings : IDisposable
{
    public AkOutputSettings() { }
    public AkOutputSettings(string shareSetName) { this.shareSetName = shareSetName; audioDeviceShareset = AkSoundEngine.GetIDFromString(shareSetName); }

    public string shareSetName;
    public uint audioDeviceShareset { get; set; }
    public uint idDevice { get; set; }
    public AkChannelConfig channelConfig { get; set; }
    public AkPanningRule ePanningRule { get; set; }
    public void Dispose() { }
}

public class AkDeviceDescription
{
    public uint idDevice;
    public string deviceName;
    public AkAudioDeviceState deviceStateMask;
    public bool isDefaultDevice;
    public bool supportsSpatialAudio; // the host's device data that GetDeviceSpatialAudioSupport answers from
}

public class AkDeviceDescriptionArray
{
    readonly AkDeviceDescription[] m_items;
    public AkDeviceDescriptionArray(int count) { m_items = new AkDeviceDescription[count]; }
    public AkDeviceDescription this[int index] { get { return m_items[index]; } internal set { m_items[index] = value; } }
    public int Count { get { return m_items.Length; } }
}

public class AkPositionArray : IDisposable
{
    public AkPositionArray(uint maxCount) { MaxCount = maxCount; }
    public uint MaxCount { get; }
    public uint Count { get { return (uint)positions.Count; } }
    public readonly List<Vector3> positions = new List<Vector3>();
    public void Reset() { positions.Clear(); }

    public void Add(Vector3 position, Vector3 forward, Vector3 up)
    {
        if (Count < MaxCount)
        {
            positions.Add(position);
        }
    }

    public void Dispose() { }
}

public static class AkRoom
{
    public const ulong INVALID_ROOM_ID = ulong.MaxValue;
}

/// <summary>What the engine holds for a registered game object.</summary>
public class AkGameObjectState
{
    public string name;
    public Vector3 position, forward;
    public List<Vector3> multiplePositions = new List<Vector3>();
    public AkMultiPositionType multiPositionType;
    public HashSet<ulong> listeners; // null while the object hears the default listeners
    public ulong room;
    public Dictionary<ulong, (float obstruction, float occlusion)> obstructionAndOcclusion = new Dictionary<ulong, (float, float)>();
}

public class AkPlayingEvent
{
    public uint playingId;
    public string eventName;
    public AkCallbackManager.EventCallback callback;
    public object cookie;
}

public static class AkSoundEngine
{
    public const ulong AK_INVALID_GAME_OBJECT = ulong.MaxValue;

    // the host's devices: one active default device to begin with
    public static readonly List<AkDeviceDescription> devices = new List<AkDeviceDescription>
    {
        new AkDeviceDescription { idDevice = 1, deviceName = "Default Output", deviceStateMask = AkAudioDeviceState.AkDeviceState_Active, isDefaultDevice = true, supportsSpatialAudio = true },
    };

    static bool s_initialised;
    public static bool suspended { get; private set; }
    public static readonly List<string> outputs = new List<string>();
    public static AkOutputSettings mainOutput { get; private set; }
    public static readonly Dictionary<ulong, AkGameObjectState> gameObjects = new Dictionary<ulong, AkGameObjectState>();
    public static readonly HashSet<ulong> defaultListeners = new HashSet<ulong>();
    public static ulong spatialAudioListener { get; private set; } = AK_INVALID_GAME_OBJECT;
    public static readonly Dictionary<uint, AkPlayingEvent> playingEvents = new Dictionary<uint, AkPlayingEvent>();
    public static readonly List<string> eventLog = new List<string>();
    public static readonly Dictionary<string, int> loadedBanks = new Dictionary<string, int>();
    internal static readonly List<string> s_banksToUnload = new List<string>();
    static uint s_lastPlayingId;

    /// <summary>
    /// Marks the engine as running and opens one output, named System, on the default device,
    /// throwing if the list holds no default device; unlike Wwise's AkSoundEngine.Init it takes no
    /// settings and is reached through InitializeSoundEngine.
    /// </summary>
    internal static void Init()
    {
        s_initialised = true;
        suspended = false;
        var defaultDevice = devices.First(device => device.isDefaultDevice);
        mainOutput = new AkOutputSettings("System") { idDevice = defaultDevice.idDevice };
        outputs.Add(mainOutput.shareSetName);
    }

    public static bool IsInitialized() { return s_initialised; }

    public static void Term()
    {
        s_initialised = false;
        outputs.Clear();
        gameObjects.Clear();
        defaultListeners.Clear();
        spatialAudioListener = AK_INVALID_GAME_OBJECT;
        playingEvents.Clear();
        ClearBanks();
    }

    public static AKRESULT Suspend() { suspended = true; return AKRESULT.AK_Success; }
    public static AKRESULT WakeupFromSuspend() { suspended = false; return AKRESULT.AK_Success; }

    /// <summary>
    /// Only the shareset name is recorded and no device is opened or checked, where Wwise creates a
    /// further output on the given device.
    /// </summary>
    public static AKRESULT AddOutput(AkOutputSettings settings)
    {
        if (!s_initialised)
        {
            return AKRESULT.AK_Fail;
        }
        outputs.Add(settings.shareSetName);
        return AKRESULT.AK_Success;
    }

    /// <summary>
    /// The company and plug-in ids are ignored and the host list is copied in order, so an array
    /// shorter than the list gets only its first entries; in Wwise these ids choose the audio
    /// device plug-in whose devices are listed.
    /// </summary>
    public static AKRESULT GetDeviceList(uint companyId, uint pluginId, out uint deviceCount, AkDeviceDescriptionArray descriptions)
    {
        deviceCount = (uint)Math.Min(devices.Count, descriptions.Count);
        for (int i = 0; i < deviceCount; ++i)
        {
            descriptions[i] = devices[i];
        }
        return AKRESULT.AK_Success;
    }

    public static AKRESULT GetDeviceSpatialAudioSupport(uint deviceId)
    {
        return devices.Any(device => device.idDevice == deviceId && device.supportsSpatialAudio) ? AKRESULT.AK_Success : AKRESULT.AK_NotCompatible;
    }

    /// <summary>
    /// Returns a config that carries no channel layout, where Wwise reports the main output's
    /// speaker setup.
    /// </summary>
    public static AkChannelConfig GetSpeakerConfiguration() { return mainOutput?.channelConfig ?? new AkChannelConfig(); }

    /// <summary>
    /// The outputDeviceId argument is ignored. Only a listed device with the active flag is
    /// accepted, and the new settings take over the old shareset name, so outputs is unchanged: id
    /// 2 marked active succeeds with newOutputDeviceId 2, while an unplugged device gives
    /// AK_InvalidParameter.
    /// </summary>
    public static AKRESULT ReplaceOutput(AkOutputSettings settings, ulong outputDeviceId, out ulong newOutputDeviceId)
    {
        newOutputDeviceId = 0;
        if (!s_initialised || !devices.Any(device => device.idDevice == settings.idDevice && device.deviceStateMask.HasFlag(AkAudioDeviceState.AkDeviceState_Active)))
        {
            return AKRESULT.AK_InvalidParameter;
        }
        settings.shareSetName = mainOutput.shareSetName;
        mainOutput = settings;
        newOutputDeviceId = settings.idDevice;
        return AKRESULT.AK_Success;
    }

    // Wwise's 32-bit FNV-1 hash of the lower-cased name
    public static uint GetIDFromString(string name)
    {
        uint hash = 2166136261;
        foreach (var b in System.Text.Encoding.UTF8.GetBytes(name.ToLowerInvariant()))
        {
            hash = unchecked(hash * 16777619) ^ b;
        }
        return hash;
    }

    public static ulong GetAkGameObjectID(GameObject gameObject)
    {
        return gameObject ? unchecked((ulong)gameObject.GetInstanceID()) : AK_INVALID_GAME_OBJECT;
    }

    static AkGameObjectState Find(GameObject gameObject)
    {
        return gameObjects.TryGetValue(GetAkGameObjectID(gameObject), out var state) ? state : null;
    }

    public static AKRESULT RegisterGameObjInternal_WithName(GameObject gameObject, string name)
    {
        if (!s_initialised || !gameObject)
        {
            return AKRESULT.AK_Fail;
        }
        gameObjects[GetAkGameObjectID(gameObject)] = new AkGameObjectState { name = name };
        return AKRESULT.AK_Success;
    }

    public static AKRESULT UnregisterGameObjInternal_WithId(ulong gameObjectId)
    {
        defaultListeners.Remove(gameObjectId);
        return gameObjects.Remove(gameObjectId) ? AKRESULT.AK_Success : AKRESULT.AK_Fail;
    }

    // applies a change to what the engine holds for a registered game object
    static AKRESULT Change(GameObject gameObject, Action<AkGameObjectState> change)
    {
        var state = Find(gameObject);
        if (state == null)
        {
            return AKRESULT.AK_InvalidParameter;
        }
        change(state);
        return AKRESULT.AK_Success;
    }

    public static AKRESULT SetObjectPosition(GameObject gameObject, Vector3 position, Vector3 forward, Vector3 up)
    {
        return Change(gameObject, state => (state.position, state.forward) = (position, forward));
    }

    /// <summary>
    /// Keeps only the first count positions; the orientations passed to AkPositionArray.Add are
    /// dropped, whereas Wwise keeps a position and an orientation for each entry.
    /// </summary>
    public static AKRESULT SetMultiplePositions(GameObject gameObject, AkPositionArray positions, ushort count, AkMultiPositionType type)
    {
        return Change(gameObject, state => (state.multiplePositions, state.multiPositionType) = (positions.positions.Take(count).ToList(), type));
    }

    public static AKRESULT AddDefaultListener(GameObject listener)
    {
        return Find(listener) != null && defaultListeners.Add(GetAkGameObjectID(listener)) ? AKRESULT.AK_Success : AKRESULT.AK_Fail;
    }

    public static AKRESULT RemoveDefaultListener(GameObject listener)
    {
        return defaultListeners.Remove(GetAkGameObjectID(listener)) ? AKRESULT.AK_Success : AKRESULT.AK_Fail;
    }

    /// <summary>The listeners that an emitter hears: its own set, else the default listeners.</summary>
    public static IEnumerable<ulong> GetListeners(GameObject emitter)
    {
        return Find(emitter)?.listeners ?? defaultListeners;
    }

    // an emitter's own set of listeners starts from the default listeners
    static AKRESULT ChangeListeners(GameObject emitter, GameObject listener, bool add)
    {
        if (Find(listener) == null)
        {
            return AKRESULT.AK_InvalidParameter;
        }
        return Change(emitter, state =>
        {
            state.listeners = state.listeners ?? new HashSet<ulong>(defaultListeners);
            if (add)
            {
                state.listeners.Add(GetAkGameObjectID(listener));
            }
            else
            {
                state.listeners.Remove(GetAkGameObjectID(listener));
            }
        });
    }

    public static AKRESULT AddListener(GameObject emitter, GameObject listener) { return ChangeListeners(emitter, listener, true); }
    public static AKRESULT RemoveListener(GameObject emitter, GameObject listener) { return ChangeListeners(emitter, listener, false); }

    public static AKRESULT RegisterSpatialAudioListener(GameObject listener)
    {
        if (Find(listener) == null)
        {
            return AKRESULT.AK_InvalidParameter;
        }
        spatialAudioListener = GetAkGameObjectID(listener);
        return AKRESULT.AK_Success;
    }

    public static AKRESULT UnregisterSpatialAudioListener(GameObject listener)
    {
        if (spatialAudioListener != GetAkGameObjectID(listener))
        {
            return AKRESULT.AK_Fail;
        }
        spatialAudioListener = AK_INVALID_GAME_OBJECT;
        return AKRESULT.AK_Success;
    }

    public static AKRESULT SetGameObjectInRoom(GameObject gameObject, ulong roomId)
    {
        return Change(gameObject, state => state.room = roomId);
    }

    public static AKRESULT SetObjectObstructionAndOcclusion(GameObject emitter, GameObject listener, float obstruction, float occlusion)
    {
        return Change(emitter, state => state.obstructionAndOcclusion[GetAkGameObjectID(listener)] = (obstruction, occlusion));
    }

    // a posted event plays for one audio frame: the next RenderAudio ends it
    public static uint PostEvent(string eventName, GameObject gameObject, uint flags = 0, AkCallbackManager.EventCallback callback = null, object cookie = null)
    {
        if (Find(gameObject) == null)
        {
            return 0;
        }
        var playingEvent = new AkPlayingEvent
        {
            playingId = ++s_lastPlayingId,
            eventName = eventName,
            callback = (flags & (uint)AkCallbackType.AK_EndOfEvent) != 0 ? callback : null,
            cookie = cookie,
        };
        playingEvents.Add(playingEvent.playingId, playingEvent);
        eventLog.Add($"posted {eventName} on {gameObject.name}");
        return playingEvent.playingId;
    }

    static void EndEvent(uint playingId)
    {
        if (playingEvents.Remove(playingId, out var playingEvent))
        {
            eventLog.Add($"ended {playingEvent.eventName}");
            if (playingEvent.callback != null)
            {
                AkCallbackManager.Enqueue(playingId, () => playingEvent.callback(playingEvent.cookie, AkCallbackType.AK_EndOfEvent, new AkCallbackInfo()));
            }
        }
    }

    public static void StopPlayingID(uint playingId) { EndEvent(playingId); }

    /// <summary>
    /// Any action type ends the event at once and queues its end-of-event callback; Wwise also
    /// takes a transition time and curve over which a stop can fade.
    /// </summary>
    public static AKRESULT ExecuteActionOnPlayingID(AkActionOnEventType action, uint playingId)
    {
        EndEvent(playingId);
        return AKRESULT.AK_Success;
    }

    public static void CancelEventCallback(uint playingId)
    {
        if (playingEvents.TryGetValue(playingId, out var playingEvent))
        {
            playingEvent.callback = null;
        }
        AkCallbackManager.Cancel(playingId);
    }

    public static void StopAll()
    {
        foreach (var playingId in playingEvents.Keys.ToList())
        {
            EndEvent(playingId);
        }
    }

    public static AKRESULT RenderAudio()
    {
        if (s_initialised && !suspended)
        {
            StopAll();
        }
        return AKRESULT.AK_Success;
    }

    // looks for the bank's file in the platform base path and answers at the next PostCallbacks
    internal static void LoadBankAsync(AK.Wwise.Bank bank, AkCallbackManager.BankCallback callback)
    {
        // A bank counts as loaded as soon as its .bnk file exists under the base path, and its
        // contents are never read; the callback always receives a null cookie.
        var result = File.Exists(Path.Combine(AkBasePathGetter.GetPlatformBasePath(), bank.Name + ".bnk")) ? AKRESULT.AK_Success : AKRESULT.AK_FileNotFound;
        if (result == AKRESULT.AK_Success)
        {
            loadedBanks[bank.Name] = loadedBanks.GetValueOrDefault(bank.Name) + 1;
        }
        AkCallbackManager.Enqueue(0, () => callback(bank.Id, IntPtr.Zero, result, null));
    }

    public static AKRESULT ClearBanks()
    {
        loadedBanks.Clear();
        s_banksToUnload.Clear();
        return AKRESULT.AK_Success;
    }
}

public static class AkBankManager
{
    /// <summary>
    /// Both do nothing here, while the Wwise integration loads and unloads Init.bnk, which other
    /// banks need first.
    /// </summary>
    public static void LoadInitBank(bool doReset = true) { }
    public static void UnloadInitBank() { }

    public static void DoUnloadBanks()
    {
        foreach (var name in AkSoundEngine.s_banksToUnload.Where(AkSoundEngine.loadedBanks.ContainsKey))
        {
            if (--AkSoundEngine.loadedBanks[name] == 0)
            {
                AkSoundEngine.loadedBanks.Remove(name);
            }
        }
        AkSoundEngine.s_banksToUnload.Clear();
    }
}

public static class AkCallbackManager
{
    public delegate void EventCallback(object in_cookie, AkCallbackType in_type, AkCallbackInfo in_info);
    public delegate void BankCallback(uint in_bankID, IntPtr in_InMemoryBankPtr, AKRESULT in_eLoadResult, object in_Cookie);

    static readonly List<(uint playingId, Action call)> s_queue = new List<(uint, Action)>();

    internal static void Enqueue(uint playingId, Action call) { s_queue.Add((playingId, call)); }
    internal static void Cancel(uint playingId) { s_queue.RemoveAll(entry => entry.playingId == playingId); }

    /// <summary>Delivers the queued callbacks and returns how many.</summary>
    public static int PostCallbacks()
    {
        var calls = s_queue.ToList();
        s_queue.Clear();
        foreach (var entry in calls)
        {
            entry.call();
        }
        return calls.Count;
    }

    public static void Term() { s_queue.Clear(); }
}

public static class AkBasePathGetter
{
    public delegate void GetCustomPlatformNameDelegate(ref string platformName);

    // Wwise's hook for a project's own platform names: it may replace the default name
    public static GetCustomPlatformNameDelegate GetCustomPlatformName;

    public static string GetPlatformBasePath()
    {
        var platformName = Application.platform.ToString();
        GetCustomPlatformName?.Invoke(ref platformName);
        return Path.Combine(Application.streamingAssetsPath, "Audio", "GeneratedSoundBanks", platformName);
    }
}

public class AkInitSettings
{
    public AkOutputSettings settingsMainOutput = new AkOutputSettings();
}

public class AkInitializationSettings
{
    public AkInitSettings initSettings = new AkInitSettings();
}

public class AkCommonPlatformSettings
{
    public AkInitializationSettings AkInitializationSettings { get; } = new AkInitializationSettings();
}

public class AkWwiseInitializationSettings
{
    public static AkWwiseInitializationSettings Instance { get; } = new AkWwiseInitializationSettings();
    public static AkCommonPlatformSettings ActivePlatformSettings { get; } = new AkCommonPlatformSettings();

    /// <summary>
    /// Reports success every time after Init, where the integration's InitializeSoundEngine returns
    /// false when the engine fails to start.
    /// </summary>
    public bool InitializeSoundEngine()
    {
        AkSoundEngine.Init();
        return true;
    }
}

namespace AK.Wwise
{
    /// <summary>The name and id that Unity deserialises for a Wwise object reference.</summary>
    public abstract class BaseType
    {
        public string Name { get; set; }
        public uint Id { get; set; }
        public bool IsValid() { return Id != 0; }
    }

    public class CallbackFlags
    {
        public uint value;
    }

    public class Event : BaseType
    {
        public uint Post(GameObject gameObject)
        {
            return AkSoundEngine.PostEvent(Name, gameObject);
        }

        public uint Post(GameObject gameObject, CallbackFlags flags, AkCallbackManager.EventCallback callback, object cookie = null)
        {
            return AkSoundEngine.PostEvent(Name, gameObject, flags.value, callback, cookie);
        }
    }

    public class Bank : BaseType
    {
        public void LoadAsync(AkCallbackManager.BankCallback callback = null)
        {
            AkSoundEngine.LoadBankAsync(this, callback);
        }

        // marks the bank for unloading; AkBankManager.DoUnloadBanks unloads it
        public void Unload()
        {
            AkSoundEngine.s_banksToUnload.Add(Name);
        }
    }
}
