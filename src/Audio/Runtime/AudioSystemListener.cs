/*
 * Callbacks for when audio enabling completes and disabling starts, plus a priority.
 */
namespace Brivatia
{
    public interface IAudioSystemListener
    {
        public int priority { get; }
        public void OnAudioSystemEnableCompleted();
        public void OnAudioSystemDisableStarted();
    }
}
