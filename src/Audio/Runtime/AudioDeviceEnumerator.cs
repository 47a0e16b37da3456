/*
 * Builds a list of the sound engine's active output devices and switches audio output between
 * them. EnumerateDevices asks the engine for up to MaxAudioDevices descriptions, keeps only active
 * ones, records the default and tries to keep the previously current device selected. ChangeDevice
 * replaces the main output with the chosen device while the engine is suspended. Each method
 * raises its event only when the engine call succeeds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Brivatia
{
    public class AudioDeviceEnumerator
    {
        public static readonly int MaxAudioDevices = 32;

        public List<AudioDevice> enumeratedDevices { get; private set; } = new List<AudioDevice>(MaxAudioDevices);

        /// <summary>
        /// Preallocated to MaxAudioDevices entries and reused on every enumeration, so at most 32
        /// devices are reported.
        /// </summary>
        AkDeviceDescriptionArray deviceDescriptions = new AkDeviceDescriptionArray(MaxAudioDevices);

        public AudioDevice defaultDevice { get; private set; }

        public AudioDevice currentDevice { get; internal set; }

        public event Action<AudioDevice> audioDeviceChanged;

        public event Action<AudioDeviceEnumerator> devicesEnumerated;

        public void EnumerateDevices()
        {
            const uint defaultSinkPluginId = 174;
            // Passed in as the capacity of deviceDescriptions; GetDeviceList overwrites it with
            // the number of entries it actually filled.
            uint deviceCount = (uint)MaxAudioDevices;

            if (AkSoundEngine.GetDeviceList(0, defaultSinkPluginId,
                out deviceCount, deviceDescriptions) == AKRESULT.AK_Success)
            {
                enumeratedDevices.Clear();
                // The old device id is kept so that the same device is reselected after rebuilding
                // the list; with no current device this is 0.
                var currentDeviceId = currentDevice != null ? currentDevice.deviceId : 0;
                currentDevice = null;

                for (int deviceIndex = 0; deviceIndex < deviceCount; deviceIndex++)
                {
                    var deviceDescription = deviceDescriptions[deviceIndex];

                    var supportSpatialAudioResult = AkSoundEngine.GetDeviceSpatialAudioSupport(deviceDescription.idDevice);

                    if (deviceDescription.deviceStateMask.HasFlag(AkAudioDeviceState.AkDeviceState_Active))
                    {
                        var device = new AudioDevice(deviceDescription.deviceName, deviceDescription.idDevice, deviceDescription.isDefaultDevice, supportSpatialAudioResult == AKRESULT.AK_Success);

                        enumeratedDevices.Add(device);

                        // The default device becomes current only while nothing has matched yet; a
                        // later id match replaces it. For example, with old id 7 still active,
                        // device 7 wins; if it has gone, the default is used.
                        if (device.isDefaultDevice)
                        {
                            if (currentDevice == null)
                            {
                                currentDevice = device;
                            }

                            defaultDevice = device;
                        }

                        if (device.deviceId == currentDeviceId)
                        {
                            currentDevice = device;
                        }
                    }
                }

                devicesEnumerated?.Invoke(this);
            }
        }

        public void ChangeDevice(AudioDevice newDevice)
        {
            if (newDevice == null)
            {
                UnityWwiseDebug.Log("Audio is trying to set a null AudioDevice - ignoreing ChangeDevice() command - rtk");
                return;
            }

            // Choosing the device already in use returns early, without suspending the engine or
            // raising audioDeviceChanged.
            if (currentDevice != null && newDevice.deviceId == currentDevice.deviceId)
            {
                return;
            }

            AkSoundEngine.Suspend();

            var result = AkSoundEngine.ReplaceOutput(new AkOutputSettings()
            {
                audioDeviceShareset = AkSoundEngine.GetIDFromString("System"),
                idDevice = newDevice.deviceId,
                channelConfig = AkSoundEngine.GetSpeakerConfiguration(),
                ePanningRule = AkWwiseInitializationSettings.ActivePlatformSettings.AkInitializationSettings.initSettings.settingsMainOutput.ePanningRule,
            }, 0, out ulong _);

            // Wakeup runs even when ReplaceOutput failed, so the engine is never left suspended.
            AkSoundEngine.WakeupFromSuspend();

            if (result != AKRESULT.AK_Success)
            {
                UnityWwiseDebug.Log($"Failed to change Audio Output Device: {result}");
                return;
            }

            currentDevice = newDevice;
            audioDeviceChanged?.Invoke(currentDevice);
        }
    }
}
