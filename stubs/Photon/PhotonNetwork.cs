// Stand-in for Photon PUN (PhotonUnityNetworking.dll): PhotonNetwork's callback-target registry. Not the real Photon.
using System.Collections.Generic;

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        private static readonly HashSet<object> CallbackTargets = new HashSet<object>();

        public static void RemoveCallbackTarget(object target)
        {
            if (target != null) CallbackTargets.Remove(target);
        }
    }
}
