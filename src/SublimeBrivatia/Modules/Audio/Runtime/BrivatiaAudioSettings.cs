/*
 * Project-wide audio configuration asset, loaded lazily from Resources by its class name and then
 * cached in a static field.
 */
using UnityEngine;

namespace Brivatia
{
	public class BrivatiaAudioSettings : ScriptableObject
	{
		private static BrivatiaAudioSettings m_instance;

		public static BrivatiaAudioSettings instance
		{
			get
			{
				// A missing or destroyed asset makes this true, so the load is tried again on the
				// next access.
				if (!m_instance)
				{
					m_instance = Resources.Load<BrivatiaAudioSettings>(nameof(BrivatiaAudioSettings));
				}
				return m_instance;
			}
		}

		public int objectPoolCount = 128;
		public GameObject audioSystemPrefab;
		public string defaultSoundAssetPath = "audio/Sound Assets";
		public UnityWwiseDebug.LogLevel wwiseLogLevel;
		public LayerMask propagationRaycastLayerMask;
	}
}
