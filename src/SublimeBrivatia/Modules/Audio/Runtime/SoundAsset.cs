/*
 * Defines the base type for sound assets, plus helpers that find which Wwise sound banks an event
 * needs and that build event or loop assets at runtime. The bank lookup reads a static
 * event-to-bank map. The factory methods set an asset's events, then ask the asset to record its
 * bank dependencies.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Brivatia
{
	public abstract class SoundAsset : ScriptableObject
	{
		public enum PlaybackType
		{
			Continuous,
			OneShot
		}
		
		public abstract PlaybackType playbackType { get; }

		public virtual uint[] soundBankDependencies { get { return null; } }
		public virtual void AddDependentSoundbanks() { }
	}

	public static class SoundAssetUtils
	{
		public static bool AddDependentSoundbankIds(IList<uint> soundbankList, AK.Wwise.Event wwiseEvent)
		{
			// Returns false when the map is null or empty, so callers keep their earlier list. An
			// event missing from a loaded map still returns true and leaves the list unchanged.
			if (SoundBankEventDirectory.eventIdsToBankIds != null && SoundBankEventDirectory.eventIdsToBankIds.Count > 0)
			{
				if (SoundBankEventDirectory.eventIdsToBankIds.TryGetValue(new SoundBankEventDirectory.WwiseObjectDesc { id = wwiseEvent.Id }, out var eventInfoArray))
				{
					foreach (var eventInfo in eventInfoArray)
					{
						// Skips ids already in the list, so a bank shared by several events is
						// added once.
						if (!soundbankList.Contains(eventInfo.id))
						{
							soundbankList.Add(eventInfo.id);
						}
					}
				}
				return true;
			}
			return false;
		}

		public static SoundAsset CreateDynamicSoundAsset(AK.Wwise.Event startEvent)
		{
			SoundAsset dynamicSoundAsset = null;
			if (startEvent.IsValid())
			{
				SoundEventAsset soundEvent = ScriptableObject.CreateInstance<SoundEventAsset>();
				soundEvent.name = startEvent.Name + " (Runtime Created SoundEventAsset)";
				soundEvent.startEvent = startEvent;
				dynamicSoundAsset = soundEvent;
				dynamicSoundAsset.AddDependentSoundbanks();
			}
			return dynamicSoundAsset;
		}

		public static SoundAsset CreateDynamicSoundAsset(AK.Wwise.Event startEvent, AK.Wwise.Event stopEvent)
		{
			SoundAsset dynamicSoundAsset = null;
			// An invalid start event gives null. A valid start with an invalid stop falls back to
			// a plain event asset without a stop event.
			if (startEvent.IsValid())
			{
				if (stopEvent.IsValid())
				{
					SoundLoopAsset soundLoop = ScriptableObject.CreateInstance<SoundLoopAsset>();
					soundLoop.name = startEvent.Name + " (Runtime Created SoundLoopAsset)";
					soundLoop.startEvent = startEvent;
					soundLoop.stopEvent = stopEvent;
					dynamicSoundAsset = soundLoop;
					dynamicSoundAsset.AddDependentSoundbanks();
				}
				else
				{
					dynamicSoundAsset = CreateDynamicSoundAsset(startEvent);
				}
			}
			return dynamicSoundAsset;
		}
	}
}
