using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace TetoCommandoSkin
{
    // ------------------------------------------------------------- math ---

    public struct M3
    {
        /// <summary>
        /// A default M3 has a null array, so use Identity or a factory before multiplying.
        /// </summary>
        public double[] m;   // row-major 3x3

        public static M3 Identity => FromRows(new V3(1, 0, 0), new V3(0, 1, 0), new V3(0, 0, 1));

        public static M3 FromRows(V3 a, V3 b, V3 c) =>
            new M3 { m = new[] { a.x, a.y, a.z, b.x, b.y, b.z, c.x, c.y, c.z } };

        public static M3 FromCols(V3 a, V3 b, V3 c) =>
            new M3 { m = new[] { a.x, b.x, c.x, a.y, b.y, c.y, a.z, b.z, c.z } };

        public static V3 operator *(M3 a, V3 v) => new V3(
            a.m[0] * v.x + a.m[1] * v.y + a.m[2] * v.z,
            a.m[3] * v.x + a.m[4] * v.y + a.m[5] * v.z,
            a.m[6] * v.x + a.m[7] * v.y + a.m[8] * v.z);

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
        /// This swaps the index pairs (1,3), (2,6) and (5,7). For a rotation it also gives the
        /// inverse.
        /// </summary>
        public M3 Transposed => new M3 { m = new[] { m[0], m[3], m[6], m[1], m[4], m[7], m[2], m[5], m[8] } };

        // Rotation taking direction a onto direction b.
        public static M3 FromTo(V3 a, V3 b)
        {
            a = a.Normalized; b = b.Normalized;
            var v = V3.Cross(a, b);
            double c = V3.Dot(a, b);
            // Near-opposite directions make 1 + c approach zero, so h would blow up. A half turn
            // about any axis perpendicular to a is used instead.
            if (c < -0.999999)
            {
                // The helper axis is chosen so it is never nearly parallel to a, which keeps the
                // cross product away from zero length.
                var axis = V3.Cross(a, Math.Abs(a.x) < 0.9 ? new V3(1, 0, 0) : new V3(0, 1, 0));
                return AxisAngle(axis.Normalized, Math.PI);
            }
            // This is the axis-angle form with the axis left unnormalised: v has length sin θ, and
            // h = 1/(1+c) equals (1-c)/sin²θ.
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
            // For example, s = 2 with d = (1,0,0) gives diag(2,1,1). s = 0 flattens onto the plane
            // perpendicular to d.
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

        /// <summary>
        /// The linear part is applied first and the translation is added afterwards.
        /// </summary>
        public V3 Point(V3 p) => L * p + t;
    }

    // ------------------------------------------------------------- RSKN ---

    public class SourceBone
    {
        public string Name;
        public int Parent;
        public V3 Head;
        public string Role;
    }

    public class SourceModel
    {
        public List<SourceBone> Bones = new List<SourceBone>();
        public V3[] Positions, Normals;
        public float[] U, V;
        /// <summary>
        /// Each vertex row pairs index for index with the same row in Weights.
        /// </summary>
        public int[][] WeightBones;   // [vertex][4]
        public float[][] Weights;     // [vertex][4]
        public int[] Indices;

        public static SourceModel Read(Stream s)
        {
            var r = new BinaryReader(s, Encoding.UTF8);
            int Count(long minBytesEach)
            {
                int n = r.ReadInt32();
                // The product is computed as long because minBytesEach is long, so a huge count
                // cannot overflow; the size check only runs on seekable streams.
                if (n < 0 || (s.CanSeek && n * minBytesEach > s.Length - s.Position))
                    throw new InvalidDataException("count out of range");
                return n;
            }
            // The string is prefixed by its byte length, not its character count.
            string Str() { int n = Count(1); return Encoding.UTF8.GetString(r.ReadBytes(n)); }
            V3 Vec() => new V3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

            // The magic is read as four chars through the UTF-8 reader, so the file must begin
            // with those exact ASCII bytes.
            var magic = new string(r.ReadChars(4));
            if (magic != "RSKN") throw new InvalidDataException("not an RSKN file");
            // The header word after the magic is read and ignored.
            r.ReadInt32();

            var m = new SourceModel();
            // Each bone takes at least 24 bytes: two string length prefixes (8), the parent (4)
            // and the head vector (12).
            int nb = Count(24);
            for (int i = 0; i < nb; i++)
                m.Bones.Add(new SourceBone { Name = Str(), Parent = r.ReadInt32(), Head = Vec(), Role = Str() });

            // Each vertex is exactly 64 bytes: position and normal (24), U and V (8), and four
            // bone index and weight pairs (32).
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
            // Each index is one Int32. The count is not checked against a multiple of three or
            // against the vertex count.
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
        public bool Skinned;
    }

    public class RetargetResult
    {
        public V3[] Positions, Normals;
        public int[][] BoneIndices;   // 4 target bones per vertex
        public float[][] Weights;
        public Dictionary<string, int> RoleToTarget;
        public List<string> Log = new List<string>();
    }
}
