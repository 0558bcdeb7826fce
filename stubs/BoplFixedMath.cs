// Stand-in for the game's BoplFixedMath: a 48.16 fixed-point number and a vector of two.
namespace BoplFixedMath
{
    public struct Fix
    {
        private const int Shift = 16;
        private long _raw;

        public static Fix operator +(Fix a, Fix b) => new Fix { _raw = a._raw + b._raw };
        public static Fix operator -(Fix a, Fix b) => new Fix { _raw = a._raw - b._raw };
        public static Fix operator *(Fix a, Fix b) => new Fix { _raw = a._raw * b._raw >> Shift };
        public static explicit operator Fix(float f) => new Fix { _raw = (long)(f * (1 << Shift)) };
        public static explicit operator Fix(long l) => new Fix { _raw = l << Shift };
        public static explicit operator float(Fix f) => (float)f._raw / (1 << Shift);
        public override string ToString() => ((float)this).ToString("F3");
    }

    public struct Vec2
    {
        public Fix x, y;
        public Vec2(Fix x, Fix y) { this.x = x; this.y = y; }

        public static Vec2 operator +(Vec2 a, Vec2 b) => new Vec2(a.x + b.x, a.y + b.y);
        public static Vec2 operator *(Vec2 a, Fix k) => new Vec2(a.x * k, a.y * k);
        public static explicit operator UnityEngine.Vector2(Vec2 v) => new UnityEngine.Vector2((float)v.x, (float)v.y);
    }
}
