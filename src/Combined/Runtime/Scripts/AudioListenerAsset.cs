/*
 * Defines a project asset that holds listener property flags and is created from the Brivatia
 * audio menu.
 */
using UnityEngine;


namespace Brivatia
{
    [CreateAssetMenu(fileName = "AudioListener", menuName = "Brivatia/Audio/Listener Asset", order = 0)]
    public class AudioListenerAsset : ScriptableObject
    {
        public AudioListenerFlags properties;
    }
}
