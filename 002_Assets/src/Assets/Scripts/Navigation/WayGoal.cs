/*
 * A plain value struct for one navigation goal; its InRange and Highlight reference fields start
 * as null.
 */
using System;
using UnityEngine;

namespace Eltedor.Navigation
{
    public struct WayGoal
    {
        public Vector3 Position;
        public Vector3 MarkerPosition;
        public float ArrivalRadius;
        public Func<bool> InRange;
        public Renderer[] Highlight;
        public bool Busy;
        public bool IsDoorway;
    }
}
