/*
 * Checks the totem's raven and glow. Most tests run command scripts through Run and then inspect
 * the single totem in Totem.All through its child light, renderers and TotemRaven. The others skip
 * the scenario and build materials, a lamp, particles and a skinned bird by hand, then call Glows,
 * RavenNote.Put and TotemRaven's private NoHarness method and s_harness field by reflection. The
 * reflected names must match the production class. s_harness is read only after NoHarness has run,
 * when it is expected to hold the cut vertices.
 */
using System.Collections.Generic;
using System.Reflection;
using TALTATO.TotemOfSongs;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace TotemOfSongs.Tests
{
    public class RavenTests : TotemTest
    {
        /// <summary>
        /// Differs from every biome tint, so a switched-off light or a restored lamp can be told
        /// apart from a tinted one.
        /// </summary>
        private static readonly Color WardLight = new Color(1f, 0.7f, 0.2f);

        // Job 12: the statue greyed, the glow in the colour of the biome it plays, notes on the sparks; a home
        // totem carries its raven with the note on its chest.
        [Fact]
        public void HomeTotem_HasItsRaven_AndAGlowTintedByItsBiome_UntilSwitchedOff()
        {
            // Turning shelter on before the build, with the bed near, makes the new totem a home;
            // the half-second wait lets frames run before anything is inspected.
            Run("biome Meadows", "bed 2 2", "shelter on", "build 0 3", "wait 0.5");

            Totem t = Assert.Single(Totem.All);
            Light light = t.GetComponentInChildren<Light>();
            Assert.Equal(Modes.Light(Heightmap.Biome.Meadows).Value, light.color);
            Material statue = t.transform.Find("statue").GetComponent<MeshRenderer>().sharedMaterial;
            // The greyed statue has emission off and a texture copy whose name gains the
            // "_taltato_grey" suffix, the same suffix the Glows test expects on its material.
            Assert.False(statue.IsKeywordEnabled("_EMISSION"));
            Assert.EndsWith("_taltato_grey", statue.mainTexture.name);
            Assert.Equal("TALTATO_Quaver", t.transform.Find("glow/sparks").GetComponent<ParticleSystemRenderer>().sharedMaterial.mainTexture.name);
            TotemRaven raven = t.GetComponentInChildren<TotemRaven>();
            Assert.True(raven.gameObject.activeInHierarchy);
            Assert.Equal(2, raven.GetComponentInChildren<SkinnedMeshRenderer>().sharedMesh.subMeshCount);

            // A tap on the body switches the totem off: the glow object is deactivated and the
            // light drops the biome tint and returns to WardLight.
            Run("aim body", "use");

            Assert.False(t.transform.Find("glow").gameObject.activeSelf);
            Assert.Equal(WardLight, light.color);
        }

        // Job 11: called on a standard totem's crown, sent away from itself, and off on its own when its totem goes.
        [Fact]
        public void Raven_CalledOnTheCrown_SentAway_AndLeavesWhenItsTotemGoes()
        {
            // Shelter is switched on only after the build, so the totem starts as a standard one
            // and only the crown hold can make it the home; the hover line checked next is printed
            // before that hold.
            Run("biome Meadows", "bed 2 2", "build 0 3", "wait 0.5", "shelter on", "aim crown", "hover", "hold 1");
            Totem t = Assert.Single(Totem.All);
            Assert.Contains("hover: Totem of Songs | [<color=yellow><b>E</b></color>] Hold: Call raven", Out.ToString());
            Assert.True(t.IsHome);
            TotemRaven raven = t.GetComponentInChildren<TotemRaven>();
            Assert.True(raven.gameObject.activeInHierarchy);

            // Holding on the raven itself sends it away; the includeInactive lookup proves it is
            // gone, not merely hidden.
            Run("aim raven", "hold 1");

            Assert.False(t.IsHome);
            Assert.Null(t.GetComponentInChildren<TotemRaven>(true));

            Run("aim crown", "hold 1");
            raven = t.GetComponentInChildren<TotemRaven>();
            // Destroying the totem unparents its raven and leaves it active on its own for a
            // while, instead of destroying it with the totem.
            Run("destroy", "wait 0.5");
            Assert.Null(raven.transform.parent);
            Assert.True(raven.gameObject.activeSelf);
            Run("wait 3");
            // Unity's overloaded == reports a destroyed object as null; Assert.Null would see the
            // still-live C# reference and fail.
            Assert.True(raven == null);
        }

        [Theory]
        [InlineData(false, true, "You need your own bed near the totem.")]
        [InlineData(true, false, "This place is not cozy enough.")]
        [InlineData(true, true, null)]   // called: the home beside it is demoted
        public void CallingTheRaven_NeedsOwnBedAndShelter_AndDemotesTheOtherHomes(bool ownBed, bool shelter, string refusal)
        {
            // The first totem, built with shelter on, is the home at x = 20; shelter then goes off
            // so the one at x = 0 is built as a standard totem 20 m away.
            Run("biome Meadows", "bed 2 2", "shelter on", "build 20 3", "shelter off", "build 0 3", "wait 0.5");
            if (!ownBed) BedOfAnother();

            // Shelter is set again before the hold, so the call sees the case's value rather than
            // the one left from building.
            Run(shelter ? "shelter on" : "shelter off", "aim crown", "hold 1");

            Assert.Equal(refusal == null, TotemAt(0f, 3f).IsHome);
            Assert.Equal(refusal != null, TotemAt(20f, 3f).IsHome);
            // In the accepted case the expected text is "[message Center] " plus null, which is
            // the prefix alone, so the assertion demands that no centred message appears at all.
            Assert.Equal(refusal != null, Out.ToString().Contains("[message Center] " + refusal));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Glows_TintEveryPart_AndRestoreTheOriginals(bool dimParticles)
        {
            // Reading Host starts the world without running any command; the objects below are
            // then made by hand.
            _ = Host;
            Shader shader = Shader.Find("Custom/Piece");
            var body = new Material(shader);
            body.SetColor("_Color", new Color(0.2f, 0.8f, 0.4f, 0.5f));
            var stone = new Texture2D(2, 2) { name = "stone" };
            body.SetTexture("_MainTex", stone);
            var eyes = new Material(shader);
            eyes.SetColor("_Color", Color.white);
            eyes.SetColor("_EmissionColor", new Color(0.5f, 0.25f, 0f));
            Light lamp = new GameObject("lamp").AddComponent<Light>();
            lamp.color = WardLight;
            ParticleSystem sparks = new GameObject("sparks").AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = sparks.main;
            main.startColor = new Color(0.5f, 0.5f, 0.5f, 0.6f);
            // The bool on Add picks what the tint goes to: false tints _Color and greys the
            // texture, true tints only the emission and leaves _Color white.
            var glows = new Glows(dimParticles);
            glows.Add(body, false);
            glows.Add(eyes, true);
            glows.Add(lamp);
            glows.Add(sparks);
            var blue = new Color(0f, 0.5f, 1f);

            glows.Apply(blue);

            // Expected values are the tint scaled by the original's largest channel: body (0.2,
            // 0.8, 0.4) has maximum 0.8, so blue (0, 0.5, 1) becomes (0, 0.4, 0.8) with alpha 0.5
            // kept. The eyes' emission maximum of 0.5 gives (0, 0.25, 0.5).
            Assert.Equal(new Color(0f, 0.4f, 0.8f, 0.5f), body.GetColor("_Color"));
            Assert.Equal("stone_taltato_grey", body.mainTexture.name);
            Assert.Equal(Color.white, eyes.GetColor("_Color"));
            Assert.Equal(new Color(0f, 0.25f, 0.5f, 1f), eyes.GetColor("_EmissionColor"));
            Assert.Equal(blue, lamp.color);
            float f = dimParticles ? 0.5f : 1f;
            // Particles are scaled the same way only when dimmed, so grey 0.5 gives (0, 0.25,
            // 0.5); undimmed they take the tint at full strength. Alpha 0.6 is kept in both cases.
            Assert.Equal(new Color(0f, 0.5f * f, f, 0.6f), sparks.main.startColor.color);

            // Null restores each original: the exact texture instance, the colours and the lamp's
            // WardLight.
            glows.Apply(null);

            Assert.Equal(new Color(0.2f, 0.8f, 0.4f, 0.5f), body.GetColor("_Color"));
            Assert.Same(stone, body.mainTexture);
            Assert.Equal(new Color(0.5f, 0.25f, 0f, 1f), eyes.GetColor("_EmissionColor"));
            Assert.Equal(WardLight, lamp.color);
            Assert.Equal(new Color(0.5f, 0.5f, 0.5f, 0.6f), sparks.main.startColor.color);
        }

        [Fact]
        public void Glow_DimsWhileItsModeDoesNotPlay_RecheckedAtDayAndNight()
        {
            Run("biome Meadows", "day", "build 0 3", "wait 0.5");
            Totem t = Assert.Single(Totem.All);
            t.SetPlays(HomePlays.DayOnly);
            Light light = t.GetComponentInChildren<Light>();
            Color full = Modes.Light(Heightmap.Biome.Meadows).Value;

            Run("wait 1", "night", "wait 0.5");
            // At night a DayOnly glow keeps its hue at 30 percent: r, g and b are each multiplied
            // by 0.3 and alpha is unchanged.
            Assert.Equal(new Color(full.r * 0.3f, full.g * 0.3f, full.b * 0.3f, full.a), light.color);

            Run("day", "wait 0.5");
            // The full colour returns by day, so the dimming is rechecked at each change rather
            // than applied once.
            Assert.Equal(full, light.color);
        }

        [Theory]
        [InlineData(0, false)]   // no triangle in the harness's part of the texture
        [InlineData(1, true)]    // 2 of 6 triangles
        [InlineData(2, false)]   // 4 of 8: more than a third would go
        public void Harness_IsCut_AndTheNotePatchedOnTheChestBehindIt(int harnessQuads, bool cut)
        {
            _ = Host;
            var seat = new GameObject("seat");
            var bird = new GameObject("bird", typeof(SkinnedMeshRenderer), typeof(Animator));
            bird.transform.SetParent(seat.transform, false);
            Transform hip = new GameObject("Hip").transform;
            hip.SetParent(bird.transform, false);
            Transform neck = new GameObject("Neck").transform;
            neck.SetParent(hip, false);
            neck.localPosition = new Vector3(0f, 0.6f, 0f);
            var smr = bird.GetComponent<SkinnedMeshRenderer>();
            smr.bones = new[] { hip, neck };
            smr.sharedMaterial = new Material(Shader.Find("Custom/Piece"));
            Mesh mesh = Bird(harnessQuads, hip, neck, bird.transform);
            smr.sharedMesh = mesh;

            // NoHarness returns null when it declines to cut.
            var noHarness = (Mesh)typeof(TotemRaven).GetMethod("NoHarness", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { smr });

            Assert.Equal(cut, noHarness != null);
            // The source mesh keeps all its triangles: (2 + harnessQuads) quads, two triangles
            // each, three indices per triangle, which makes 18 for one harness quad.
            Assert.Equal((4 + 2 * harnessQuads) * 3, mesh.triangles.Length);
            if (!cut) return;
            // Only the chest quad (vertices 0 to 3) and the head quad (4 to 7) remain; the harness
            // quad's vertices 8 to 11 are what s_harness records.
            Assert.Equal(new[] { 0, 1, 2, 0, 2, 3, 4, 5, 6, 4, 6, 7 }, noHarness.triangles);
            var harness = (HashSet<int>)typeof(TotemRaven).GetField("s_harness", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Assert.Equal(new HashSet<int> { 8, 9, 10, 11 }, harness);

            smr.sharedMesh = noHarness;
            RavenNote.Put(smr, seat, bird.GetComponent<Animator>(), harness, false);

            // The chest's two triangles, copied a little in front of it, drawn with the note.
            Mesh noted = smr.sharedMesh;
            Assert.Equal(2, noted.subMeshCount);
            // The patch is appended as submesh 1 on new vertices 12 to 15, after the twelve
            // existing ones.
            Assert.Equal(new[] { 12, 13, 14, 12, 14, 15 }, noted.GetTriangles(1));
            Vector3[] v = noted.vertices;
            for (int i = 0; i < 4; i++)
            {
                // Each patch vertex copies a chest vertex pushed 0.003 along +z, the forward
                // direction every normal points in.
                Assert.Equal(v[i] + new Vector3(0f, 0f, 0.003f), v[12 + i]);
            }
            Assert.Equal("TALTATO_Quaver", smr.sharedMaterials[1].mainTexture.name);
            Assert.False(seat.activeSelf);
        }

        // Quads facing forward: the chest on the hip, the head on the neck, then the harness in front of the chest,
        // drawn from the harness's part of the texture.
        private static Mesh Bird(int harnessQuads, Transform hip, Transform neck, Transform root)
        {
            var v = new List<Vector3>();
            var uv = new List<Vector2>();
            var w = new List<BoneWeight>();
            var tris = new List<int>();
            // Quad 0 is the chest, quad 1 the head, and each later quad is one harness layer.
            for (int q = 0; q < 2 + harnessQuads; q++)
            {
                int at = v.Count;
                for (int i = 0; i < 4; i++)
                {
                    // i / 2 is integer division, so vertices 0 and 1 form the bottom edge and 2
                    // and 3 the top. The chest spans y 0 to 0.4, the head 0.5 to 0.7 and the
                    // harness 0.1 to 0.3.
                    float y = q == 1 ? 0.5f + i / 2 * 0.2f : q == 0 ? i / 2 * 0.4f : 0.1f + i / 2 * 0.2f;
                    // x is +0.1 for vertices 1 and 2, which orders the corners around the quad;
                    // each harness layer sits 0.02 further forward.
                    v.Add(new Vector3((i == 1 || i == 2 ? 0.1f : -0.1f), y, q < 2 ? 0f : 0.02f * (q - 1)));
                    // Chest and head sample the left of the texture, and every harness vertex
                    // samples (0.9, 0.3).
                    uv.Add(q == 0 ? new Vector2(0.2f, 0.2f) : q == 1 ? new Vector2(0.2f, 0.8f) : new Vector2(0.9f, 0.3f));
                    // Only the head is weighted to the neck (bone 1); the chest and harness follow
                    // the hip.
                    w.Add(new BoneWeight { boneIndex0 = q == 1 ? 1 : 0, weight0 = 1f });
                }
                tris.AddRange(new[] { at, at + 1, at + 2, at, at + 2, at + 3 });
            }
            var mesh = new Mesh { name = "bird" };
            mesh.SetVertices(v);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(tris, 0);
            mesh.normals = v.ConvertAll(p => Vector3.forward).ToArray();
            mesh.boneWeights = w.ToArray();
            // Each bindpose is the bone's world-to-local matrix times the root's local-to-world
            // matrix, so the rest pose matches the current transforms and skinning leaves every
            // vertex where it was built.
            mesh.bindposes = new[] { hip.worldToLocalMatrix * root.localToWorldMatrix, neck.worldToLocalMatrix * root.localToWorldMatrix };
            return mesh;
        }
    }
}
