namespace LuaFramework
{
    public class AppConst
    {
        public const bool DebugMode = false;    // 调试模式: 资源根目录为 test
        public const bool UpdateMode = true;    // 更新模式: 从资源服更新子游戏
        public const int wrapVersion = 1;       // 资源服上的基础版本
        /// <summary>
        /// InitGame stores it as MiniVersion; when that already matches, nothing is extracted.
        /// </summary>
        public const int resVersion = 1;        // 包内基础资源的版本
    }
}
