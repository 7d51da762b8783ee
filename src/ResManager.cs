using UnityEngine;

namespace LuaFramework
{
    public class ResManager
    {
        /// <summary>WWW 读取 StreamingAssets 的前缀, 以 / 结尾; Android 上已是 URL</summary>
        public static string streamingAssetPath
        {
            get
            {
                if (Application.platform == RuntimePlatform.Android)
                {
                    return Application.streamingAssetsPath + "/";
                }
                return "file://" + Application.streamingAssetsPath + "/";
            }
        }
    }
}
