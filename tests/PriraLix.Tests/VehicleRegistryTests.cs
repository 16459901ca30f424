/*
 * Checks how VehicleRegistryService matches plate reads against the vehicles held by a
 * default-constructed registry. The cases cover exact hits, near reads charged a cost per OCR
 * confusion, reads with one extra character, and reads too far off or too short to match.
 * Positional candidates recast a read onto plate templates and are then looked up exactly. Each
 * test gets a fresh registry, since xUnit builds a new class instance per test.
 */
using PriraLix.Models;
using PriraLix.Services.Data;

namespace PriraLix.Tests;

public class VehicleRegistryTests
{
    private readonly VehicleRegistryService _registry = new();

    [Fact]
    public void ExactPlateFindsTheRegisteredVehicle()
    {
        // The result is a nullable struct, so the hit is read through Value.
        var hit = _registry.FindVehicleByPlate("SKV509B");

        Assert.NotNull(hit);
        Assert.True(hit.Value.Exact);
        Assert.Equal("Laura Méndez Ortiz", hit.Value.Entry.Nombre);
        // The plate engine compares this form with stored events' Placa.
        Assert.Equal("SKV-509-B", hit.Value.Entry.PlacaFormatted);
        // A seven-character plate is formatted as three characters, a dash and four characters.
        Assert.Equal("ABC-1234", VehicleEntry.FormatPlate("ABC1234"));
    }

    [Fact]
    public void OneOcrConfusionCostsASwap()
    {
        var hit = _registry.FindVehicleByPlate("SKV5O9B");

        Assert.NotNull(hit);
        Assert.False(hit.Value.Exact);
        Assert.Equal("SKV509B", hit.Value.Entry.PlacaClean);
        // A single O-for-0 swap costs 0.35.
        Assert.Equal(0.35, hit.Value.Dist);
    }

    [Fact]
    public void EightCharacterReadDropsTheStrayCharacter()
    {
        // The leading "1" is an extra eighth character.
        var hit = _registry.FindVehicleByPlate("1PRT7781");

        Assert.NotNull(hit);
        Assert.Equal("PRT7781", hit.Value.Entry.PlacaClean);
        Assert.Equal(0.75, hit.Value.Dist);
    }

    [Theory]
    [InlineData("ZZZ9999")]
    [InlineData("SKV50")]
    public void UnrelatedOrShortReadMisses(string read)
    {
        // Both a read unlike any entry and a five-character read return null.
        Assert.Null(_registry.FindVehicleByPlate(read));
    }

    [Fact]
    public void PositionalCandidatesFindWhatTheFuzzySearchMisses()
    {
        // Four swaps (1.4) are past the fuzzy limit, but recast onto LLLDDDD the read is ABC1234.
        const string read = "48C1Z3A";
        Assert.Null(_registry.FindVehicleByPlate(read));

        var candidates = VehicleRegistryService.GenerateMxPositionalCandidates(read).ToList();
        // Candidates are tried in order until one is a registered plate, here after 4 changes.
        var found = candidates.First(c => _registry.TryGetExact(c.Plate) != null);

        Assert.Equal(("ABC1234", 4), found);
        // Candidates are expected in ascending order of change count.
        Assert.Equal(candidates.OrderBy(c => c.Changes).Select(c => c.Changes), candidates.Select(c => c.Changes));
        // A letter with no digit mapping ('X') rules out every template that wants a digit there.
        Assert.DoesNotContain(VehicleRegistryService.GenerateMxPositionalCandidates("ABCX234"), c => c.Plate.Length == 7);
    }

    [Theory]
    [InlineData("SKV509B", true)]
    [InlineData("ABC1234", true)]
    [InlineData("XY1234Z", true)]
    [InlineData("JK12LMN", true)]
    [InlineData("A12BCD", true)]
    [InlineData("CAM1234", false)]
    [InlineData("1234ABC", false)]
    [InlineData("AB12", false)]
    public void IsValidMxPlateFollowsTheTemplates(string plate, bool valid)
    {
        // CAM1234, 1234ABC and AB12 are expected to fail every template.
        Assert.Equal(valid, VehicleRegistryService.IsValidMxPlate(plate));
    }
}
