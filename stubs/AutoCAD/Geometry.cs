// Заглушка (stand-in) AutoCAD .NET API: пространство имён Autodesk.AutoCAD.Geometry.
// Это не AutoCAD: только точки, векторы, матрицы и габариты, которые вызывает плагин и сама заглушка.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    /// <summary>
    /// Holds only the points, vectors, matrix and extents the plugin and this stub use. Unlike
    /// AutoCAD, whose Extents3d.TransformBy changes the extents in place and returns nothing, this
    /// stub returns a new Extents3d and leaves the original unchanged. AddPoint and the Matrix3d
    /// factories are internal here, while AutoCAD makes them public.
    /// </summary>
    public struct Point2d
    {
        public Point2d(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }
        public double Y { get; }
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    public struct Point3d
    {
        public static readonly Point3d Origin = new Point3d(0, 0, 0);

        public Point3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public Point3d TransformBy(Matrix3d m) => m.Apply(this);
    }

    /// <summary>Аффинное преобразование: 3x3 линейная часть и перенос.</summary>
    public struct Matrix3d
    {
        private readonly double[] _m; // строки по 4: [a b c tx; d e f ty; g h i tz]

        private Matrix3d(double[] m)
        {
            _m = m;
        }

        public static Matrix3d Identity => new Matrix3d(new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0 });

        private double[] M => _m ?? Identity._m;

        internal static Matrix3d Displacement(Vector3d v) =>
            new Matrix3d(new double[] { 1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z });

        internal static Matrix3d Scaling(double s, Point3d center) =>
            new Matrix3d(new double[] { s, 0, 0, center.X * (1 - s), 0, s, 0, center.Y * (1 - s), 0, 0, s, center.Z * (1 - s) });

        /// <summary>Поворот вокруг оси Z, проходящей через center (ось axis учитывается только по знаку Z).</summary>
        internal static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
        {
            double a = axis.Z < 0 ? -angle : angle;
            double c = Math.Cos(a), s = Math.Sin(a);
            return Displacement(new Vector3d(center.X, center.Y, 0))
                * new Matrix3d(new double[] { c, -s, 0, 0, s, c, 0, 0, 0, 0, 1, 0 })
                * Displacement(new Vector3d(-center.X, -center.Y, 0));
        }

        public static Matrix3d operator *(Matrix3d left, Matrix3d right)
        {
            double[] a = left.M, b = right.M, r = new double[12];
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    double sum = j == 3 ? a[i * 4 + 3] : 0;
                    for (int k = 0; k < 3; k++)
                    {
                        sum += a[i * 4 + k] * b[k * 4 + j];
                    }
                    r[i * 4 + j] = sum;
                }
            }
            return new Matrix3d(r);
        }

        internal Point3d Apply(Point3d p)
        {
            double[] m = M;
            return new Point3d(
                m[0] * p.X + m[1] * p.Y + m[2] * p.Z + m[3],
                m[4] * p.X + m[5] * p.Y + m[6] * p.Z + m[7],
                m[8] * p.X + m[9] * p.Y + m[10] * p.Z + m[11]);
        }
    }

    public struct Extents3d
    {
        public Extents3d(Point3d min, Point3d max)
        {
            MinPoint = min;
            MaxPoint = max;
        }

        public Point3d MinPoint { get; private set; }
        public Point3d MaxPoint { get; private set; }

        internal void AddPoint(Point3d p)
        {
            MinPoint = new Point3d(Math.Min(MinPoint.X, p.X), Math.Min(MinPoint.Y, p.Y), Math.Min(MinPoint.Z, p.Z));
            MaxPoint = new Point3d(Math.Max(MaxPoint.X, p.X), Math.Max(MaxPoint.Y, p.Y), Math.Max(MaxPoint.Z, p.Z));
        }

        /// <summary>Габариты, преобразованные матрицей (по четырём углам в плане).</summary>
        internal Extents3d TransformBy(Matrix3d m)
        {
            var result = new Extents3d(MinPoint.TransformBy(m), MinPoint.TransformBy(m));
            result.AddPoint(MaxPoint.TransformBy(m));
            result.AddPoint(new Point3d(MinPoint.X, MaxPoint.Y, MinPoint.Z).TransformBy(m));
            result.AddPoint(new Point3d(MaxPoint.X, MinPoint.Y, MaxPoint.Z).TransformBy(m));
            return result;
        }
    }
}
