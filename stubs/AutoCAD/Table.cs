// Заглушка (stand-in) AutoCAD .NET API: таблица (Autodesk.AutoCAD.DatabaseServices.Table).
// Это не AutoCAD: строки и столбцы с размерами, ячейки с текстом, высотой, стилем и полями,
// объединения ячеек; габариты — от Position (левый верхний угол) вниз и вправо.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum CellAlignment
    {
        TopLeft = 1,
        TopCenter = 2,
        TopRight = 3,
        MiddleLeft = 4,
        MiddleCenter = 5,
        MiddleRight = 6,
        BottomLeft = 7,
        BottomCenter = 8,
        BottomRight = 9
    }

    public enum CellContentLayout
    {
        Flow = 1,
        StackedHorizontal = 2,
        StackedVertical = 4
    }

    public enum CellStates
    {
        None = 0,
        ContentLocked = 1
    }

    public enum DataType
    {
        Unknown = 0,
        String = 4
    }

    public enum TableBreakFlowDirection
    {
        Right = 1,
        Vertical = 2,
        Left = 4
    }

    public class Row
    {
        public double Height { get; set; } = 1.0;
    }

    public class Column
    {
        public double Width { get; set; } = 1.0;
    }

    public class CellBorder
    {
        public double? Margin { get; set; }
    }

    public class CellBorders
    {
        public CellBorder Top { get; } = new CellBorder();
        public CellBorder Bottom { get; } = new CellBorder();
        public CellBorder Left { get; } = new CellBorder();
        public CellBorder Right { get; } = new CellBorder();
    }

    public class Cell
    {
        public string TextString { get; set; } = "";
        public double? TextHeight { get; set; }
        public ObjectId TextStyleId { get; set; }
        public CellAlignment Alignment { get; set; } = CellAlignment.TopLeft;
        public CellContentLayout ContentLayout { get; set; } = CellContentLayout.Flow;
        /// <summary>
        /// This is always String in this stub, unlike AutoCAD, where the cell reports the data type
        /// of the value it holds.
        /// </summary>
        public DataType DataType => DataType.String;
        /// <summary>
        /// This is always the null id here because stub cells never hold block content, whereas
        /// AutoCAD returns the block table record of a cell that shows a block.
        /// </summary>
        public ObjectId BlockTableRecordId => ObjectId.Null;
        /// <summary>
        /// This is always None here, so cell content is never locked, unlike AutoCAD, where the
        /// property reflects the locks set on the cell.
        /// </summary>
        public CellStates State => CellStates.None;
        public CellBorders Borders { get; } = new CellBorders();
    }

    /// <summary>Диапазон ячеек; Table.Cells — диапазон всей таблицы.</summary>
    public class CellRange
    {
        private CellRange(Table table, int topRow, int leftColumn, int bottomRow, int rightColumn)
        {
            Table = table;
            TopRow = topRow;
            LeftColumn = leftColumn;
            BottomRow = bottomRow;
            RightColumn = rightColumn;
        }

        public Table Table { get; }
        public int TopRow { get; }
        public int LeftColumn { get; }
        public int BottomRow { get; }
        public int RightColumn { get; }

        public static CellRange Create(Table table, int topRow, int leftColumn, int bottomRow, int rightColumn)
        {
            if (topRow < 0 || leftColumn < 0 || bottomRow < topRow || rightColumn < leftColumn
                || bottomRow >= table.Rows.Count || rightColumn >= table.Columns.Count)
            {
                throw new Runtime.Exception(ErrorStatus.InvalidIndex, $"eInvalidIndex: [{topRow},{leftColumn}]-[{bottomRow},{rightColumn}]");
            }
            return new CellRange(table, topRow, leftColumn, bottomRow, rightColumn);
        }

        public Cell this[int row, int column]
        {
            get
            {
                if (row < TopRow || row > BottomRow || column < LeftColumn || column > RightColumn)
                {
                    throw new Runtime.Exception(ErrorStatus.InvalidIndex, $"eInvalidIndex: [{row},{column}]");
                }
                return Table.CellAt(row, column);
            }
        }

        internal bool Overlaps(CellRange other) =>
            TopRow <= other.BottomRow && other.TopRow <= BottomRow && LeftColumn <= other.RightColumn && other.LeftColumn <= RightColumn;
    }

    public class Table : BlockReference
    {
        private readonly List<Row> _rows = new List<Row>();
        private readonly List<Column> _columns = new List<Column>();
        private readonly List<CellRange> _merges = new List<CellRange>();
        private Cell[,] _cells = new Cell[0, 0];

        public Table()
            : base(Point3d.Origin, ObjectId.Null)
        {
        }

        public IList<Row> Rows => _rows.AsReadOnly();
        public IList<Column> Columns => _columns.AsReadOnly();
        public CellRange Cells => CellRange.Create(this, 0, 0, _rows.Count - 1, _columns.Count - 1);
        /// <summary>
        /// This is fixed to "Standard" in this stub, whereas AutoCAD returns the name of the table
        /// style assigned to the table.
        /// </summary>
        public string TableStyleName => "Standard";
        /// <summary>
        /// FlowDirection and BreakEnabled return fixed values in this stub, so the table is never
        /// split into fragments, whereas AutoCAD reads both from the table's break settings.
        /// </summary>
        public TableBreakFlowDirection FlowDirection => TableBreakFlowDirection.Right;
        public bool BreakEnabled => false;

        public void SetSize(int rows, int columns)
        {
            _rows.Clear();
            _columns.Clear();
            _merges.Clear();
            _cells = new Cell[rows, columns];
            for (int r = 0; r < rows; r++)
            {
                _rows.Add(new Row());
                for (int c = 0; c < columns; c++)
                {
                    _cells[r, c] = new Cell();
                }
            }
            for (int c = 0; c < columns; c++)
            {
                _columns.Add(new Column());
            }
        }

        /// <summary>Объединённая ячейка — это её левая верхняя ячейка.</summary>
        internal Cell CellAt(int row, int column)
        {
            var merge = _merges.FirstOrDefault(m => row >= m.TopRow && row <= m.BottomRow && column >= m.LeftColumn && column <= m.RightColumn);
            return merge == null ? _cells[row, column] : _cells[merge.TopRow, merge.LeftColumn];
        }

        public void MergeCells(CellRange range)
        {
            if (_merges.Any(m => m.Overlaps(range)))
            {
                throw new Runtime.Exception(ErrorStatus.InvalidInput, "eInvalidInput: ячейки уже объединены");
            }
            _merges.Add(range);
        }

        public void SetTextString(int row, int column, string text)
        {
            Cells[row, column].TextString = text;
        }

        /// <summary>Пересчёт блока таблицы: размеры и так хранятся в строках и столбцах.</summary>
        public void RecomputeTableBlock(bool forceUpdate)
        {
        }

        public double Height
        {
            get => _rows.Sum(r => r.Height);
            set => Share(_rows, r => r.Height, (r, h) => r.Height = h, value);
        }

        public double Width
        {
            get => _columns.Sum(c => c.Width);
            set => Share(_columns, c => c.Width, (c, w) => c.Width = w, value);
        }

        /// <summary>Делит новый размер между строками (столбцами) пропорционально их текущим размерам.</summary>
        private static void Share<T>(List<T> items, Func<T, double> get, Action<T, double> set, double total)
        {
            double current = items.Sum(get);
            foreach (var item in items)
            {
                set(item, current > 0 ? get(item) * total / current : total / items.Count);
            }
        }

        public override Extents3d GeometricExtents => ExtentsOf(new[]
        {
            new Point3d(Position.X, Position.Y - Height, Position.Z),
            new Point3d(Position.X + Width, Position.Y, Position.Z)
        });
    }
}
