/*
 * Base fixture shared by these tests, with helpers to build scene objects and assets and to read
 * engine state. The constructor hooks Unity's log callback and clears the engine event log before
 * starting the player. Dispose quits the player, unhooks the callback and fails the test if any
 * exception was logged. Tests pass start: false when they must subscribe to events raised during
 * start-up, then call Player.Start themselves. Parallel runs are disabled for the assembly because
 * the player, the engine and the managers are all used statically.
 */
using System;
using System.Collections.Generic;
using Brivatia;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brivatia.Tests
{
    /// <summary>
    /// Each test starts the player, as Unity does at start, and quits it at the end.
    /// </summary>
    public abstract class PlayerTest : IDisposable
    {
        /// <summary>
        /// Filled by OnLog: Log messages go to logs, Exception messages to exceptions, and every
        /// other type to errors.
        /// </summary>
        protected readonly List<string> errors = new List<string>();
        protected readonly List<string> logs = new List<string>();
        readonly List<string> exceptions = new List<string>();

        /// <summary>
        /// The log hook and the event log reset come before the start, so messages and events
        /// raised during start-up are captured.
        /// </summary>
        protected PlayerTest(bool start = true)
        {
            Application.logMessageReceived += OnLog;
            AkSoundEngine.eventLog.Clear();
            if (start)
            {
                Player.Start();
            }
        }

        public virtual void Dispose()
        {
            // Quit runs while still hooked, so messages logged during shutdown are checked too.
            Player.Quit();
            Application.logMessageReceived -= OnLog;
            Assert.Empty(exceptions); // an exception logged during a test fails it; the errors that the package logs stay allowed
        }

        void OnLog(string message, string stackTrace, LogType type)
        {
            (type == LogType.Log ? logs : type == LogType.Exception ? exceptions : errors).Add(message);
        }

        protected static GameObject Build(string name, Vector3 position, Action<GameObject> setup = null)
        {
            var go = new GameObject(name);
            // Kept inactive during setup, so components added in setup run their enable-time logic
            // only after their fields are set.
            go.SetActive(false);
            go.transform.position = position;
            setup?.Invoke(go);
            go.SetActive(true);
            return go;
        }

        // builds an object at the origin with one component, set up before the object is enabled
        protected static T Build<T>(string name, Action<T> setup) where T : Component
        {
            T component = null;
            // The lambda stores the component as it adds it, so the component is set once Build
            // has run the setup.
            Build(name, Vector3.zero, go => setup(component = go.AddComponent<T>()));
            return component;
        }

        protected static GameObject DefaultListener(Vector3 position)
        {
            return Build("Listener", position, go => go.AddComponent<PositionedAudioListener>().audioListenerAsset = ListenerAsset(AudioListenerFlags.Default));
        }

        /// <summary>
        /// Each frame advances 0.1 seconds by default, and the tests count time in these frames.
        /// </summary>
        protected static void Frames(int count, float deltaTime = 0.1f)
        {
            for (int i = 0; i < count; ++i)
            {
                Player.Frame(deltaTime);
            }
        }

        protected static uint Id(string name) => AkSoundEngine.GetIDFromString(name);

        protected static AK.Wwise.Event Event(string name) => new AK.Wwise.Event { Name = name, Id = Id(name) };

        protected static SoundBankAsset BankAsset(string name)
        {
            var asset = ScriptableObject.CreateInstance<SoundBankAsset>();
            asset.soundBanks = new[] { new AK.Wwise.Bank { Name = name, Id = Id(name) } };
            return asset;
        }

        protected static AudioListenerAsset ListenerAsset(AudioListenerFlags properties)
        {
            var asset = ScriptableObject.CreateInstance<AudioListenerAsset>();
            asset.properties = properties;
            return asset;
        }

        /// <summary>
        /// Null when the engine holds no object for go, as after its listener is disabled.
        /// </summary>
        protected static AkGameObjectState Engine(GameObject go) =>
            AkSoundEngine.gameObjects.TryGetValue(AkSoundEngine.GetAkGameObjectID(go), out var state) ? state : null;

        protected static ulong EngineId(Component component) => AkSoundEngine.GetAkGameObjectID(component.gameObject);
    }
}
