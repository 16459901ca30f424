/*
 * Checks LocalDataStore through a TempStore. Detections come back newest first by absolute time,
 * can be filtered by kind and capped by count, and are returned without their embeddings and
 * without discarded ones. Settings round-trip both as AppSettings and as named JSON values.
 */
using PriraLix.Models;

namespace PriraLix.Tests;

public class LocalDataStoreTests
{
    /// <summary>
    /// Each event carries a 512-float embedding so the test can show that LoadRecentDetections
    /// returns it as null.
    /// </summary>
    private static RecognitionEvent Ev(string id, RecognitionKind kind, DateTimeOffset at) => new()
    {
        Id = id, Kind = kind, Timestamp = at, CameraId = "CAM-187", Label = id,
        Embedding512 = new float[512]
    };

    [Fact]
    public void DetectionsComeBackNewestFirstByKindAndWithoutDiscarded()
    {
        using var tmp = new TempStore();
        var store = tmp.Store;
        var t0 = new DateTimeOffset(2026, 12, 1, 10, 0, 0, TimeSpan.Zero);
        store.SaveDetection(Ev("face_old", RecognitionKind.Face, t0));
        // An hour later in absolute time, though its local clock text sorts before 10:00.
        store.SaveDetection(Ev("plate_new", RecognitionKind.Plate, new DateTimeOffset(2026, 12, 1, 5, 0, 0, TimeSpan.FromHours(-6))));
        store.SaveDetection(Ev("face_mid", RecognitionKind.Face, t0.AddMinutes(30)));

        var all = store.LoadRecentDetections();
        Assert.Equal(new[] { "plate_new", "face_mid", "face_old" }, all.Select(e => e.Id));
        Assert.All(all, e => Assert.Null(e.Embedding512));
        Assert.Equal(new[] { "face_mid", "face_old" }, store.LoadRecentDetections(10, RecognitionKind.Face).Select(e => e.Id));
        // The first argument caps the count, so 1 returns only the newest detection.
        Assert.Single(store.LoadRecentDetections(1));

        store.MarkDiscarded("face_mid");
        Assert.Equal(new[] { "plate_new", "face_old" }, store.LoadRecentDetections().Select(e => e.Id));
        // The discarded id is found in upper case, although it was saved as face_mid.
        Assert.Contains("FACE_MID", store.LoadDiscardedIds());
    }

    [Fact]
    public void SettingsAndJsonSettingsRoundTrip()
    {
        using var tmp = new TempStore();
        var store = tmp.Store;
        // A new store gives the default MaxLiveSlots of 4.
        Assert.Equal(4, store.LoadSettings().MaxLiveSlots);

        var s = store.LoadSettings();
        s.MaxLiveSlots = 2;
        s.Theme = "light";
        s.ExternalBancoDir = "/srv/banco";
        store.SaveSettings(s);
        var back = store.LoadSettings();
        Assert.Equal((2, "light", "/srv/banco"), (back.MaxLiveSlots, back.Theme, back.ExternalBancoDir));

        // JSON settings are stored under a free-form key and read back as whatever type the caller
        // asks for.
        store.SaveJsonSetting("custom_smart_view_cfg", new Dictionary<string, List<string>> { ["cameras"] = new() { "CAM-220" } });
        Assert.Equal("CAM-220", store.LoadJsonSetting<Dictionary<string, List<string>>>("custom_smart_view_cfg")!["cameras"][0]);
        // A value that no longer fits the type reads as the default instead of throwing.
        Assert.Null(store.LoadJsonSetting<List<int>>("custom_smart_view_cfg"));
        // A key that was never saved gives null.
        Assert.Null(store.LoadJsonSetting<AppSettings>("missing"));
    }
}
