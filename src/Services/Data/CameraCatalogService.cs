/*
 * Keeps the camera list read from bundled JSON, with stored per-camera overrides merged over it,
 * and indexes the cameras by case-insensitive id and by number. SaveOrAddCamera updates memory and
 * persists the camera, and ResolveCamera turns a free-form id, number or IP into a camera,
 * building an unsaved one when nothing matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using PriraLix.Models;

namespace PriraLix.Services.Data
{
    public class CameraCatalogService
    {
        private readonly LocalDataStore _store;
        private readonly List<CameraInfo> _cameras = new();
        private readonly Dictionary<string, CameraInfo> _byId = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Only cameras with a positive Numero are indexed here, and a later camera with the same
        /// number takes over the slot.
        /// </summary>
        private readonly Dictionary<int, CameraInfo> _byNumero = new();

        public IReadOnlyList<CameraInfo> AllCameras => _cameras;
        /// <summary>
        /// Both filtered lists are rebuilt on every access.
        /// </summary>
        public IReadOnlyList<CameraInfo> FacialCameras => _cameras.Where(c => c.IsFacialEnabled && !string.IsNullOrWhiteSpace(c.Ip)).ToList();
        public IReadOnlyList<CameraInfo> AlprCameras => _cameras.Where(c => c.IsAlprEnabled && !string.IsNullOrWhiteSpace(c.Ip)).ToList();

        public CameraCatalogService(LocalDataStore store)
        {
            _store = store;
            LoadCatalog();
        }

        public void LoadCatalog()
        {
            _cameras.Clear();
            _byId.Clear();
            _byNumero.Clear();

            string candidatePath = Path.Combine(AppContext.BaseDirectory, "data", "cameras.json");
            // Without the bundled file the catalog stays empty, even when overrides are stored.
            if (File.Exists(candidatePath))
            {
                string jsonStr = File.ReadAllText(candidatePath);
                var list = JsonSerializer.Deserialize<List<CameraInfo>>(jsonStr) ?? new();
                
                var overrides = _store.LoadCameraOverrides();

                foreach (var item in list)
                {
                    if (overrides.TryGetValue(item.Id, out var ov))
                    {
                        item.Ip = ov.Ip;
                        item.Usuario = ov.Usuario;
                        item.Password = ov.Password;
                        item.IsFacialEnabled = ov.IsFacialEnabled;
                        item.IsAlprEnabled = ov.IsAlprEnabled;
                        item.CustomStreamUrl = ov.CustomStreamUrl;
                        // ROIs are replaced only when the override carries one, while the other
                        // fields are always overwritten.
                        if (ov.FacialRoi != null) item.FacialRoi = ov.FacialRoi;
                        if (ov.AlprRoi != null) item.AlprRoi = ov.AlprRoi;
                    }
                    AddOrReplaceInternal(item);
                }

                // Overrides with no bundled camera are added as cameras of their own.
                foreach (var ov in overrides.Values)
                {
                    if (!_byId.ContainsKey(ov.Id)) AddOrReplaceInternal(ov);
                }
            }
        }

        private void AddOrReplaceInternal(CameraInfo cam)
        {
            // A replaced camera's old number no longer leads to it.
            if (_byId.TryGetValue(cam.Id, out var old) && _byNumero.TryGetValue(old.Numero, out var oldByNum) && oldByNum == old) _byNumero.Remove(old.Numero);
            _byId[cam.Id] = cam;
            if (cam.Numero > 0) _byNumero[cam.Numero] = cam;

            // A replaced camera keeps its position in the list.
            int existingIdx = _cameras.FindIndex(x => x.Id.Equals(cam.Id, StringComparison.OrdinalIgnoreCase));
            if (existingIdx >= 0) _cameras[existingIdx] = cam;
            else _cameras.Add(cam);
        }

        public void SaveOrAddCamera(CameraInfo cam)
        {
            AddOrReplaceInternal(cam);
            _store.SaveCameraOverride(cam);
        }

        /// <summary>
        /// Changes credentials in memory only, and also overwrites credentials that came from
        /// overrides.
        /// </summary>
        public void ApplyDefaultCredentials(string user, string password)
        {
            foreach (var c in _cameras)
            {
                c.Usuario = user;
                c.Password = password;
            }
        }

        public CameraInfo ResolveCamera(string? camIdOrNum)
        {
            if (string.IsNullOrWhiteSpace(camIdOrNum))
                return _cameras.FirstOrDefault() ?? new CameraInfo { Id = "CAM-153", Numero = 153, Nombre = "CAM-153" };

            string raw = camIdOrNum.Trim().ToUpperInvariant();

            if (_byId.TryGetValue(raw, out var exact)) return exact;

            // The input is already uppercased. "cam_007" matches as 7 and "0153" as 153, while
            // five digits do not match.
            var m = Regex.Match(raw, @"^(?:CAM[-_ ]?)?0*(\d{1,4})$");
            if (m.Success && int.TryParse(m.Groups[1].Value, out int num))
            {
                if (_byNumero.TryGetValue(num, out var byNum)) return byNum;

                // Pads to three digits, so 7 becomes CAM-007 and 1234 stays CAM-1234.
                string idFormat = $"CAM-{num:D3}";
                if (_byId.TryGetValue(idFormat, out var byIdFmt)) return byIdFmt;

                // The built camera is not added to the catalog.
                return new CameraInfo { Id = idFormat, Numero = num, Nombre = $"Cámara {num}", Zone = $"Cámara {num}" };
            }

            var byIpAddr = _cameras.FirstOrDefault(c => string.Equals(c.Ip, raw, StringComparison.OrdinalIgnoreCase));
            if (byIpAddr != null) return byIpAddr;

            // Unmatched input becomes a camera numbered 0, named after the uppercased input.
            return new CameraInfo { Id = raw, Numero = 0, Nombre = raw, Zone = raw };
        }
    }
}
