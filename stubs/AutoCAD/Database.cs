// Заглушка (stand-in) AutoCAD .NET API: база чертежа (Autodesk.AutoCAD.DatabaseServices).
// Это не AutoCAD: хранилище объектов в памяти по ObjectId, таблицы блоков и текстовых стилей,
// словарь листов и транзакции, которые выдают хранимые объекты.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode
    {
        ForRead = 0,
        ForWrite = 1,
        ForNotify = 2
    }

    public struct Handle
    {
        public Handle(long value)
        {
            Value = value;
        }

        public long Value { get; }

        public override string ToString() => Value.ToString("X");
    }

    public struct ObjectId : IEquatable<ObjectId>
    {
        public static readonly ObjectId Null = default(ObjectId);

        internal ObjectId(DBObject target)
        {
            Target = target;
        }

        internal DBObject Target { get; }

        public bool IsNull => Target == null;
        public bool IsValid => Target != null;
        public bool IsErased => Target != null && Target.IsErased;
        public Handle Handle => Target?.Handle ?? default(Handle);
        public Database Database => Target?.Database;

        public bool Equals(ObjectId other) => ReferenceEquals(Target, other.Target);
        public override bool Equals(object obj) => obj is ObjectId other && Equals(other);
        public override int GetHashCode() => Target == null ? 0 : RuntimeHelpers.GetHashCode(Target);
        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
        public override string ToString() => $"({Handle.Value})";
    }

    public class DBObject : IDisposable
    {
        public ObjectId ObjectId => Database == null ? ObjectId.Null : new ObjectId(this);
        public Database Database { get; internal set; }
        public Handle Handle { get; internal set; }
        public bool IsErased { get; private set; }

        public virtual void Erase()
        {
            IsErased = true;
        }

        /// <summary>
        /// This does nothing, whereas in AutoCAD Dispose closes an opened object or deletes one
        /// that was never added to a database.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class Database : IDisposable
    {
        private long _nextHandle = 1;
        private int _anonymousBlocks;
        private int _paperSpaces;

        /// <summary>
        /// Both arguments are ignored and every database gets model space, a Standard style and a
        /// Model layout, whereas AutoCAD's Database(false, ...) starts empty.
        /// </summary>
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            TransactionManager = new TransactionManager();
            var blockTable = new BlockTable();
            BlockTableId = AddObject(blockTable);
            var styles = new TextStyleTable();
            TextStyleTableId = AddObject(styles);
            var layouts = new DBDictionary();
            LayoutDictionaryId = AddObject(layouts);

            styles.Add(new TextStyleTableRecord { Name = "Standard", FileName = "txt.shx" });
            var model = new BlockTableRecord { Name = BlockTableRecord.ModelSpace };
            blockTable.Add(model);
            var modelLayout = new Layout { LayoutName = "Model", BlockTableRecordId = model.ObjectId, Initialized = true };
            AddObject(modelLayout);
            model.LayoutId = modelLayout.ObjectId;
            layouts.SetAt("Model", modelLayout);
            CurrentLayoutName = "Model";
        }

        public ObjectId BlockTableId { get; }
        public ObjectId TextStyleTableId { get; }
        public ObjectId LayoutDictionaryId { get; }
        public string Filename { get; internal set; } = "";
        public TransactionManager TransactionManager { get; }

        internal string CurrentLayoutName { get; set; }

        public ObjectId CurrentSpaceId => ((Layout)Layouts.GetAt(CurrentLayoutName).Target).BlockTableRecordId;

        internal DBDictionary Layouts => (DBDictionary)LayoutDictionaryId.Target;
        internal BlockTable Blocks => (BlockTable)BlockTableId.Target;
        internal BlockTableRecord ModelSpace => (BlockTableRecord)Blocks[BlockTableRecord.ModelSpace].Target;

        internal ObjectId AddObject(DBObject obj)
        {
            if (obj.Database != null)
            {
                throw new Runtime.Exception(ErrorStatus.InvalidInput, "Объект уже принадлежит базе");
            }
            obj.Database = this;
            obj.Handle = new Handle(_nextHandle++);
            if (obj is Table table && table.BlockTableRecord.IsNull)
            {
                // Таблица в AutoCAD держит свою графику в анонимном блоке *T
                table.BlockTableRecord = Blocks.Add(new BlockTableRecord { Name = "*T" + ++_anonymousBlocks });
            }
            return obj.ObjectId;
        }

        /// <summary>Новый лист со своим блоком пространства листа.</summary>
        internal ObjectId CreateLayout(string name)
        {
            if (Layouts.Contains(name))
            {
                throw new Runtime.Exception(ErrorStatus.DuplicateKey, $"Лист '{name}' уже существует");
            }
            // Paper-space blocks are named *Paper_Space0, *Paper_Space1 and so on from the first
            // layout. AutoCAD also keeps a plain *Paper_Space block for the active layout, a name
            // this method never gives.
            var block = new BlockTableRecord { Name = BlockTableRecord.PaperSpace + _paperSpaces++ };
            Blocks.Add(block);
            var layout = new Layout { LayoutName = name, BlockTableRecordId = block.ObjectId };
            AddObject(layout);
            block.LayoutId = layout.ObjectId;
            Layouts.SetAt(name, layout);
            return layout.ObjectId;
        }

        /// <summary>
        /// Nothing is released, whereas AutoCAD's Database.Dispose frees the native database.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class TransactionManager
    {
        private readonly Stack<Transaction> _open = new Stack<Transaction>();

        public Transaction TopTransaction => _open.Count > 0 ? _open.Peek() : null;

        public Transaction StartTransaction()
        {
            var transaction = new Transaction(this);
            _open.Push(transaction);
            return transaction;
        }

        internal void Close(Transaction transaction)
        {
            if (_open.Count > 0 && _open.Peek() == transaction)
            {
                _open.Pop();
            }
        }
    }

    /// <summary>Транзакция выдаёт хранимые объекты; изменения пишутся сразу (отката нет).</summary>
    public class Transaction : IDisposable
    {
        private readonly TransactionManager _manager;

        internal Transaction(TransactionManager manager)
        {
            _manager = manager;
        }

        /// <summary>
        /// The open mode is ignored and the stored object itself is returned. Writing to an object
        /// opened ForRead therefore succeeds here, while AutoCAD throws eNotOpenForWrite.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode)
        {
            if (id.IsNull)
            {
                throw new Runtime.Exception(ErrorStatus.NullObjectId);
            }
            if (id.IsErased)
            {
                throw new Runtime.Exception(ErrorStatus.WasErased);
            }
            return id.Target;
        }

        /// <summary>
        /// This only checks that the object already has a database, whereas AutoCAD registers the
        /// object with the transaction so that an abort removes it.
        /// </summary>
        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (add && obj.Database == null)
            {
                throw new Runtime.Exception(ErrorStatus.NullObjectId, "Объект не добавлен в базу");
            }
        }

        public void Commit()
        {
            _manager.Close(this);
        }

        /// <summary>
        /// Disposing without Commit only closes the transaction, whereas in AutoCAD it aborts the
        /// transaction and undoes its changes.
        /// </summary>
        public void Dispose()
        {
            _manager.Close(this);
        }
    }

    public abstract class SymbolTableRecord : DBObject
    {
        public string Name { get; set; }
    }

    public abstract class SymbolTable : DBObject, IEnumerable<ObjectId>
    {
        private readonly List<SymbolTableRecord> _records = new List<SymbolTableRecord>();

        public ObjectId this[string name]
        {
            get
            {
                var record = Find(name);
                if (record == null)
                {
                    throw new Runtime.Exception(ErrorStatus.KeyNotFound, $"eKeyNotFound: {name}");
                }
                return record.ObjectId;
            }
        }

        public bool Has(string name) => Find(name) != null;

        public ObjectId Add(SymbolTableRecord record)
        {
            if (Has(record.Name))
            {
                throw new Runtime.Exception(ErrorStatus.DuplicateKey, $"eDuplicateKey: {record.Name}");
            }
            Database.AddObject(record);
            _records.Add(record);
            return record.ObjectId;
        }

        private SymbolTableRecord Find(string name) =>
            _records.FirstOrDefault(r => !r.IsErased && string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));

        public IEnumerator<ObjectId> GetEnumerator() =>
            _records.Where(r => !r.IsErased).Select(r => r.ObjectId).ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class BlockTable : SymbolTable
    {
    }

    public class TextStyleTable : SymbolTable
    {
    }

    public class TextStyleTableRecord : SymbolTableRecord
    {
        public string FileName { get; set; } = "";
        public string BigFontFileName { get; set; } = "";
        public FontDescriptor Font { get; set; } = new FontDescriptor("", false, false, 0, 0);
    }

    public class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        public const string ModelSpace = "*Model_Space";
        public const string PaperSpace = "*Paper_Space";

        private readonly List<Entity> _entities = new List<Entity>();

        public ObjectId LayoutId { get; internal set; }
        public bool IsLayout => !LayoutId.IsNull;
        public bool IsAnonymous => !IsLayout && Name != null && Name.StartsWith("*");

        /// <summary>Родительский динамический блок для анонимного *U-блока.</summary>
        internal ObjectId DynamicBlockId { get; set; }

        public ObjectId AppendEntity(Entity entity)
        {
            Database.AddObject(entity);
            entity.BlockId = ObjectId;
            if (entity is Viewport viewport)
            {
                viewport.Number = _entities.OfType<Viewport>().Count(v => !v.IsErased) + 1;
            }
            _entities.Add(entity);
            return entity.ObjectId;
        }

        internal IEnumerable<Entity> Entities => _entities.Where(e => !e.IsErased);

        public override void Erase()
        {
            foreach (var entity in _entities)
            {
                entity.Erase();
            }
            base.Erase();
        }

        public IEnumerator<ObjectId> GetEnumerator() => Entities.Select(e => e.ObjectId).ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public struct DBDictionaryEntry
    {
        public DBDictionaryEntry(string key, ObjectId value)
        {
            Key = key;
            Value = value;
        }

        public string Key { get; }
        public ObjectId Value { get; }
    }

    public class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>
    {
        private readonly List<DBDictionaryEntry> _entries = new List<DBDictionaryEntry>();

        public int Count => Live.Count();

        private IEnumerable<DBDictionaryEntry> Live => _entries.Where(e => !e.Value.IsErased);

        public bool Contains(string key) => Live.Any(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));

        public ObjectId GetAt(string key)
        {
            var found = Live.FirstOrDefault(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));
            if (found.Key == null)
            {
                throw new Runtime.Exception(ErrorStatus.KeyNotFound, $"eKeyNotFound: {key}");
            }
            return found.Value;
        }

        public ObjectId SetAt(string key, DBObject value)
        {
            if (value.Database == null)
            {
                Database.AddObject(value);
            }
            Remove(key);
            _entries.Add(new DBDictionaryEntry(key, value.ObjectId));
            return value.ObjectId;
        }

        public void Remove(string key)
        {
            _entries.RemoveAll(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));
        }

        public IEnumerator<DBDictionaryEntry> GetEnumerator() => Live.ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class HostApplicationServices
    {
        public static Database WorkingDatabase { get; set; }
    }

    public static class SymbolUtilityServices
    {
        public static ObjectId GetBlockModelSpaceId(Database db) => db.Blocks[BlockTableRecord.ModelSpace];
    }
}

namespace Autodesk.AutoCAD.GraphicsInterface
{
    public struct FontDescriptor
    {
        public FontDescriptor(string typeFace, bool bold, bool italic, int characterSet, int pitchAndFamily)
        {
            TypeFace = typeFace;
            Bold = bold;
            Italic = italic;
            CharacterSet = characterSet;
            PitchAndFamily = pitchAndFamily;
        }

        public string TypeFace { get; }
        public bool Bold { get; }
        public bool Italic { get; }
        public int CharacterSet { get; }
        public int PitchAndFamily { get; }
    }
}
