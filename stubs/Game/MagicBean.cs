// Stand-in for the host game (Assembly-CSharp.dll): the magic bean item and the vine it plants. Not the real game.
using UnityEngine;

public class MagicBean : MonoBehaviour
{
    public MagicBeanVine plantPrefab;
    // Surface normals within this many degrees of straight up grow the vine vertically.
    public float snapToVerticalAngle = 15f;
}

public class MagicBeanVine : MonoBehaviour
{
    private const float Thickness = 0.3f;

    public float maxLength = 20f;

    [SerializeField] private float currentLength = 1f;

    // HOST: the vine's body, a child with a renderer and a collider of unit size along the vine's up.
    [SerializeField] internal Transform body;

    // Sizes the body to currentLength along the vine's up, starting at the vine's origin.
    private void Grow()
    {
        if (body == null) return;
        float length = Mathf.Max(0f, currentLength);
        body.localRotation = Quaternion.identity;
        body.localPosition = Vector3.up * (length * 0.5f);
        body.localScale = new Vector3(Thickness, length, Thickness);
    }
}
