// Part of the AutoCAD stand-in (stubs/AutoCAD): stands in for Autodesk.AutoCAD.DatabaseServices
// TransactionManager, Transaction and OpenCloseTransaction.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// Keeps a database's stack of open transactions. Objects made resident while a transaction is on top
    /// belong to it: aborting it drops them again.
    /// </summary>
    public class TransactionManager : RXObject
    {
        private readonly List<Transaction> _stack = new List<Transaction>();

        public Transaction TopTransaction => _stack.Count == 0 ? null : _stack[_stack.Count - 1];

        public virtual Transaction StartTransaction()
        {
            var transaction = new Transaction(this);
            _stack.Add(transaction);
            return transaction;
        }

        /// <summary>An open-close transaction stands apart from the stack: it opens and closes objects itself.</summary>
        public virtual OpenCloseTransaction StartOpenCloseTransaction() => new OpenCloseTransaction(this);

        /// <summary>
        /// Asks for the objects the transactions touched to be redrawn. The stand-in has no screen, so there
        /// is nothing to redraw.
        /// </summary>
        public void QueueForGraphicsFlush()
        {
        }

        internal void ObjectMadeResident(DBObject obj) => TopTransaction?.Track(obj);

        internal void Ended(Transaction transaction)
        {
            int index = _stack.IndexOf(transaction);
            if (index < 0)
            {
                return;
            }
            _stack.RemoveAt(index);
            Transaction parent = index > 0 ? _stack[index - 1] : null;
            transaction.HandOver(parent);
        }
    }

    public class Transaction : RXObject
    {
        private readonly HashSet<DBObject> _added = new HashSet<DBObject>();
        private readonly HashSet<DBObject> _opened = new HashSet<DBObject>();
        private readonly Dictionary<DBObject, System.Text.Json.Nodes.JsonObject> _before = new Dictionary<DBObject, System.Text.Json.Nodes.JsonObject>();
        private bool _ended;
        private bool _committed;

        internal Transaction(TransactionManager manager)
        {
            TransactionManager = manager;
        }

        public TransactionManager TransactionManager { get; }

        public virtual DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false, false);

        /// <summary>The object the id names, the same instance each time, opened in the mode asked for.</summary>
        public virtual DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
        {
            CheckActive();
            if (id.IsNull)
            {
                throw new Runtime.Exception(ErrorStatus.NullObjectId);
            }
            DBObject obj = id.Target ?? throw new Runtime.Exception(ErrorStatus.WasErased, "The object is no longer in the database.");
            if (obj.IsErased && !openErased)
            {
                throw new Runtime.Exception(ErrorStatus.WasErased);
            }
            if (mode == OpenMode.ForWrite)
            {
                KeepBefore(obj);
                obj.SetOpen(true);
            }
            else if (!_opened.Contains(obj) && !_added.Contains(obj))
            {
                obj.SetOpen(false);
            }
            _opened.Add(obj);
            return obj;
        }

        public virtual void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            CheckActive();
            if (obj == null)
            {
                throw new ArgumentNullException(nameof(obj));
            }
            if (add)
            {
                _added.Add(obj);
                _opened.Add(obj);
            }
            else
            {
                _added.Remove(obj);
            }
        }

        public virtual void Commit()
        {
            CheckActive();
            _ended = true;
            _committed = true;
            TransactionManager.Ended(this);
        }

        /// <summary>Ends the transaction: objects opened for write get back the values they had, and the objects it added leave the database.</summary>
        public virtual void Abort()
        {
            if (_ended)
            {
                return;
            }
            _ended = true;
            foreach (var pair in _before)
            {
                DrawingFile.Restore(pair.Key, pair.Value);
            }
            _before.Clear();
            foreach (DBObject obj in _added.ToList())
            {
                obj.Database?.DropObject(obj);
            }
            _added.Clear();
            TransactionManager.Ended(this);
        }

        /// <summary>Disposing a transaction that was not committed aborts it.</summary>
        protected override void DeleteUnmanagedObject()
        {
            if (!_ended)
            {
                Abort();
            }
        }

        /// <summary>Keeps what an object held before this transaction first changed it, for Abort.</summary>
        internal void KeepBefore(DBObject obj)
        {
            if (obj.Database != null && !_added.Contains(obj) && !_before.ContainsKey(obj))
            {
                _before[obj] = DrawingFile.Snapshot(obj);
            }
        }

        internal void Track(DBObject obj)
        {
            _added.Add(obj);
            _opened.Add(obj);
        }

        /// <summary>What this transaction added passes to the enclosing one; with none left, objects are closed.</summary>
        internal void HandOver(Transaction parent)
        {
            if (parent != null)
            {
                foreach (DBObject obj in _added)
                {
                    parent._added.Add(obj);
                }
                foreach (var pair in _before)
                {
                    if (!parent._before.ContainsKey(pair.Key) && !parent._added.Contains(pair.Key))
                    {
                        parent._before[pair.Key] = pair.Value;
                    }
                }
                foreach (DBObject obj in _opened)
                {
                    parent._opened.Add(obj);
                }
            }
            else
            {
                foreach (DBObject obj in _opened)
                {
                    obj.SetOpen(false);
                }
                if (_committed)
                {
                    foreach (var pair in _before.Where(p => p.Key.Database != null && DrawingFile.Snapshot(p.Key).ToJsonString() != p.Value.ToJsonString()).ToList())
                    {
                        pair.Key.Database.RaiseObjectModified(pair.Key);
                    }
                }
            }
            _opened.Clear();
            _added.Clear();
            _before.Clear();
        }

        private void CheckActive()
        {
            if (_ended || IsDisposed)
            {
                throw new Runtime.Exception(ErrorStatus.NotApplicable, "The transaction has ended.");
            }
        }
    }

    /// <summary>A transaction outside the manager's stack: its objects are closed when it ends.</summary>
    public class OpenCloseTransaction : Transaction
    {
        internal OpenCloseTransaction(TransactionManager manager) : base(manager)
        {
        }

        public override void Commit()
        {
            base.Commit();
            HandOver(null);
        }

        public override void Abort()
        {
            base.Abort();
            HandOver(null);
        }
    }
}
