using System.Collections.Generic;
using Brivatia;
using Unity.Mathematics;
using UnityEngine;
using Xunit;

namespace Brivatia.Tests
{
    public class AudioObjectTests : PlayerTest
    {
        [Fact]
        public void RegisteredObjectsFollowTheirTransformUntilUnregistered()
        {
            var go = new GameObject("Emitter");
            go.transform.position = new Vector3(1, 2, 3);
            var events = new List<string>();
            System.Action<AudioObjectHandle> registered = h => events.Add("registered"), unregistered = h => events.Add("unregistered");
            AudioObjectManager.audioObjectRegistered += registered;
            AudioObjectManager.audioObjectUnregistered += unregistered;
            try
            {
                var handle = AudioObjectManager.Register(go);

                Assert.True(AudioObjectManager.IsRegistered(go));
                Assert.Equal(handle, AudioObjectManager.FindAudioObjectHandle(go));
                Assert.Same(go, AudioObjectManager.GetGameObject(handle));
                Assert.Equal("Emitter", Engine(go).name);
                Assert.Equal(new Vector3(1, 2, 3), Engine(go).position);

                AudioObjectManager.SetContinuousPositionUpdate(handle, true);
                go.transform.position = new Vector3(4, 5, 6);
                go.transform.rotation = Quaternion.Euler(0, 90, 0);
                Frames(2);
                Assert.Equal(new Vector3(4, 5, 6), Engine(go).position);
                Assert.Equal(go.transform.forward, Engine(go).forward);
                Assert.Equal(new Vector3(4, 5, 6), (Vector3)AudioObjectManager.instance.audioObjectPositionsArray[handle.id]);

                AudioObjectManager.SetPositionAndRotation(handle, new float3(7, 8, 9), Quaternion.Euler(0, -90, 0));
                Assert.Equal(new Vector3(7, 8, 9), Engine(go).position);
                Assert.Equal(Quaternion.Euler(0, -90, 0) * Vector3.forward, Engine(go).forward);

                AudioObjectManager.Unregister(ref handle);

                Assert.False(handle.isValid);
                Assert.False(AudioObjectManager.IsRegistered(go));
                Assert.Null(Engine(go));
                Assert.Equal(new[] { "registered", "unregistered" }, events);
            }
            finally
            {
                AudioObjectManager.audioObjectRegistered -= registered;
                AudioObjectManager.audioObjectUnregistered -= unregistered;
            }
        }

        [Fact]
        public void AManagerDisabledAndEnabledAgainStartsWithNoObjects()
        {
            var go = new GameObject("Emitter");
            var handle = AudioObjectManager.Register(go);
            AudioObjectManager.SetContinuousPositionUpdate(handle, true);
            AudioObjectManager.SetPositionMode(handle, AudioObjectManager.PositionMode.MultiSource);
            var manager = AudioObjectManager.instance;

            manager.enabled = false;
            manager.enabled = true;
            Frames(1);

            Assert.False(AudioObjectManager.IsRegistered(go));
            handle = AudioObjectManager.Register(go);
            Assert.Equal(1, AudioObjectManager.GetRefCount(handle));
            AudioObjectManager.SetPositionMode(handle, AudioObjectManager.PositionMode.MultiSource);
        }

        [Fact]
        public void TwoComponentsOnOneGameObjectShareOneCountedRegistration()
        {
            var go = Build("Emitter", Vector3.zero, g =>
            {
                g.AddComponent<SoundPlayer>().autoPlay = SoundPlayer.AutoPlay.None;
                g.AddComponent<SoundPlayer>().autoPlay = SoundPlayer.AutoPlay.None;
            });
            var handle = AudioObjectManager.FindAudioObjectHandle(go);
            Assert.Equal(2, AudioObjectManager.GetRefCount(handle));

            go.GetComponent<SoundPlayer>().enabled = false;
            Assert.Equal(1, AudioObjectManager.GetRefCount(handle));
            Assert.NotNull(Engine(go));

            go.SetActive(false);
            Assert.False(AudioObjectManager.IsInUse(handle));
            Assert.Null(Engine(go));
        }

        [Fact]
        public void AFullPoolRefusesNewObjectsUntilASlotIsFreed()
        {
            Player.Quit();
            BrivatiaAudioSettings.instance.objectPoolCount = 2;
            try
            {
                Player.Start();
                var first = AudioObjectManager.Register(new GameObject("First"));
                AudioObjectManager.Register(new GameObject("Second"));

                var third = new GameObject("Third");
                Assert.False(AudioObjectManager.Register(third).isValid);

                AudioObjectManager.Unregister(ref first);
                Assert.True(AudioObjectManager.Register(third).isValid);
                Assert.NotNull(Engine(third));
            }
            finally
            {
                BrivatiaAudioSettings.instance.objectPoolCount = 128;
            }
        }

        [Fact]
        public void MultiplePositionsGrowTheArrayAndKeepTheModesType()
        {
            var go = new GameObject("Emitter");
            var handle = AudioObjectManager.Register(go);
            AudioObjectManager.SetPositionMode(handle, AudioObjectManager.PositionMode.MultiSource, 1);

            AudioObjectManager.SetMultiplePositionModePositions(handle, new List<Vector3> { new Vector3(1, 0, 0), new Vector3(2, 0, 0), new Vector3(3, 0, 0) });
            Assert.Equal(new[] { new Vector3(1, 0, 0), new Vector3(2, 0, 0), new Vector3(3, 0, 0) }, Engine(go).multiplePositions);
            Assert.Equal(AkMultiPositionType.MultiPositionType_MultiSources, Engine(go).multiPositionType);

            AudioObjectManager.SetPositionMode(handle, AudioObjectManager.PositionMode.SingleSourceMultiDirection, 1);
            AudioObjectManager.SetMultiplePositionModeTransforms(handle, new List<RigidTransform>
            {
                new RigidTransform(Quaternion.identity, new float3(4, 0, 0)),
                new RigidTransform(Quaternion.identity, new float3(5, 0, 0)),
            });
            Assert.Equal(new[] { new Vector3(4, 0, 0), new Vector3(5, 0, 0) }, Engine(go).multiplePositions);
            Assert.Equal(AkMultiPositionType.MultiPositionType_MultiDirections, Engine(go).multiPositionType);
        }
    }
}
