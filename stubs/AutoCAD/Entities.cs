// Заглушка (stand-in) AutoCAD .NET API: примитивы (Autodesk.AutoCAD.DatabaseServices).
// Это не AutoCAD: габариты (GeometricExtents) считаются по геометрии самих примитивов.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public abstract class Entity : DBObject
    {
        public ObjectId BlockId { get; internal set; }
        public bool Visible { get; set; } = true;

        public virtual Extents3d GeometricExtents => throw new Runtime.Exception(ErrorStatus.InvalidExtents);

        internal static Extents3d ExtentsOf(IEnumerable<Point3d> points)
        {
            var list = points.ToList();
            if (list.Count == 0)
            {
                throw new Runtime.Exception(ErrorStatus.InvalidExtents);
            }
            var extents = new Extents3d(list[0], list[0]);
            foreach (var p in list)
            {
                extents.AddPoint(p);
            }
            return extents;
        }
    }

    public class Line : Entity
    {
        public Line(Point3d startPoint, Point3d endPoint)
        {
            StartPoint = startPoint;
            EndPoint = endPoint;
        }

        public Point3d StartPoint { get; set; }
        public Point3d EndPoint { get; set; }

        public override Extents3d GeometricExtents => ExtentsOf(new[] { StartPoint, EndPoint });
    }

    public class Polyline : Entity
    {
        private readonly List<Point2d> _vertices = new List<Point2d>();

        public bool Closed { get; set; }

        /// <summary>
        /// Bulge and widths are ignored in this stub, unlike AutoCAD, which stores them per vertex,
        /// so arc segments and widths never affect the extents.
        /// </summary>
        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth)
        {
            _vertices.Insert(index, pt);
        }

        public override Extents3d GeometricExtents => ExtentsOf(_vertices.Select(v => new Point3d(v.X, v.Y, 0)));
    }

    public class DBText : Entity
    {
        public Point3d Position { get; set; }
        public double Height { get; set; }
        public string TextString { get; set; } = "";
        public ObjectId TextStyleId { get; set; }

        /// <summary>
        /// The box is just the insertion point, with zero size, unlike AutoCAD, where it covers the
        /// drawn text.
        /// </summary>
        public override Extents3d GeometricExtents => ExtentsOf(new[] { Position });
    }

    public class AttributeDefinition : DBText
    {
        public string Tag { get; set; } = "";
    }

    public class AttributeReference : DBText
    {
        public string Tag { get; set; } = "";
    }

    public class MText : Entity
    {
        public Point3d Location { get; set; }
        public double TextHeight { get; set; }
        public string Contents { get; set; } = "";
        public ObjectId TextStyleId { get; set; }

        /// <summary>
        /// As for DBText, only the location is counted, not the text's area as in AutoCAD.
        /// </summary>
        public override Extents3d GeometricExtents => ExtentsOf(new[] { Location });
    }

    /// <summary>
    /// GeometricExtents is not overridden, so reading it throws eInvalidExtents, unlike AutoCAD,
    /// which gives the leader's extents.
    /// </summary>
    public class MLeader : Entity
    {
        public ObjectId TextStyleId { get; set; }
        public MText MText { get; set; }
    }

    public class AttributeCollection : IEnumerable<ObjectId>
    {
        private readonly BlockReference _owner;
        private readonly List<AttributeReference> _attributes = new List<AttributeReference>();

        internal AttributeCollection(BlockReference owner)
        {
            _owner = owner;
        }

        public int Count => _attributes.Count;

        public ObjectId AppendAttribute(AttributeReference attribute)
        {
            _owner.Database.AddObject(attribute);
            attribute.BlockId = _owner.BlockId;
            _attributes.Add(attribute);
            return attribute.ObjectId;
        }

        public IEnumerator<ObjectId> GetEnumerator() => _attributes.Select(a => a.ObjectId).ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class BlockReference : Entity
    {
        public BlockReference(Point3d position, ObjectId blockTableRecord)
        {
            Position = position;
            BlockTableRecord = blockTableRecord;
            AttributeCollection = new AttributeCollection(this);
        }

        public Point3d Position { get; set; }
        public ObjectId BlockTableRecord { get; internal set; }
        internal double Rotation { get; set; }
        internal double ScaleFactor { get; set; } = 1.0;
        public AttributeCollection AttributeCollection { get; }

        public Matrix3d BlockTransform =>
            Matrix3d.Displacement(new Vector3d(Position.X, Position.Y, Position.Z))
            * Matrix3d.Rotation(Rotation, new Vector3d(0, 0, 1), Point3d.Origin)
            * Matrix3d.Scaling(ScaleFactor, Point3d.Origin);

        private BlockTableRecord Block => (BlockTableRecord)BlockTableRecord.Target;

        public bool IsDynamicBlock => Block != null && !Block.DynamicBlockId.IsNull;

        public ObjectId DynamicBlockTableRecord => IsDynamicBlock ? Block.DynamicBlockId : BlockTableRecord;

        /// <summary>Примитивы блока, перенесённые положением, масштабом и поворотом вставки.</summary>
        public override Extents3d GeometricExtents
        {
            get
            {
                var transform = BlockTransform;
                var corners = new List<Point3d>();
                foreach (var entity in Block?.Entities ?? Enumerable.Empty<Entity>())
                {
                    if (entity is AttributeDefinition)
                    {
                        continue;
                    }
                    Extents3d inner;
                    try
                    {
                        inner = entity.GeometricExtents.TransformBy(transform);
                    }
                    catch (Runtime.Exception)
                    {
                        continue;
                    }
                    corners.Add(inner.MinPoint);
                    corners.Add(inner.MaxPoint);
                }
                return ExtentsOf(corners);
            }
        }
    }

    public class Viewport : Entity
    {
        public int Number { get; internal set; }
        public Point3d CenterPoint { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public Point2d ViewCenter { get; set; }
        public double ViewHeight { get; set; }
        public double CustomScale { get; set; } = 1.0;
        public Vector3d ViewDirection { get; set; } = new Vector3d(0, 0, 1);
        public double TwistAngle { get; set; }
        public Point3d ViewTarget { get; set; }
        public bool PerspectiveOn { get; set; }
        public bool Locked { get; set; }

        public override Extents3d GeometricExtents => ExtentsOf(new[]
        {
            new Point3d(CenterPoint.X - Width / 2, CenterPoint.Y - Height / 2, 0),
            new Point3d(CenterPoint.X + Width / 2, CenterPoint.Y + Height / 2, 0)
        });
    }
}
