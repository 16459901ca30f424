/*
 * Checks CameraCatalogService over a TempStore. The bundled catalogue fills both the facial and
 * ALPR lists, and ResolveCamera accepts ids, bare numbers and addresses in loose forms. Cameras
 * saved with SaveOrAddCamera, whether new or edited, persist for a new service on the same store.
 */
using PriraLix.Models;
using PriraLix.Services.Data;

namespace PriraLix.Tests;

public class CameraCatalogTests
{
    [Fact]
    public void BundledCatalogueFeedsBothWalls()
    {
        using var tmp = new TempStore();
        var catalog = new CameraCatalogService(tmp.Store);

        Assert.Contains(catalog.FacialCameras, c => c.Id == "CAM-153");
        Assert.Contains(catalog.AlprCameras, c => c.Id == "CAM-220");
    }

    /// <summary>
    /// Case, the separator ("-", "_" or a space) and leading zeros are ignored: "cam_0087" and "CAM
    /// 87" both become number 87, written as CAM-087 with three digits.
    /// </summary>
    [Theory]
    [InlineData("CAM-187", "CAM-187")]
    [InlineData("cam-187", "CAM-187")]
    [InlineData("187", "CAM-187")]
    [InlineData("cam_0087", "CAM-087")]
    [InlineData("CAM 87", "CAM-087")]
    public void ResolveCameraByIdAndNumberForms(string input, string expectedId)
    {
        using var tmp = new TempStore();
        var catalog = new CameraCatalogService(tmp.Store);

        Assert.Equal(expectedId, catalog.ResolveCamera(input).Id);
    }

    [Fact]
    public void ResolveCameraByIpAndUnknownNumber()
    {
        using var tmp = new TempStore();
        var catalog = new CameraCatalogService(tmp.Store);
        catalog.SaveOrAddCamera(new CameraInfo { Id = "CAM-901", Numero = 901, Ip = "cam901.local" });

        // Addresses are matched case-insensitively.
        Assert.Equal("CAM-901", catalog.ResolveCamera("CAM901.LOCAL").Id);
        // A number not in the catalogue still resolves to a camera with the padded id, but that
        // camera is not added to AllCameras.
        var unknown = catalog.ResolveCamera("7");
        Assert.Equal("CAM-007", unknown.Id);
        Assert.DoesNotContain(catalog.AllCameras, c => c.Id == "CAM-007");
    }

    [Fact]
    public void SavedCameraAndOverrideSurviveReload()
    {
        using var tmp = new TempStore();
        var catalog = new CameraCatalogService(tmp.Store);
        catalog.SaveOrAddCamera(new CameraInfo { Id = "CAM-900", Numero = 900, Zone = "Patio", Ip = "127.0.0.1:18081", IsAlprEnabled = true });
        var cam153 = catalog.ResolveCamera("CAM-153");
        // The resolved bundled camera is edited in place and saved back. After reload it keeps the
        // new Ip and, with facial recognition turned off, leaves FacialCameras.
        cam153.Ip = "127.0.0.1:18082";
        cam153.IsFacialEnabled = false;
        catalog.SaveOrAddCamera(cam153);

        var reloaded = new CameraCatalogService(tmp.Store);

        var added = reloaded.ResolveCamera("900");
        Assert.Equal("127.0.0.1:18081", added.Ip);
        Assert.Contains(reloaded.AlprCameras, c => c.Id == "CAM-900");
        Assert.Equal("127.0.0.1:18082", reloaded.ResolveCamera("CAM-153").Ip);
        Assert.DoesNotContain(reloaded.FacialCameras, c => c.Id == "CAM-153");
    }
}
