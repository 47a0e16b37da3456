/*
 * Sound asset that plays one Wwise start event and keeps a serialized array of the sound bank ids
 * that event depends on.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Brivatia
{
	[CreateAssetMenu(fileName = "Sound Event", menuName = "Brivatia/Audio/Sounds/Sound Event")]
	public class SoundEventAsset : SoundAsset
	{
		public AK.Wwise.Event startEvent;

		[HideInInspector]
		[SerializeField]
		uint[] requiredSoundBankIds;

		public override uint[] soundBankDependencies => requiredSoundBankIds;
		public override PlaybackType playbackType => _playbackType;
		public PlaybackType _playbackType;

		void OnValidate()
		{
			AddDependentSoundbanks();
		}

		public override void AddDependentSoundbanks()
		{
			List<uint> soundbankIds = new List<uint>();
			// The array is replaced only when the event-to-bank map is loaded, so validating with
			// no map keeps the ids stored before.
			if (SoundAssetUtils.AddDependentSoundbankIds(soundbankIds, startEvent))
			{
				requiredSoundBankIds = soundbankIds.ToArray();
			}
		}
	}
}
