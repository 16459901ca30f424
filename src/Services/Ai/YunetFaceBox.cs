/*
 * Groups a face box's corners, position, size, score, landmarks and percentages into one value.
 */
using System.Numerics;

namespace PriraLix.Services.Ai;

/// <summary>
/// Record equality compares Landmarks by array reference, not by the points inside.
/// </summary>
public record YunetFaceBox(
    double X1, double Y1,
    double X2, double Y2,
    double X, double Y, double W, double H,
    double Size,
    double Score,
    double[][] Landmarks,
    double XPct, double YPct, double SizePct
);
