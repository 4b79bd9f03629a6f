// Stand-in for the host game (Assembly-CSharp.dll): the chain launcher (VineShooter) and the hanging vine it builds
// (JungleVine). Not the real game.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class VineShooter : MonoBehaviour
{
    public GameObject vinePrefab;
    public float maxLength = 30f;
}

// The vine is a networked object: it keeps its PhotonView with it.
[RequireComponent(typeof(PhotonView))]
public class JungleVine : MonoBehaviour
{
    private const float PieceLength = 0.5f;
    private const float PieceThickness = 0.1f;
    private const int MaxPieces = 64;
    // The far end of a path lies on the surface it was aimed at, so the last bit of the check stops short of it.
    private const float EndClearance = 0.1f;

    public float maxDown = 3f;
    public float minDown = 0.5f;

    // HOST: one piece of vine, 1 m long along its local z, with a renderer and a collider.
    [SerializeField] internal GameObject piecePrefab;

    [System.NonSerialized] private readonly List<GameObject> _pieces = new List<GameObject>();
    [System.NonSerialized] private Material _builtMaterial;

    // Puts mid at the sag point (down is negative for a sag) and answers whether from -> mid -> to is clear of terrain.
    public static bool CheckVinePath(Vector3 from, Vector3 to, float down, ref Vector3 mid, float radius)
    {
        mid = (from + to) * 0.5f + Vector3.up * down;
        if (HelperFunctions.LineCheck(from, mid, HelperFunctions.LayerType.TerrainMap, radius, QueryTriggerInteraction.Ignore).collider != null)
            return false;
        Vector3 leg = to - mid;
        float length = leg.magnitude;
        if (length <= EndClearance) return true;
        Vector3 end = to - leg / length * EndClearance;
        return HelperFunctions.LineCheck(mid, end, HelperFunctions.LayerType.TerrainMap, radius, QueryTriggerInteraction.Ignore).collider == null;
    }

    // Lays pieces along the curve from -> mid -> to. Only the owner's client builds vine pieces.
    public void ForceBuildVine(Vector3 from, Vector3 to, float hang, Vector3 mid)
    {
        PhotonView view = GetComponentInParent<PhotonView>();
        if (view == null || !view.IsMine) return;

        for (int i = 0; i < _pieces.Count; i++)
            if (_pieces[i] != null) DestroyImmediate(_pieces[i]);
        _pieces.Clear();

        if (piecePrefab == null) return;
        // The pieces of one vine share a material of their own, copied from the piece prefab's.
        Renderer template = piecePrefab.GetComponentInChildren<Renderer>(true);
        if (_builtMaterial == null && template != null && template.sharedMaterial != null)
            _builtMaterial = new Material(template.sharedMaterial);

        // Quadratic curve through mid at its halfway point.
        Vector3 control = mid * 2f - (from + to) * 0.5f;
        float approx = Vector3.Distance(from, mid) + Vector3.Distance(mid, to);
        int count = Mathf.Clamp(Mathf.CeilToInt(approx / PieceLength), 2, MaxPieces);
        Vector3 previous = from;
        for (int i = 1; i <= count; i++)
        {
            float t = (float)i / count;
            float u = 1f - t;
            Vector3 point = from * (u * u) + control * (2f * u * t) + to * (t * t);
            Vector3 span = point - previous;
            GameObject piece = Instantiate(piecePrefab, transform);
            piece.name = "VinePiece" + i;
            SetLayer(piece.transform, gameObject.layer);
            Quaternion rotation = span.sqrMagnitude > 1e-8f ? Quaternion.LookRotation(span) : Quaternion.identity;
            piece.transform.SetPositionAndRotation((previous + point) * 0.5f, rotation);
            piece.transform.localScale = new Vector3(PieceThickness, PieceThickness, Mathf.Max(0.01f, span.magnitude));
            if (_builtMaterial != null)
                foreach (Renderer r in piece.GetComponentsInChildren<Renderer>(true)) r.sharedMaterial = _builtMaterial;
            _pieces.Add(piece);
            previous = point;
        }
    }

    private static void SetLayer(Transform t, int layer)
    {
        t.gameObject.layer = layer;
        for (int i = 0; i < t.childCount; i++) SetLayer(t.GetChild(i), layer);
    }
}
