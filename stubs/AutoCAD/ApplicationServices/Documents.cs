// Part of the AutoCAD stand-in (stubs/AutoCAD): stands in for Autodesk.AutoCAD.ApplicationServices Document,
// DocumentCollection, DocumentLock, their events and the DocumentCollectionExtension/DocumentExtension methods.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);

    public class DocumentCollectionEventArgs : EventArgs
    {
        internal DocumentCollectionEventArgs(Document document)
        {
            Document = document;
        }

        public Document Document { get; }
    }

    public delegate void CommandEventHandler(object sender, CommandEventArgs e);

    public class CommandEventArgs : EventArgs
    {
        internal CommandEventArgs(string globalCommandName)
        {
            GlobalCommandName = globalCommandName;
        }

        public string GlobalCommandName { get; }
    }

    public delegate void LispWillStartEventHandler(object sender, LispWillStartEventArgs e);

    public class LispWillStartEventArgs : EventArgs
    {
        public string FirstLine { get; }
    }

    /// <summary>A lock on a document, held until disposed; locks nest.</summary>
    public sealed class DocumentLock : IDisposable
    {
        private readonly Document _document;
        private bool _released;

        internal DocumentLock(Document document)
        {
            _document = document;
            _document.LockCount++;
        }

        public void Dispose()
        {
            if (!_released)
            {
                _released = true;
                _document.LockCount--;
            }
        }
    }

    /// <summary>An open drawing: its database, editor, locks, queued input and command events.</summary>
    public sealed class Document
    {
        private readonly Queue<string> _queued = new Queue<string>();

        internal Document(DocumentCollection owner, Database database, string name, bool isNamed, bool isReadOnly)
        {
            Owner = owner;
            Database = database;
            Name = name;
            IsNamedDrawing = isNamed;
            IsReadOnly = isReadOnly;
            Editor = new Editor(this);
        }

        internal DocumentCollection Owner { get; }
        internal int LockCount { get; set; }

        public Database Database { get; }
        public Editor Editor { get; }

        /// <summary>The drawing's name: its full path once named, else DrawingN.dwg.</summary>
        public string Name { get; internal set; }

        public bool IsNamedDrawing { get; internal set; }
        public bool IsReadOnly { get; }
        public bool IsActive => Owner.MdiActiveDocument == this;

        /// <summary>The name of the command running, or "" when none is.</summary>
        public string CommandInProgress { get; private set; } = "";

        public DatabaseServices.TransactionManager TransactionManager => Database.TransactionManager;

        public DocumentLock LockDocument() => new DocumentLock(this);

        public event CommandEventHandler CommandWillStart;
        public event CommandEventHandler CommandEnded;
        public event CommandEventHandler CommandFailed;

#pragma warning disable CS0067 // Not raised: the stand-in has no Esc key to cancel a command and runs no LISP.
        public event CommandEventHandler CommandCancelled;
        public event LispWillStartEventHandler LispWillStart;
        public event EventHandler LispEnded;
        public event EventHandler LispCancelled;
#pragma warning restore CS0067

        /// <summary>Queues text to be run as if typed at the command line, once the current command is done.</summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            if (command == null)
            {
                throw new ArgumentNullException(nameof(command));
            }
            _queued.Enqueue(command);
        }

        /// <summary>
        /// STAND-IN ONLY, not part of the AutoCAD API: for the host. Takes the oldest text queued by
        /// SendStringToExecute for this document, or null when none is queued.
        /// </summary>
        public string StandInTakeQueuedString() => _queued.Count == 0 ? null : _queued.Dequeue();

        /// <summary>
        /// STAND-IN ONLY, not part of the AutoCAD API: for the host. Runs a command in this document as AutoCAD
        /// does: CommandWillStart (with the name in upper case, as AutoCAD gives it), the command
        /// (CommandInProgress set meanwhile), then CommandEnded - or
        /// CommandFailed when it throws, the exception passed on - and then the application goes idle.
        /// </summary>
        public void StandInRunCommand(string globalCommandName, Action command)
        {
            globalCommandName = globalCommandName.ToUpperInvariant();
            CommandWillStart?.Invoke(this, new CommandEventArgs(globalCommandName));
            CommandInProgress = globalCommandName;
            try
            {
                command();
            }
            catch
            {
                CommandInProgress = "";
                CommandFailed?.Invoke(this, new CommandEventArgs(globalCommandName));
                Core.Application.RaiseIdle();
                throw;
            }
            CommandInProgress = "";
            CommandEnded?.Invoke(this, new CommandEventArgs(globalCommandName));
            Core.Application.RaiseIdle();
        }
    }

    /// <summary>The open documents, one of them active.</summary>
    public sealed class DocumentCollection : IEnumerable
    {
        private readonly List<Document> _documents = new List<Document>();
        private Document _active;
        private int _newDrawingCounter;

        internal DocumentCollection()
        {
        }

        public int Count => _documents.Count;

        /// <summary>The active document; activating another raises DocumentActivated.</summary>
        public Document MdiActiveDocument
        {
            get => _active;
            set
            {
                if (value != null && !_documents.Contains(value))
                {
                    throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "The document is not open.");
                }
                if (value == _active)
                {
                    return;
                }
                _active = value;
                if (value != null)
                {
                    DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs(value));
                }
            }
        }

        public event DocumentCollectionEventHandler DocumentCreateStarted;
        public event DocumentCollectionEventHandler DocumentCreated;
        public event DocumentCollectionEventHandler DocumentToBeDestroyed;
        public event DocumentCollectionEventHandler DocumentActivated;

        public IEnumerator GetEnumerator() => _documents.ToList().GetEnumerator();

        /// <summary>A new drawing (DrawingN.dwg), from the template when it names a drawing file the stand-in can read.</summary>
        internal Document AddNewDocument(string templateFileName)
        {
            var database = new Database(string.IsNullOrEmpty(templateFileName) || !File.Exists(templateFileName), false);
            if (!string.IsNullOrEmpty(templateFileName) && File.Exists(templateFileName))
            {
                database.ReadDwgFile(templateFileName, FileShare.Read, true, "");
                database.ForgetFilename();
            }
            var document = new Document(this, database, "Drawing" + (++_newDrawingCounter) + ".dwg", false, false);
            Open(document);
            return document;
        }

        internal Document OpenDocument(string fileName, bool forReadOnly)
        {
            string path = Path.GetFullPath(fileName);
            var database = new Database(false, false);
            database.ReadDwgFile(path, FileShare.Read, true, "");
            var document = new Document(this, database, path, true, forReadOnly);
            Open(document);
            return document;
        }

        internal void Close(Document document)
        {
            if (!_documents.Contains(document))
            {
                return;
            }
            DocumentToBeDestroyed?.Invoke(this, new DocumentCollectionEventArgs(document));
            _documents.Remove(document);
            if (_active == document)
            {
                _active = null;
                MdiActiveDocument = _documents.LastOrDefault();
            }
            document.Database.Dispose();
        }

        private void Open(Document document)
        {
            DocumentCreateStarted?.Invoke(this, new DocumentCollectionEventArgs(document));
            _documents.Add(document);
            DocumentCreated?.Invoke(this, new DocumentCollectionEventArgs(document));
            MdiActiveDocument = document;
        }
    }

    public static class DocumentCollectionExtension
    {
        /// <summary>Makes a new drawing and makes it the active document.</summary>
        public static Document Add(this DocumentCollection docCol, string templateFileName) => docCol.AddNewDocument(templateFileName);

        /// <summary>Opens a drawing file (one the stand-in saved) and makes it the active document.</summary>
        public static Document Open(this DocumentCollection docCol, string fileName, bool forReadOnly) => docCol.OpenDocument(fileName, forReadOnly);
    }

    public static class DocumentExtension
    {
        /// <summary>Closes the document without saving it.</summary>
        public static void CloseAndDiscard(this Document doc) => doc.Owner.Close(doc);
    }
}
