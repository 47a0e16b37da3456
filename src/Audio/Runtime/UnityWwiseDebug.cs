/*
 * Sends the package's messages to Unity's Debug log, dropping any kind above logLevel. Reporting
 * lets Log, LogWarning and LogError through, Warnings drops Log, Errors keeps only LogError and
 * failed Asserts, and None silences all of them. WwiseLogLevel lists the same four levels in the
 * same order as LogLevel, so a cast between the two keeps the level.
 */
using UnityEngine;

namespace Brivatia
{
    public enum WwiseLogLevel
    {
        None,
        Errors,
        Warnings,
        Reporting
    }

    /// <summary>
    /// The package's log, filtered by the level that the AudioSystem sets from BrivatiaAudioSettings
    /// </summary>
    public static class UnityWwiseDebug
    {
        public enum LogLevel
        {
            None,
            Errors,
            Warnings,
            Reporting
        }

        /// <summary>
        /// Starts at Reporting, so every message is written until something lowers the level.
        /// </summary>
        public static LogLevel logLevel = LogLevel.Reporting;

        public static void Log(object message, Object context = null)
        {
            if (logLevel >= LogLevel.Reporting)
            {
                Debug.Log(message, context);
            }
        }

        public static void LogWarning(object message, Object context = null)
        {
            if (logLevel >= LogLevel.Warnings)
            {
                Debug.LogWarning(message, context);
            }
        }

        public static void LogError(object message, Object context = null)
        {
            if (logLevel >= LogLevel.Errors)
            {
                Debug.LogError(message, context);
            }
        }

        /// <summary>
        /// A failed assert is reported through LogError, so it is silent when the level is None.
        /// </summary>
        public static void Assert(bool condition, object message, Object context = null)
        {
            if (!condition)
            {
                LogError(message, context);
            }
        }
    }
}
