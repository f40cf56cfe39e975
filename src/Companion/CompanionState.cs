/*
 * Shared companion status: downed flag, health fraction, loss callback.
 */
using System;

namespace ImmaculateCovenant.Companion
{
    internal sealed class CompanionState
    {
        public bool Downed;
        public Action<string> Lose;
        public float HealthRatio = 1f;
    }
}
