using UnityEngine;

namespace Brivatia
{
    /// <summary>
    /// Gives Wwise the platform names that the project's generated sound banks are sorted under
    /// </summary>
    public static class BrivatiaWwiseBasePathGetter
    {
        public static void RegisterCustomBasePathGetter()
        {
            AkBasePathGetter.GetCustomPlatformName = GetPlatformName;
        }

        static string GetPlatformName()
        {
            switch (Application.platform)
            {
                case RuntimePlatform.WindowsPlayer:
                case RuntimePlatform.WindowsEditor:
                    return "Windows";
                case RuntimePlatform.OSXPlayer:
                case RuntimePlatform.OSXEditor:
                    return "Mac";
                case RuntimePlatform.Android:
                    return "Android";
                default:
                    return "Linux";
            }
        }
    }
}
