/*
 * Counts a camera's consecutive errors; it reads as down only after three errors and before
 * SkipUntil.
 */
using System;

namespace PriraLix.Services.Camera
{
    public class CameraHealthState
    {
        public int ConsecutiveErrors { get; set; }
        public DateTimeOffset SkipUntil { get; set; } = DateTimeOffset.MinValue;
        public bool IsDown => ConsecutiveErrors >= 3 && DateTimeOffset.UtcNow < SkipUntil;
    }
}
