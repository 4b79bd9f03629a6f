// Stand-in for the host game (Assembly-CSharp.dll): the rope cannon (RopeShooter), its anchor prefab parts and the
// rope that hangs from the anchor. Not the real game.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class RopeShooter : MonoBehaviour
{
    public GameObject ropeAnchorWithRopePref;
    public Transform spawnPoint;
    // Rope length in segments.
    public float length = 10f;
    public float maxLength = 30f;
    public bool HasAmmo = true;
}

public class RopeAnchor : MonoBehaviourPun
{
    public Transform anchorPoint;
}

public class RopeAnchorWithRope : MonoBehaviour
{
    public GameObject ropePrefab;
    public float spoolOutTime = 1f;
}

public class RopeBoneVisualizer : MonoBehaviour
{
    public Material ropeMaterial;
    public Material ghostMaterial;
}

public class RopeSegment : MonoBehaviour
{
}

public class Rope : MonoBehaviour
{
    public enum ATTACHMENT
    {
        None,
        Anchored
    }

    private const float SegmentSpacing = 0.25f;
    private const float SegmentRadius = 0.05f;

    public ATTACHMENT attachmenState;

    [SerializeField] private float segments;

    [System.NonSerialized] private readonly List<Transform> _segments = new List<Transform>();
    [System.NonSerialized] private Transform _anchorPoint;

    // Rope length in segments; the owner keeps (int)Segments segments.
    public float Segments
    {
        get { return segments; }
        set { segments = value; }
    }

    public List<Transform> GetRopeSegments()
    {
        _segments.RemoveAll(t => t == null);
        return _segments;
    }

    public void AttachToAnchor_Rpc(PhotonView anchorView, float length)
    {
        if (anchorView == null) return;
        RopeAnchor anchor = anchorView.GetComponent<RopeAnchor>();
        _anchorPoint = anchor != null && anchor.anchorPoint != null ? anchor.anchorPoint : anchorView.transform;
        segments = length;
        attachmenState = ATTACHMENT.Anchored;
    }

    // Only the owner's client simulates the rope: it hangs straight down from the anchor it was attached to.
    private void Update()
    {
        if (_anchorPoint == null) return;
        PhotonView view = GetComponent<PhotonView>();
        if (view == null || !view.IsMine) return;

        _segments.RemoveAll(t => t == null);
        int wanted = Mathf.Max(0, (int)segments);
        while (_segments.Count > wanted)
        {
            Transform last = _segments[_segments.Count - 1];
            _segments.RemoveAt(_segments.Count - 1);
            Destroy(last.gameObject);
        }
        while (_segments.Count < wanted) _segments.Add(CreateSegment(_segments.Count));

        Vector3 top = _anchorPoint.position;
        transform.position = top;
        for (int i = 0; i < _segments.Count; i++)
            _segments[i].SetPositionAndRotation(top + Vector3.down * (SegmentSpacing * (i + 1)), Quaternion.identity);
    }

    private Transform CreateSegment(int index)
    {
        GameObject go = new GameObject("RopeSegment" + index);
        go.layer = gameObject.layer;
        go.transform.SetParent(transform, false);
        go.AddComponent<RopeSegment>();
        Rigidbody body = go.AddComponent<Rigidbody>();
        body.isKinematic = true;
        body.useGravity = false;
        CapsuleCollider capsule = go.AddComponent<CapsuleCollider>();
        capsule.direction = 1;
        capsule.radius = SegmentRadius;
        capsule.height = SegmentSpacing;
        return go.transform;
    }
}
