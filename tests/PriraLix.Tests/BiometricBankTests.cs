/*
 * Exercises BiometricBankService on a TempStore. The tests cover enrolment and cosine matching
 * with 512-float unit vectors from Unit, the gap between the best match and the next person,
 * reloading from the store, searching the bundled guard and permit candidates, and loading .bin
 * files whose length must agree with their metadata.
 */
using System.Text.Json;
using PriraLix.Models;
using PriraLix.Services.Data;

namespace PriraLix.Tests;

public class BiometricBankTests
{
    /// <summary>A unit vector along one axis, tilted towards a second one by <paramref name="tilt"/>.</summary>
    private static float[] Unit(int axis, int otherAxis = -1, float tilt = 0f)
    {
        // Unit(0, 1, 0.5f) sets (1, 0.5) and then divides by sqrt(1.25) ≈ 1.118, giving about
        // (0.894, 0.447): a cosine of 0.894 with axis 0 and 0.447 with axis 1.
        var v = new float[512];
        v[axis] = 1f;
        if (otherAxis >= 0) v[otherAxis] = tilt;
        float norm = MathF.Sqrt(1f + tilt * tilt);
        for (int i = 0; i < v.Length; i++) v[i] /= norm;
        return v;
    }

    [Fact]
    public void EnrolledFaceIsMatchedWithItsGapAndSurvivesReload()
    {
        using var tmp = new TempStore();
        var bank = new BiometricBankService(tmp.Store);
        var ana = new BiometricCandidate { Id = "3307", Nombre = "Ana López Ruiz", TipoPersona = "colaborador" };
        var luis = new BiometricCandidate { Id = "E-103", Nombre = "Luis Navarro Gil", TipoPersona = "elemento" };
        bank.EnrollFace(ana, Unit(0), "ana.jpg");
        bank.EnrollFace(luis, Unit(1), "luis.jpg");

        // The query leans towards Ana (axis 0) with a 0.5 tilt towards Luis (axis 1). That gives a
        // best cosine of 0.894, a runner-up of 0.447 and a gap of 0.447, with top listing both
        // people, best first.
        var (best, cos, gap, top) = bank.MatchQueries([Unit(0, 1, 0.5f)], topK: 3);

        Assert.Same(ana, best);
        Assert.Equal(0.894, cos, 3);
        Assert.Equal(0.894 - 0.447, gap, 3);
        Assert.Equal(new[] { "3307", "E-103" }, top.Select(s => s.Candidate.Id));

        // A new service on the same store sees both enrolments, so enrolment is persisted and not
        // only held in memory.
        var reloaded = new BiometricBankService(tmp.Store);
        Assert.Equal(2, reloaded.EnrolledCount);
        Assert.Equal("Ana López Ruiz", reloaded.MatchQueries([Unit(0)]).Best?.Nombre);
    }

    [Fact]
    public void SamePersonTwiceDoesNotShrinkTheGap()
    {
        using var tmp = new TempStore();
        var bank = new BiometricBankService(tmp.Store);
        bank.EnrollFace(new BiometricCandidate { Id = "1042", Nombre = "Laura Méndez Ortiz" }, Unit(0), "a.jpg");
        // Both enrolments share Id 1042. The second vector is axis 0 tilted by 0.1, with a cosine
        // of about 0.995 to the query.
        bank.EnrollFace(new BiometricCandidate { Id = "1042", Nombre = "Laura Méndez" }, Unit(0, 1, 0.1f), "b.jpg");

        var (_, cos, gap, top) = bank.MatchQueries([Unit(0)]);

        // With no other Id enrolled the gap equals the full 1.0, not 1.0 − 0.995, yet both rows
        // still appear in top.
        Assert.Equal(1.0, cos, 3);
        Assert.Equal(1.0, gap, 3);
        Assert.Equal(2, top.Count);
        // An empty query list gives no best match and a cosine of −1.
        var none = bank.MatchQueries([]);
        Assert.Null(none.Best);
        Assert.Equal(-1, none.BestCos);
    }

    [Fact]
    public void SearchCandidatesByKindAndText()
    {
        using var tmp = new TempStore();
        var bank = new BiometricBankService(tmp.Store);

        // Empty text with the "elementos" filter lists the bundled guards, all tagged elemento.
        var guards = bank.SearchCandidates("", "elementos");
        Assert.Equal(3, guards.Count);
        Assert.All(guards, c => Assert.Equal("elemento", c.TipoPersona));
        // A blank Puesto gets the default role of its bank.
        Assert.Equal("Elemento de Seguridad", guards.Single(c => c.Id == "E-102").Puesto);

        // Text is matched against plates as well as names, and case and surrounding spaces are
        // ignored. The "elementos" filter leaves out permit holders, so López finds nothing there.
        Assert.Equal("Jorge Salas Ruiz", Assert.Single(bank.SearchCandidates("ABC1234", "all")).Nombre);
        Assert.Equal("Ana López Ruiz", Assert.Single(bank.SearchCandidates("  LÓPEZ ", "marbetes")).Nombre);
        Assert.Empty(bank.SearchCandidates("López", "elementos"));
    }

    [Fact]
    public void BundledBinsWithTrailingBytesStillLoad()
    {
        using var tmp = new TempStore();
        var data = Path.Combine(AppContext.BaseDirectory, "data");
        var bins = new[] { "elementos_facial.bin", "marbetes_facial.bin" }.Select(f => Path.Combine(data, f)).ToArray();
        // The bundled bins in the output folder are overwritten, so their bytes are saved first
        // and restored in finally even if an assertion fails.
        var saved = bins.Select(File.ReadAllBytes).ToArray();
        try
        {
            // One 512-float row and two stray bytes, which are dropped.
            foreach (var bin in bins) File.WriteAllBytes(bin, new byte[512 * 4 + 2]);
            var bank = new BiometricBankService(tmp.Store);
            // The guard count, 3, comes from the meta file, while each bin now holds one whole row
            // of its 2050 bytes (512 × 4 + 2), giving 2 vectors in total.
            Assert.Equal(3, bank.ElementosCount);
            Assert.Equal(2, bank.TotalVectorsCount);
        }
        finally
        {
            for (int i = 0; i < bins.Length; i++) File.WriteAllBytes(bins[i], saved[i]);
        }
    }

    [Fact]
    public void ImportedBancoFolderLoadsOnlyWhenItsBinMatches()
    {
        using var tmp = new TempStore();
        var bank = new BiometricBankService(tmp.Store);
        var dir = Path.Combine(tmp.Dir, "banco");
        Directory.CreateDirectory(dir);
        var meta = new BancoMetaRootJson
        {
            Dim = 512,
            Items = { new() { Id = "B-1", Nombre = "Rosa Peña" }, new() { Id = "B-2", Nombre = "Iván Cruz", Categoria = "proveedores" } }
        };
        File.WriteAllText(Path.Combine(dir, "banco_fotos_facial_cache.meta.json"), JsonSerializer.Serialize(meta));
        // Two rows, along axes 7 and 9, make 2 × 512 × 4 = 4096 bytes, one row for each meta item
        // in order.
        var floats = Unit(7).Concat(Unit(9)).ToArray();
        var bytes = new byte[floats.Length * 4];
        Buffer.BlockCopy(floats, 0, bytes, 0, bytes.Length);
        File.WriteAllBytes(Path.Combine(dir, "banco_fotos_facial_cache.bin"), bytes);

        Assert.True(bank.TryLoadBancoFotos(dir));
        Assert.Equal(2, bank.BancoFotosCount);
        // Axis 9 is row 1, the second item, so the match is Iván Cruz, and his categoria shows up
        // as Puesto.
        var best = bank.MatchQueries([Unit(9)]).Best;
        Assert.Equal("Iván Cruz", best?.Nombre);
        Assert.Equal("proveedores", best?.Puesto);

        // Dropping 4 bytes leaves 4092, which is not two whole rows. The load is refused, and the
        // 2 entries loaded earlier remain.
        File.WriteAllBytes(Path.Combine(dir, "banco_fotos_facial_cache.bin"), bytes[..^4]);
        Assert.False(bank.TryLoadBancoFotos(dir));
        Assert.Equal(2, bank.BancoFotosCount);
        // A folder that does not exist also returns false instead of throwing.
        Assert.False(bank.TryLoadBancoFotos(Path.Combine(tmp.Dir, "missing")));
    }
}
