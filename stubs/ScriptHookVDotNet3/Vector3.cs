/*
 * Stand-in for the game's script hook (ScriptHookVDotNet v3), not the real library: a plain
 * three-component vector with the operations the mod and the stand-in world use.
 */
using System;

namespace GTA.Math
{
    /// <summary>
    /// A point or direction in world space, in metres.
    /// </summary>
    public struct Vector3 : IEquatable<Vector3>
    {
        public float X;
        public float Y;
        public float Z;

        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Vector3 Zero => new Vector3(0f, 0f, 0f);

        public float LengthSquared() => (X * X) + (Y * Y) + (Z * Z);

        public float Length() => (float)System.Math.Sqrt(LengthSquared());

        public float DistanceToSquared(Vector3 other) => (this - other).LengthSquared();

        public float DistanceTo(Vector3 other) => (this - other).Length();

        /// <summary>
        /// Scales this vector to length 1; a zero vector is left as it is.
        /// </summary>
        public void Normalize()
        {
            float length = Length();
            if (length > 0f)
            {
                this = this / length;
            }
        }

        public static float Dot(Vector3 a, Vector3 b) => (a.X * b.X) + (a.Y * b.Y) + (a.Z * b.Z);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

        public static Vector3 operator -(Vector3 a) => new Vector3(-a.X, -a.Y, -a.Z);

        public static Vector3 operator *(Vector3 a, float s) => new Vector3(a.X * s, a.Y * s, a.Z * s);

        public static Vector3 operator /(Vector3 a, float s) => new Vector3(a.X / s, a.Y / s, a.Z / s);

        public static bool operator ==(Vector3 a, Vector3 b) => a.Equals(b);

        public static bool operator !=(Vector3 a, Vector3 b) => !a.Equals(b);

        public bool Equals(Vector3 other) => X == other.X && Y == other.Y && Z == other.Z;

        public override bool Equals(object obj) => obj is Vector3 other && Equals(other);

        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 7919);

        public override string ToString() => string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:0.#}, {1:0.#}, {2:0.#})", X, Y, Z);
    }
}
