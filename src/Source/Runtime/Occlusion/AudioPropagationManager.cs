/*
 * Estimates, each frame, how much of each tested emitter's sound is blocked on its way to its
 * listener, and passes the result to the sound engine. Emitters are registered by id together with
 * the listener found for them. Update completes last frame's jobs, applies queued removals and
 * schedules a chain of four jobs: reset the ray commands, build one ray per tested emitter, cast
 * the rays, and move each emitter's obstruction and occlusion toward 1 on a hit or toward 0
 * otherwise. LateUpdate completes that chain. It then sends values for each emitter whose values
 * changed or whose hit collider had its occluder info updated, scaled by that collider's
 * registered factors. All native arrays are indexed by audio object id and sized from the
 * settings' object pool count.
 */
using System.Collections.Generic;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using float3 = Unity.Mathematics.float3;

namespace Brivatia
{
    public class AudioPropagationManager : MonoBehaviour
    {
        /// <summary>
        /// Per-emitter blocking amounts, each kept in 0..1 by the propagation job. The == operator
        /// compares both floats exactly, so any change, however small, is reported.
        /// </summary>
        [BurstCompile]
        public struct PropagationInfo
        {
            public float obstruction;
            public float occlusion;

            /// <summary>
            /// Equals and GetHashCode fall back to the ValueType defaults; only the operators
            /// compare field by field.
            /// </summary>
            public override bool Equals(object obj)
            {
                return base.Equals(obj);
            }

            public override int GetHashCode()
            {
                return base.GetHashCode();
            }

            public static bool operator ==(PropagationInfo a, PropagationInfo b)
            {
                return a.obstruction == b.obstruction && a.occlusion == b.occlusion;
            }

            public static bool operator !=(PropagationInfo a, PropagationInfo b)
            {
                return !(a == b);
            }
        }

        /// <summary>
        /// Overwrites every slot with a zero-length ray from the origin. Ids that are no longer
        /// tested then get no hit, and their values fade toward 0 in the propagation job.
        /// </summary>
        [BurstCompile]
        struct ResetRaycastCommandsJob : IJobParallelFor
        {
            [WriteOnly]
            public NativeArray<RaycastCommand> raycastCommands;

            public void Execute(int index)
            {
                raycastCommands[index] = new RaycastCommand(float3.zero, float3.zero, 0, Physics.DefaultRaycastLayers, 1);
            }
        }

        /// <summary>
        /// Writes one ray per tested emitter, pointing from the emitter toward its mapped listener,
        /// with a length equal to the distance between them and at most one hit.
        /// </summary>
        [BurstCompile]
        struct BuildRaycastCommandsJob : IJobParallelFor
        {
            [ReadOnly]
            public NativeArray<int> audioObjectsToSceneTest;
            [ReadOnly]
            public NativeArray<float3> audioObjectPositions;
            [ReadOnly]
            public NativeParallelHashMap<int, int> audioObjectsToListenersMap;
            [ReadOnly]
            public int layerMask;

            /// <summary>
            /// Writes go to slot emitterId, not to the loop index, so the parallel-for restriction
            /// is lifted. AddAudioObjectToSceneTesting guards with Contains, so each id is in the
            /// tested list once and no two iterations share a slot.
            /// </summary>
            [WriteOnly]
            [NativeDisableParallelForRestriction]
            public NativeArray<RaycastCommand> raycastCommands;

            public void Execute(int index)
            {
                int emitterId = audioObjectsToSceneTest[index];
                int listenerId = audioObjectsToListenersMap[emitterId];
                float3 emitterPos = audioObjectPositions[emitterId];
                float3 listenerPos = audioObjectPositions[listenerId];
                float3 toListener = listenerPos - emitterPos;
                float3 toListenerDirection = math.normalize(toListener);
                float toListenerDistance = math.length(toListener);

                raycastCommands[emitterId] = new RaycastCommand(emitterPos, toListenerDirection, toListenerDistance, layerMask, 1);
            }
        }

        /// <summary>
        /// Runs over every slot, including reset ones. A hit strictly between 0 and the ray length
        /// counts as blocked.
        /// </summary>
        [BurstCompile]
        struct CalculatePropagationFromRaycastResultsJob : IJobParallelFor
        {
            /// <summary>
            /// Fraction of the full range moved per frame. At 60 fps, deltaTime is about 0.0167, so
            /// this is about 0.033, and going from 0 to 1 takes about 30 frames.
            /// </summary>
            [ReadOnly]
            public float changeAmount;
            [ReadOnly]
            public NativeArray<RaycastCommand> raycastCommands;
            [ReadOnly]
            public NativeArray<RaycastHit> raycastHits;

            public NativeArray<PropagationInfo> propagationInfos;
            [WriteOnly]
            public NativeList<int>.ParallelWriter propagationInfosChangedWriter;

            public void Execute(int index)
            {
                RaycastCommand raycastCommand = raycastCommands[index];
                RaycastHit raycastHit = raycastHits[index];
                PropagationInfo propInfo = propagationInfos[index];
                PropagationInfo prevPropInfo = propInfo;
                // A reset slot has ray length 0, so no hit distance can pass both tests, and it
                // always takes the fading branch.
                if (raycastHit.distance > 0 && raycastHit.distance < raycastCommand.distance)
                {
                    // saturate clamps to 0..1; for example, 0.98 + 0.033 becomes 1 rather than
                    // 1.013.
                    propInfo.obstruction = math.saturate(propInfo.obstruction + changeAmount);
                    propInfo.occlusion = math.saturate(propInfo.occlusion + changeAmount);
                }
                else
                {
                    propInfo.obstruction = math.saturate(propInfo.obstruction - changeAmount);
                    propInfo.occlusion = math.saturate(propInfo.occlusion - changeAmount);
                }

                // Only changed entries are written back and queued. Once a value sits at 0 or 1
                // and the same branch repeats, saturate leaves it equal and nothing is queued.
                if (prevPropInfo != propInfo)
                {
                    propagationInfos[index] = propInfo;
                    // AddNoResize needs spare capacity. The list is cleared before scheduling, its
                    // capacity matches the array length, and each index is added at most once per
                    // run.
                    propagationInfosChangedWriter.AddNoResize(index);
                }
            }
        }

        /// <summary>
        /// Per-collider factors that LateUpdate multiplies into an emitter's computed values when
        /// that collider is the ray's hit.
        /// </summary>
        public struct AudioOccluderInfo
        {
            public float obstruction;
            public float occlusion;
        }

        /// <summary>
        /// Set in OnEnable and cleared in OnDisable; the static entry points return without effect
        /// while it is null.
        /// </summary>
        public static AudioPropagationManager instance { get; private set; }

        /// <summary>
        /// Starts testing an emitter only if a listener can be found for it, and the pairing stays
        /// fixed from this point. Re-adding an id cancels its queued removal.
        /// </summary>
        public static void AddAudioObjectToSceneTesting(AudioObjectHandle audioObjectHandle)
        {
            if (!instance)
            {
                return;
            }

            if (!audioObjectHandle.isValid)
            {
                return;
            }

            // The running chain reads the tested list and the listener map, so it must finish
            // before either is changed.
            instance.sceneTestJobHandle.Complete();
            instance.pendingAudioObjectsToRemove.Remove(audioObjectHandle.id);

            if (!instance.audioObjectsToSceneTest.Contains(audioObjectHandle.id))
            {
                AudioListenerBase closestListener;
                if (AudioListenerManager.FindListenerForEmitter(audioObjectHandle, out closestListener))
                {
                    instance.audioObjectsToSceneTest.Add(audioObjectHandle.id);
                    instance.audioObjectsToListenersMap.Add(audioObjectHandle.id, closestListener.audioObjectHandle.id);
                }
            }
        }

        /// <summary>
        /// Removal is deferred to the next Update, where it happens after the jobs are completed,
        /// so this call does not wait on them.
        /// </summary>
        public static void RemoveAudioObjectFromSceneTesting(AudioObjectHandle audioObjectHandle)
        {
            if (!instance)
            {
                return;
            }

            if (!audioObjectHandle.isValid)
            {
                return;
            }
            instance.pendingAudioObjectsToRemove.Add(audioObjectHandle.id);
        }

        public static void AddAudioOccluderForCollider(Collider collider, AudioOccluderInfo audioOccluderInfo)
        {
            if (!instance)
            {
                return;
            }
            if (!collider)
            {
                return;
            }

            // Dictionary.Add throws if this collider is already registered; existing entries are
            // changed through UpdateAudioOccluderForCollider.
            instance.colliderIdsToOccluderInfos.Add(collider.GetInstanceID(), audioOccluderInfo);
        }

        public static void UpdateAudioOccluderForCollider(Collider collider, AudioOccluderInfo audioOccluderInfo)
        {
            if (!instance)
            {
                return;
            }
            if (!collider)
            {
                return;
            }

            // Unregistered colliders are ignored. Registered ones are queued so that LateUpdate
            // resends values for every emitter whose last ray hit this collider.
            if (instance.colliderIdsToOccluderInfos.ContainsKey(collider.GetInstanceID()))
            {
                instance.colliderIdsToOccluderInfos[collider.GetInstanceID()] = audioOccluderInfo;
                instance.colliderOccludersUpdatedList.Add(collider.GetInstanceID());
            }
        }

        public static void RemoveAudioOccluderForCollider(Collider collider)
        {
            if (!instance)
            {
                return;
            }
            if (!collider)
            {
                return;
            }

            // After this removal, emitters keep whatever factors were last recorded for them in
            // lastOccluderInfos.
            instance.colliderIdsToOccluderInfos.Remove(collider.GetInstanceID());
        }

        /// <summary>
        /// Ids queued by RemoveAudioObjectFromSceneTesting and applied at the start of Update.
        /// </summary>
        private List<int> pendingAudioObjectsToRemove = new List<int>();
        private NativeList<int> audioObjectsToSceneTest;
        private NativeParallelHashMap<int, int> audioObjectsToListenersMap;
        /// <summary>
        /// This array and the two below are indexed by audio object id, so every tested id must be
        /// below the pool count used in OnEnable.
        /// </summary>
        private NativeArray<RaycastCommand> raycastCommands;
        private NativeArray<RaycastHit> raycastHits;
        private NativeArray<PropagationInfo> propagationInfos;
        /// <summary>
        /// Ids whose values changed in the last run; filled by the propagation job and extended in
        /// LateUpdate.
        /// </summary>
        private NativeList<int> propagationInfosChangedList;
        private JobHandle sceneTestJobHandle;

        private Dictionary<int, AudioOccluderInfo> colliderIdsToOccluderInfos;
        private List<int> colliderOccludersUpdatedList = new List<int>();
        /// <summary>
        /// Occluder factors last seen for each emitter. The default zeros make the sent values 0
        /// until the emitter's ray hits a registered collider.
        /// </summary>
        private AudioOccluderInfo[] lastOccluderInfos;

        private void OnEnable()
        {
            instance = this;
            AudioSystem.disableStarted += OnAudioSystemShuttingDown;

            // Every native container is sized to the pool count, which bounds the ids that can be
            // tested.
            int preallocationAmt = BrivatiaAudioSettings.instance.objectPoolCount;
            audioObjectsToSceneTest = new NativeList<int>(preallocationAmt, Allocator.Persistent);
            audioObjectsToListenersMap = new NativeParallelHashMap<int, int>(preallocationAmt, Allocator.Persistent);

            raycastCommands = new NativeArray<RaycastCommand>(preallocationAmt, Allocator.Persistent);
            raycastHits = new NativeArray<RaycastHit>(preallocationAmt, Allocator.Persistent);
            propagationInfos = new NativeArray<PropagationInfo>(preallocationAmt, Allocator.Persistent);
            propagationInfosChangedList = new NativeList<int>(preallocationAmt, Allocator.Persistent);

            colliderIdsToOccluderInfos = new Dictionary<int, AudioOccluderInfo>();
            lastOccluderInfos = new AudioOccluderInfo[preallocationAmt];
        }

        void OnAudioSystemShuttingDown()
        {
            // Jobs may still be reading these containers, so they are completed before disposal.
            // The IsCreated checks let this run again from OnDisable after the shutdown event has
            // already disposed them.
            sceneTestJobHandle.Complete();

            if (propagationInfosChangedList.IsCreated)
                propagationInfosChangedList.Dispose();

            if (propagationInfos.IsCreated)
                propagationInfos.Dispose();

            if (raycastHits.IsCreated)
                raycastHits.Dispose();

            if (raycastCommands.IsCreated)
                raycastCommands.Dispose();

            if (audioObjectsToListenersMap.IsCreated)
                audioObjectsToListenersMap.Dispose();

            if (audioObjectsToSceneTest.IsCreated)
                audioObjectsToSceneTest.Dispose();
        }

        private void OnDisable()
        {
            instance = null;
            OnAudioSystemShuttingDown();
            AudioSystem.disableStarted -= OnAudioSystemShuttingDown;
        }

        private JobHandle ScheduleSceneTestJobs(JobHandle dependency = default)
        {
            // Cleared here so that AddNoResize in the propagation job has the full capacity.
            propagationInfosChangedList.Clear();

            ResetRaycastCommandsJob resetRaycastCommandsJob = new ResetRaycastCommandsJob
            {
                raycastCommands = raycastCommands,
            };

            BuildRaycastCommandsJob buildRaycastCommandJob = new BuildRaycastCommandsJob
            {
                audioObjectsToSceneTest = audioObjectsToSceneTest.AsArray(),
                layerMask = BrivatiaAudioSettings.instance.propagationRaycastLayerMask,
                audioObjectPositions = AudioObjectManager.instance.audioObjectPositionsArray,
                audioObjectsToListenersMap = audioObjectsToListenersMap,
                raycastCommands = raycastCommands,
            };

            CalculatePropagationFromRaycastResultsJob calculatePropFromRaycastJob = new CalculatePropagationFromRaycastResultsJob
            {
                changeAmount = Time.deltaTime / 0.5f,  //0.5 second full change time (from 0 to 1 or 1 to 0),
                raycastCommands = raycastCommands,
                raycastHits = raycastHits,
                propagationInfos = propagationInfos,
                propagationInfosChangedWriter = propagationInfosChangedList.AsParallelWriter(),
            };

            // Each job depends on the one before: reset all slots, build rays over the tested list
            // only, cast one command per batch, then propagate over all slots.
            dependency = resetRaycastCommandsJob.Schedule(raycastCommands.Length, 8, dependency);
            dependency = buildRaycastCommandJob.Schedule(audioObjectsToSceneTest.Length, 8, dependency);
            dependency = RaycastCommand.ScheduleBatch(raycastCommands, raycastHits, 1, dependency);
            dependency = calculatePropFromRaycastJob.Schedule(raycastCommands.Length, 8, dependency);

            return dependency;
        }

        void RemovePendingObjectsFromSceneTesting()
        {
            foreach (int audioObjectId in pendingAudioObjectsToRemove)
            {
                // Linear search; RemoveAt keeps the remaining ids in order.
                for (int i = 0; i < instance.audioObjectsToSceneTest.Length; ++i)
                {
                    if (instance.audioObjectsToSceneTest[i] == audioObjectId)
                    {
                        instance.audioObjectsToSceneTest.RemoveAt(i);
                        break;
                    }
                }
                instance.audioObjectsToListenersMap.Remove(audioObjectId);
            }
            pendingAudioObjectsToRemove.Clear();
        }

        private void Update()
        {
            // Finishes last frame's chain before the tested list and map are changed and the
            // shared arrays are reused.
            sceneTestJobHandle.Complete();

            RemovePendingObjectsFromSceneTesting();

            sceneTestJobHandle = ScheduleSceneTestJobs();
            // Sends the queued jobs to worker threads now, so they run during the rest of the
            // frame instead of waiting for LateUpdate's Complete.
            JobHandle.ScheduleBatchedJobs();
        }

        void LateUpdate()
        {
            sceneTestJobHandle.Complete();

            /// Occluder info updated onto existing propagation infos
            foreach (int updatedColliderInstanceId in colliderOccludersUpdatedList)
            {
                // Scans every ray slot. A slot whose hit is the updated collider is queued even if
                // its values did not change this frame.
                for (int i = 0; i < raycastHits.Length; ++i)
                {
                    RaycastHit hit = raycastHits[i];
                    if (hit.collider && hit.collider.GetInstanceID() == updatedColliderInstanceId)
                    {
                        propagationInfosChangedList.Add(i);
                    }
                }
            }
            colliderOccludersUpdatedList.Clear();

            foreach (int audioObjectId in propagationInfosChangedList)
            {
                AudioObjectHandle audioObjectHandle = new AudioObjectHandle(audioObjectId);
                PropagationInfo propagationInfo = propagationInfos[audioObjectId];
                RaycastHit raycastHit = raycastHits[audioObjectId];
                GameObject audioObject = AudioObjectManager.GetGameObject(audioObjectHandle);
                AudioListenerBase closestListener;

                // Emitters with no listener now are skipped, even though the job used the listener
                // mapped when they were added.
                if (AudioListenerManager.FindListenerForEmitter(audioObjectHandle, out closestListener))
                {
                    AudioOccluderInfo lastOccluderInfo = lastOccluderInfos[audioObjectId];
                    float occluderObstruction = lastOccluderInfo.obstruction;
                    float occluderOcclusion = lastOccluderInfo.occlusion;
                    // If the current hit is not a registered collider, the last recorded factors
                    // for this emitter are reused.
                    if (raycastHit.collider != null && colliderIdsToOccluderInfos.TryGetValue(raycastHit.collider.GetInstanceID(), out AudioOccluderInfo occluderInfo))
                    {
                        lastOccluderInfos[audioObjectId] = occluderInfo;
                        occluderObstruction = occluderInfo.obstruction;
                        occluderOcclusion = occluderInfo.occlusion;
                    }
                    // Computed values are scaled by the occluder factors; for example, obstruction
                    // 0.6 with an occluder obstruction of 0.5 sends 0.3.
                    AkSoundEngine.SetObjectObstructionAndOcclusion(audioObject, closestListener.gameObject, propagationInfo.obstruction * occluderObstruction, propagationInfo.occlusion * occluderOcclusion);
                }
            }
        }
    }
}
