/*
 * Contracts for a sound instance's play, update, stop and release lifecycle with state and a
 * finished event, plus a factory binding instances to an audio object handle.
 */
using System;

namespace Brivatia
{
    public interface ISoundInstance
    {
        void Play();
        void Update();
        void Stop();
        void Release();
        bool isFinished { get; }
        bool isReleased { get; }
        SoundAsset soundAsset { get; }
        AudioObjectHandle audioObjectHandle { get; }
        event Action<ISoundInstance> finished;
    }

    public interface ISoundInstanceCreator
    {
        ISoundInstance CreateInstance(SoundAsset asset, AudioObjectHandle audioObjectHandle);
    }
}
