/*
 * Provides the shared lifecycle for sound instances and a pooled factory that hands them out. The
 * factory calls Prepare with an asset and handle. The caller then uses Play, optionally Stop, and
 * finally Release, which clears the asset and handle so the pool slot counts as free again.
 * Subclasses supply the real play and stop behavior.
 */
using UnityEngine;
using Unity.Mathematics;

namespace Brivatia
{
	[System.Diagnostics.DebuggerDisplay("Sound Instance ({" + nameof(soundAsset) + "})")]
	public abstract class SoundInstance<AssetT> : ISoundInstance where AssetT : SoundAsset
	{
		public event System.Action<ISoundInstance> finished;
		public abstract bool isFinished { get; }
		public AssetT soundAsset { get; private set; }
		SoundAsset ISoundInstance.soundAsset => soundAsset;
		public AudioObjectHandle audioObjectHandle { get; private set; } = AudioObjectHandle.Invalid;
		AudioObjectHandle ISoundInstance.audioObjectHandle => audioObjectHandle;
		protected abstract void OnPlay();
		protected abstract void OnStop();

		public virtual SoundAsset.PlaybackType playbackType => soundAsset.playbackType;
		/// <summary>
		/// Counts as released only when the asset is cleared and the handle is invalid, so a new
		/// instance with no asset and an Invalid handle is free.
		/// </summary>
		public virtual bool isReleased => soundAsset == null && !audioObjectHandle.isValid;

		protected void FireFinishedEvent()
		{
			if (finished != null)
			{
				finished(this);
			}
		}

		public void Prepare(AssetT soundAsset, AudioObjectHandle audioObjectHandle)
		{
			this.soundAsset = soundAsset;
			this.audioObjectHandle = audioObjectHandle;
			OnPrepare(soundAsset);
		}

		protected virtual void OnPrepare(AssetT soundAsset)
		{
		}

		public void Play()
		{
			OnPlay();
		}

		public virtual void Update()
		{

		}

		public void Stop()
		{
			SoundManager.LogEvent(this, "Stop");
			if (soundAsset != null)
			{
				OnStop();
			}
		}

		public void Release()
		{
			// Listeners are dropped first, so nothing raised during OnAboutToRelease reaches them.
			finished = null;
			OnAboutToRelease();
			soundAsset = null;
			audioObjectHandle = AudioObjectHandle.Invalid;
		}

		protected virtual void OnAboutToRelease()
		{
		}
	}

	public class SoundInstanceFactory<AssetT, InstanceT> : ISoundInstanceCreator
		where AssetT : SoundAsset
		where InstanceT : SoundInstance<AssetT>, new()
	{
		InstanceT[] instancePool;

		public SoundInstanceFactory(int instancePoolCapacity)
		{
			instancePool = new InstanceT[instancePoolCapacity];
			for (int i = 0; i < instancePoolCapacity; ++i)
			{
				instancePool[i] = new InstanceT();
			}
		}

		public ISoundInstance CreateInstance(SoundAsset asset, AudioObjectHandle audioObjectHandle)
		{
			return CreateInstance((AssetT)asset, audioObjectHandle);
		}

		public InstanceT CreateInstance(AssetT data, AudioObjectHandle audioObjectHandle)
		{
			// Linear scan for the first released slot. When every slot is in use, a new instance
			// is created and returned but is never stored in the pool array.
			for (int i = 0; i < instancePool.Length; ++i)
			{
				if (instancePool[i].isReleased)
				{
					instancePool[i].Prepare(data, audioObjectHandle);
					return instancePool[i];
				}
			}

			InstanceT instance = new InstanceT();
			instance.Prepare(data, audioObjectHandle);
			return instance;
		}
	}
}
