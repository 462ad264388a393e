/*
 * Renders a player's visible meshes into an off-screen texture for a portrait, using one hidden
 * rig that holds a camera and a directional light. Render calls Ensure to create or resize the
 * texture and build the rig once, rebuilds the layer mask when the player changes or three seconds
 * have passed, then places the camera on a circle around a point above the player and renders a
 * single frame. The light is switched on only for that frame. Dispose destroys the rig and
 * texture, and the next Render rebuilds them.
 */
using UnityEngine;

namespace VelriRen.HallOfArms
{
    internal sealed class CharacterPreview
    {
        private const float Distance = 3.6f;
        private const float Height = 0.95f;
        private const float Fov = 30f;
        private const float Slab = 1.3f;

        private GameObject _rig;
        private Camera _camera;
        private Light _light;
        private RenderTexture _texture;
        private Player _layersFor;
        private int _mask;
        private float _nextLayerScan;
        /// <summary>
        /// Degrees added to the player's heading; at 0 the camera sits along the player's forward
        /// direction and faces back toward them.
        /// </summary>
        public float Yaw;

        public Texture Texture => _texture;

        public void Render(Player player, int width, int height)
        {
            if (player == null) return;
            Ensure(width, height);

            if (_layersFor != player || Time.time >= _nextLayerScan)
            {
                _mask = LayersOf(player);
                _layersFor = player;
                _nextLayerScan = Time.time + 3f;
            }
            // A zero mask means no renderers were found, so nothing is drawn and the texture keeps
            // its last image.
            if (_mask == 0) return;

            var focus = player.transform.position + Vector3.up * Height;
            var turn = Quaternion.Euler(0f, player.transform.eulerAngles.y + Yaw, 0f);
            var eye = focus + turn * Vector3.forward * Distance;
            _rig.transform.position = eye;
            _rig.transform.rotation = Quaternion.LookRotation(focus - eye, Vector3.up);

            _camera.cullingMask = _mask;
            _light.cullingMask = _mask;
            // The clip planes keep only what lies within Slab of the focus distance, here 2.3 to
            // 4.9 units from the eye, so nearby scenery on the same layers is cut away.
            _camera.nearClipPlane = Distance - Slab;
            _camera.farClipPlane = Distance + Slab;
            _light.enabled = true;
            // The finally block turns the light off even if rendering throws.
            try
            {
                _camera.Render();
            }
            finally
            {
                _light.enabled = false;
            }
        }

        private void Ensure(int width, int height)
        {
            // For example, a request of 2000 by 40 becomes 1024 by 64, and the size check compares
            // the clamped values.
            width = Mathf.Clamp(width, 64, 1024);
            height = Mathf.Clamp(height, 64, 1024);
            if (_texture == null || _texture.width != width || _texture.height != height)
            {
                if (_texture != null)
                {
                    _texture.Release();
                    Object.Destroy(_texture);
                }
                // Real alpha so the silhouette stays transparent over ornate chrome.
                _texture = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32)
                {
                    name = "VikingOS hall preview",
                    antiAliasing = 2
                };
                _texture.Create();
                // An existing camera must be pointed at the replacement texture.
                if (_camera != null) _camera.targetTexture = _texture;
            }
            if (_rig != null) return;

            _rig = new GameObject("VikingOS hall preview rig");
            Object.DontDestroyOnLoad(_rig);
            _camera = _rig.AddComponent<Camera>();
            // Disabled so it draws only when Render calls it.
            _camera.enabled = false;
            _camera.clearFlags = CameraClearFlags.SolidColor;
            _camera.backgroundColor = new Color(0f, 0f, 0f, 0f);
            _camera.fieldOfView = Fov;
            _camera.allowHDR = false;
            _camera.allowMSAA = true;
            _camera.useOcclusionCulling = false;
            _camera.targetTexture = _texture;

            _light = _rig.AddComponent<Light>();
            _light.type = LightType.Directional;
            _light.intensity = 1.1f;
            _light.color = new Color(1f, 0.93f, 0.82f);
            _light.shadows = LightShadows.None;
            _light.enabled = false;
        }

        private static int LayersOf(Player player)
        {
            var mask = 0;
            var seen = new System.Collections.Generic.HashSet<int>();
            // Inactive children are skipped.
            foreach (var renderer in player.GetComponentsInChildren<Renderer>(false))
            {
                // Particle effects on the character don't belong in a portrait.
                if (renderer.GetType().Name == "ParticleSystemRenderer") continue;
                // Each layer adds its bit once; renderers on layers 9 and 12 give a mask of 512 +
                // 4096 = 4608.
                if (seen.Add(renderer.gameObject.layer)) mask |= 1 << renderer.gameObject.layer;
            }
            return mask;
        }

        public void Dispose()
        {
            if (_rig != null) Object.Destroy(_rig);
            if (_texture != null)
            {
                _texture.Release();
                Object.Destroy(_texture);
            }
            // Clearing both fields makes the next Ensure build a new rig and texture.
            _rig = null;
            _texture = null;
        }
    }
}
