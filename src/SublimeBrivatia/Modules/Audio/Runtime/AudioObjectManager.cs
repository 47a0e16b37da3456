/*
 * Keeps a fixed-size pool of Wwise audio objects, one slot per registered GameObject, with
 * reference counts so several callers can share one sound-engine registration. Register finds or
 * fills a slot and returns a handle whose id is the slot index. Most other static methods take
 * that handle, check that the manager exists and the handle is valid, and then index the pool with
 * its id. Positions go straight to the sound engine and are also written into the back buffer of a
 * double buffer, which Update copies over once per frame and exposes through
 * audioObjectPositionsArray. Objects in a multi-position mode own an AkPositionArray, which
 * SetPositionMode must create before their positions are set.
 */
using AK.Wwise;
using UnityEngine;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Mathematics;
using Unity.Burst;
using Unity.Jobs;

namespace Brivatia
{
	/// <summary>
	/// ExecuteAlways makes Unity run OnEnable, OnDisable and Update in edit mode too, so the pool
	/// and static instance also exist outside play mode.
	/// </summary>
	[ExecuteAlways]
	public class AudioObjectManager : MonoBehaviour
	{
		/// <summary>
		/// Set in OnEnable and cleared in OnDisable. While it is null, every static method that
		/// reads the pool returns a neutral value or does nothing.
		/// </summary>
		public static AudioObjectManager instance { get; private set; }

		/// <summary>
		/// Raised on each successful Register, including calls that only add a reference to a slot
		/// already held by the same GameObject.
		/// </summary>
		public static event System.Action<AudioObjectHandle> audioObjectRegistered;
		/// <summary>
		/// Raised on every Unregister of a valid handle, even when references remain afterwards.
		/// </summary>
		public static event System.Action<AudioObjectHandle> audioObjectUnregistered;

		/// <summary>
		/// Keyed by GameObject instance id, not by pool id. FindGameObjectFromId reaches it through
		/// the slot's gameObjectId.
		/// </summary>
		private Dictionary<int, GameObject> idsToGameObjects = new Dictionary<int, GameObject>();
		/// <summary>
		/// Reverse lookup used by FindAudioObjectHandle and IsRegistered. The value is the pool
		/// index, which is also the handle id.
		/// </summary>
		private Dictionary<int, int> gameObjectInstanceIdsToAudioObjectIds = new Dictionary<int, int>();

		/// <summary>
		/// Pool ids whose transform Update pushes to the sound engine each frame, but only while
		/// the slot is in SingleSource mode.
		/// </summary>
		private List<int> continuousUpdateObjects = new List<int>();

		/// <summary>
		/// Keyed by pool id. An entry exists only for slots that SetPositionMode put into a multi
		/// mode, and it is disposed whenever it is removed.
		/// </summary>
		private Dictionary<int, AkPositionArray> idsToMultiPositionArrays = new Dictionary<int, AkPositionArray>();

		/// <summary>
		/// One pool slot. OnEnable sets id to the slot index, and gameObjectId is zero after
		/// allocation and after Reset.
		/// </summary>
		internal struct AudioObjectInfo
		{
			public int id;
			public int refCount;
			public int gameObjectId;
			public PositionMode positionMode;

			/// <summary>
			/// Leaves id and refCount untouched. Unregister calls it only after the count has
			/// reached zero.
			/// </summary>
			public void Reset()
			{
				gameObjectId = 0;
				positionMode = PositionMode.SingleSource;
			}

			public void IncrementRef()
			{
				refCount++;
			}

			public void DecrementRef()
			{
				refCount--;
			}

			/// <summary>
			/// A slot counts as free when its count is zero or below. Register reuses the first
			/// such slot.
			/// </summary>
			public bool isInUse => refCount > 0;
		}

		/// <summary>
		/// Allocated in OnEnable with length objectPoolCount. A handle id indexes it directly, and
		/// the only check beforehand is the handle's isValid.
		/// </summary>
		private NativeArray<AudioObjectInfo> audioObjectPool;
		private NativeArrayDoubleBuffer<float3> audioObjectPositionsDoubleBuffer;

		/// <summary>
		/// Holds the positions as copied by the last Update. Writes made since then sit in the back
		/// buffer until the next Update.
		/// </summary>
		public NativeArray<float3> audioObjectPositionsArray
		{
			get { return audioObjectPositionsDoubleBuffer.activeBuffer; }
		}

		public enum PositionMode
		{
			SingleSource,
			MultiSource,
			SingleSourceMultiDirection
		}

		/// <summary>
		/// Scans the whole pool once, remembering the first free slot while looking for a slot that
		/// already holds this GameObject's instance id. Example: slot 0 holds object A at refCount
		/// 1 and slot 1 is free. Registering A again returns handle 0 with refCount 2, while
		/// registering B takes slot 1. If the pool is full or the engine refuses the object, the
		/// result is Invalid.
		/// </summary>
		public static AudioObjectHandle Register(GameObject gameObject)
		{
			if (!instance)
			{
				return AudioObjectHandle.Invalid;
			}

			int foundEmptyIndex = -1;
			int gameObjectInstanceId = gameObject.GetInstanceID();

			for (int i = 0; i < instance.audioObjectPool.Length; i++)
			{
				AudioObjectInfo entry = instance.audioObjectPool[i];

				if (foundEmptyIndex == -1 && !entry.isInUse)
				{
					foundEmptyIndex = i;
				}

				// A match wins even when a free slot was seen earlier, so a GameObject already in
				// the pool is not given a second slot.
				if (entry.gameObjectId == gameObjectInstanceId)
				{
					entry.IncrementRef();
					instance.audioObjectPool[i] = entry;
					AudioObjectHandle audioObject = new AudioObjectHandle(entry.id);
					audioObjectRegistered?.Invoke(audioObject);
					return audioObject;
				}
			}

			// The engine is asked to register the object only when a slot is free, so a full pool
			// makes no engine call.
			if (foundEmptyIndex != -1 && AkSoundEngine.RegisterGameObjInternal_WithName(gameObject, gameObject.name) == AKRESULT.AK_Success)
			{
				instance.idsToGameObjects.Add(gameObjectInstanceId, gameObject);
				instance.gameObjectInstanceIdsToAudioObjectIds.Add(gameObjectInstanceId, foundEmptyIndex);

				// Gives the engine a starting position before any explicit position call.
				AkSoundEngine.SetObjectPosition(
					gameObject, 
					gameObject.transform.position, 
					gameObject.transform.forward, 
					gameObject.transform.up
				);

				// Seeds the back buffer so the slot's position shows up in
				// audioObjectPositionsArray after the next Update.
				NativeArray<float3> backBufferPositions = instance.audioObjectPositionsDoubleBuffer.backBuffer;
				backBufferPositions[foundEmptyIndex] = gameObject.transform.position;

				AudioObjectInfo entry = instance.audioObjectPool[foundEmptyIndex];
				entry.IncrementRef();
				entry.gameObjectId = gameObjectInstanceId;
				instance.audioObjectPool[foundEmptyIndex] = entry;

				AudioObjectHandle audioObject = new AudioObjectHandle(entry.id);
				audioObjectRegistered?.Invoke(audioObject);
				return audioObject;
			}
			return AudioObjectHandle.Invalid;
		}

		/// <summary>
		/// Drops one reference. The handle is invalidated only when there is no manager, or when
		/// the last reference goes and the engine unregistration succeeds. Example: refCount 2
		/// becomes 1 and the caller's handle still points at the slot.
		/// </summary>
		public static void Unregister(ref AudioObjectHandle audioObjectHandle)
		{
			if (!instance)
			{
				audioObjectHandle.Invalidate();
				return;
			}

			if (audioObjectHandle.isValid)
			{
				AudioObjectInfo entry = instance.audioObjectPool[audioObjectHandle.id];
				entry.DecrementRef();
				instance.audioObjectPool[audioObjectHandle.id] = entry;

				audioObjectUnregistered?.Invoke(audioObjectHandle);

				// Only the release of the last reference tears down the mappings and the engine
				// registration.
				if (!entry.isInUse && instance.idsToGameObjects.TryGetValue(entry.gameObjectId, out GameObject gameObj))
				{
					var result = AkSoundEngine.UnregisterGameObjInternal_WithId((ulong)entry.gameObjectId);
					// On failure the mappings stay in place and only an error is logged.
					if (result == AKRESULT.AK_Success)
					{
						instance.idsToGameObjects.Remove(entry.gameObjectId);
						instance.gameObjectInstanceIdsToAudioObjectIds.Remove(entry.gameObjectId);

						if (instance.idsToMultiPositionArrays.TryGetValue(entry.id, out AkPositionArray positionArray))
						{
							positionArray.Dispose();
							instance.idsToMultiPositionArrays.Remove(entry.id);
						}

						// Reset clears gameObjectId, so the slot no longer matches in Register's
						// scan.
						entry.Reset();
						instance.audioObjectPool[audioObjectHandle.id] = entry;

						instance.continuousUpdateObjects.Remove(audioObjectHandle.id);

						audioObjectHandle.Invalidate();
					}
					else
					{
						UnityWwiseDebug.LogError("Failed to unregister audio object " + (gameObj ? gameObj.name : "[null]" + entry.gameObjectId) + " with error " + result.ToString());
					}
				}
			}
		}

		/// <summary>
		/// Returns -1 when there is no manager or the handle is invalid, which callers can tell
		/// apart from a count of zero.
		/// </summary>
		public static int GetRefCount(AudioObjectHandle audioObjectHandle)
		{
			if (!instance)
			{
				return -1;
			}

			if (!audioObjectHandle.isValid)
			{
				return -1;
			}
			return instance.audioObjectPool[audioObjectHandle.id].refCount;
		}

		public static bool IsInUse(AudioObjectHandle audioObjectHandle)
		{
			if (!instance)
			{
				return false;
			}

			if (!audioObjectHandle.isValid)
			{
				return false;
			}
			return instance.audioObjectPool[audioObjectHandle.id].isInUse;
		}

		public static bool IsRegistered(GameObject gameObject)
		{
			if (!instance)
			{
				return false;
			}

			if (gameObject == null)
			{
				return false;
			}

			return instance.FindAudioObjectFromGameObject(gameObject).isValid;
		}

		/// <summary>
		/// Looks the object up in a dictionary rather than scanning the pool.
		/// </summary>
		public static AudioObjectHandle FindAudioObjectHandle(GameObject gameObject)
		{
			if (!instance)
			{
				return AudioObjectHandle.Invalid;
			}

			if (gameObject == null)
			{
				return AudioObjectHandle.Invalid;
			}

			return instance.FindAudioObjectFromGameObject(gameObject);
		}

		public static GameObject GetGameObject(AudioObjectHandle audioObjectHandle)
		{
			if (!instance)
			{
				return null;
			}

			// quick sanity check??
			if (!audioObjectHandle.isValid)
			{
				return null;
			}

			// Returns null if the pool is not allocated or OnDisable has already disposed it.
			if (!instance.audioObjectPool.IsCreated)
			{
				return null;
			}

			return instance.FindGameObjectFromId(audioObjectHandle.id);
		}

		/// <summary>
		/// Visits each slot with refCount above zero in index order and builds a handle from the
		/// slot index.
		/// </summary>
		public static void ForEachRegisteredAudioObject(System.Action<AudioObjectHandle> audioObjectAction)
		{
			if (!instance)
			{
				return;
			}

			for (int i = 0; i < instance.audioObjectPool.Length; ++i)
			{
				if (instance.audioObjectPool[i].isInUse)
				{
					audioObjectAction(new AudioObjectHandle(i));
				}
			}
		}

		/// <summary>
		/// Adds or removes the pool id. The id is kept at most once, and repeating a call with the
		/// same flag changes nothing.
		/// </summary>
		public static void SetContinuousPositionUpdate(AudioObjectHandle audioObjectHandle, bool shouldUpdateContinuously)
		{
			if (!instance)
			{
				return;
			}

			// quick sanity check??
			if (!audioObjectHandle.isValid)
			{
				return;
			}

			if (shouldUpdateContinuously && !instance.continuousUpdateObjects.Contains(audioObjectHandle.id))
			{
				instance.continuousUpdateObjects.Add(audioObjectHandle.id);
			}
			else if (!shouldUpdateContinuously && instance.continuousUpdateObjects.Contains(audioObjectHandle.id))
			{
				instance.continuousUpdateObjects.Remove(audioObjectHandle.id);
			}
		}

		/// <summary>
		/// Rotates the unit forward and up axes by the rotation, then passes position and vectors
		/// to SetPositionAndDirection as the other overload does.
		/// </summary>
		public static void SetPositionAndRotation(AudioObjectHandle audioObjectHandle, float3 position, quaternion rotation)
		{
			if (!instance)
			{
				return;
			}

			// quick sanity check??
			if (!audioObjectHandle.isValid)
			{
				return;
			}

			GameObject gameObj = instance.FindGameObjectFromId(audioObjectHandle.id);
			instance.SetPositionAndDirection(gameObj, 
				audioObjectHandle, 
				position, 
				math.mul(rotation, math.forward()), 
				math.mul(rotation, math.up())
			);
		}

		public static void SetPositionAndRotation(AudioObjectHandle audioObjectHandle, float3 position, float3 forward, float3 up)
		{
			if (!instance)
			{
				return;
			}

			// quick sanity check??
			if (!audioObjectHandle.isValid)
			{
				return;
			}

			GameObject gameObj = instance.FindGameObjectFromId(audioObjectHandle.id);
			instance.SetPositionAndDirection(gameObj, audioObjectHandle, position, forward, up);
		}

		public static PositionMode GetPositionMode(AudioObjectHandle audioObjectHandle)
		{
			if (!instance)
			{
				return PositionMode.SingleSource;
			}

			// quick sanity check??
			if (!audioObjectHandle.isValid)
			{
				return PositionMode.SingleSource;
			}

			return instance.audioObjectPool[audioObjectHandle.id].positionMode;
		}

		/// <summary>
		/// Acts only when the mode changes. Leaving a multi mode disposes its array, and entering
		/// one allocates a new array of maxPositionCount entries. Example: switching from
		/// MultiSource to SingleSourceMultiDirection with maxPositionCount 4 disposes the old array
		/// and creates one that holds 4.
		/// </summary>
		public static void SetPositionMode(AudioObjectHandle audioObjectHandle, PositionMode positionMode, int maxPositionCount = 1)
		{
			if (!instance)
			{
				return;
			}

			// quick sanity check??
			if (!audioObjectHandle.isValid)
			{
				return;
			}

			var audioObjectInfo = instance.audioObjectPool[audioObjectHandle.id];
			if (audioObjectInfo.positionMode != positionMode)
			{
				PositionMode prevPositionMode = audioObjectInfo.positionMode;
				if ((prevPositionMode == PositionMode.MultiSource || prevPositionMode == PositionMode.SingleSourceMultiDirection) 
					&& instance.idsToMultiPositionArrays.TryGetValue(audioObjectInfo.id, out var positionArray))
				{
					positionArray.Dispose();
					instance.idsToMultiPositionArrays.Remove(audioObjectInfo.id);
				}

				if (positionMode == PositionMode.MultiSource || positionMode == PositionMode.SingleSourceMultiDirection)
				{
					AkPositionArray newPositionArray = new AkPositionArray((uint)maxPositionCount);
					instance.idsToMultiPositionArrays.Add(audioObjectInfo.id, newPositionArray);
				}

				audioObjectInfo.positionMode = positionMode;
				instance.audioObjectPool[audioObjectHandle.id] = audioObjectInfo;
			}
		}

		/// <summary>
		/// Needs a multi mode set through SetPositionMode. The array is cleared and refilled on
		/// every call, and its count is cast to ushort for the engine. Example: an array made for 2
		/// positions that is given five transforms is replaced by one of size 5 before filling.
		/// </summary>
		public static void SetMultiplePositionModeTransforms(AudioObjectHandle audioObjectHandle, IList<RigidTransform> transforms)
		{
			if (!instance)
			{
				return;
			}

			// quick sanity check??
			if (!audioObjectHandle.isValid)
			{
				return;
			}

			var audioObjectInfo = instance.audioObjectPool[audioObjectHandle.id];

			UnityWwiseDebug.Assert(audioObjectInfo.positionMode != PositionMode.SingleSource, "Trying to set multiple positions for a single source audio object");
			if (audioObjectInfo.positionMode == PositionMode.SingleSource)
			{
				return;
			}

			if (instance.idsToMultiPositionArrays.TryGetValue(audioObjectInfo.id, out var positionArray))
			{
				if (positionArray.MaxCount < transforms.Count)
				{
					positionArray.Dispose();
					positionArray = new AkPositionArray((uint)transforms.Count);
					instance.idsToMultiPositionArrays[audioObjectInfo.id] = positionArray;
				}

				positionArray.Reset();

				for (int i = 0; i < transforms.Count; ++i)
				{
					var transform = transforms[i];
					// Each transform's rotation supplies its forward and up vectors.
					positionArray.Add(transform.pos, math.rotate(transform.rot, math.forward()), math.rotate(transform.rot, math.up()));
				}

				var akMultiPositionType = ConvertPositionModeToAkMultiPositionType(audioObjectInfo.positionMode);
				var gameObject = GetGameObject(audioObjectHandle);
				UnityWwiseDebug.Assert(AkSoundEngine.SetMultiplePositions(gameObject, positionArray, (ushort)positionArray.Count, akMultiPositionType) == AKRESULT.AK_Success, "Failed to set multiple positions for audio object", gameObject);
			}
			else
			{
				GameObject gameObj = GetGameObject(audioObjectHandle);
				UnityWwiseDebug.LogError("Failed to find multi position array for audio object " + gameObj.name + " when its position mode is " + audioObjectInfo.positionMode.ToString(), gameObj);
			}
		}

		/// <summary>
		/// Only IList&lt;Vector3&gt; and IList&lt;float3&gt; are filled, and each point gets the
		/// fixed world forward and up because plain positions carry no orientation. For any other T
		/// the array stays empty after Reset, so the engine is given a count of zero.
		/// </summary>
		public static void SetMultiplePositionModePositions<T>(AudioObjectHandle audioObjectHandle, IList<T> positions)  where T : struct
		{
			if (!instance)
			{
				return;
			}

			// quick sanity check??
			if (!audioObjectHandle.isValid)
			{
				return;
			}

			var audioObjectInfo = instance.audioObjectPool[audioObjectHandle.id];

			UnityWwiseDebug.Assert(audioObjectInfo.positionMode != PositionMode.SingleSource, "Trying to set multiple positions for a single source audio object");
			if (audioObjectInfo.positionMode == PositionMode.SingleSource)
			{
				return;
			}

			if (instance.idsToMultiPositionArrays.TryGetValue(audioObjectInfo.id, out var positionArray))
			{
				if (positionArray.MaxCount < positions.Count)
				{
					positionArray.Dispose();
					positionArray = new AkPositionArray((uint)positions.Count);
					instance.idsToMultiPositionArrays[audioObjectInfo.id] = positionArray;
				}

				positionArray.Reset();

				if (positions is IList<UnityEngine.Vector3> vectorList)
				{
					for (int i = 0; i < positions.Count; ++i)
					{
						var position = vectorList[i];
						positionArray.Add(position, UnityEngine.Vector3.forward, UnityEngine.Vector3.up);
					}
				}
				else if (positions is IList<float3> float3List)
				{
					for (int i = 0; i < positions.Count; ++i)
					{
						Vector3 position = float3List[i];
						positionArray.Add(position, UnityEngine.Vector3.forward, UnityEngine.Vector3.up);
					}
				}

				var akMultiPositionType = ConvertPositionModeToAkMultiPositionType(audioObjectInfo.positionMode);
				var gameObject = GetGameObject(audioObjectHandle);
				UnityWwiseDebug.Assert(
					AkSoundEngine.SetMultiplePositions(gameObject, positionArray, (ushort)positionArray.Count, akMultiPositionType) == AKRESULT.AK_Success, 
					"Failed to set multiple positions for audio object", gameObject
				);
			}
			else
			{
				GameObject gameObj = GetGameObject(audioObjectHandle);
				UnityWwiseDebug.LogError("Failed to find multi position array for audio object " + gameObj.name + " when its position mode is " + audioObjectInfo.positionMode.ToString(), gameObj);
			}
		}

		/// <summary>
		/// Maps each mode to the matching Wwise multi-position type. Any value outside the three
		/// cases falls back to single source.
		/// </summary>
		public static AkMultiPositionType ConvertPositionModeToAkMultiPositionType(PositionMode positionMode)
		{
			switch (positionMode)
			{
				case PositionMode.SingleSource:
					return AkMultiPositionType.MultiPositionType_SingleSource;
				case PositionMode.MultiSource:
					return AkMultiPositionType.MultiPositionType_MultiSources;
				case PositionMode.SingleSourceMultiDirection:
					return AkMultiPositionType.MultiPositionType_MultiDirections;
			}
			return AkMultiPositionType.MultiPositionType_SingleSource;
		}

		/// <summary>
		/// Returns null when the slot's gameObjectId has no entry in idsToGameObjects.
		/// </summary>
		private GameObject FindGameObjectFromId(int id)
		{
			int gameObjId = instance.audioObjectPool[id].gameObjectId;
			if (instance.idsToGameObjects.TryGetValue(gameObjId, out GameObject gameObject))
			{
				return gameObject;
			}
			else
			{
				return null;
			}
		}

		private AudioObjectHandle FindAudioObjectFromGameObject(GameObject gameObject)
		{
			int gameObjectId = gameObject.GetInstanceID();
			if (gameObjectInstanceIdsToAudioObjectIds.TryGetValue(gameObjectId, out int audioObjectId))
			{
				return new AudioObjectHandle(audioObjectId);
			}
			else
			{
				return AudioObjectHandle.Invalid;
			}
		}

		private void OnEnable()
		{
			instance = this;

			UnityWwiseDebug.Log("AudioObjectManager OnEnable");
			UnityWwiseDebug.Log("AudioObjectManager creating pool from settings of size " + BrivatiaAudioSettings.instance.objectPoolCount);

			// Removing the handler before adding it keeps a single subscription when OnEnable runs
			// more than once.
			AudioSystem.disableStarted -= OnShuttingDownAudioSystem;
			AudioSystem.disableStarted += OnShuttingDownAudioSystem;

			// ClearMemory leaves every slot with refCount 0, gameObjectId 0 and positionMode
			// SingleSource, the first enum value. The loop below then stores each slot's index as
			// its id.
			audioObjectPool = new NativeArray<AudioObjectInfo>(BrivatiaAudioSettings.instance.objectPoolCount, Allocator.Persistent, NativeArrayOptions.ClearMemory);

			for (int i = 0; i < audioObjectPool.Length; ++i)
			{
				AudioObjectInfo entry = audioObjectPool[i];
				entry.id = i;
				audioObjectPool[i] = entry;
			}

			// One position per pool slot, so a handle id indexes this buffer too.
			audioObjectPositionsDoubleBuffer = new NativeArrayDoubleBuffer<float3>(audioObjectPool.Length, Allocator.Persistent, NativeArrayOptions.ClearMemory);
		}

		private void OnShuttingDownAudioSystem()
		{
			UnityWwiseDebug.Log("Shutting down AudioObjectManager");
			AudioSystem.disableStarted -= OnShuttingDownAudioSystem;
		}

		/// <summary>
		/// Disposes every native allocation and empties all lookups. The next OnEnable builds a
		/// fresh pool, so earlier registrations are not carried over.
		/// </summary>
		private void OnDisable()
		{
			foreach (var entry in idsToMultiPositionArrays)
			{
				entry.Value.Dispose();
			}
			idsToMultiPositionArrays.Clear();
			idsToGameObjects.Clear();
			gameObjectInstanceIdsToAudioObjectIds.Clear();
			continuousUpdateObjects.Clear();
			audioObjectPositionsDoubleBuffer?.Dispose();
			audioObjectPool.Dispose();

			instance = null;
		}

		/// <summary>
		/// Writes the back buffer before calling the engine, so the stored position changes even
		/// when the engine call fails and only logs an error.
		/// </summary>
		private void SetPositionAndDirection(GameObject gameObj, AudioObjectHandle audioObjectHandle, float3 position, float3 forward, float3 up)
		{
			NativeArray<float3> backBufferPositions = audioObjectPositionsDoubleBuffer.backBuffer;
			backBufferPositions[audioObjectHandle.id] = position;

			var result = AkSoundEngine.SetObjectPosition(gameObj, position, forward, up);
			if (result != AKRESULT.AK_Success)
			{
				UnityWwiseDebug.LogError("Failed to set audio object position: " + result.ToString(), gameObj);
			}
		}

		/// <summary>
		/// Copies one float3 per index. The ReadOnly and WriteOnly attributes let the job system
		/// check that each array is used in one direction only.
		/// </summary>
		[BurstCompile]
		private struct CopyPositionsJob : IJobParallelFor
		{
			[ReadOnly] public NativeArray<float3> srcPositions;
			[WriteOnly] public NativeArray<float3> dstPositions;

			public void Execute(int index)
			{
				dstPositions[index] = srcPositions[index];
			}
		}

		/// <summary>
		/// Copies the back buffer into the active buffer before SwapBuffers, so both buffers hold
		/// the same positions when they are swapped. Example: with 100 slots and 32 per batch, the
		/// copy runs as batches of 32, 32, 32 and 4. Complete waits at once, so the copy finishes
		/// within this call.
		/// </summary>
		private void Update()
		{
			var copyPositionsJob = new CopyPositionsJob() 
			{
				srcPositions = audioObjectPositionsDoubleBuffer.backBuffer,
				dstPositions = audioObjectPositionsDoubleBuffer.activeBuffer
			};

			int rowsPerIteration = 32;
			var copyPositionsJobHandle = copyPositionsJob.Schedule(audioObjectPositionsDoubleBuffer.activeBuffer.Length, rowsPerIteration);
			copyPositionsJobHandle.Complete();

			audioObjectPositionsDoubleBuffer.SwapBuffers();

			// Only SingleSource objects are pushed here; multi-position objects change only
			// through the SetMultiplePosition calls. The transform's position lands in the back
			// buffer and reaches audioObjectPositionsArray on the next Update.
			for (int i = 0; i < continuousUpdateObjects.Count; ++i)
			{
				if (audioObjectPool[continuousUpdateObjects[i]].positionMode == PositionMode.SingleSource)
				{
					GameObject gameObj = FindGameObjectFromId(continuousUpdateObjects[i]);
					SetPositionAndDirection(gameObj, new AudioObjectHandle(continuousUpdateObjects[i]), gameObj.transform.position, gameObj.transform.forward, gameObj.transform.up);
				}
			}
		}
	}
}
