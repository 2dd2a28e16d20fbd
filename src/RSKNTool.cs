/*
 * Reads a binary skinned mesh whose bones carry role tags, and refits it onto a target skeleton
 * given as bone names, parents, positions and skinned flags. SourceModel.Read parses the stream,
 * and FindRoles maps each role to a target bone index. Fit takes those two results and moves every
 * source bone by an affine map that lands its head on its paired target bone. It then blends each
 * vertex through those maps and rebinds its weights to skinned target bones. NeedsWindingFlip then
 * compares triangle orientation with the fitted normals. The vector and matrix structs support
 * that math.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace TetoCommandoSkin
{
    // ------------------------------------------------------------- math ---

    public struct V3
    {
        public double x, y, z;

        public V3(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }

        public double Length => Math.Sqrt(Dot(this, this));
        /// <summary>
        /// A zero-length vector divides by zero here and gives NaN components.
        /// </summary>
        public V3 Normalized => this / Length;

        public static double Dot(V3 a, V3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        /// <summary>
        /// Right-handed: Cross((1,0,0), (0,1,0)) = (0,0,1).
        /// </summary>
        public static V3 Cross(V3 a, V3 b) => new V3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

        public static V3 operator +(V3 a, V3 b) => new V3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static V3 operator -(V3 a, V3 b) => new V3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static V3 operator *(V3 a, double s) => new V3(a.x * s, a.y * s, a.z * s);
        public static V3 operator /(V3 a, double s) => new V3(a.x / s, a.y / s, a.z / s);

        // Invariant culture, so that logs and OBJ comments read the same everywhere.
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:0.####}, {1:0.####}, {2:0.####})", x, y, z);
    }

    public struct M3
    {
        /// <summary>
        /// Each operation below builds a new array rather than writing into m, so M3 values that
        /// share an array don't affect each other; a default M3 has a null m.
        /// </summary>
        public double[] m;   // row-major 3x3

        public static M3 Identity => FromRows(new V3(1, 0, 0), new V3(0, 1, 0), new V3(0, 0, 1));

        public static M3 FromRows(V3 a, V3 b, V3 c) =>
            new M3 { m = new[] { a.x, a.y, a.z, b.x, b.y, b.z, c.x, c.y, c.z } };

        /// <summary>
        /// Puts a, b and c in the columns, so the result maps (1,0,0) to a, (0,1,0) to b and
        /// (0,0,1) to c; Frame in Fit relies on this.
        /// </summary>
        public static M3 FromCols(V3 a, V3 b, V3 c) =>
            new M3 { m = new[] { a.x, b.x, c.x, a.y, b.y, c.y, a.z, b.z, c.z } };

        public static V3 operator *(M3 a, V3 v) => new V3(
            a.m[0] * v.x + a.m[1] * v.y + a.m[2] * v.z,
            a.m[3] * v.x + a.m[4] * v.y + a.m[5] * v.z,
            a.m[6] * v.x + a.m[7] * v.y + a.m[8] * v.z);

        /// <summary>
        /// Row-by-column product, so (a * b) * v equals a * (b * v): the right-hand factor acts
        /// first.
        /// </summary>
        public static M3 operator *(M3 a, M3 b)
        {
            var res = new double[9];
            for (int row = 0; row < 3; row++)
                for (int col = 0; col < 3; col++)
                    res[row * 3 + col] = a.m[row * 3] * b.m[col]
                                       + a.m[row * 3 + 1] * b.m[3 + col]
                                       + a.m[row * 3 + 2] * b.m[6 + col];
            return new M3 { m = res };
        }

        public static M3 operator *(M3 a, double s) => new M3 { m = a.m.Select(x => x * s).ToArray() };

        /// <summary>
        /// For an orthonormal basis such as Frame's, the transpose is the inverse, which Fit uses
        /// to undo the source frame.
        /// </summary>
        public M3 Transposed => new M3 { m = new[] { m[0], m[3], m[6], m[1], m[4], m[7], m[2], m[5], m[8] } };

        // Rotation taking direction a onto direction b.
        public static M3 FromTo(V3 a, V3 b)
        {
            a = a.Normalized; b = b.Normalized;
            // With v = a × b and c = a · b, the matrix below is c·I + [v]× + v vᵀ/(1 + c); e.g. a
            // = (1,0,0), b = (0,1,0) gives v = (0,0,1), c = 0 and rows (0,-1,0), (1,0,0), (0,0,1),
            // sending a to b.
            var v = V3.Cross(a, b);
            double c = V3.Dot(a, b);
            // Near-opposite directions would make 1/(1 + c) blow up, so a half turn is used about
            // some axis perpendicular to a, built from the x axis unless a lies close to it.
            if (c < -0.999999)
            {
                var axis = V3.Cross(a, Math.Abs(a.x) < 0.9 ? new V3(1, 0, 0) : new V3(0, 1, 0));
                return AxisAngle(axis.Normalized, Math.PI);
            }
            double h = 1.0 / (1.0 + c);
            return new M3
            {
                m = new[]
                {
                    v.x * v.x * h + c, v.x * v.y * h - v.z, v.x * v.z * h + v.y,
                    v.y * v.x * h + v.z, v.y * v.y * h + c, v.y * v.z * h - v.x,
                    v.z * v.x * h - v.y, v.z * v.y * h + v.x, v.z * v.z * h + c
                }
            };
        }

        /// <summary>
        /// Right-handed Rodrigues rotation: axis (0,0,1) with ang = π/2 sends (1,0,0) to (0,1,0).
        /// </summary>
        public static M3 AxisAngle(V3 axis, double ang)
        {
            axis = axis.Normalized;
            double c = Math.Cos(ang), s = Math.Sin(ang), t = 1.0 - c;
            double x = axis.x, y = axis.y, z = axis.z;
            return new M3
            {
                m = new[]
                {
                    t * x * x + c, t * x * y - s * z, t * x * z + s * y,
                    t * x * y + s * z, t * y * y + c, t * y * z - s * x,
                    t * x * z - s * y, t * y * z + s * x, t * z * z + c
                }
            };
        }

        // Scale by s along direction d, identity perpendicular to it.
        public static M3 AxisScale(V3 d, double s)
        {
            d = d.Normalized;
            // The matrix is I + (s − 1)·d dᵀ: d = (1,0,0), s = 2 gives diag(2, 1, 1), and s = 1
            // gives the identity.
            double k = s - 1.0;
            return new M3
            {
                m = new[]
                {
                    1 + k * d.x * d.x, k * d.x * d.y, k * d.x * d.z,
                    k * d.y * d.x, 1 + k * d.y * d.y, k * d.y * d.z,
                    k * d.z * d.x, k * d.z * d.y, 1 + k * d.z * d.z
                }
            };
        }
    }

    public struct Affine
    {
        public M3 L;
        public V3 t;

        public static Affine Identity => new Affine { L = M3.Identity, t = new V3(0, 0, 0) };

        public V3 Point(V3 p) => L * p + t;
    }

    // ------------------------------------------------------------- RSKN ---

    public class SourceBone
    {
        public string Name;
        /// <summary>
        /// Index into the bone list; Fit stops its parent walks at a negative value.
        /// </summary>
        public int Parent;
        public V3 Head;
        /// <summary>
        /// May be null or empty; Fit skips such bones when pairing.
        /// </summary>
        public string Role;
    }

    public class SourceModel
    {
        public List<SourceBone> Bones = new List<SourceBone>();
        public V3[] Positions, Normals;
        public float[] U, V;
        /// <summary>
        /// Slot k of WeightBones goes with slot k of Weights.
        /// </summary>
        public int[][] WeightBones;   // [vertex][4]
        public float[][] Weights;     // [vertex][4]
        public int[] Indices;

        /// <summary>
        /// Layout: 4-char magic, one int32 that is read and discarded, bones, vertices, then int32
        /// indices, all little-endian via BinaryReader.
        /// </summary>
        public static SourceModel Read(Stream s)
        {
            var r = new BinaryReader(s, Encoding.UTF8);
            // Rejects a negative count and, on seekable streams, a count whose minimum size
            // exceeds the bytes left; e.g. 1000 vertices need at least 64000. The product is taken
            // in long, so it cannot overflow.
            int Count(long minBytesEach)
            {
                int n = r.ReadInt32();
                if (n < 0 || (s.CanSeek && n * minBytesEach > s.Length - s.Position))
                    throw new InvalidDataException("count out of range");
                return n;
            }
            // The length prefix counts UTF-8 bytes, not characters.
            string Str() { int n = Count(1); return Encoding.UTF8.GetString(r.ReadBytes(n)); }
            V3 Vec() => new V3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

            var magic = new string(r.ReadChars(4));
            if (magic != "RSKN") throw new InvalidDataException("not an RSKN file");
            r.ReadInt32();

            var m = new SourceModel();
            // 24 bytes minimum per bone: name length 4, parent 4, head 12, role length 4.
            int nb = Count(24);
            for (int i = 0; i < nb; i++)
                m.Bones.Add(new SourceBone { Name = Str(), Parent = r.ReadInt32(), Head = Vec(), Role = Str() });

            // 64 bytes per vertex: position 12, normal 12, U and V 8, four (bone, weight) pairs
            // 32.
            int nv = Count(64);
            m.Positions = new V3[nv]; m.Normals = new V3[nv];
            m.U = new float[nv]; m.V = new float[nv];
            m.WeightBones = new int[nv][]; m.Weights = new float[nv][];
            for (int i = 0; i < nv; i++)
            {
                m.Positions[i] = Vec(); m.Normals[i] = Vec();
                m.U[i] = r.ReadSingle(); m.V[i] = r.ReadSingle();
                m.WeightBones[i] = new int[4]; m.Weights[i] = new float[4];
                for (int k = 0; k < 4; k++)
                {
                    m.WeightBones[i][k] = r.ReadInt32();
                    m.Weights[i][k] = r.ReadSingle();
                }
            }
            // Read three at a time as triangles by NeedsWindingFlip.
            int ni = Count(4);
            m.Indices = new int[ni];
            for (int i = 0; i < ni; i++) m.Indices[i] = r.ReadInt32();
            return m;
        }
    }

    // ------------------------------------------------------- retargeting ---

    public class TargetBone
    {
        public string Name;
        public int Parent;
        public V3 Pos;
        /// <summary>
        /// Only skinned bones can receive vertex weights; Fit moves other influences up to a
        /// skinned ancestor.
        /// </summary>
        public bool Skinned;
    }

    public class RetargetResult
    {
        public V3[] Positions, Normals;
        public int[][] BoneIndices;   // 4 target bones per vertex
        public float[][] Weights;
        /// <summary>
        /// Holds only the roles Fit could pair, mapped to target bone indices.
        /// </summary>
        public Dictionary<string, int> RoleToTarget;
        public List<string> Log = new List<string>();
    }

    public static class Retargeter
    {
        /// <summary>
        /// Sets the order in which FindRoles resolves and logs roles, and the keys an override may
        /// use.
        /// </summary>
        public static readonly string[] Roles =
        {
            "pelvis", "spine", "chest", "neck", "head",
            "upperarm.l", "forearm.l", "hand.l", "upperarm.r", "forearm.r", "hand.r",
            "thigh.l", "calf.l", "foot.l", "thigh.r", "calf.r", "foot.r"
        };

        // Each bone is aimed at the next paired bone of its chain.
        private static readonly string[][] Chains =
        {
            new[] { "pelvis", "spine", "chest", "neck", "head" },
            new[] { "upperarm.l", "forearm.l", "hand.l" }, new[] { "upperarm.r", "forearm.r", "hand.r" },
            new[] { "thigh.l", "calf.l", "foot.l" }, new[] { "thigh.r", "calf.r", "foot.r" }
        };

        public class Options
        {
            public double ScaleMultiplier = 1;
            // Fractions of the target's height.
            public double ShoulderLower, HeadRaise;
        }

        public static Dictionary<string, int> FindRoles(List<TargetBone> tgt, Dictionary<string, int> guesses,
            Dictionary<string, string> overrides, List<string> log)
        {
            // This pass only logs; an invalid override then falls through to the guess or name
            // match below.
            foreach (var kv in overrides)
                if (!Roles.Contains(kv.Key)) log.Add($"override {kv.Key}={kv.Value} ignored: {kv.Key} is not a role");
                else if (tgt.All(b => b.Name != kv.Value)) log.Add($"override {kv.Key}={kv.Value} ignored: no bone named {kv.Value}");

            var found = new Dictionary<string, int>();
            foreach (var role in Roles)
            {
                string from;
                int ix;
                // Priority per role: a valid override, then the guess, then a name match; a role
                // with none is left out of the result.
                if (overrides.TryGetValue(role, out var name) && (ix = tgt.FindIndex(b => b.Name == name)) >= 0) from = "override";
                else if (guesses.TryGetValue(role, out ix)) from = "ChildLocator";
                else if ((ix = NameMatch(tgt, role)) >= 0) from = "name";
                else { log.Add($"{role}: none found"); continue; }
                found[role] = ix;
                log.Add($"{role}: {tgt[ix].Name} ({from})");
            }
            return found;
        }

        // The bone whose name holds the role's, on the same side; skinned bones first, then exact names.
        private static int NameMatch(List<TargetBone> tgt, string role)
        {
            // Same side only, so a role without a side matches only unsided bones.
            var want = SplitName(role);
            return Enumerable.Range(0, tgt.Count)
                .Select(i => (i, name: SplitName(tgt[i].Name)))
                .Where(c => c.name.side == want.side && c.name.core.Contains(want.core))
                .OrderByDescending(c => tgt[c.i].Skinned).ThenByDescending(c => c.name.core == want.core).ThenBy(c => c.i)
                .Select(c => c.i).DefaultIfEmpty(-1).First();
        }

        // Lower-cased with separators dropped; the side comes from an l/r word or from left/right.
        private static (string core, char side) SplitName(string name)
        {
            var core = new StringBuilder();
            var side = ' ';
            // "UpperArm_L" splits into "upperarm" and "l", giving ("upperarm", 'l');
            // "LeftUpperArm" drops "left" and also gives ("upperarm", 'l').
            foreach (var word in Regex.Split(name.ToLowerInvariant(), "[^a-z0-9]+"))
            {
                if (word == "l" || word == "r") { side = word[0]; continue; }
                var w = word;
                if (w.Contains("left")) { side = 'l'; w = w.Replace("left", ""); }
                if (w.Contains("right")) { side = 'r'; w = w.Replace("right", ""); }
                core.Append(w);
            }
            return (core.ToString(), side);
        }

        public static RetargetResult Fit(SourceModel src, List<TargetBone> tgt, Dictionary<string, int> roles, Options options)
        {
            var res = new RetargetResult { RoleToTarget = new Dictionary<string, int>() };
            var pair = new Dictionary<string, int>();   // role -> source bone
            // The first source bone carrying a role pairs it; later bones with the same role are
            // skipped without a log line.
            for (int i = 0; i < src.Bones.Count; i++)
            {
                var role = src.Bones[i].Role;
                if (string.IsNullOrEmpty(role) || pair.ContainsKey(role)) continue;
                if (!roles.ContainsKey(role)) { res.Log.Add($"source role {role} ({src.Bones[i].Name}) left unpaired"); continue; }
                pair[role] = i;
                res.RoleToTarget[role] = roles[role];
            }
            // Height, scale and the up axis all need both, so fitting cannot go on without them.
            foreach (var role in new[] { "pelvis", "head" })
                if (!pair.ContainsKey(role)) throw new InvalidOperationException($"no {role} pair between the model and the skeleton");

            // tgt is the game's real bind pose: the shoulder and head settings move a copy.
            var tp = tgt.Select(b => b.Pos).ToArray();
            V3 S(string role) => src.Bones[pair[role]].Head;
            V3 T(string role) => tp[roles[role]];
            // Mean of the paired feet, or the pelvis if neither foot is paired.
            V3 Ground(Func<string, V3> at)
            {
                var feet = new[] { "foot.l", "foot.r" }.Where(pair.ContainsKey).ToList();
                return feet.Count == 0 ? at("pelvis") : feet.Select(at).Aggregate((a, b) => a + b) / feet.Count;
            }
            V3 groundS = Ground(S), groundT = Ground(T);
            // Heights run from ground to head: source 1.6, target 1.8 gives s = 1.125.
            double hs = (S("head") - groundS).Length, ht = (T("head") - groundT).Length, s = ht / hs;
            res.Log.Add($"source height {hs:0.###}, target height {ht:0.###}, scale {s:0.####}");

            var upS = (S("head") - S("pelvis")).Normalized;
            var upT = (T("head") - T("pelvis")).Normalized;
            // Shifts every target bone whose self-or-ancestor chain reaches a root bone; the break
            // keeps a bone below both neck and head from moving twice.
            void Move(string[] from, V3 by)
            {
                var roots = from.Where(roles.ContainsKey).Select(r => roles[r]).ToList();
                for (int i = 0; i < tp.Length; i++)
                    for (int a = i; a >= 0; a = tgt[a].Parent)
                        if (roots.Contains(a)) { tp[i] += by; break; }
            }
            // ht and groundT are already fixed, so these moves change joint targets but not the
            // scale or the ground point.
            Move(new[] { "upperarm.l", "upperarm.r" }, upT * (-options.ShoulderLower * ht));
            Move(new[] { "neck", "head" }, upT * (options.HeadRaise * ht));

            // G turns the source's frame (up, right to left) onto the target's.
            M3 Frame(V3 up, V3 across)
            {
                // Gram–Schmidt: removes the up part of across, then completes a right-handed basis
                // with the cross product.
                var left = (across - up * V3.Dot(across, up)).Normalized;
                return M3.FromCols(left, up, V3.Cross(left, up));
            }
            // The first of these limb pairs with both sides paired defines left-to-right; without
            // one, g only turns up onto up.
            var sides = new[] { "upperarm", "hand", "thigh" }.FirstOrDefault(b => pair.ContainsKey(b + ".l") && pair.ContainsKey(b + ".r"));
            var g = sides == null ? M3.FromTo(upS, upT)
                : Frame(upT, T(sides + ".l") - T(sides + ".r")) * Frame(upS, S(sides + ".l") - S(sides + ".r")).Transposed;

            var linear = new Dictionary<string, M3>();
            foreach (var chain in Chains)
            {
                var paired = chain.Where(pair.ContainsKey).ToList();
                for (int k = 0; k + 1 < paired.Count; k++)
                {
                    var ds = g * (S(paired[k + 1]) - S(paired[k]));
                    var dt = T(paired[k + 1]) - T(paired[k]);
                    // Scaling by s and turning by g gives a bone vector of length s|ds|; FromTo
                    // aims it along dt, and AxisScale stretches it by |dt|/(s|ds|). So L·(S(k+1) −
                    // S(k)) equals dt exactly.
                    linear[paired[k]] = M3.AxisScale(dt, dt.Length / (s * ds.Length)) * (M3.FromTo(ds, dt) * g * s);
                }
            }

            // True only for the one source bone chosen for its role.
            bool Paired(int b) => pair.TryGetValue(src.Bones[b].Role ?? "", out var pb) && pb == b;
            int PairedAncestor(int b)
            {
                while (b >= 0 && !Paired(b)) b = src.Bones[b].Parent;
                return b;
            }
            // Chain ends such as hand or head have no own entry, so they borrow the nearest paired
            // ancestor's; with none, the plain g·s.
            M3 ParentLinear(int b)
            {
                for (int a = PairedAncestor(src.Bones[b].Parent); a >= 0; a = PairedAncestor(src.Bones[a].Parent))
                    if (linear.TryGetValue(src.Bones[a].Role, out var l)) return l;
                return g * s;
            }
            var affine = new Affine[src.Bones.Count];
            foreach (var kv in pair)
            {
                var l = linear.TryGetValue(kv.Key, out var own) ? own : ParentLinear(kv.Value);
                // t is chosen so the bone's source head lands exactly on its target position.
                affine[kv.Value] = new Affine { L = l, t = T(kv.Key) - l * S(kv.Key) };
            }

            // Each source bone moves with, and weights, its nearest paired self-or-ancestor (the
            // pelvis where there is none), whose target gives way to its nearest skinned ancestor.
            int SkinnedUp(int t)
            {
                while (t >= 0 && !tgt[t].Skinned) t = tgt[t].Parent;
                return t;
            }
            // Unpaired source bones follow their nearest paired ancestor, or the pelvis if they
            // have none.
            var owner = Enumerable.Range(0, src.Bones.Count).Select(PairedAncestor).Select(a => a >= 0 ? a : pair["pelvis"]).ToArray();
            var skin = owner.Select(b => SkinnedUp(roles[src.Bones[b].Role])).ToArray();
            int pelvis = pair["pelvis"];

            int nv = src.Positions.Length;
            res.Positions = new V3[nv];
            res.Normals = new V3[nv];
            res.BoneIndices = new int[nv][];
            res.Weights = new float[nv][];
            for (int v = 0; v < nv; v++)
            {
                V3 p = new V3(), n = new V3();
                double total = 0;
                var perTarget = new Dictionary<int, double>();
                for (int k = 0; k < 4; k++)
                {
                    double w = src.Weights[v][k];
                    int b = src.WeightBones[v][k];
                    // Zero or negative weights and out-of-range bone indices add nothing.
                    if (w <= 0 || b < 0 || b >= owner.Length) continue;
                    var a = affine[owner[b]];
                    p += a.Point(src.Positions[v]) * w;
                    n += a.L * src.Normals[v] * w;
                    total += w;
                    // Several source bones can land on one skinned target bone, so their weights
                    // sum.
                    if (skin[b] >= 0) perTarget[skin[b]] = (perTarget.TryGetValue(skin[b], out var sum) ? sum : 0) + w;
                }
                // A vertex with no usable influence follows the pelvis alone.
                if (total <= 0)
                {
                    p = affine[pelvis].Point(src.Positions[v]);
                    n = affine[pelvis].L * src.Normals[v];
                    total = 1;
                }
                // Scales about groundT, so a multiplier of 1.1 keeps the feet on the ground while
                // the body grows by 10%.
                res.Positions[v] = groundT + (p / total - groundT) * options.ScaleMultiplier;
                // Dividing by total is skipped here since normalizing removes any uniform factor.
                res.Normals[v] = n.Normalized;

                // Keeps the four heaviest target bones and rescales them to sum to 1; unused slots
                // stay index 0 with weight 0.
                var top = perTarget.OrderByDescending(e => e.Value).Take(4).ToList();
                if (top.Count == 0) top.Add(new KeyValuePair<int, double>(skin[pelvis], 1));
                double kept = top.Sum(e => e.Value);
                res.BoneIndices[v] = new int[4];
                res.Weights[v] = new float[4];
                for (int k = 0; k < top.Count; k++)
                {
                    res.BoneIndices[v][k] = top[k].Key;
                    res.Weights[v][k] = (float)(top[k].Value / kept);
                }
            }
            return res;
        }

        // Unity's front face: cross(b - a, c - a) points along the normal.
        public static bool NeedsWindingFlip(SourceModel src, List<TargetBone> tgt, Dictionary<string, int> roles, RetargetResult res)
        {
            int against = 0, along = 0;
            var p = res.Positions;
            var ix = src.Indices;
            // Leftover indices short of a full triangle are ignored.
            for (int i = 0; i + 2 < ix.Length; i += 3)
            {
                var face = V3.Cross(p[ix[i + 1]] - p[ix[i]], p[ix[i + 2]] - p[ix[i]]);
                // Tests each face's cross product against the sum of its vertex normals.
                if (V3.Dot(face, res.Normals[ix[i]] + res.Normals[ix[i + 1]] + res.Normals[ix[i + 2]]) < 0) against++;
                else along++;
            }
            // Ties, including a mesh with no triangles, give false.
            return against > along;
        }
    }
}
