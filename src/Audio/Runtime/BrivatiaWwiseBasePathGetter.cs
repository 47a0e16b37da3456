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

        // platforms that are not mapped keep Wwise's default name
        static void GetPlatformName(ref string platformName)
        {
            switch (Application.platform)
            {
                case RuntimePlatform.WindowsPlayer:
                case RuntimePlatform.WindowsEditor:
                    platformName = "Windows";
                    break;
                case RuntimePlatform.OSXPlayer:
                case RuntimePlatform.OSXEditor:
                    platformName = "Mac";
                    break;
                case RuntimePlatform.Android:
                    platformName = "Android";
                    break;
                case RuntimePlatform.LinuxPlayer:
                    platformName = "Linux";
                    break;
            }
        }
    }
}
