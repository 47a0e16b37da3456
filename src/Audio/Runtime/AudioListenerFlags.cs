using System;

namespace Brivatia
{
    /// <summary>
    /// This enum can be used with the
    /// </summary>
    [Flags]
    public enum AudioListenerFlags
    {
        /// <summary>
        /// Initializer warning, I don't see a reason for this, but you need to explicitly specify it
        /// </summary>
        None = 0,

        /// <summary>
        /// Default Listeners are added to every new object that registers with the AudioObjectManager
        ///
        ///     AudioObjectManager.Register()
        ///
        /// is that a default listener is a fall back 
        ///
        ///
        /// </summary>
        Default = 1 << 0,

        /// <summary>
        /// A spatial listener
        /// </summary>
        Spatial = 1 << 1,

        /// <summary>
        /// Used only by the editor
        /// </summary>
        EditorOnly = 1 << 2
    }
}
