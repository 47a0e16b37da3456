/*
 * Plain data holder for one audio device, filled once through the constructor.
 */
using System;
using UnityEngine;

namespace Brivatia
{
    public class AudioDevice
    {
        public AudioDevice(string _name, UInt32 _deviceId, bool _isDefaultDevice, bool _supportsSpatialAudio)
        {
            name = _name;
            deviceId = _deviceId;
            isDefaultDevice = _isDefaultDevice;
            supportsSpatialAudio = _supportsSpatialAudio;
        }

        public string name { get; private set; }

        /// <summary>
        /// Unlike the other properties, the id keeps a public setter, so outside code can change it
        /// after construction.
        /// </summary>
        public UInt32 deviceId { get; set; }

        public bool isDefaultDevice { get; private set; }

        public bool supportsSpatialAudio { get; private set; }
    }
}
