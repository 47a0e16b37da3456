/*
 * Tests the audio device enumerator: which engine devices it lists, how ChangeDevice moves the
 * main output and raises change events, and how later enumerations and a reset pick the current
 * device. The constructor adds an active device and an unplugged device to AkSoundEngine.devices,
 * then subscribes to the enumerator's events, and only then starts the player, so the start-up
 * enumeration is both counted and seen. Dispose quits the player, removes both devices and
 * enumerates once more before unsubscribing, so the enumerator's list is refreshed without them.
 */
using System.Collections.Generic;
using System.Linq;
using Brivatia;
using UnityEngine;
using Xunit;

namespace Brivatia.Tests
{
    public class DeviceTests : PlayerTest
    {
        /// <summary>
        /// Its active state mask is what gets it listed after the default output, and 2 is the id
        /// the main output must carry after switching to it.
        /// </summary>
        readonly AkDeviceDescription headphones = new AkDeviceDescription { idDevice = 2, deviceName = "Headphones", deviceStateMask = AkAudioDeviceState.AkDeviceState_Active };
        /// <summary>
        /// Unplugged, so the enumeration leaves it out and a switch to its id fails in the engine.
        /// </summary>
        readonly AkDeviceDescription unplugged = new AkDeviceDescription { idDevice = 3, deviceName = "Unplugged", deviceStateMask = AkAudioDeviceState.AkDeviceState_Unplugged };
        /// <summary>
        /// Collects, in order, every device passed to audioDeviceChanged.
        /// </summary>
        readonly List<AudioDevice> changes = new List<AudioDevice>();
        /// <summary>
        /// Counts devicesEnumerated calls; it is 1 once the constructor has started the player.
        /// </summary>
        int enumerations;

        /// <summary>
        /// start: false so the devices and handlers are in place before Player.Start runs the first
        /// enumeration.
        /// </summary>
        public DeviceTests() : base(start: false)
        {
            AkSoundEngine.devices.Add(headphones);
            AkSoundEngine.devices.Add(unplugged);
            AudioSystem.deviceEnumerator.devicesEnumerated += OnEnumerated;
            AudioSystem.deviceEnumerator.audioDeviceChanged += changes.Add;
            Player.Start();
        }

        public override void Dispose()
        {
            // Quits first, then refreshes the enumeration without the two devices while the
            // handlers are still attached.
            base.Dispose();
            AkSoundEngine.devices.Remove(headphones);
            AkSoundEngine.devices.Remove(unplugged);
            AudioSystem.deviceEnumerator.EnumerateDevices();
            AudioSystem.deviceEnumerator.devicesEnumerated -= OnEnumerated;
            AudioSystem.deviceEnumerator.audioDeviceChanged -= changes.Add;
        }

        void OnEnumerated(AudioDeviceEnumerator enumerator) { enumerations++; }

        [Fact]
        public void StartListsActiveDevicesAndChangeDeviceSwitchesTheOutput()
        {
            var enumerator = AudioSystem.deviceEnumerator;
            // Only the enumeration run at start has happened.
            Assert.Equal(1, enumerations);
            Assert.Equal(new[] { "Default Output", "Headphones" }, enumerator.enumeratedDevices.Select(d => d.name));
            Assert.Equal(new[] { true, false }, enumerator.enumeratedDevices.Select(d => d.supportsSpatialAudio));
            // The default output is first in the list and is also the current device at start.
            Assert.Same(enumerator.enumeratedDevices[0], enumerator.defaultDevice);
            Assert.Same(enumerator.defaultDevice, enumerator.currentDevice);

            // Sets the panning rule in the active platform settings, so the check below shows that
            // ChangeDevice copies it into the new main output.
            AkWwiseInitializationSettings.ActivePlatformSettings.AkInitializationSettings.initSettings.settingsMainOutput.ePanningRule = AkPanningRule.AkPanningRule_Headphones;
            var target = enumerator.enumeratedDevices[1];
            enumerator.ChangeDevice(target);

            // ChangeDevice rebuilt the main output for device 2 on the "System" shareset and did
            // not leave the engine suspended.
            Assert.Equal(2u, AkSoundEngine.mainOutput.idDevice);
            Assert.Equal(AkSoundEngine.GetIDFromString("System"), AkSoundEngine.mainOutput.audioDeviceShareset);
            Assert.Equal(AkPanningRule.AkPanningRule_Headphones, AkSoundEngine.mainOutput.ePanningRule);
            Assert.False(AkSoundEngine.suspended);
            Assert.Same(target, enumerator.currentDevice);
            Assert.Equal(new[] { target }, changes);
        }

        [Fact]
        public void ChangeDeviceIgnoresNullTheCurrentDeviceAndFailedReplacements()
        {
            var enumerator = AudioSystem.deviceEnumerator;
            var current = enumerator.currentDevice;
            var output = AkSoundEngine.mainOutput;

            // Null is logged and ignored, a device with the current id changes nothing, and the
            // unplugged id fails in the engine and is logged, so the old output stays.
            enumerator.ChangeDevice(null);
            enumerator.ChangeDevice(new AudioDevice("Same", current.deviceId, false, false));
            enumerator.ChangeDevice(new AudioDevice("Unplugged", unplugged.idDevice, false, false));

            Assert.Same(current, enumerator.currentDevice);
            // Same instance: the main output was never replaced.
            Assert.Same(output, AkSoundEngine.mainOutput);
            Assert.Empty(changes);
            Assert.Contains(logs, log => log.Contains("null AudioDevice"));
            Assert.Contains(logs, log => log.StartsWith("Failed to change Audio Output Device"));
        }

        [Fact]
        public void EnumerationKeepsTheCurrentDeviceWhileItIsListed()
        {
            var enumerator = AudioSystem.deviceEnumerator;
            enumerator.ChangeDevice(enumerator.enumeratedDevices[1]);

            // Headphones is still listed, so it stays current through the enumeration.
            enumerator.EnumerateDevices();
            Assert.Equal("Headphones", enumerator.currentDevice.name);

            // The disabled device drops out of the next enumeration, which falls back to the
            // default.
            headphones.deviceStateMask = AkAudioDeviceState.AkDeviceState_Disabled;
            enumerator.EnumerateDevices();
            Assert.Same(enumerator.defaultDevice, enumerator.currentDevice);
        }

        [Fact]
        public void AResetReturnsToTheDefaultDeviceAndTheChosenOneCanBeChosenAgain()
        {
            var enumerator = AudioSystem.deviceEnumerator;
            enumerator.ChangeDevice(enumerator.enumeratedDevices[1]);

            // ResetAudioSystem sets the current device back to the default.
            AudioSystem.ResetAudioSystem();
            Assert.Same(enumerator.defaultDevice, enumerator.currentDevice);

            // After the reset, ChangeDevice does not treat the headphones as already current, so
            // choosing them switches the output again.
            enumerator.ChangeDevice(enumerator.enumeratedDevices[1]);
            Assert.Equal(2u, AkSoundEngine.mainOutput.idDevice);
        }
    }
}
