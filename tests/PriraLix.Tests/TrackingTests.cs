/*
 * Exercises the static grouping, routing and face-quality methods of TrackingAndGroupingService on
 * hand-built recognition events. Every face event is built by one helper at a minute offset from a
 * fixed instant. An event given an elemId counts as identified. One without it is tied to others
 * only through its unknown cluster key. The tests expect unknown faces to group per camera within
 * a short window and identified faces to group across cameras. A subject's route should merge only
 * back-to-back sightings on the same camera. The face-quality check should name every minimum an
 * event misses.
 */
using PriraLix.Models;
using PriraLix.Services.Data;

namespace PriraLix.Tests;

public class TrackingTests
{
    private static readonly DateTimeOffset T0 = new(2026, 12, 1, 10, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Identified, ElemId and Label all follow from whether elemId is given, so passing only a
    /// cluster key yields an unidentified event.
    /// </summary>
    private static RecognitionEvent Face(string id, string cam, int minute, string? cluster = null, string? elemId = null) => new()
    {
        Id = id, Kind = RecognitionKind.Face, CameraId = cam, Timestamp = T0.AddMinutes(minute),
        Identified = elemId != null, ElemId = elemId, Label = elemId != null ? "Ana López Ruiz" : "Desconocido",
        UnknownClusterKey = cluster
    };

    [Fact]
    public void GroupFacesBySessionJoinsClustersAndIdentitiesWithinTheirWindows()
    {
        // Expected outcome: u1 and u2 share a group, and u3 and u4 stand alone. i1 and i2 join
        // across cameras, x1 has its own cluster, n1 and n2 split, and the plate event p1 is left
        // out of every face session.
        var sessions = TrackingAndGroupingService.GroupFacesBySession(new[]
        {
            Face("u1", "CAM-153", 0, "unk_bio_aa"),
            Face("u2", "CAM-153", 3, "unk_bio_aa"),
            // Six minutes after u2 is past the 5-minute window for unknowns.
            Face("u3", "CAM-153", 9, "unk_bio_aa"),
            // Same cluster on another camera does not join an unknown group.
            Face("u4", "CAM-087", 4, "unk_bio_aa"),
            // Identified sightings join across cameras.
            Face("i1", "CAM-153", 1, elemId: "3307"),
            Face("i2", "CAM-149", 12, elemId: "3307"),
            Face("x1", "CAM-153", 2, "other_key"),
            // A group started by an event with no camera takes no event from a camera.
            Face("n1", null!, 30, "unk_bio_bb"),
            Face("n2", "CAM-153", 29, "unk_bio_bb"),
            new RecognitionEvent { Id = "p1", Kind = RecognitionKind.Plate, CameraId = "CAM-187", Timestamp = T0 }
        });

        // Ids are sorted inside each group and the groups are sorted, so the check does not depend
        // on the order the service returns.
        var byIds = sessions.Select(s => string.Join(",", s.GroupedEvents.Select(e => e.Id).OrderBy(x => x))).OrderBy(x => x).ToList();
        Assert.Equal(new[] { "i1,i2", "n1", "n2", "u1,u2", "u3", "u4", "x1" }, byIds);
        // Identified sessions are keyed by "id_" plus the element id.
        var identified = sessions.Single(s => s.PersonKey == "id_3307");
        Assert.True(identified.IsGrouped);
        // i2 at minute 12 is later than i1 at minute 1.
        Assert.Equal("i2", identified.LatestEvent.Id);
        // Expected in sorted order, not sighting order, since i1 on CAM-153 came first.
        Assert.Equal(new[] { "CAM-149", "CAM-153" }, identified.CamerasInGroup);
    }

    [Fact]
    public void BuildSubjectTracksCollapsesOnlyConsecutiveCameras()
    {
        var plate = (string cam, int minute) => new RecognitionEvent
        {
            Id = $"p{minute}", Kind = RecognitionKind.Plate, Placa = "skv-509-b", CameraId = cam, Caseta = cam, Timestamp = T0.AddMinutes(minute)
        };
        var tracks = TrackingAndGroupingService.BuildSubjectTracks(new[]
        {
            plate("CAM-187", 0), plate("CAM-187", 2), plate("CAM-151", 10), plate("CAM-187", 95),
            Face("u1", "CAM-153", 1, "unk_bio_aa"),
            Face("n1", null!, 3, elemId: "E-101"), Face("n2", "CAM-149", 4, elemId: "E-101")
        });

        var track = tracks.Single(t => t.SubjectKey == "plate:SKV-509-B");
        // The two CAM-187 reads at minutes 0 and 2 become one step, while the return to CAM-187 at
        // minute 95 is a new step.
        Assert.Equal(new[] { "CAM-187", "CAM-151", "CAM-187" }, track.RouteSteps.Select(s => s.CameraId));
        Assert.Equal(new[] { "CAM-187", "CAM-151" }, track.UniqueCameras);
        // The first sighting is at minute 0 and the last at minute 95, so the dwell is 95 minutes,
        // shown as 1h 35m.
        Assert.Equal("1h 35m", track.DwellFormatted);
        Assert.Same(track, tracks[0]);
        // A step with no camera is kept and the next camera follows it.
        Assert.Equal(new[] { null, "CAM-149" }, tracks.Single(t => t.SubjectKey == "person:elem:E-101").RouteSteps.Select(s => s.CameraId));
    }

    [Fact]
    public void EvaluateFaceQualityReportsEachFailedMinimum()
    {
        // Every input is at or above its minimum and the embedding has its full 512 values, giving
        // the top score of 100.
        var good = TrackingAndGroupingService.EvaluateFaceQuality(new RecognitionEvent
        {
            FaceSizePx = 140, Sharpness = 140, Score = 100, Embedding512 = new float[512]
        });
        Assert.True(good.Acceptable);
        Assert.Equal(100, good.QualityScore);

        // No FaceSizePx is set, so size comes from frame width times box percent: 1000 × 4% = 40
        // px. A score of 50 fails the detector check, and the missing embedding fails too.
        var poor = TrackingAndGroupingService.EvaluateFaceQuality(new RecognitionEvent
        {
            FrameWidth = 1000, BboxWidthPct = 4, Sharpness = 20, Score = 50
        });
        Assert.False(poor.Acceptable);
        Assert.Equal(new[] { "size", "sharpness", "detector", "embedding" }, poor.Parameters.Where(p => !p.Passed).Select(p => p.Key));
        Assert.Equal("40 px", poor.Parameters[0].Value);
        // One reason is expected for each of the four failed parameters.
        Assert.Equal(4, poor.FailedReasons.Count);
    }
}
