/*
 * Declares an empty component with no fields, methods or behaviour of its own.
 */
using UnityEngine;

namespace ModConfigEnhance.Overview
{
    internal sealed class OverviewRowFocusGlow : MonoBehaviour
    {
    }
}
