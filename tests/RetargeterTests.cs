/*
 * Tests the retargeting code: reading the binary skin format, choosing a target bone for each
 * role, fitting source vertices onto a target skeleton, moving skin weights, the winding check and
 * the direction-to-direction rotation. Most tests share the Joints table, which gives each role a
 * source head and a target position. Target, AllRoles and Source build fresh fixtures from that
 * table on each call, so a test can change them freely. The assembly attribute runs the tests one
 * after another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using TetoCommandoSkin;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class RetargeterTests
    {
        // Source: z up, left along +x, arms straight out. Target: y up, left along -x, arms down.
        static readonly (string role, string parent, V3 src, V3 tgt)[] Joints =
        {
            ("pelvis", null, new V3(0, 0, 1), new V3(0, 1, 0)),
            ("spine", "pelvis", new V3(0, 0, 1.15), new V3(0, 1.2, 0)),
            ("chest", "spine", new V3(0, 0, 1.3), new V3(0, 1.4, 0)),
            ("neck", "chest", new V3(0, 0, 1.45), new V3(0, 1.6, 0)),
            ("head", "neck", new V3(0, 0, 1.55), new V3(0, 1.7, 0)),
            ("upperarm.l", "chest", new V3(0.2, 0, 1.4), new V3(-0.2, 1.5, 0)),
            ("forearm.l", "upperarm.l", new V3(0.45, 0, 1.4), new V3(-0.35, 1.3, 0.05)),
            ("hand.l", "forearm.l", new V3(0.7, 0, 1.4), new V3(-0.5, 1.1, 0.1)),
            ("upperarm.r", "chest", new V3(-0.2, 0, 1.4), new V3(0.2, 1.5, 0)),
            ("forearm.r", "upperarm.r", new V3(-0.45, 0, 1.4), new V3(0.35, 1.3, 0.05)),
            ("hand.r", "forearm.r", new V3(-0.7, 0, 1.4), new V3(0.5, 1.1, 0.1)),
            ("thigh.l", "pelvis", new V3(0.1, 0, 0.95), new V3(-0.12, 0.95, 0)),
            ("calf.l", "thigh.l", new V3(0.1, 0, 0.5), new V3(-0.12, 0.5, 0.02)),
            ("foot.l", "calf.l", new V3(0.1, 0, 0.08), new V3(-0.12, 0.05, 0)),
            ("thigh.r", "pelvis", new V3(-0.1, 0, 0.95), new V3(0.12, 0.95, 0)),
            ("calf.r", "thigh.r", new V3(-0.1, 0, 0.5), new V3(0.12, 0.5, 0.02)),
            ("foot.r", "calf.r", new V3(-0.1, 0, 0.08), new V3(0.12, 0.05, 0)),
        };

        /// <summary>
        /// Gives -1 for an unknown role. Parent indices are found by name, so the table's row order
        /// does not matter.
        /// </summary>
        static int IndexOf(string role) => Array.FindIndex(Joints, j => j.role == role);

        /// <summary>
        /// Target bone i is row i of Joints, named by its role and skinned. A new list is built on
        /// each call, so a test may clear Skinned without affecting other tests.
        /// </summary>
        static List<TargetBone> Target() => Joints.Select(j => new TargetBone
            { Name = j.role, Parent = j.parent == null ? -1 : IndexOf(j.parent), Pos = j.tgt, Skinned = true }).ToList();

        /// <summary>
        /// Role to index is the identity here, because Target lists the bones in table order.
        /// </summary>
        static Dictionary<string, int> AllRoles() => Joints.ToDictionary(j => j.role, j => IndexOf(j.role));

        // One vertex at each source joint, weighted wholly to it.
        static SourceModel Source()
        {
            // Bone i and vertex i both come from row i, and the vertex is weighted 1 to its own
            // bone. Indices is empty, so there are no triangles.
            var m = new SourceModel
            {
                Bones = Joints.Select(j => new SourceBone { Name = j.role, Role = j.role, Head = j.src, Parent = j.parent == null ? -1 : IndexOf(j.parent) }).ToList(),
                Positions = Joints.Select(j => j.src).ToArray(),
                Normals = Joints.Select(j => new V3(0, -1, 0)).ToArray(),
                WeightBones = Joints.Select((j, i) => new[] { i, 0, 0, 0 }).ToArray(),
                Weights = Joints.Select(j => new[] { 1f, 0, 0, 0 }).ToArray(),
                Indices = new int[0]
            };
            // U and V point to one shared all-zero array.
            m.U = m.V = new float[Joints.Length];
            return m;
        }

        static void Near(V3 expected, V3 actual) => Assert.True((expected - actual).Length < 1e-6, $"expected {expected}, got {actual}");

        [Fact]
        public void ReadTakesAnRsknFileAndRefusesOthers()
        {
            // Strings are written as an int length followed by UTF-8 bytes: 4 for "root", 6 for
            // "pelvis". Only one vertex record and three zero indices follow, whatever vertexCount
            // is.
            byte[] File(int vertexCount)
            {
                var ms = new MemoryStream();
                var w = new BinaryWriter(ms, Encoding.UTF8);
                w.Write(Encoding.ASCII.GetBytes("RSKN"));
                w.Write(1);
                w.Write(1);
                foreach (var str in new[] { "root" }) { w.Write(4); w.Write(Encoding.UTF8.GetBytes(str)); }
                w.Write(-1);
                w.Write(1f); w.Write(2f); w.Write(3f);
                w.Write(6); w.Write(Encoding.UTF8.GetBytes("pelvis"));
                w.Write(vertexCount);
                for (int i = 0; i < 8; i++) w.Write(0.5f);
                for (int k = 0; k < 4; k++) { w.Write(0); w.Write(k == 0 ? 1f : 0f); }
                w.Write(3);
                w.Write(0); w.Write(0); w.Write(0);
                return ms.ToArray();
            }

            var m = SourceModel.Read(new MemoryStream(File(1)));
            Assert.Equal("root", m.Bones[0].Name);
            Assert.Equal("pelvis", m.Bones[0].Role);
            Assert.Equal(-1, m.Bones[0].Parent);
            Near(new V3(1, 2, 3), m.Bones[0].Head);
            Assert.Single(m.Positions);
            Assert.Equal(new[] { 1f, 0, 0, 0 }, m.Weights[0]);
            Assert.Equal(3, m.Indices.Length);

            var bad = File(1);
            // The first byte of the "RSKN" magic is changed, so the header no longer matches.
            bad[0] = (byte)'X';
            Assert.Throws<InvalidDataException>(() => SourceModel.Read(new MemoryStream(bad)));
            // The header claims 1000 vertices, but the stream holds data for one. A short read
            // must still raise InvalidDataException.
            Assert.Throws<InvalidDataException>(() => SourceModel.Read(new MemoryStream(File(1000))));
        }

        [Fact]
        public void FindRolesPrefersOverrideThenChildLocatorThenName()
        {
            // Expected picks: pelvis comes from the locator map (index 0); head comes from the
            // override "Bip Head" (6), although the map gives 0; hand.l is "Hand_L.001" (3),
            // because "Left Hand" is not skinned; hand.r is "Hand_R" (4), not "hand.r.001" (2). No
            // name fits neck.
            var tgt = new[] { "Root", "Left Hand", "hand.r.001", "Hand_L.001", "Hand_R", "Pelvis", "Bip Head" }
                .Select(n => new TargetBone { Name = n, Parent = -1, Skinned = n != "Left Hand" }).ToList();
            var log = new List<string>();
            var roles = Retargeter.FindRoles(tgt, new Dictionary<string, int> { ["pelvis"] = 0, ["head"] = 0 },
                new Dictionary<string, string> { ["head"] = "Bip Head" }, log);

            Assert.Equal(6, roles["head"]);
            Assert.Equal(0, roles["pelvis"]);
            Assert.Equal(3, roles["hand.l"]);
            Assert.Equal(4, roles["hand.r"]);
            Assert.False(roles.ContainsKey("neck"));
            Assert.Contains(log, l => l.StartsWith("neck") && l.Contains("none"));
        }

        [Fact]
        public void FindRolesLogsAndIgnoresABadOverride()
        {
            var tgt = Target();
            var log = new List<string>();
            // "Missing" names no target bone, and "tail" is no role. Both overrides are logged as
            // ignored. Neck still matches by name, and no extra role is added, so the count stays
            // at 17.
            var roles = Retargeter.FindRoles(tgt, new Dictionary<string, int>(),
                new Dictionary<string, string> { ["neck"] = "Missing", ["tail"] = "pelvis" }, log);

            Assert.Equal(IndexOf("neck"), roles["neck"]);
            Assert.Contains(log, l => l.Contains("Missing") && l.Contains("ignored"));
            Assert.Contains(log, l => l.Contains("tail") && l.Contains("ignored"));
            Assert.Equal(Joints.Length, roles.Count);
        }

        [Fact]
        public void FitPutsSourceJointsOnTargetJoints()
        {
            // A joint weighted to the bone before it in its chain lands there through that bone's turn and stretch.
            var src = Source();
            // Each chained joint's vertex is moved onto its parent bone. For example, the
            // forearm.l vertex sits 0.25 along the upperarm.l bone, which points along +x. That
            // bone's turn onto the target upperarm-to-forearm direction puts the vertex on the
            // target forearm.
            foreach (var role in new[] { "spine", "chest", "neck", "head", "forearm.l", "hand.l", "forearm.r", "hand.r", "calf.l", "foot.l", "calf.r", "foot.r" })
                src.WeightBones[IndexOf(role)][0] = IndexOf(Joints[IndexOf(role)].parent);
            var res = Retargeter.Fit(src, Target(), AllRoles(), new Retargeter.Options());
            for (int i = 0; i < Joints.Length; i++) Near(Joints[i].tgt, res.Positions[i]);
            Assert.Equal(AllRoles(), res.RoleToTarget);
        }

        [Fact]
        public void FitMovesShouldersAndHeadAndScalesAboutTheGround()
        {
            var tgt = Target();
            // The ground is the target foot height 0.05, and the head is at 1.7, so height is
            // 1.65. The hand should drop 0.165, the head should rise 0.0825, and the chest should
            // not move.
            var height = (Joints[IndexOf("head")].tgt - new V3(0, 0.05, 0)).Length;
            var res = Retargeter.Fit(Source(), tgt, AllRoles(), new Retargeter.Options { ShoulderLower = 0.1, HeadRaise = 0.05 });
            Near(Joints[IndexOf("hand.l")].tgt - new V3(0, 0.1 * height, 0), res.Positions[IndexOf("hand.l")]);
            Near(Joints[IndexOf("head")].tgt + new V3(0, 0.05 * height, 0), res.Positions[IndexOf("head")]);
            Near(Joints[IndexOf("chest")].tgt, res.Positions[IndexOf("chest")]);
            // Fit must not change the target bone list it is given.
            Near(Joints[IndexOf("head")].tgt, tgt[IndexOf("head")].Pos);

            res = Retargeter.Fit(Source(), tgt, AllRoles(), new Retargeter.Options { ScaleMultiplier = 2 });
            var ground = new V3(0, 0.05, 0);
            // Distances from the ground double: the head goes to 0.05 + 1.65 × 2 = 3.35.
            Near(ground + (Joints[IndexOf("head")].tgt - ground) * 2, res.Positions[IndexOf("head")]);
        }

        [Fact]
        public void FitWeightsOnlySkinnedTargetsAtMostFourSummingToOne()
        {
            var tgt = Target();
            tgt[IndexOf("hand.l")].Skinned = false;
            var src = Source();
            // The palm is source bone 17. It has no role, and its parent hand.l is unskinned on
            // the target, so vertex 0 is expected on forearm.l.
            src.Bones.Add(new SourceBone { Name = "palm", Parent = IndexOf("hand.l"), Head = new V3(0.75, 0, 1.4), Role = "" });
            var five = new[] { "pelvis", "chest", "head", "thigh.l", "foot.r" }.Select(IndexOf).ToArray();
            // Vertex 0 is weighted wholly to the palm. Vertex 1 has four weights of 0.2, which sum
            // to 0.8. Vertex 2 has only zero weights.
            src.WeightBones = new[] { new[] { Joints.Length, 0, 0, 0 }, five.Take(4).ToArray(), new[] { five[4], 0, 0, 0 } };
            src.Weights = new[] { new[] { 1f, 0, 0, 0 }, new[] { 0.2f, 0.2f, 0.2f, 0.2f }, new[] { 0f, 0, 0, 0 } };
            // Positions are cut to three so they match the three weight rows.
            src.Positions = src.Positions.Take(3).ToArray();

            var res = Retargeter.Fit(src, tgt, AllRoles(), new Retargeter.Options());
            Assert.Equal(IndexOf("forearm.l"), res.BoneIndices[0][0]);
            // A vertex whose weights are all zero is expected to fall back to the pelvis.
            Assert.Equal(IndexOf("pelvis"), res.BoneIndices[2][0]);
            for (int v = 0; v < 3; v++)
            {
                // Weights must be renormalized: four 0.2 weights become 0.25 each.
                Assert.Equal(1, res.Weights[v].Sum(), 5);
                // Every weight above zero must point to a skinned target bone.
                Assert.All(Enumerable.Range(0, 4).Where(k => res.Weights[v][k] > 0), k => Assert.True(tgt[res.BoneIndices[v][k]].Skinned));
            }

            var noHead = AllRoles();
            noHead.Remove("head");
            // Without a head role, Fit throws, and the message names the missing role.
            Assert.Contains("head", Assert.Throws<InvalidOperationException>(() => Retargeter.Fit(Source(), tgt, noHead, new Retargeter.Options())).Message);
        }

        [Fact]
        public void NeedsWindingFlipWhenFacesPointAgainstNormals()
        {
            // The triangle (0,0,0), (1,0,0), (0,1,0) runs counter-clockwise seen from +z, so its
            // face normal is +z. Vertex normals along +z agree with it, and normals along -z call
            // for a flip.
            var src = new SourceModel { Indices = new[] { 0, 1, 2 } };
            var res = new RetargetResult { Positions = new[] { new V3(0, 0, 0), new V3(1, 0, 0), new V3(0, 1, 0) } };
            res.Normals = Enumerable.Repeat(new V3(0, 0, 1), 3).ToArray();
            Assert.False(Retargeter.NeedsWindingFlip(src, null, null, res));
            res.Normals = Enumerable.Repeat(new V3(0, 0, -1), 3).ToArray();
            Assert.True(Retargeter.NeedsWindingFlip(src, null, null, res));
        }

        [Fact]
        public void FromToTurnsNearOppositeDirections()
        {
            // The two directions are almost opposite, so their cross product is nearly zero.
            // FromTo must still turn +x onto the normalized target.
            var to = new V3(-1, 1e-9, 0);
            Near(to.Normalized, M3.FromTo(new V3(1, 0, 0), to) * new V3(1, 0, 0));
        }
    }
}
