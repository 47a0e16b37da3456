/*
 * Plays a SoundEventAsset by posting its start event on the Wwise game object behind the
 * instance's handle. The instance is marked finished when Wwise reports the event's end or when it
 * is stopped.
 */
using UnityEngine;
using Unity.Mathematics;

namespace Brivatia
{
	public class SoundEventInstance : SoundInstance<SoundEventAsset>
	{
		private bool m_isFinished = false;
		private uint playbackId;
		public override bool isFinished => m_isFinished;

		private AK.Wwise.CallbackFlags callbackFlags = new AK.Wwise.CallbackFlags { value = (uint)(AkCallbackType.AK_EndOfEvent) };

		protected override void OnPrepare(SoundEventAsset soundAsset)
		{
			base.OnPrepare(soundAsset);

			m_isFinished = false;
			playbackId = 0;
		}

		protected override void OnPlay()
		{
			GameObject gameObject = AudioObjectManager.GetGameObject(audioObjectHandle);
			playbackId = soundAsset.startEvent.Post(gameObject, callbackFlags, AudioEventCallback, null);
		}

		void AudioEventCallback(object in_cookie, AkCallbackType in_type, AkCallbackInfo in_info)
		{
			// Listeners receive the finished event before isFinished turns true.
			if (in_type == AkCallbackType.AK_EndOfEvent)
			{
				FireFinishedEvent();
				m_isFinished = true;
			}
		}

		protected override void OnStop()
		{
			// Zero means nothing has been posted since OnPrepare reset it, so there is no playing
			// id to cancel or stop.
			if (playbackId != 0)
			{
				AkSoundEngine.CancelEventCallback(playbackId);
				AkSoundEngine.ExecuteActionOnPlayingID(
					AkActionOnEventType.AkActionOnEventType_Stop, 
					playbackId
				);
			}
			m_isFinished = true;
		}

		protected override void OnAboutToRelease()
		{
			base.OnAboutToRelease();
			OnStop();
		}
	}
}
