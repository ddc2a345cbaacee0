/*
 * Puts a small, silent copy of the guard stone's raven on a totem and drives its coming and going.
 * Build finds the source raven through the ward prefab's GuidePoint and caches it statically. It
 * copies the raven's visual under an inactive seat, strips scripts, audio and rigidbodies, and
 * turns colliders into TotemCrow hover targets. It cuts the harness triangles from a mesh copy,
 * marks the cut with a RavenNote, and gathers glowing materials, particles and lights for Tint.
 * Come, Leave and Orphan set Animator triggers, and Update hides or destroys the bird after
 * 'poff'. The cut mesh, its source mesh and the cut vertex set are static and shared by every
 * raven.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace TALTATO.TotemOfSongs
{
    // One of the guard stone's ravens, set on the totem. The bird is copied from the guard stone's own prefab
    // and animated: 'teleportin' wakes it, 'away' is the state once it has left, 'poff' puffs it out.
    internal class TotemRaven : MonoBehaviour
    {
        /// <summary>
        /// Applied to offsets from the raven's root as well as to scales, so the bird and its
        /// copied colliders shrink together about the seat.
        /// </summary>
        private const float Size = 0.5f;                // half the guard stone raven's size

        private const float MaxLeave = 3f;              // longest wait for 'poff' before the bird is hidden

        /// <summary>
        /// Compared against a collider's largest extent times its scale in CopyCollider.
        /// </summary>
        private const float MaxCrowCollider = 1.5f;     // larger copied colliders are skipped

        /// <summary>
        /// Set only once a raven is found; a failed lookup leaves it null, so the next Build
        /// searches again.
        /// </summary>
        private static Raven s_hugin;

        /// <summary>
        /// Filled by FindGlows and recoloured through Tint.
        /// </summary>
        private readonly Glows m_glows = new Glows(true);

        // The renderers' own material copies, which Unity leaves behind with their renderers.
        private readonly System.Collections.Generic.List<Material> m_copies = new System.Collections.Generic.List<Material>();

        private float m_light = 1f;

        private Animator m_anim;
        /// <summary>
        /// Null is a valid colour here, so m_colored is kept apart to make the first Tint apply
        /// even when it passes null and light 1, the starting values.
        /// </summary>
        private Color? m_color;
        private bool m_colored;
        /// <summary>
        /// Zero means no leave is pending; otherwise it is the Time.time deadline that Update waits
        /// for.
        /// </summary>
        private float m_leaveUntil;
        /// <summary>
        /// Set by Orphan so that Update destroys the bird instead of hiding it.
        /// </summary>
        private bool m_destroyAtEnd;

        // The guard stone's raven, reached through its guide point; Hugin is preferred over Munin.
        private static Raven Hugin()
        {
            if (s_hugin != null)
            {
                return s_hugin;
            }

            // Without a ZNetScene, or without the ward prefab in it, no raven can be found and
            // Build returns null.
            GameObject gs = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Totem.WardPrefab) : null;
            var guide = gs != null ? gs.GetComponentInChildren<GuidePoint>(true) : null;
            if (guide == null || guide.m_ravenPrefab == null)
            {
                return null;
            }

            // Keeps the first raven seen unless a later non-Munin one replaces a Munin; for [Munin
            // A, Hugin B] it ends on B, for [Hugin B, Munin A] it stays on B, and with only Munins
            // the first one is kept.
            foreach (Raven raven in guide.m_ravenPrefab.GetComponentsInChildren<Raven>(true))
            {
                if (s_hugin == null || (s_hugin.m_isMunin && !raven.m_isMunin))
                {
                    s_hugin = raven;
                }
            }
            return s_hugin;
        }

        /// <summary>
        /// Returns null before anything is created when no source raven exists; otherwise the seat
        /// is returned still inactive, and the bird shows only once Come is called.
        /// </summary>
        internal static TotemRaven Build(Transform totem, Vector3 top)
        {
            Raven hugin = Hugin();
            if (hugin == null || hugin.m_visual == null)
            {
                return null;
            }

            var seat = new GameObject("TALTATO_Raven");
            seat.SetActive(false);   // woken after parenting, so Awake sees its parent
            seat.transform.SetParent(totem, false);
            seat.transform.position = top;

            // The bird is copied from the guard stone's own model, placed where it stands there, scaled down.
            Transform root = hugin.transform;
            Transform visual = hugin.m_visual.transform;
            var bird = UnityEngine.Object.Instantiate(hugin.m_visual, seat.transform, false);
            // The visual's offset from the raven root is rotated into the root's own frame and
            // halved; a visual one metre above an unrotated root sits half a metre above the seat.
            bird.transform.localPosition = Quaternion.Inverse(root.rotation) * (visual.position - root.position) * Size;
            bird.transform.localRotation = Quaternion.Inverse(root.rotation) * visual.rotation;
            // lossyScale folds in every parent scale of the prefab, so the copy starts from the
            // visual's full world size before the halving.
            bird.transform.localScale = visual.lossyScale * Size;

            // DestroyImmediate removes these within this call, so the searches further down in
            // Build no longer find them.
            foreach (MonoBehaviour b in bird.GetComponentsInChildren<MonoBehaviour>(true))
            {
                UnityEngine.Object.DestroyImmediate(b);
            }
            foreach (AudioSource a in bird.GetComponentsInChildren<AudioSource>(true))
            {
                UnityEngine.Object.DestroyImmediate(a);
            }

            // The model's colliders become hover targets for the totem; without a totem they are removed.
            var owner = totem.GetComponent<Totem>();
            // The array keeps its length after the loop below destroys its entries, so the copy
            // step and the log still see how many colliders the model had.
            Collider[] ownColliders = bird.GetComponentsInChildren<Collider>(true);
            foreach (Collider c in ownColliders)
            {
                if (owner == null)
                {
                    UnityEngine.Object.DestroyImmediate(c);
                    continue;
                }
                var crow = c.gameObject.AddComponent<TotemCrow>();
                crow.Totem = owner;
            }

            // Without colliders in the model, the raven's other colliders are copied, scaled down.
            if (owner != null && ownColliders.Length == 0)
            {
                // Each collider of the source raven outside its visual is offered to CopyCollider,
                // which may skip it for its type or size.
                foreach (Collider c in hugin.GetComponentsInChildren<Collider>(true))
                {
                    // Not those of the visual itself.
                    if (!c.transform.IsChildOf(visual))
                    {
                        CopyCollider(c, root, seat.transform, owner);
                    }
                }
            }

            // Lists every collider now under the seat, whether from the model or copied.
            if (Logging)
            {
                var cs = new System.Text.StringBuilder("[totem] crow hover ("
                    + ownColliders.Length + " in the model):");
                foreach (Collider c in seat.GetComponentsInChildren<Collider>(true))
                {
                    cs.Append(" " + c.GetType().Name + " on '" + c.name + "', layer "
                        + LayerMask.LayerToName(c.gameObject.layer) + ", trigger " + c.isTrigger
                        + ", scale " + c.transform.lossyScale.x.ToString("0.##") + ";");
                }
                Plugin.Instance.LogInfo(cs.ToString());
            }

            // Without a Rigidbody, physics does not move the copied bird away from its seat.
            foreach (Rigidbody rb in bird.GetComponentsInChildren<Rigidbody>(true))
            {
                UnityEngine.Object.DestroyImmediate(rb);
            }

            // The exclamation mark is hidden.
            string excl = hugin.m_exclamation != null ? Totem.PathUnder(hugin.m_exclamation.transform, visual) : null;
            Transform em = !string.IsNullOrEmpty(excl) ? bird.transform.Find(excl) : null;
            if (em != null)
            {
                em.gameObject.SetActive(false);
            }

            // The harness triangles are cut from a copy of the shared mesh; the original stays untouched.
            foreach (SkinnedMeshRenderer smr in bird.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Renderers sharing one mesh get the same cut copy through NoHarness's cache; a
                // null result leaves the renderer's original mesh in place.
                Mesh mh = NoHarness(smr);
                if (mh != null)
                {
                    smr.sharedMesh = mh;
                }
            }

            // Added while the seat is inactive, so its Update runs only after Come activates it.
            var raven = seat.AddComponent<TotemRaven>();
            raven.m_anim = bird.GetComponentInChildren<Animator>(true);
            // Driven from code; it needs no animation events.
            if (raven.m_anim != null)
            {
                raven.m_anim.fireEvents = false;
            }

            // A note is put where the harness was cut.
            foreach (SkinnedMeshRenderer smr in bird.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Only renderers that received the cut mesh get a note, and s_harness tells
                // RavenNote which vertices were cut.
                if (smr.sharedMesh != null && smr.sharedMesh == s_noHarness)
                {
                    RavenNote.Put(smr, seat, raven.m_anim, s_harness, Logging);
                }
            }

            raven.FindGlows(bird);
            return raven;
        }

        // A collider copied to the bird, scaled to it; sphere, capsule and box only, and none too large.
        private static void CopyCollider(Collider src, Transform root, Transform seat, Totem owner)
        {
            Vector3 s = src.transform.lossyScale;
            // The largest axis is used, so a non-uniform scale is judged by its biggest side;
            // lossyScale (1, 2, 1) gives 2 × 0.5 = 1.
            float scale = Mathf.Max(s.x, Mathf.Max(s.y, s.z)) * Size;

            var sphere = src as SphereCollider;
            var capsule = src as CapsuleCollider;
            var box = src as BoxCollider;

            // Sphere diameter, the longer of capsule height and diameter, or box diagonal; any
            // other type gets float.MaxValue so it fails the size test below.
            float extent = sphere != null ? 2f * sphere.radius
                : capsule != null ? Mathf.Max(capsule.height, 2f * capsule.radius)
                : box != null ? box.size.magnitude
                : float.MaxValue;
            // A sphere of radius 1 at scale 1 gives 2 > 1.5 and is skipped; radius 0.5 gives 1 and
            // is kept.
            if (extent * scale > MaxCrowCollider)
            {
                return;
            }

            var go = new GameObject("TALTATO_CrowCollider");
            go.layer = src.gameObject.layer;
            go.transform.SetParent(seat, false);
            go.transform.localPosition = Quaternion.Inverse(root.rotation) * (src.transform.position - root.position) * Size;
            go.transform.localRotation = Quaternion.Inverse(root.rotation) * src.transform.rotation;
            // Centre, radius and size below are copied unchanged, so the shrinking comes from this
            // scale alone.
            go.transform.localScale = src.transform.lossyScale * Size;

            Collider made = null;
            if (sphere != null)
            {
                var c = go.AddComponent<SphereCollider>();
                c.center = sphere.center;
                c.radius = sphere.radius;
                made = c;
            }
            else if (capsule != null)
            {
                var c = go.AddComponent<CapsuleCollider>();
                c.center = capsule.center;
                c.radius = capsule.radius;
                c.height = capsule.height;
                c.direction = capsule.direction;
                made = c;
            }
            else if (box != null)
            {
                var c = go.AddComponent<BoxCollider>();
                c.center = box.center;
                c.size = box.size;
                made = c;
            }
            // Reached when another collider type passes the size test, as when scale is 0 and
            // float.MaxValue × 0 is 0.
            if (made == null)
            {
                UnityEngine.Object.DestroyImmediate(go);
                return;
            }

            // The copy keeps the source's trigger flag, so it stays a trigger or a solid collider
            // as before.
            made.isTrigger = src.isTrigger;
            var crow = go.AddComponent<TotemCrow>();
            crow.Totem = owner;
        }

        // The mesh without the harness triangles, cached for the last source mesh; null where nothing is cut
        // or too much would be.
        private static Mesh NoHarness(SkinnedMeshRenderer smr)
        {
            Mesh mh = smr.sharedMesh;
            if (mh == null)
            {
                return null;
            }
            // The cache holds one source mesh only; a new mesh resets all three statics before any
            // early return below, so a refused mesh is remembered as giving null.
            if (mh == s_harnessFrom)
            {
                return s_noHarness;
            }
            s_harnessFrom = mh;
            s_noHarness = null;
            s_harness = null;

            // The CPU must be able to read the mesh, and only one sub-mesh is handled because its
            // triangles are read and written back as sub-mesh 0.
            if (!mh.isReadable || mh.subMeshCount != 1)
            {
                return null;
            }
            Vector2[] uv = mh.uv;
            int[] tris = mh.triangles;
            if (uv == null || uv.Length != mh.vertexCount)
            {
                return null;
            }

            var keep = new System.Collections.Generic.List<int>(tris.Length);
            var cut = new System.Collections.Generic.List<int>();
            // Each triangle is sorted by the centre of its three UVs; UVs (0.85, 0.2), (0.9, 0.3)
            // and (0.88, 0.25) average to about (0.877, 0.25), which lies inside HarnessUV, so
            // that triangle is cut.
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector2 t = (uv[tris[i]] + uv[tris[i + 1]] + uv[tris[i + 2]]) / 3f;
                var into = HarnessUV.Contains(t) ? cut : keep;
                into.Add(tris[i]);
                into.Add(tris[i + 1]);
                into.Add(tris[i + 2]);
            }
            int total = tris.Length / 3;
            int gone = cut.Count / 3;
            if (Logging)
            {
                LogHarness(smr, mh, cut, gone, total);
            }
            // Nothing is cut when no triangle matched, or when more than a third would go; of 300
            // triangles, 100 may be cut but 101 may not, since 303 > 300.
            if (gone == 0 || gone * 3 > total)
            {
                return null;
            }

            // Instantiate gives a copy, so the shared mesh stays whole; setting only triangles
            // keeps every vertex, so the cut indices still name the same vertices.
            Mesh m = UnityEngine.Object.Instantiate(mh);
            m.name = mh.name + "_taltato_noharness";
            m.SetTriangles(keep, 0);
            // Holds each cut vertex index once, though a vertex may belong to several cut
            // triangles.
            s_harness = new System.Collections.Generic.HashSet<int>(cut);
            s_noHarness = m;
            return m;
        }

        private static Mesh s_harnessFrom;
        private static Mesh s_noHarness;
        private static System.Collections.Generic.HashSet<int> s_harness;

        private static void LogHarness(SkinnedMeshRenderer smr, Mesh src, System.Collections.Generic.List<int> cut,
                                       int gone, int total)
        {
            var sb = new System.Text.StringBuilder("[totem] raven harness: " + gone + " of " + total + " triangles");
            BoneWeight[] bw = src.boneWeights;
            Transform[] bones = smr.bones;
            // Vertices are grouped only when bone weights cover every vertex and the renderer has
            // bones.
            if (bw != null && bw.Length == src.vertexCount && bones != null)
            {
                var groups = new System.Collections.Generic.Dictionary<string, int>();
                // Each use of a vertex in a cut triangle counts, grouped under the bone of its
                // first weight, or "?" where that bone is missing.
                foreach (int v in cut)
                {
                    int b = bw[v].boneIndex0;
                    string name = b >= 0 && b < bones.Length && bones[b] != null ? bones[b].name : "?";
                    int n;
                    groups.TryGetValue(name, out n);
                    groups[name] = n + 1;
                }
                sb.Append(", vertices by bone:");
                foreach (var kv in groups)
                {
                    sb.Append(" " + kv.Key + " " + kv.Value);
                }
            }
            Plugin.Instance.LogInfo(sb.ToString());
        }

        // The harness's area in UV space.
        private static readonly Rect HarnessUV = new Rect(0.82f, 0.165f, 0.2f, 0.385f);

        /// <summary>
        /// Matched as case-insensitive parts of a material's name in AllLight.
        /// </summary>
        private static readonly string[] LightNames = { "eye", "glow" };

        /// <summary>
        /// Matched as case-insensitive parts of a shader's name in AllLight.
        /// </summary>
        private static readonly string[] LightShaders = { "additive", "particle", "unlit" };

        private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");
        private static readonly int EmissionMapId = Shader.PropertyToID("_EmissionMap");

        /// <summary>
        /// A material that counts as all light is added with false, and one that glows by its own
        /// emission is added with true; AllLight is tested first, so a material matching both goes
        /// in as all light.
        /// </summary>
        private void FindGlows(GameObject bird)
        {
            bool log = Logging;
            foreach (Renderer r in bird.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer)
                {
                    // Particle systems are added as such below.
                    continue;
                }
                // Renderer.materials gives this renderer its own material copies, so tinting
                // leaves the shared ones alone; they are destroyed with the bird.
                Material[] copies = r.materials;
                m_copies.AddRange(copies);
                foreach (Material m in copies)
                {
                    if (m == null)
                    {
                        continue;
                    }
                    if (log)
                    {
                        Totem.LogMaterial(r, m);
                    }

                    if (AllLight(m))
                    {
                        m_glows.Add(m, false);
                    }
                    else if (OwnEmission(m))
                    {
                        m_glows.Add(m, true);
                    }
                }
            }
            foreach (ParticleSystem ps in bird.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Particle systems and lights join the glows whatever their materials are.
                m_glows.Add(ps);
            }
            foreach (Light l in bird.GetComponentsInChildren<Light>(true))
            {
                m_glows.Add(l);
            }
        }

        // A material that is all light, told by its name or by its shader's.
        private static bool AllLight(Material m)
        {
            // The material's name is checked before its shader's; a missing shader counts as an
            // empty name and matches nothing.
            foreach (string n in LightNames)
            {
                if (m.name.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            string sn = m.shader != null ? m.shader.name : "";
            foreach (string n in LightShaders)
            {
                if (sn.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        // A material glowing through its own emission colour and map.
        private static bool OwnEmission(Material m)
        {
            // Needs both an emission colour whose brightest channel is above 0.01 and an emission
            // map; a black colour or a missing map fails.
            return m.HasProperty(EmissionColorId)
                && m.GetColor(EmissionColorId).maxColorComponent > 0.01f
                && m.HasProperty(EmissionMapId)
                && m.GetTexture(EmissionMapId) != null;
        }

        // Tints the glows; nothing is done where colour and light are unchanged.
        internal void Tint(Color? c, float light)
        {
            // Comparison of nullable colours treats two nulls as equal, so repeating Tint(null,
            // same light) does nothing.
            if (m_colored && c == m_color && light == m_light)
            {
                return;
            }
            m_colored = true;
            m_color = c;
            m_light = light;
            m_glows.Apply(c, light);
        }

        // Wakes the bird with 'teleportin'. With 'now' the Animator is run to rest at once.
        internal void Come(bool now)
        {
            // Cancels an earlier 'poff'.
            m_leaveUntil = 0f;
            // Switching off first means an already visible bird is re-enabled too, so Come works
            // from both hidden and visible.
            gameObject.SetActive(false);
            gameObject.SetActive(true);

            if (m_anim == null)
            {
                return;
            }
            // The first logged wake may also dump the bird's parts, since it passes true.
            Log("woken", true);
            m_anim.SetTrigger("teleportin");
            if (!now)
            {
                return;
            }
            // Twenty steps of 0.25 s run five seconds of animation in this one call.
            RunOn(m_anim);
            Log("sitting", false);
        }

        // Runs an Animator ahead until it has settled, with culling held off for the run and restored.
        internal static void RunOn(Animator an)
        {
            AnimatorCullingMode was = an.cullingMode;
            // AlwaysAnimate makes the Animator update even when the bird is off screen.
            an.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            for (int i = 0; i < 20; i++)
            {
                an.Update(0.25f);
            }
            an.cullingMode = was;
        }

        // Leaves with 'poff'; with 'now', or where there is nothing to play, the bird is hidden at once.
        internal void Leave(bool now)
        {
            // Hiding at once also clears any pending leave, so Update has nothing left to finish.
            if (now || !gameObject.activeSelf || m_anim == null)
            {
                m_leaveUntil = 0f;
                gameObject.SetActive(false);
                return;
            }
            // A leave already under way is not restarted, so its deadline is not pushed back.
            if (m_leaveUntil > 0f)
            {
                return;
            }
            // Clearing a pending 'teleportin' stops it from firing after the 'poff'.
            m_anim.ResetTrigger("teleportin");
            m_anim.SetTrigger("poff");
            m_leaveUntil = Time.time + MaxLeave;
        }

        // The bird is unparented so it outlives the totem, leaves and is destroyed once gone.
        internal void Orphan()
        {
            // An inactive bird stays parented and is left as it is.
            if (!gameObject.activeSelf)
            {
                return;
            }
            // Keeping world position leaves the bird where it stood while the totem goes.
            transform.SetParent(null, true);
            m_destroyAtEnd = true;
            Leave(false);
        }

        // After 'poff', the bird is hidden once it is away or the wait is over.
        private void Update()
        {
            // Waits while nothing is pending, or while the deadline is ahead and the bird is not
            // yet away; after 'poff' at time 10 the bird goes at 13, or sooner once the 'away'
            // state is reached.
            if (m_leaveUntil <= 0f || (Time.time < m_leaveUntil && !InState("away")))
            {
                return;
            }
            Log("gone", false);
            m_leaveUntil = 0f;
            if (m_destroyAtEnd)
            {
                // Destroying the object also runs OnDestroy, which frees the material copies.
                UnityEngine.Object.Destroy(gameObject);
                return;
            }
            gameObject.SetActive(false);
        }

        private void OnDestroy()
        {
            foreach (Material m in m_copies)
            {
                UnityEngine.Object.Destroy(m);
            }
        }

        // Whether the base layer is in a state with the tag, and not in transition.
        private bool InState(string tag)
        {
            Animator an = m_anim;
            // False while the Animator is off or not yet set up, so Update then waits for the
            // deadline.
            if (an == null || !an.isActiveAndEnabled || !an.isInitialized)
            {
                return false;
            }
            var s = an.GetCurrentAnimatorStateInfo(0);
            return s.IsTag(tag) && !an.IsInTransition(0);
        }

        private static bool Logging
        {
            // Logging needs the plugin instance to exist and its LogTotem to be on.
            get { return Plugin.Instance != null && Plugin.Instance.LogTotem; }
        }

        private void Log(string when, bool parts)
        {
            // The counter is static, so at most six messages are written in all, shared by every
            // raven.
            if (!Logging || s_logs >= 6)
            {
                return;
            }
            s_logs++;

            var sb = new System.Text.StringBuilder("[totem] raven, " + when + ":");
            Animator an = m_anim;
            if (an != null && an.isActiveAndEnabled && an.isInitialized)
            {
                AnimatorStateInfo s = an.GetCurrentAnimatorStateInfo(0);
                sb.Append(" state visible " + s.IsTag("visible") + ", away " + s.IsTag("away")
                    + ", flying " + s.IsTag("flying") + ", in transition " + an.IsInTransition(0));
            }
            // Parts are dumped at most once, and an exception while dumping is written into the
            // message instead of escaping Come.
            if (parts && !s_dumped)
            {
                s_dumped = true;
                try
                {
                    Parts(sb);
                }
                catch (Exception e)
                {
                    sb.Append("\n  parts failed: " + e.Message);
                }
            }
            Plugin.Instance.LogInfo(sb.ToString());
        }

        // The animator's parameters, the bird's transforms with their components, and every renderer's mesh,
        // materials and textures; the textures are saved to a debug folder.
        private static bool s_dumped;
        private static int s_logs;

        /// <summary>
        /// Appends scale and animator parameters, each transform's path and components, then every
        /// non-particle renderer's mesh and materials. Each 2D texture is saved once by its name
        /// into a folder under the BepInEx root. A file that already exists is not written again,
        /// so textures sharing a name are saved only once.
        /// </summary>
        private void Parts(System.Text.StringBuilder sb)
        {
            sb.Append(" scale " + transform.lossyScale);
            if (m_anim != null)
            {
                sb.Append("; parameters");
                foreach (AnimatorControllerParameter p in m_anim.parameters)
                {
                    sb.Append(" " + p.name);
                }
            }

            foreach (Transform t in GetComponentsInChildren<Transform>(true))
            {
                sb.Append("\n  '" + (Totem.PathUnder(t, transform) ?? t.name) + "'"
                    + (t.gameObject.activeSelf ? "" : " (inactive)") + ":");
                foreach (Component c in t.GetComponents<Component>())
                {
                    if (c != null && !(c is Transform))
                    {
                        sb.Append(" " + c.GetType().Name);
                    }
                }
            }

            string dump = System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "TotemOfSongs_debug");
            System.IO.Directory.CreateDirectory(dump);
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer)
                {
                    continue;
                }
                var smr = r as SkinnedMeshRenderer;
                MeshFilter mf = r.GetComponent<MeshFilter>();
                // The mesh comes from the skinned renderer, or else from a MeshFilter on the same
                // object.
                Mesh mh = smr != null ? smr.sharedMesh : (mf != null ? mf.sharedMesh : null);
                sb.Append("\n  renderer '" + r.name + "' " + r.GetType().Name + ", bounds " + r.bounds.size);
                if (smr != null)
                {
                    sb.Append(", bones " + (smr.bones != null ? smr.bones.Length : 0));
                }
                if (mh != null)
                {
                    sb.Append(", mesh '" + mh.name + "' " + mh.vertexCount + " vertices, readable "
                        + mh.isReadable + ", sub-meshes");
                    for (int i = 0; i < mh.subMeshCount; i++)
                    {
                        // Index count divided by three gives the triangle count of each sub-mesh.
                        sb.Append(" " + i + ":" + (mh.GetSubMesh(i).indexCount / 3) + " triangles");
                    }
                }
                // After FindGlows has read materials, these are the renderer's own copies, not the
                // prefab's originals.
                Material[] materials = r.sharedMaterials;
                for (int mi = 0; mi < materials.Length; mi++)
                {
                    Material m = materials[mi];
                    if (m == null)
                    {
                        continue;
                    }
                    sb.Append("\n    material " + mi + " '" + m.name
                        + "', shader '" + (m.shader != null ? m.shader.name : "?") + "'");
                    if (m.shader == null)
                    {
                        continue;
                    }
                    for (int i = 0; i < m.shader.GetPropertyCount(); i++)
                    {
                        if (m.shader.GetPropertyType(i) != ShaderPropertyType.Texture)
                        {
                            continue;
                        }
                        Texture tx = m.GetTexture(m.shader.GetPropertyName(i));
                        if (tx == null || tx.dimension != TextureDimension.Tex2D)
                        {
                            continue;
                        }
                        string path = System.IO.Path.Combine(dump, tx.name + ".png");
                        if (!System.IO.File.Exists(path))
                        {
                            Textures.SavePng(tx, path);
                        }
                        sb.Append("\n      " + m.shader.GetPropertyName(i) + " = '" + tx.name
                            + "' " + tx.width + "x" + tx.height + " -> " + path);
                    }
                }
            }
        }
    }
}
