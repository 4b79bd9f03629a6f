/*
 * On each collision start, a MonoBehaviour passes the contact point and normal, the other
 * collider, the relative velocity and an impact time to its assigned probe.
 */
using UnityEngine;

namespace UltimatePrediction
{
    // Forwards the first collision of a probe body to its owning probe.
    internal sealed class PrecisionCollisionRecorder : MonoBehaviour
    {
        internal PrecisionProbe Probe;

        private void OnCollisionEnter(Collision collision)
        {
            if (Probe == null || collision == null) return;

            // With no contact points, the body's own position and world up are reported instead.
            Vector3 point = transform.position;
            Vector3 normal = Vector3.up;
            if (collision.contactCount > 0)
            {
                ContactPoint contact = collision.GetContact(0);
                point = contact.point;
                normal = contact.normal;
            }
            // The impact time is the probe's flight time plus one frame's delta.
            Probe.RecordImpact(point, normal, collision.collider, collision.relativeVelocity,
                               Probe.FlightTime + Time.deltaTime);
        }
    }
}
