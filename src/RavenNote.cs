using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace TALTATO.TotemOfSongs
{
    // A note painted on the bird's chest, in front of its harness. The triangles of the chest under the note
    // are copied into a second sub-mesh, lifted a little off the skin and drawn with a material carrying the note.
    //
    // The bird is posed for a moment and its mesh skinned by hand, so the patch is chosen from where the
    // vertices really are rather than from the bind pose.
    internal static class RavenNote
    {
        // The side of the note as a share of the distance from the hip to the neck.
        private const float Side = 0.3f;

        // How far below the middle of the harness front the ray is cast, as a share of the note's side.
        private const float Lower = 0.3f;

        // How strongly the note glows, as a share of the material's own emission colour.
        private const float Glow = 0.4f;
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");
        private static readonly int EmissionMapId = Shader.PropertyToID("_EmissionMap");
        private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");
        private static readonly int BumpMapId = Shader.PropertyToID("_BumpMap");
        private static readonly int MetalMapId = Shader.PropertyToID("_MetallicGlossMap");

        // Triangles whose vertices follow the neck more than this on average are left out: they move with the head.
        private const float MaxNeck = 0.2f;

        // How far the copied vertices are moved out along their normals, so the note is not drawn into the skin.
        private const float Lift = 0.003f;
        private static readonly Color32 NoteColour = new Color32(58, 182, 208, 255);

        private const int TexSize = 64;

        // The mesh the note was last built for and the mesh built from it.
        private static Mesh s_from;
        private static Mesh s_mesh;

        private static Material s_mat;

        /// <summary>
        /// Swaps the renderer's mesh for one carrying the note and adds the note's material. Nothing changes
        /// when no note can be placed on this bird.
        /// </summary>
        /// <param name="harness">The vertices that make up the harness.</param>
        internal static void Put(SkinnedMeshRenderer smr, GameObject seat, Animator anim, HashSet<int> harness,
            bool log)
        {
            Mesh mesh = smr.sharedMesh;
            Material[] mats = smr.sharedMaterials;
            if (mesh == null || mats.Length != 1 || mats[0] == null || anim == null || harness == null)
            {
                return;
            }
            // One built mesh is cached for the last source mesh; a different mesh rebuilds it, and
            // a failed build is not retried until the mesh changes.
            if (mesh != s_from)
            {
                s_from = mesh;
                s_mesh = null;
                try
                {
                    s_mesh = Build(smr, seat, anim, harness, log);
                }
                catch (Exception e)
                {
                    Plugin.Instance.Warn("raven note", e);
                }
                if (s_mesh != null)
                {
                    // A note material is made only for a built mesh; with the same source mesh,
                    // the material from the earlier build is reused.
                    s_mat = NoteMaterial(mats[0]);
                }
            }
            if (s_mesh == null || s_mat == null)
            {
                return;
            }
            smr.sharedMesh = s_mesh;
            // The second material draws the second sub-mesh that Build adds.
            smr.sharedMaterials = new Material[] { mats[0], s_mat };
        }

        /// <summary>A copy of the bird's mesh with the note's patch of chest added as a second sub-mesh.</summary>
        /// <param name="harness">Every vertex the harness is made of.</param>
        private static Mesh Build(SkinnedMeshRenderer smr, GameObject seat, Animator anim,
            HashSet<int> harness, bool log)
        {
            Mesh mesh = smr.sharedMesh;

            // Only a readable mesh with a single material and no blend shapes can be read and extended here.
            if (!mesh.isReadable || mesh.subMeshCount != 1 || mesh.blendShapeCount > 0)
            {
                return null;
            }

            Vector3[] vertices = mesh.vertices;
            Vector3[] normals = mesh.normals;
            BoneWeight[] weights = mesh.boneWeights;
            Matrix4x4[] binds = mesh.bindposes;
            Transform[] bones = smr.bones;
            int[] tris = mesh.triangles;
            // Skinning below indexes all four arrays per vertex and pairs each bone with its bind
            // pose, so the lengths must agree.
            if (normals.Length != vertices.Length || weights.Length != vertices.Length
                || bones == null || binds.Length != bones.Length)
            {
                return null;
            }

            Transform hip = Bone(bones, "Hip");
            Transform neck = Bone(bones, "Neck");
            if (hip == null || neck == null)
            {
                return null;
            }

            float[] neckW = new float[vertices.Length];
            for (int i = 0; i < vertices.Length; i++)
            {
                neckW[i] = OnNeck(bones, neck, weights[i]);
            }
            Vector3[] pos = new Vector3[vertices.Length];
            Vector3[] nrm = new Vector3[vertices.Length];
            float[] nrmLen = new float[vertices.Length];
            Vector3 hipP;
            Vector3 neckP;
            Vector3 forward;

            // The seat is switched on and posed just long enough to skin the mesh by hand.
            seat.SetActive(true);
            try
            {
                // The trigger and RunOn pose the bird before its bones are read, so the positions
                // match how it is shown.
                anim.SetTrigger("teleportin");
                TotemRaven.RunOn(anim);

                Matrix4x4[] skin = new Matrix4x4[bones.Length];
                for (int b = 0; b < bones.Length; b++)
                {
                    // A missing bone gets a zero matrix, so its share of a vertex collapses to the
                    // origin instead of throwing.
                    skin[b] = bones[b] != null ? bones[b].localToWorldMatrix * binds[b] : Matrix4x4.zero;
                }

                for (int v = 0; v < vertices.Length; v++)
                {
                    BoneWeight w = weights[v];
                    pos[v] = w.weight0 * skin[w.boneIndex0].MultiplyPoint3x4(vertices[v])
                        + w.weight1 * skin[w.boneIndex1].MultiplyPoint3x4(vertices[v])
                        + w.weight2 * skin[w.boneIndex2].MultiplyPoint3x4(vertices[v])
                        + w.weight3 * skin[w.boneIndex3].MultiplyPoint3x4(vertices[v]);
                    Vector3 n = w.weight0 * skin[w.boneIndex0].MultiplyVector(normals[v])
                        + w.weight1 * skin[w.boneIndex1].MultiplyVector(normals[v])
                        + w.weight2 * skin[w.boneIndex2].MultiplyVector(normals[v])
                        + w.weight3 * skin[w.boneIndex3].MultiplyVector(normals[v]);
                    nrmLen[v] = n.magnitude;
                    // The length before normalizing is kept so the lift can later be scaled back
                    // into bind-pose units.
                    nrm[v] = nrmLen[v] > 1e-6f ? n / nrmLen[v] : Vector3.zero;
                }

                hipP = hip.position;
                neckP = neck.position;
                forward = seat.transform.forward;
            }
            finally
            {
                // The seat is switched off again even when skinning throws.
                seat.SetActive(false);
            }

            forward.y = 0f;
            if (forward.sqrMagnitude < 1e-6f)
            {
                // The seat faces straight up or down, so there is no front to speak of.
                return null;
            }
            forward.Normalize();

            // The middle of the part of the harness that faces forward.
            Vector3 front = Vector3.zero;
            int frontCount = 0;
            foreach (int v in harness)
            {
                // Only harness vertices facing forward by more than 0.3 in cosine, about 73
                // degrees off at most, count toward the front.
                if (v < 0 || v >= vertices.Length || Vector3.Dot(nrm[v], forward) <= 0.3f)
                {
                    continue;
                }
                front += pos[v];
                frontCount++;
            }
            if (frontCount == 0)
            {
                if (log)
                {
                    Plugin.Instance.LogInfo("[totem] raven note: no harness on the front of the bird, no note");
                }
                return null;
            }
            front /= frontCount;

            // With hip and neck 1 m apart, the note is 0.3 m on a side and the ray starts 0.09 m
            // below the harness front.
            float width = Side * Vector3.Distance(hipP, neckP);

            // Cast back from well in front of the bird, a little below the harness, to find the chest.
            Vector3 seated;
            Vector3 seatedN;
            // The ray starts 10 units out front, so the whole bird lies between its origin and the
            // chest.
            if (!Cast(front + Vector3.down * (Lower * width) + forward * 10f, -forward, pos, nrm, tris, neckW,
                out seated, out seatedN))
            {
                if (log)
                {
                    Plugin.Instance.LogInfo("[totem] raven note: no chest behind the harness, no note");
                }
                return null;
            }
            // Triangles are hit from either side, so the normal is turned to face forward.
            if (Vector3.Dot(seatedN, forward) < 0f)
            {
                seatedN = -seatedN;
            }

            // The note stands upright along the body: its up is the hip-to-neck direction laid onto the chest.
            Vector3 toNeck = neckP - hipP;
            Vector3 lean = toNeck - seatedN * Vector3.Dot(toNeck, seatedN);
            if (lean.sqrMagnitude < 1e-6f)
            {
                return null;
            }
            lean.Normalize();
            // The across axis, perpendicular to both up and the surface normal, so u and v form a
            // right-handed frame on the chest.
            Vector3 planeAxis = Vector3.Cross(lean, -seatedN);

            Dictionary<int, int> renumber = new Dictionary<int, int>();
            List<int> used = new List<int>();
            List<int> panel = new List<int>();
            List<Vector2> uvs = new List<Vector2>();
            float neckSum = 0f;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                int p = tris[i];
                int q = tris[i + 1];
                int r = tris[i + 2];
                // The sum of three neck weights over 0.6 means an average above MaxNeck.
                if (neckW[p] + neckW[q] + neckW[r] > MaxNeck * 3f)
                {
                    continue;
                }
                Vector3 n = nrm[p] + nrm[q] + nrm[r];
                if (Vector3.Dot(n, seatedN) <= 0.3f * n.magnitude)
                {
                    // Facing away from the note. The normals' sum need not be of unit length, hence the magnitude.
                    continue;
                }
                float minU = float.MaxValue;
                float maxU = float.MinValue;
                float minV = float.MaxValue;
                float maxV = float.MinValue;
                bool floats = false;
                for (int k = 0; k < 3; k++)
                {
                    Vector3 c = pos[tris[i + k]] - seated;
                    float u = Vector3.Dot(c, planeAxis) / width;
                    float v = Vector3.Dot(c, lean) / width;
                    // Vertices more than half a note's side off the chest plane belong to another
                    // part of the body and drop the whole triangle.
                    if (Mathf.Abs(Vector3.Dot(c, seatedN)) > 0.5f * width)
                    {
                        floats = true;
                    }
                    minU = Mathf.Min(minU, u);
                    maxU = Mathf.Max(maxU, u);
                    minV = Mathf.Min(minV, v);
                    maxV = Mathf.Max(maxV, v);
                }
                // A triangle is kept when its box in note space overlaps the unit square around
                // the hit point; its UVs may run past 0 to 1 and the clamped texture covers that.
                if (floats || maxU < -0.5f || minU > 0.5f || maxV < -0.5f || minV > 0.5f)
                {
                    continue;
                }
                for (int k = 0; k < 3; k++)
                {
                    int v = tris[i + k];
                    if (!renumber.TryGetValue(v, out int nv))
                    {
                        // Each kept vertex is copied once and numbered after all original
                        // vertices, so the original sub-mesh is untouched.
                        nv = vertices.Length + used.Count;
                        renumber[v] = nv;
                        used.Add(v);
                        neckSum += neckW[v];
                        Vector3 c = pos[v] - seated;
                        // UVs put the hit point at (0.5, 0.5) and one note side across the whole
                        // range.
                        uvs.Add(new Vector2(Vector3.Dot(c, planeAxis) / width + 0.5f,
                            Vector3.Dot(c, lean) / width + 0.5f));
                    }
                    panel.Add(nv);
                }
            }

            if (log)
            {
                Plugin.Instance.LogInfo("[totem] raven note: harness front " + frontCount + " vertices, "
                    + (front.y - hipP.y).ToString("0.000") + " m over the hip (neck "
                    + (neckP.y - hipP.y).ToString("0.000") + "); chest at " + (seated.y - hipP.y).ToString("0.000")
                    + " m, facing " + Vector3.Angle(seatedN, forward).ToString("0")
                    + "° from the front, body " + Vector3.Angle(toNeck, Vector3.up).ToString("0") + "° from upright; "
                    + (panel.Count / 3) + " triangles, note " + width.ToString("0.000") + " m, neck weight "
                    + (used.Count > 0 ? neckSum / used.Count : 0f).ToString("0.00"));
            }
            if (panel.Count == 0)
            {
                return null;
            }

            Mesh m = UnityEngine.Object.Instantiate(mesh);
            m.name = mesh.name + "_taltato_note";

            List<Vector3> vertexList = new List<Vector3>(vertices);
            List<Vector3> normalList = new List<Vector3>(normals);
            List<Vector2> uv = new List<Vector2>();
            mesh.GetUVs(0, uv);
            // Every vertex stream must keep one entry per vertex, so a mesh without a full first
            // UV set is not extended.
            if (uv.Count != vertices.Length)
            {
                UnityEngine.Object.Destroy(m);
                return null;
            }
            List<BoneWeight> weight = new List<BoneWeight>(weights);
            for (int i = 0; i < used.Count; i++)
            {
                int j = used[i];
                // The lift is divided by the skinned normal's length, so it comes out at Lift once
                // posed.
                vertexList.Add(vertices[j] + normals[j] * (nrmLen[j] > 1e-6f ? Lift / nrmLen[j] : 0f));
                normalList.Add(normals[j]);
                uv.Add(uvs[i]);
                // The copies keep their source's bone weights, so the patch moves with the chest
                // it was cut from.
                weight.Add(weights[j]);
            }
            m.SetVertices(vertexList);
            m.SetNormals(normalList);
            m.SetUVs(0, uv);

            Vector4[] tangents = mesh.tangents;
            if (tangents.Length == vertices.Length)
            {
                List<Vector4> tangentList = new List<Vector4>(tangents);
                foreach (int j in used)
                {
                    tangentList.Add(tangents[j]);
                }
                m.SetTangents(tangentList);
            }
            // Any further UV sets and colours are copied for the new vertices too, so every stream keeps one
            // entry per vertex.
            for (int u = 1; u < 8; u++)
            {
                if (mesh.HasVertexAttribute(VertexAttribute.TexCoord0 + u))
                {
                    List<Vector4> more = new List<Vector4>();
                    mesh.GetUVs(u, more);
                    if (more.Count == vertices.Length)
                    {
                        foreach (int j in used)
                        {
                            more.Add(more[j]);
                        }
                        m.SetUVs(u, more);
                    }
                }
            }
            if (mesh.HasVertexAttribute(VertexAttribute.Color))
            {
                List<Color32> colors = new List<Color32>(mesh.colors32);
                if (colors.Count == vertices.Length)
                {
                    foreach (int j in used)
                    {
                        colors.Add(colors[j]);
                    }
                    m.SetColors(colors);
                }
            }
            m.boneWeights = weight.ToArray();

            // The original triangles stay in sub-mesh 0; the patch becomes sub-mesh 1.
            m.subMeshCount = 2;
            m.SetTriangles(panel, 1);
            m.RecalculateBounds();
            return m;
        }

    // The share of a vertex's weight that comes from under the neck bone, across all four influences.
    private static float OnNeck(Transform[] bones, Transform neck, BoneWeight w)
    {
        return Under(bones, neck, w.boneIndex0) * w.weight0
            + Under(bones, neck, w.boneIndex1) * w.weight1
            + Under(bones, neck, w.boneIndex2) * w.weight2
            + Under(bones, neck, w.boneIndex3) * w.weight3;
    }

    private static float Under(Transform[] bones, Transform neck, int i)
    {
        // A bone counts as under the neck when it is the neck itself or any bone beneath it.
        return i >= 0 && i < bones.Length && bones[i] != null && bones[i].IsChildOf(neck) ? 1f : 0f;
    }

    private static Transform Bone(Transform[] bones, string name)
    {
        foreach (Transform b in bones)
        {
            if (b != null && b.name == name)
            {
                return b;
            }
        }
        return null;
    }

        /// <summary>The first triangle a ray from <paramref name="from"/> along <paramref name="dir"/> hits.</summary>
        /// <param name="at">The point it hit at, and the way that surface faces.</param>
        private static bool Cast(Vector3 from, Vector3 dir, Vector3[] p, Vector3[] pn, int[] tris, float[] neckW,
            out Vector3 at, out Vector3 atN)
        {
            // Tested against the posed positions rather than the bind pose.
            float best = float.MaxValue;
            atN = Vector3.zero;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                int a = tris[i];
                int b = tris[i + 1];
                int c = tris[i + 2];
                if (neckW[a] + neckW[b] + neckW[c] > MaxNeck * 3f)
                {
                    continue;
                }
                if (Ray(from, dir, p[a], p[b], p[c], out float t, out float u, out float v) && t < best)
                {
                    best = t;
                    // The surface normal at the hit is blended from the posed vertex normals by
                    // barycentric weight.
                    atN = pn[a] * (1f - u - v) + pn[b] * u + pn[c] * v;
                }
            }
            // With no hit, best stays at float.MaxValue and the returned point is meaningless.
            at = from + dir * best;
            if (best == float.MaxValue || atN.sqrMagnitude < 1e-6f)
            {
                return false;
            }
            atN.Normalize();
            return true;
        }

        /// <summary>Möller-Trumbore, hitting either side of the triangle.</summary>
        /// <param name="u">How far along the two edges the hit is: a + u(b-a) + v(c-a).</param>
        private static bool Ray(Vector3 from, Vector3 dir, Vector3 a, Vector3 b, Vector3 c,
            out float t, out float u, out float v)
        {
            t = u = v = 0f;
            Vector3 e1 = b - a;
            Vector3 e2 = c - a;
            Vector3 p = Vector3.Cross(dir, e2);
            float det = Vector3.Dot(e1, p);
            // A determinant near zero means the ray runs parallel to the triangle's plane.
            if (Mathf.Abs(det) < 1e-9f)
            {
                return false;
            }
            float invDet = 1f / det;
            Vector3 s = from - a;
            u = Vector3.Dot(s, p) * invDet;
            if (u < 0f || u > 1f)
            {
                return false;
            }
            Vector3 q = Vector3.Cross(s, e1);
            v = Vector3.Dot(dir, q) * invDet;
            if (v < 0f || u + v > 1f)
            {
                return false;
            }
            t = Vector3.Dot(e2, q) * invDet;
            // Only hits in front of the ray's origin count.
            return t > 0f;
        }

        private static Material NoteMaterial(Material from)
        {
            Texture2D note = Quaver.Texture(NoteColour, TexSize, false);
            if (note == null)
            {
                return null;
            }

            // The bird's own material with the note as its picture.
            Material m = new Material(from);
            m.name = "TheHugin_taltato_note";
            m.SetTexture(MainTexId, note);
            // The bird's tiling and offset are reset so the note fills 0 to 1 in the patch UVs.
            m.SetTextureScale(MainTexId, Vector2.one);
            m.SetTextureOffset(MainTexId, Vector2.zero);

            // The note glows in its own shape.
            if (m.HasProperty(EmissionMapId))
            {
                m.SetTexture(EmissionMapId, note);
            }

            // Dimmed below the material's own emission colour.
            if (m.HasProperty(EmissionColorId))
            {
                Color e = m.GetColor(EmissionColorId);
                // With an emission colour of (1, 0.5, 0) the note glows at (0.4, 0.2, 0); alpha is
                // left as it was.
                m.SetColor(EmissionColorId, new Color(e.r * Glow, e.g * Glow, e.b * Glow, e.a));
            }

            // The bird's normal and metal maps belong to its own picture, not the note's, so they are taken out.
            if (m.HasProperty(BumpMapId))
            {
                m.SetTexture(BumpMapId, null);
            }
            if (m.HasProperty(MetalMapId))
            {
                m.SetTexture(MetalMapId, null);
            }
            // The keywords are switched off as well, so the shader no longer samples the cleared
            // maps.
            m.DisableKeyword("_NORMALMAP");
            m.DisableKeyword("_METALLICGLOSSMAP");
            return m;
        }
    }
}
