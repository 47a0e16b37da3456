/*
 * Tests how the propagation manager raycasts between emitters and listeners and feeds obstruction
 * and occlusion to the engine. Each test has a default listener at z = -10 and an emitter playing
 * a footstep at the origin. Wall puts a 4×4 box collider at z = -5, on the line between them,
 * optionally with an AudioOccluder of 0.8 obstruction and 0.5 occlusion. The expected numbers show
 * a hit fraction that rises or falls by 0.2 per 0.1-second frame and scales the values of the
 * occluder that was hit.
 */
using Brivatia;
using UnityEngine;
using Xunit;

namespace Brivatia.Tests
{
    public class OcclusionTests : PlayerTest
    {
        readonly GameObject listener;
        readonly GameObject emitter;

        public OcclusionTests()
        {
            listener = DefaultListener(new Vector3(0, 0, -10));
            emitter = Build("Emitter", Vector3.zero, go => go.AddComponent<SoundPlayer>().sound = SoundAssetUtils.CreateDynamicSoundAsset(Event("Play_Footstep")));
        }

        static GameObject Wall(int layer = 0, bool occluder = true)
        {
            return Build("Wall", new Vector3(0, 0, -5), go =>
            {
                go.layer = layer;
                go.AddComponent<BoxCollider>().size = new Vector3(4, 4, 0.5f);
                if (occluder)
                {
                    var audioOccluder = go.AddComponent<AudioOccluder>();
                    audioOccluder.obstruction = 0.8f;
                    audioOccluder.occlusion = 0.5f;
                }
            });
        }

        (float obstruction, float occlusion) Heard()
        {
            // Keyed by the listener's engine id; (-1, -1) marks that no value was ever set for
            // this emitter and listener pair.
            return Engine(emitter).obstructionAndOcclusion.TryGetValue(AkSoundEngine.GetAkGameObjectID(listener), out var values) ? values : (-1, -1);
        }

        static void AssertHeard((float obstruction, float occlusion) expected, (float obstruction, float occlusion) actual)
        {
            // Compared to 3 decimal places because the values are reached by float steps.
            Assert.Equal(expected.obstruction, actual.obstruction, 3);
            Assert.Equal(expected.occlusion, actual.occlusion, 3);
        }

        [Fact]
        public void ObstructionRisesBehindAnOccluderAndFallsOnceClear()
        {
            var wall = Wall();
            Frames(1);
            // One frame gives a fraction of 0.2: 0.16 obstruction and 0.1 occlusion.
            AssertHeard((0.2f * 0.8f, 0.2f * 0.5f), Heard());
            Frames(5);
            // Six frames in all bring the fraction to 1, giving the full 0.8 and 0.5.
            AssertHeard((0.8f, 0.5f), Heard());

            // Moved off the line, the wall stops being hit, and two frames lower the fraction from
            // 1 to 0.6: 0.48 and 0.3.
            wall.transform.position = new Vector3(20, 0, -5);
            Frames(2);
            AssertHeard((0.6f * 0.8f, 0.6f * 0.5f), Heard());
        }

        [Fact]
        public void UpdatingAnOccluderReachesTheEmittersBehindIt()
        {
            var wall = Wall();
            Frames(6);

            // The emitter is already fully behind the wall, so the new values apply in full after
            // one frame, with no ramp.
            AudioPropagationManager.UpdateAudioOccluderForCollider(wall.GetComponent<Collider>(), new AudioPropagationManager.AudioOccluderInfo { obstruction = 1, occlusion = 0.25f });
            Frames(1);

            AssertHeard((1, 0.25f), Heard());
        }

        [Fact]
        public void AColliderWithoutAnOccluderScalesByTheLastOccluderHit()
        {
            // With no AudioOccluder hit, the scaled values are 0 but are still set, unlike the
            // (-1, -1) of a pair that was never given values.
            Wall(occluder: false);
            Frames(2);
            AssertHeard((0, 0), Heard());
        }

        [Fact]
        public void CollidersOutsideTheLayerMaskAreNotHit()
        {
            var settings = BrivatiaAudioSettings.instance;
            var mask = settings.propagationRaycastLayerMask;
            // Leaves layer 5 out of the raycast mask; the finally block restores it so later tests
            // raycast with the usual mask.
            settings.propagationRaycastLayerMask = ~(1 << 5);
            try
            {
                Wall(layer: 5);
                Frames(3);
                // The wall is never hit, so no values are ever set for the pair.
                AssertHeard((-1, -1), Heard());
            }
            finally
            {
                settings.propagationRaycastLayerMask = mask;
            }
        }

        [Fact]
        public void AnEmitterRemovedFromTestingNoLongerHearsTheWall()
        {
            Wall();
            Frames(2);
            // Two frames leave the fraction at 0.4; once removed, the emitter is treated as clear,
            // so one frame lowers it to 0.2 and three more take it to 0.
            AudioPropagationManager.RemoveAudioObjectFromSceneTesting(AudioObjectManager.FindAudioObjectHandle(emitter));
            Frames(1);
            AssertHeard((0.2f * 0.8f, 0.2f * 0.5f), Heard());
            Frames(3);
            AssertHeard((0, 0), Heard());
        }

        [Fact]
        public void AnEmitterRemovedAndAddedAgainInOneFrameStaysTested()
        {
            Wall();
            var handle = AudioObjectManager.FindAudioObjectHandle(emitter);
            // Removing and re-adding in the same frame keeps the emitter in testing, so six frames
            // reach the full values.
            AudioPropagationManager.RemoveAudioObjectFromSceneTesting(handle);
            AudioPropagationManager.AddAudioObjectToSceneTesting(handle);
            Frames(6);
            AssertHeard((0.8f, 0.5f), Heard());
        }

        [Fact]
        public void AnEmitterWithoutAListenerIsNotTested()
        {
            // With the only listener inactive, a new emitter gets no obstruction or occlusion
            // entries at all.
            listener.SetActive(false);
            var alone = Build("Alone", Vector3.zero, go => go.AddComponent<SoundPlayer>().sound = SoundAssetUtils.CreateDynamicSoundAsset(Event("Play_Footstep")));
            Wall();
            Frames(2);
            Assert.Empty(Engine(alone).obstructionAndOcclusion);
        }
    }
}
