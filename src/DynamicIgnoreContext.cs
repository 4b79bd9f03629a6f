/*
 * Holds a reusable pair of sets, handled components and colliders, plus an integer mask. Reset
 * empties both sets and zeroes the mask.
 */
using System.Collections.Generic;
using UnityEngine;

namespace UltimatePrediction
{
    internal sealed class DynamicIgnoreContext
    {
        internal readonly HashSet<Component> Handled = new HashSet<Component>();
        internal readonly HashSet<Collider> Colliders = new HashSet<Collider>();
        internal int Mask;

        internal void Reset()
        {
            Handled.Clear();
            Colliders.Clear();
            Mask = 0;
        }
    }
}
