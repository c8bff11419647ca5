/*
 * Adds a Vector3 extension that divides each component of a by the matching component of b.
 */
using UnityEngine;

namespace MathUtil
{
    public static class Vector3Extension
    {
        public static Vector3 Div(this Vector3 a, Vector3 b)
        {
            return new Vector3(a.x / b.x, a.y / b.y, a.z / b.z);
        }
    }
}
