/*
 * Declares compile-time constants shared as tuning values, mostly floats with two ints; because
 * they are const, each use is inlined at compile time, so a changed value only takes effect once
 * dependent code is recompiled.
 */
namespace Attrition
{
    internal static class WalkPathSettings
    {
        public const float DetectEverySeconds = 2.8f;
        public const float CheckEverySeconds = 0.36f;
        public const float ReplanCooldown = 2.2f;
        public const float DetourTimeout = 11f;

        public const float ClearanceRadius = 0.48f;
        public const float MaxTraversableStep = 0.32f;
        public const float SupportedSegmentSample = 0.56f;
        public const float StandingClearanceTop = 1.9f;

        public const float GridStep = 1.1f;
        public const int GridSize = 25;
        public const int SearchMaxExpansions = 580;

        public const float FailedLocationMemory = 13f;
    }
}
