using System.Collections.Generic;
using System.Linq;
using Brivatia;
using UnityEngine;
using Xunit;

namespace Brivatia.Tests
{
    public class AudioSystemTests : PlayerTest
    {
        public AudioSystemTests() : base(start: false) { }

        class Listener : IAudioSystemListener
        {
            public int priority { get; set; }
            public List<string> heard;
            public void OnAudioSystemEnableCompleted() { heard.Add($"enable {priority}"); }
            public void OnAudioSystemDisableStarted() { heard.Add($"disable {priority}"); }
        }

        [Fact]
        public void StartBringsTheSystemUpAndQuitTakesItDown()
        {
            var gamePrefab = new GameObject("Game Audio");
            BrivatiaAudioSettings.instance.audioSystemPrefab = gamePrefab;
            var events = new List<string>();
            System.Action enabled = () => events.Add("enableCompleted");
            System.Action first = () => events.Add("first");
            System.Action second = () => events.Add("second");
            AudioSystem.enableCompleted += enabled;
            try
            {
                Player.Start();

                Assert.True(AudioSystem.isEnabled);
                Assert.Equal(new[] { "enableCompleted" }, events);
                Assert.True(AudioObjectManager.instance && AudioListenerManager.instance && AudioDataManager.instance
                    && SoundManager.instance && AudioPropagationManager.instance);
                Assert.True(AkSoundEngine.IsInitialized());
                Assert.Equal(new[] { "System", AudioSystem.kMotionBusName }, AkSoundEngine.outputs);
                Assert.NotNull(AudioSystem.instance.transform.Find("Game Audio(Clone)"));

                AudioSystem.disableStarted += first;
                AudioSystem.disableStarted += second;
                Player.Quit();

                Assert.Equal(new[] { "enableCompleted", "second", "first" }, events);
                Assert.False(AkSoundEngine.IsInitialized());
                Assert.Null(AudioSystem.instance);
                Assert.Null(AudioObjectManager.instance);
                Assert.Empty(errors);
            }
            finally
            {
                AudioSystem.enableCompleted -= enabled;
                AudioSystem.disableStarted -= first;
                AudioSystem.disableStarted -= second;
                BrivatiaAudioSettings.instance.audioSystemPrefab = null;
            }
        }

        [Fact]
        public void EachFrameRendersPostsCallbacksAndUnloadsBanks()
        {
            Player.Start();
            var emitter = new GameObject("Emitter");
            AudioObjectManager.Register(emitter);
            var ended = 0;
            Event("Play_Footstep").Post(emitter, new AK.Wwise.CallbackFlags { value = (uint)AkCallbackType.AK_EndOfEvent }, (cookie, type, info) => ended++);
            var bank = new AK.Wwise.Bank { Name = "Main", Id = Id("Main") };
            bank.LoadAsync((id, pointer, result, cookie) => { });

            Player.Frame();
            Assert.Empty(AkSoundEngine.playingEvents);
            Assert.Equal(0, ended);
            bank.Unload();
            Player.Frame();
            Assert.Equal(1, ended);
            Assert.Empty(AkSoundEngine.loadedBanks);
        }

        [Fact]
        public void FocusSuspendsAndWakesTheEngine()
        {
            Player.Start();
            Player.Focus(false);
            Assert.True(AkSoundEngine.suspended);
            Player.Focus(true);
            Assert.False(AkSoundEngine.suspended);
        }

        [Fact]
        public void ResetRestartsTheEngineAndListenersHearItInPriorityOrder()
        {
            var heard = new List<string>();
            var listeners = new[] { 1, 5, 3 }.Select(priority => new Listener { priority = priority, heard = heard }).ToList();
            listeners.ForEach(AudioSystem.AddAudioSystemListener);
            try
            {
                Player.Start();
                Assert.Equal(new[] { "enable 5", "enable 3", "enable 1" }, heard);
                AudioObjectManager.Register(new GameObject("Emitter"));
                heard.Clear();

                AudioSystem.ResetAudioSystem();

                Assert.Equal(new[] { "disable 1", "disable 3", "disable 5", "enable 5", "enable 3", "enable 1" }, heard);
                Assert.True(AkSoundEngine.IsInitialized());
                Assert.Empty(AkSoundEngine.gameObjects);
                Assert.Equal(new[] { "System", AudioSystem.kMotionBusName }, AkSoundEngine.outputs);

                AudioSystem.RemoveAudioSystemListener(listeners[0]);
                heard.Clear();
                Player.Quit();
                Assert.Equal(new[] { "disable 3", "disable 5" }, heard);
            }
            finally
            {
                listeners.ForEach(AudioSystem.RemoveAudioSystemListener);
            }
        }
    }
}
