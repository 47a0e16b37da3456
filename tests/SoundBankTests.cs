/*
 * Tests AudioDataManager's bank loading: loader components, reference counts shared by assets
 * naming the same banks, cancelling a load, failed loads, and the event-to-bank directory that
 * gives dynamic sound assets their bank dependencies. Loads complete over frames: a loader's banks
 * are loaded two frames after it enables and unloaded one frame after it disables. Main holds the
 * footstep and ambience events; Voice holds Play_Greeting and has no file. Tests that subscribe to
 * the manager's static events remove their handlers in finally, so those handlers never run in
 * later tests.
 */
using System.Collections.Generic;
using System.Linq;
using Brivatia;
using UnityEngine;
using Xunit;

namespace Brivatia.Tests
{
    public class SoundBankTests : PlayerTest
    {
        static SoundBankLoader Loader(SoundBankAsset asset)
        {
            return Build<SoundBankLoader>("Loader", loader => loader.soundBankAsset = asset);
        }

        [Fact]
        public void ALoaderLoadsItsBanksAndUnloadsThemWhenDisabled()
        {
            var events = new List<string>();
            System.Action<SoundBankAsset> started = a => events.Add("started"), loaded = a => events.Add("loaded"), unloaded = a => events.Add("unloaded");
            AudioDataManager.soundBankAssetStartedLoading += started;
            AudioDataManager.soundBankAssetLoaded += loaded;
            AudioDataManager.soundBankAssetUnloaded += unloaded;
            try
            {
                var footstep = SoundAssetUtils.CreateDynamicSoundAsset(Event("Play_Footstep"));
                var asset = BankAsset("Main");
                var loader = Loader(asset);
                // Before the bank is loaded, the footstep cannot play.
                Assert.False(AudioDataManager.CanPlaySoundAsset(footstep));

                Frames(2);

                // The started event fires when loading begins and loaded fires once it completes.
                Assert.Equal(new[] { "started", "loaded" }, events);
                Assert.True(AudioDataManager.IsBankLoaded(asset));
                Assert.True(AudioDataManager.IsBankLoaded(asset.soundBanks[0]));
                Assert.True(AudioDataManager.CanPlaySoundAsset(footstep));
                // The engine holds Main once.
                Assert.Equal(1, AkSoundEngine.loadedBanks["Main"]);

                // Disabling the loader unloads on the next frame and raises unloaded.
                loader.enabled = false;
                Frames(1);

                Assert.Equal(new[] { "started", "loaded", "unloaded" }, events);
                Assert.False(AudioDataManager.IsBankLoaded(asset));
                Assert.Empty(AkSoundEngine.loadedBanks);
            }
            finally
            {
                AudioDataManager.soundBankAssetStartedLoading -= started;
                AudioDataManager.soundBankAssetLoaded -= loaded;
                AudioDataManager.soundBankAssetUnloaded -= unloaded;
            }
        }

        [Fact]
        public void AssetsWithTheSameBanksShareOneCountedRequest()
        {
            // Two separately built assets, each naming Main, share one counted request.
            var first = Loader(BankAsset("Main"));
            var second = Loader(BankAsset("Main"));
            Frames(2);
            Assert.Equal(2, AudioDataManager.GetRefCountForBank(first.soundBankAsset));

            // Dropping one reference keeps Main loaded; dropping the last one unloads it.
            first.enabled = false;
            Frames(1);
            Assert.Equal(1, AudioDataManager.GetRefCountForBank(second.soundBankAsset));
            Assert.True(AkSoundEngine.loadedBanks.ContainsKey("Main"));

            second.enabled = false;
            Frames(1);
            Assert.Equal(0, AudioDataManager.GetRefCountForBank(second.soundBankAsset));
            Assert.Empty(AkSoundEngine.loadedBanks);
        }

        [Fact]
        public void UnloadingDuringTheLoadCancelsIt()
        {
            var loaded = 0;
            System.Action<SoundBankAsset> onLoaded = a => loaded++;
            AudioDataManager.soundBankAssetLoaded += onLoaded;
            try
            {
                var asset = BankAsset("Main");
                // The handle from LoadBankAsync is unloaded before any frame runs, which cancels
                // the load: no loaded event fires, the count is 0 and the engine holds nothing.
                AudioDataManager.UnloadBank(AudioDataManager.LoadBankAsync(asset));
                Frames(3);

                Assert.Equal(0, loaded);
                Assert.Equal(0, AudioDataManager.GetRefCountForBank(asset));
                Assert.Empty(AkSoundEngine.loadedBanks);
            }
            finally
            {
                AudioDataManager.soundBankAssetLoaded -= onLoaded;
            }
        }

        [Fact]
        public void WithoutAnEnabledManagerNoBankLoadsOrIsCounted()
        {
            var asset = BankAsset("Main");
            AudioDataManager.instance.enabled = false;

            // With the manager disabled, LoadBankAsync returns an invalid handle and counts
            // nothing.
            Assert.False(AudioDataManager.LoadBankAsync(asset).isValid);
            Assert.Equal(0, AudioDataManager.GetRefCountForBank(asset));
        }

        [Fact]
        public void ABankWithoutItsFileIsLoggedAndNeverLoads()
        {
            // Voice has no file, so its load fails with AK_FileNotFound and is logged as an error;
            // the request stays counted at 1, but the bank never becomes loaded.
            var loader = Loader(BankAsset("Voice"));
            Frames(3);

            Assert.Contains("Async Sound Bank loading failed for soundbank Voice with error AK_FileNotFound", errors);
            Assert.False(AudioDataManager.IsBankLoaded(loader.soundBankAsset));
            Assert.Equal(1, AudioDataManager.GetRefCountForBank(loader.soundBankAsset));
        }

        [Fact]
        public void TheDirectoryMapsEventsToBanksAndGivesSoundAssetsTheirBanks()
        {
            // A desc holding only the id is enough to look up an entry.
            var main = new SoundBankEventDirectory.WwiseObjectDesc { id = Id("Main") };
            SoundBankEventDirectory.UpdateEventBankMapping(); // read again: nothing may be counted twice

            // Each event maps back to its bank, and each bank lists its events in the directory's
            // order.
            Assert.Equal(new[] { "Main" }, SoundBankEventDirectory.eventIdsToBankIds[new SoundBankEventDirectory.WwiseObjectDesc { id = Id("Play_Footstep") }].Select(b => b.name));
            Assert.Equal(new[] { "Play_Footstep", "Play_Ambience_Loop", "Stop_Ambience_Loop" }, SoundBankEventDirectory.bankIdsToEventIds[main].Select(e => e.name));
            Assert.True(SoundBankEventDirectory.FindBankNameFromBankId(Id("Voice"), out var name));
            Assert.Equal("Voice", name);

            // Dynamic sound assets take their bank dependencies from this directory: Voice for the
            // greeting, Main for the loop's events.
            Assert.Equal(new[] { Id("Voice") }, SoundAssetUtils.CreateDynamicSoundAsset(Event("Play_Greeting")).soundBankDependencies);
            Assert.Equal(new[] { Id("Main") }, SoundAssetUtils.CreateDynamicSoundAsset(Event("Play_Ambience_Loop"), Event("Stop_Ambience_Loop")).soundBankDependencies);
        }
    }
}
