/*
 * Tests how the audio listener components register with the engine: which ones become default and
 * spatial listeners, how the listener manager overrides the listener for a single emitter, and how
 * the camera-driven listeners move. Each test gives its listeners a fresh AudioListenerAsset whose
 * flags decide their role, then reads back AkSoundEngine's default listeners, its spatial listener
 * and its per-object state. Position checks come after Frames(2), so the listeners' per-frame
 * updates have already pushed their transforms to the engine.
 */
using System.Linq;
using Brivatia;
using UnityEngine;
using Xunit;

namespace Brivatia.Tests
{
    public class ListenerTests : PlayerTest
    {
        /// <summary>
        /// Tagged MainCamera and given a Camera component, so Camera.main finds it.
        /// </summary>
        static GameObject MainCamera(Vector3 position, Quaternion rotation)
        {
            var camera = Build("Camera", position, go => { go.tag = "MainCamera"; go.AddComponent<Camera>(); });
            camera.transform.rotation = rotation;
            return camera;
        }

        /// <summary>
        /// The asset and optional setup are applied while the object is still inactive, so the
        /// listener's enable-time registration already sees them.
        /// </summary>
        static T Listener<T>(string name, AudioListenerAsset asset, System.Action<T> setup = null) where T : AudioListenerBase
        {
            return Build<T>(name, listener =>
            {
                listener.audioListenerAsset = asset;
                setup?.Invoke(listener);
            });
        }

        [Fact]
        public void ACameraListenerIsTheDefaultAndSpatialListenerAndFollowsTheMainCamera()
        {
            var camera = MainCamera(new Vector3(0, 2, -10), Quaternion.Euler(0, 45, 0));
            // Default and Spatial, so it becomes the engine's only default listener and also its
            // spatial audio listener.
            var listener = Listener<CameraAudioListener>("Listener", ListenerAsset(AudioListenerFlags.Default | AudioListenerFlags.Spatial));
            var emitter = new GameObject("Emitter");
            // Registered so the last check can ask the manager which listener this emitter would
            // use.
            AudioObjectManager.Register(emitter);

            Assert.Equal(new[] { EngineId(listener) }, AkSoundEngine.defaultListeners);
            Assert.Equal(EngineId(listener), AkSoundEngine.spatialAudioListener);
            // No room is assigned to the listener's engine object.
            Assert.Equal(AkRoom.INVALID_ROOM_ID, Engine(listener.gameObject).room);

            // The listener is built at the origin; two frames of updates copy the camera's
            // position and facing onto it.
            Frames(2);
            Assert.Equal(new Vector3(0, 2, -10), Engine(listener.gameObject).position);
            Assert.Equal(camera.transform.forward, Engine(listener.gameObject).forward);

            // Disabling removes it from the default listeners, clears the spatial listener and
            // drops its engine object, so the emitter has no listener left to find.
            listener.enabled = false;
            Assert.Empty(AkSoundEngine.defaultListeners);
            Assert.Equal(AkSoundEngine.AK_INVALID_GAME_OBJECT, AkSoundEngine.spatialAudioListener);
            Assert.Null(Engine(listener.gameObject));
            Assert.False(AudioListenerManager.FindListenerForEmitter(AudioObjectManager.FindAudioObjectHandle(emitter), out _));
        }

        [Fact]
        public void AnOverriddenEmitterHearsOnlyItsListenerUntilItIsUnregistered()
        {
            // Main is a default listener, while Radio has no flags and is heard only by emitters
            // assigned to it.
            var mainAsset = ListenerAsset(AudioListenerFlags.Default);
            var main = Listener<PositionedAudioListener>("Main", mainAsset);
            var radioAsset = ListenerAsset(AudioListenerFlags.None);
            var radio = Listener<PositionedAudioListener>("Radio", radioAsset);
            var emitter = new GameObject("Emitter");
            var handle = AudioObjectManager.Register(emitter);
            // A second emitter without an override, showing that the default still applies to
            // everything else.
            var other = AudioObjectManager.Register(new GameObject("Other"));

            // After the override, the engine has Radio as the emitter's only listener.
            AudioListenerManager.OverrideListenerForObject(radioAsset, handle);

            Assert.Equal(new[] { EngineId(radio) }, AkSoundEngine.GetListeners(emitter));
            Assert.True(AudioListenerManager.FindListener(radioAsset, out var found) && found == radio);
            Assert.True(AudioListenerManager.FindListenerForEmitter(handle, out found) && found == radio);
            Assert.True(AudioListenerManager.FindListenerForEmitter(other, out found) && found == main);

            // Overriding with the default asset replaces Radio rather than adding Main beside it.
            AudioListenerManager.OverrideListenerForObject(mainAsset, handle);
            Assert.Equal(new[] { EngineId(main) }, AkSoundEngine.GetListeners(emitter));

            // Unregistering drops the override, so the same GameObject registered again falls back
            // to Main.
            AudioObjectManager.Unregister(ref handle);
            handle = AudioObjectManager.Register(emitter);
            Assert.True(AudioListenerManager.FindListenerForEmitter(handle, out found) && found == main);
        }

        [Fact]
        public void OnlyTheFirstSpatialListenerIsTheEnginesAndListenersDoNotHearEachOther()
        {
            // both are default listeners: each would hear the other but for the manager
            var first = Listener<PositionedAudioListener>("First", ListenerAsset(AudioListenerFlags.Spatial | AudioListenerFlags.Default));
            var second = Listener<PositionedAudioListener>("Second", ListenerAsset(AudioListenerFlags.Spatial | AudioListenerFlags.Default));

            // The first spatial listener to enable keeps the role; enabling the second does not
            // take it over.
            Assert.Equal(EngineId(first), AkSoundEngine.spatialAudioListener);
            Assert.DoesNotContain(EngineId(second), AkSoundEngine.GetListeners(first.gameObject));
            Assert.DoesNotContain(EngineId(first), AkSoundEngine.GetListeners(second.gameObject));

            // Disabling the listener that does not hold the role leaves the engine's spatial
            // listener unchanged and logs no error.
            second.enabled = false;
            Assert.Equal(EngineId(first), AkSoundEngine.spatialAudioListener);
            Assert.Empty(errors);
            // Disabling the holder clears the role instead of passing it to the already disabled
            // second listener.
            first.enabled = false;
            Assert.Equal(AkSoundEngine.AK_INVALID_GAME_OBJECT, AkSoundEngine.spatialAudioListener);
        }

        [Fact]
        public void AViewRelativeListenerFollowsItsTargetWithTheOffsetAndTurnsWithTheCamera()
        {
            var camera = MainCamera(Vector3.zero, Quaternion.Euler(0, 90, 0));
            var target = new GameObject("Player");
            target.transform.position = new Vector3(5, 0, 0);
            // followTransform is set during setup, so it is already in place when the listener
            // enables.
            var listener = Listener<ViewRelativeAudioListener>("Listener", ListenerAsset(AudioListenerFlags.Default), l => l.followTransform = target.transform);

            Frames(2);

            // Target at (5, 0, 0) plus an upward offset of 1 gives (5, 1, 0); the camera's 90° yaw
            // turns the listener's facing but does not move an upward offset.
            Assert.Equal(new Vector3(5, 1, 0), listener.transform.position);
            Assert.Equal(new Vector3(5, 1, 0), Engine(listener.gameObject).position);
            Assert.Equal(camera.transform.forward, Engine(listener.gameObject).forward);
        }
    }
}
