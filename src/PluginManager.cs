/*
 * Holds one shared instance carrying an InternalSDK, and treats the network as usable whenever
 * reachability is anything but NotReachable.
 */
using UnityEngine;

namespace LuaFramework
{
    public class PluginManager
    {
        public static readonly PluginManager Instance = new PluginManager();

        public InternalSDK internalSDk = new InternalSDK();

        public static bool netAvailable
        {
            get { return Application.internetReachability != NetworkReachability.NotReachable; }
        }
    }
}
