// Does Unity's part for the Brivatia Audio package: starts the player, builds a small scene in code as a
// scene would hold it, steps frames, switches the output device and quits, printing after each step what
// the Wwise stand-in holds.
using System;
using System.Linq;
using Brivatia;
using UnityEngine;

const float deltaTime = 0.1f;
// Each sound to report in Print, paired with its player's name; Print removes an entry in the step
// where it first shows as released, so a released sound is reported that once and then no more.
var sounds = new System.Collections.Generic.List<(string player, ISoundInstance instance)>();

// the host's second output device
AkSoundEngine.devices.Add(new AkDeviceDescription { idDevice = 2, deviceName = "USB Headphones", deviceStateMask = AkAudioDeviceState.AkDeviceState_Active });

Player.Start();
Print("Player started");
var managers = new MonoBehaviour[] { AudioObjectManager.instance, AudioListenerManager.instance, AudioDataManager.instance, SoundManager.instance, AudioPropagationManager.instance };
Console.WriteLine($"Audio System up: {AudioSystem.isEnabled}; managers on {managers[0].gameObject.name}: {string.Join(", ", managers.Select(m => m.GetType().Name))}");

var devices = AudioSystem.deviceEnumerator;
Console.WriteLine("Devices: " + string.Join(", ", devices.enumeratedDevices.Select(d => $"{d.name} (id {d.deviceId}, default {d.isDefaultDevice}, spatial {d.supportsSpatialAudio})")));
// Index 1 is the headphones only while the enumerator keeps the engine's device order, with the
// default output first and the device added above second; if the switch succeeds, the engine's
// main output then carries device id 2.
devices.ChangeDevice(devices.enumeratedDevices[1]);
Console.WriteLine($"Output switched to {devices.currentDevice.name}: engine output device {AkSoundEngine.mainOutput.idDevice}");

// the scene
var camera = Build("Main Camera", new Vector3(0, 0, -10), go =>
{
    go.tag = "MainCamera";
    go.AddComponent<Camera>();
    go.AddComponent<CameraAudioListener>().audioListenerAsset = ListenerAsset(AudioListenerFlags.Default | AudioListenerFlags.Spatial);
});
// A single asset object is kept so that the radio's listener and the ambience player's override
// listener refer to the same asset.
var radioAsset = ListenerAsset(AudioListenerFlags.None);
var radio = Build("Radio", new Vector3(10, 0, 0), go => go.AddComponent<PositionedAudioListener>().audioListenerAsset = radioAsset);
var banks = Build("Sound Banks", Vector3.zero, go =>
{
    go.AddComponent<SoundBankLoader>().soundBankAsset = BankAsset("Main");
    go.AddComponent<SoundBankLoader>().soundBankAsset = BankAsset("Voice");
});
var wall = Build("Wall", new Vector3(0, 0, -5), go =>
{
    go.AddComponent<BoxCollider>().size = new Vector3(4, 4, 0.5f);
    var occluder = go.AddComponent<AudioOccluder>();
    occluder.obstruction = 0.8f;
    occluder.occlusion = 0.5f;
});
var footsteps = Build("Footsteps", Vector3.zero, go => go.AddComponent<SoundPlayer>().sound = SoundAssetUtils.CreateDynamicSoundAsset(Event("Play_Footstep")));
var ambience = Build("Ambience", new Vector3(10, 0, 5), go =>
{
    var player = go.AddComponent<SoundPlayer>();
    player.sound = SoundAssetUtils.CreateDynamicSoundAsset(Event("Play_Ambience_Loop"), Event("Stop_Ambience_Loop"));
    player.overrideListener = radioAsset;
});
// Each instance is read once, just after its object is activated; later reports follow these same
// instances whatever the players hold afterwards.
sounds.Add((footsteps.name, footsteps.GetComponent<SoundPlayer>().playingSound));
sounds.Add((ambience.name, ambience.GetComponent<SoundPlayer>().playingSound));
Print("Scene built");
// The event directory is keyed here by a description that carries only the hashed event id, and
// First throws if no bank lists that event; Bank prints ? for a bank id it cannot name.
Console.WriteLine($"Footsteps needs bank {Bank(footsteps.GetComponent<SoundPlayer>().sound.soundBankDependencies[0])}; "
    + $"Play_Greeting is in bank {Bank(SoundBankEventDirectory.eventIdsToBankIds[new SoundBankEventDirectory.WwiseObjectDesc { id = Id("Play_Greeting") }].First().id)}");

for (int frame = 1; frame <= 5; ++frame)
{
    // The stop is issued before the third frame is stepped, so what it causes can appear in that
    // frame's event list.
    if (frame == 3)
    {
        ambience.GetComponent<SoundPlayer>().Stop();
        Console.WriteLine("Ambience loop stopped");
    }
    Player.Frame(deltaTime);
    Print($"Frame {frame}");
}

// The wall's box spans x -2..2, y -2..2 and z -5.25..-4.75, and the new positions keep it between
// the two: the segment from (1,0,0) to (0,0,-12) reaches z = -5 at x = 1 - 5/12, about 0.58,
// inside the box.
camera.transform.position = new Vector3(0, 0, -12);
footsteps.transform.position = new Vector3(1, 0, 0);
Player.Frame(deltaTime);
Player.Frame(deltaTime);
Print("Camera and footsteps moved, two frames");

// The box now spans x 18..22, clear of every segment between the scene's objects, which all lie
// within x 0..10; the three frames show how the engine's obstruction values follow.
wall.transform.position = new Vector3(20, 0, -5);
for (int frame = 1; frame <= 3; ++frame)
{
    Player.Frame(deltaTime);
    Print($"Wall moved away, frame {frame}");
}

// Focus is lost and regained with no frame between; each report's suspended flag shows the effect
// of the call before it.
Player.Focus(false);
Print("Focus lost");
Player.Focus(true);
Print("Focus regained");

// Deactivating the object turns off both SoundBankLoader components at once.
banks.SetActive(false);
Player.Frame(deltaTime);
Print("Bank loaders disabled");

Player.Quit();
Print("Player quit");

// In Unity, components added to an inactive object wait for its activation to run Awake and
// OnEnable, so keeping the object inactive during setup lets them start with the position and
// fields already set.
GameObject Build(string name, Vector3 position, Action<GameObject> setup)
{
    var go = new GameObject(name);
    go.SetActive(false);
    go.transform.position = position;
    setup(go);
    go.SetActive(true);
    return go;
}

AudioListenerAsset ListenerAsset(AudioListenerFlags properties)
{
    var asset = ScriptableObject.CreateInstance<AudioListenerAsset>();
    asset.properties = properties;
    return asset;
}

SoundBankAsset BankAsset(string name)
{
    var asset = ScriptableObject.CreateInstance<SoundBankAsset>();
    asset.soundBanks = new[] { new AK.Wwise.Bank { Name = name, Id = Id(name) } };
    return asset;
}

// Ids come from the engine's name hash, so an event or bank made here matches any id the engine
// computes from the same name, whatever its case.
AK.Wwise.Event Event(string name) => new AK.Wwise.Event { Name = name, Id = Id(name) };

uint Id(string name) => AkSoundEngine.GetIDFromString(name);

string Bank(uint id) => SoundBankEventDirectory.FindBankNameFromBankId(id, out var name) ? name : "?";

// An id with no registered game object is printed as its number.
string Name(ulong id) => AkSoundEngine.gameObjects.TryGetValue(id, out var state) ? state.name : id.ToString();

void Print(string step)
{
    Console.WriteLine($"== {step}: engine initialised {AkSoundEngine.IsInitialized()}, suspended {AkSoundEngine.suspended}, "
        + $"outputs [{string.Join(", ", AkSoundEngine.outputs)}], banks [{string.Join(", ", AkSoundEngine.loadedBanks.Keys)}]");
    foreach (var entry in AkSoundEngine.gameObjects)
    {
        var state = entry.Value;
        // A null listener set means the object hears the default listeners, so those are printed
        // in its place.
        var heard = string.Join(", ", (state.listeners ?? AkSoundEngine.defaultListeners).Select(Name));
        var obstruction = string.Join(", ", state.obstructionAndOcclusion.Select(o => $"{Name(o.Key)} {o.Value.obstruction:F2}/{o.Value.occlusion:F2}"));
        Console.WriteLine($"   {state.name} at {state.position}"
            + (AkSoundEngine.defaultListeners.Contains(entry.Key) ? ", default listener" : "")
            + (AkSoundEngine.spatialAudioListener == entry.Key ? ", spatial listener" : "")
            + (heard.Length > 0 ? $", hears [{heard}]" : "")
            + (obstruction.Length > 0 ? $", obstruction/occlusion [{obstruction}]" : ""));
    }
    if (AkSoundEngine.eventLog.Count > 0)
    {
        Console.WriteLine($"   events: {string.Join(", ", AkSoundEngine.eventLog)}");
        // Cleared after printing, so each report lists only the events since the one before.
        AkSoundEngine.eventLog.Clear();
    }
    // Loops over a copy because released entries are removed from sounds inside the loop.
    foreach (var sound in sounds.ToList())
    {
        Console.WriteLine($"   {sound.player}'s sound: finished {sound.instance.isFinished}, released {sound.instance.isReleased}");
        if (sound.instance.isReleased)
        {
            sounds.Remove(sound);
        }
    }
}
