/*
 * Replaces a UI graphic's four-vertex quad with a 64-segment triangle fan that traces an ellipse
 * inside the quad, scaled by Reach. The UVs are mapped the same way, so the texture is cut to a
 * disc. Changing Reach marks the vertices dirty so ModifyMesh runs again, and any mesh that is not
 * exactly four vertices is left unchanged.
 */
using UnityEngine;
using UnityEngine.UI;

namespace VelriRen.Skin
{
    // Trims a graphic's quad to a disc inside its UVs.
    public sealed class MinimapDisc : BaseMeshEffect
    {
        /// <summary>
        /// Gives 65 vertices (the centre plus 64 on the rim) and 64 triangles.
        /// </summary>
        private const int Segments = 64;

        /// <summary>
        /// Radius as a fraction of the quad's half-extents: 1 touches the edges and 0.5 reaches
        /// halfway. Near-equal values are ignored so no rebuild is triggered.
        /// </summary>
        public float Reach {
            get => _reach;
            set {
                if (Mathf.Approximately(_reach, value)) return;
                _reach = value;
                if (graphic != null) graphic.SetVerticesDirty();
            }
        }

        private float _reach = 1f;

        public override void ModifyMesh(VertexHelper vh)
        {
            // Sliced or tiled graphics, which have more than four vertices, and inactive effects
            // keep their original mesh.
            if (!IsActive() || vh.currentVertCount != 4) return;

            UIVertex[] v = new UIVertex[4];
            for (int i = 0; i < 4; i++) vh.PopulateUIVertex(ref v[i], i);

            // The extremes are picked by position, so the order of the quad's vertices does not
            // matter.
            int left = 0, right = 0, bottom = 0, top = 0;
            for (int i = 1; i < 4; i++)
            {
                if (v[i].position.x < v[left].position.x) left = i;
                if (v[i].position.x > v[right].position.x) right = i;
                if (v[i].position.y < v[bottom].position.y) bottom = i;
                if (v[i].position.y > v[top].position.y) top = i;
            }

            Vector2 c = new Vector2((v[left].position.x + v[right].position.x) * 0.5f,
                                    (v[bottom].position.y + v[top].position.y) * 0.5f);
            Vector2 half = new Vector2((v[right].position.x - v[left].position.x) * 0.5f,
                                       (v[top].position.y - v[bottom].position.y) * 0.5f);
            // A quad with zero width or height is left as it is.
            if (half.x <= 0f || half.y <= 0f) return;

            // The UV centre and half-extents come from the same extreme vertices, so UVs follow
            // position in a straight line: a quad from (-50,-50) to (50,50) with UVs from 0 to 1
            // gives uvC (0.5,0.5) and uvHalf (0.5,0.5).
            Vector2 uvC = new Vector2((v[right].uv0.x + v[left].uv0.x) * 0.5f,
                                      (v[top].uv0.y + v[bottom].uv0.y) * 0.5f);
            Vector2 uvHalf = new Vector2((v[right].uv0.x - v[left].uv0.x) * 0.5f,
                                         (v[top].uv0.y - v[bottom].uv0.y) * 0.5f);
            // Every new vertex takes the first vertex's colour, so per-corner colours are lost.
            Color32 col = v[0].color;

            vh.Clear();
            vh.AddVert(c, col, uvC);
            for (int i = 0; i < Segments; i++)
            {
                // For example, i=16 gives a=π/2, so the vertex lands at c+(0, Reach·half.y) with
                // UV y at 0.5+0.5·Reach.
                float a = i * Mathf.PI * 2f / Segments;
                float ca = Mathf.Cos(a), sa = Mathf.Sin(a);
                vh.AddVert(c + new Vector2(_reach * half.x * ca, _reach * half.y * sa),
                           col, uvC + new Vector2(_reach * uvHalf.x * ca, _reach * uvHalf.y * sa));
            }
            // The modulo closes the fan: i=63 gives triangle (0,64,1).
            for (int i = 0; i < Segments; i++) vh.AddTriangle(0, 1 + i, 1 + (i + 1) % Segments);
        }
    }
}
