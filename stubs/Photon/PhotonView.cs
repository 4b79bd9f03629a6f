// Stand-in for Photon PUN (PhotonUnityNetworking.dll): PhotonView with its ownership flag, and MonoBehaviourPun.
// Not the real Photon.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Photon.Pun
{
    public class PhotonView : MonoBehaviour
    {
        // HOST: whether this client owns the view. False by default, so views cloned from prefabs are not owned.
        public bool ownedLocally;

        // Not inlined, so a Harmony patch on the getter takes effect.
        public bool IsMine
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return ownedLocally; }
        }
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        [System.NonSerialized] private PhotonView _photonView;

        public PhotonView photonView
        {
            get
            {
                if (_photonView == null) _photonView = GetComponent<PhotonView>();
                return _photonView;
            }
        }
    }
}
