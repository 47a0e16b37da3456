/*
 * Tests how SoundPlayer plays sound assets through the engine: single events, loops with a stop
 * event, waiting for the bank that holds the event, and release after a reset or shutdown. The
 * checks read AkSoundEngine.eventLog, whose entries have the form "posted <event> on <object>",
 * along with the finished and released state of the player's playingSound. The frame counts show
 * the order: a sound finishes within two frames of ending and is released on the frame after that.
 */
using System.Linq;
using Brivatia;
using UnityEngine;
using Xunit;

namespace Brivatia.Tests
{
    public class PlaybackTests : PlayerTest
    {
        static void LoadMainBank()
        {
            // The load completes within two frames, so sounds waiting for Main have been posted
            // when this returns.
            Build("Loader", Vector3.zero, go => go.AddComponent<SoundBankLoader>().soundBankAsset = BankAsset("Main"));
            Frames(2);
        }

        static SoundPlayer SoundPlayer(SoundAsset sound)
        {
            // The sound is set before the object enables, and the player starts playing on enable.
            return Build<SoundPlayer>("Player", player => player.sound = sound);
        }

        [Fact]
        public void ASoundEventPlaysFinishesAndIsReleased()
        {
            DefaultListener(Vector3.zero);
            LoadMainBank();
            var player = SoundPlayer(SoundAssetUtils.CreateDynamicSoundAsset(Event("Play_Footstep")));
            // Already live, because the player began playing as soon as it was enabled.
            var sound = player.playingSound;
            var finished = 0;
            sound.finished += s => finished++;

            Assert.Equal("posted Play_Footstep on Player", AkSoundEngine.eventLog.Last());
            Frames(2);
            Assert.Equal(1, finished);
            Assert.True(sound.isFinished);
            Assert.Contains(logs, log => log.EndsWith("on GameObject Player finished playing"));
            Frames(1);
            Assert.True(sound.isReleased);

            // Play hands back the same playing-sound object; Stop removes the event from the
            // engine at once, and releasing it does not raise finished a second time.
            player.Play();
            var again = player.playingSound;
            Assert.Same(sound, again);
            player.Stop();
            Assert.Empty(AkSoundEngine.playingEvents);
            Frames(2);
            Assert.True(again.isReleased);
            Assert.Equal(1, finished);
        }

        [Fact]
        public void ASoundWaitsForItsBankThenPlays()
        {
            DefaultListener(Vector3.zero);
            // No bank is loaded yet, so the event is held back instead of being posted.
            var player = SoundPlayer(SoundAssetUtils.CreateDynamicSoundAsset(Event("Play_Footstep")));
            Assert.DoesNotContain(AkSoundEngine.eventLog, entry => entry.Contains("Play_Footstep"));

            LoadMainBank();

            Assert.Contains("posted Play_Footstep on Player", AkSoundEngine.eventLog);
        }

        [Fact]
        public void ALoopPlaysUntilItsStopEventEnds()
        {
            DefaultListener(Vector3.zero);
            LoadMainBank();
            // Giving a stop event produces a loop asset, as the last test checks.
            var player = SoundPlayer(SoundAssetUtils.CreateDynamicSoundAsset(Event("Play_Ambience_Loop"), Event("Stop_Ambience_Loop")));
            var loop = player.playingSound;
            Assert.Equal("posted Play_Ambience_Loop on Player", AkSoundEngine.eventLog.Last());

            Frames(2);
            // A loop does not finish on its own.
            Assert.False(loop.isFinished);

            // Stop posts the loop's stop event, after which the loop finishes and is released like
            // a single event.
            player.Stop();
            Assert.Equal("posted Stop_Ambience_Loop on Player", AkSoundEngine.eventLog.Last());
            Frames(2);
            Assert.True(loop.isFinished);
            Frames(1);
            Assert.True(loop.isReleased);
        }

        [Fact]
        public void AfterAResetAWaitingSoundPlaysOnceWhenItsBankLoads()
        {
            DefaultListener(Vector3.zero);
            SoundPlayer(SoundAssetUtils.CreateDynamicSoundAsset(Event("Play_Footstep")));

            // The reset must not leave a second waiting copy, so loading the bank afterwards posts
            // the footstep exactly once.
            AudioSystem.ResetAudioSystem();
            LoadMainBank();

            Assert.Single(AkSoundEngine.eventLog, entry => entry == "posted Play_Footstep on Player");
        }

        [Fact]
        public void ShutdownReleasesWaitingSounds()
        {
            DefaultListener(Vector3.zero);
            var sound = SoundPlayer(SoundAssetUtils.CreateDynamicSoundAsset(Event("Play_Footstep"))).playingSound;
            // Quitting releases a sound that never received its bank.
            Player.Quit();
            Assert.True(sound.isReleased);
        }

        [Fact]
        public void DynamicSoundAssetsFollowTheEventsGiven()
        {
            Assert.IsType<SoundEventAsset>(SoundAssetUtils.CreateDynamicSoundAsset(Event("Play_Footstep")));
            Assert.IsType<SoundLoopAsset>(SoundAssetUtils.CreateDynamicSoundAsset(Event("Play_Ambience_Loop"), Event("Stop_Ambience_Loop")));
            // An empty stop event is ignored and gives a single-event asset, while an empty play
            // event gives null.
            Assert.IsType<SoundEventAsset>(SoundAssetUtils.CreateDynamicSoundAsset(Event("Play_Footstep"), new AK.Wwise.Event()));
            Assert.Null(SoundAssetUtils.CreateDynamicSoundAsset(new AK.Wwise.Event()));
        }
    }
}
