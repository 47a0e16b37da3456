/*
 * Registers a collider with AudioPropagationManager together with its obstruction and occlusion
 * amounts, so the manager can look up acoustic properties per collider. Enabling adds the entry
 * and falls back to a Collider on the same GameObject when none is assigned. Inspector edits push
 * updated values, and disabling removes the entry.
 */
using UnityEngine;

namespace Brivatia
{
    public class AudioOccluder : MonoBehaviour
    {
        [Header("Config")]
        public Collider collider;
        
        [Header("Acoustic Properties")]
        [Range(0, 1)]
        [Tooltip("Obstruction simulates something directly between the listener and the source that sound can leak around. Typically is simulated with a lowpass filter")]
        public float obstruction = 1;
        [Range(0, 1)]
        [Tooltip("Occlusion simulates something between the listener and the source that completely encloses the sound, so it cannot leak. Typically is simulated with lowpass and volume attenuation")]
        public float occlusion = 1;

        /// <summary>
        /// Runs when values change in the inspector, so edits reach the manager without re-enabling
        /// the component.
        /// </summary>
        private void OnValidate()
        {
            AudioPropagationManager.UpdateAudioOccluderForCollider(collider, new AudioPropagationManager.AudioOccluderInfo
            {
                obstruction = obstruction,
                occlusion = occlusion
            });
        }

        private void OnEnable()
        {
            if (collider == null)
            {
                collider = GetComponent<Collider>();
            }
            AudioPropagationManager.AddAudioOccluderForCollider(collider, new AudioPropagationManager.AudioOccluderInfo
            {
                obstruction = obstruction,
                occlusion = occlusion
            });
        }

        private void OnDisable()
        {
            // Passes the same collider reference that OnEnable registered, so the matching entry
            // is removed.
            AudioPropagationManager.RemoveAudioOccluderForCollider(collider);
        }
    }
}
