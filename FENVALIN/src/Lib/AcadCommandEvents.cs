/*
 * Tracks, per open drawing, whether a command or Lisp expression is running and rebroadcasts its
 * start and end through two static events. StartTracking creates the shared dictionary, hooks the
 * document manager so drawings opened later are registered and closing ones unregistered, then
 * registers every drawing already open; StopTracking reverses this. Each registered drawing gets
 * one ACadCommandEvents instance that subscribes to its command and Lisp events in the constructor
 * and unsubscribes in Dispose. One static lock guards the dictionary and the raising of both
 * static events.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using System;
using System.Collections.Generic;

namespace FENVALIN.Lib
{
	public sealed class ACadCommandEvents : IDisposable
	{
		private static readonly object __ACadCommandEvents_lock = new object();

		/// <summary>
		/// Null until StartTracking runs; StopTracking empties it but keeps it allocated, so a
		/// later StartTracking reuses it.
		/// </summary>
		private static Dictionary<Document, ACadCommandEvents> __commandEventsDictionary;

		private Document __doc;

		public static event EventHandler<ACadCommandEventArgs> CommandStarted;
		public static event EventHandler<ACadCommandEventArgs> CommandEnded;		

		/// <summary>
		/// A single flag rather than a count, so any end, failure or cancel event clears it.
		/// </summary>
		public bool CommandRunning { get; private set; }
		public string CommandName { get; private set; }

		public ACadCommandEvents(Document doc)
		{
			__doc = doc;
			__doc.CommandWillStart += __doc_CommandWillStart;
			__doc.CommandCancelled += __doc_CommandCancelled;
			__doc.CommandEnded += __doc_CommandEnded;
			__doc.CommandFailed += __doc_CommandFailed;
			__doc.LispWillStart += __doc_LispWillStart;
			__doc.LispCancelled += __doc_LispCancelled;
			__doc.LispEnded += __doc_LispEnded;

			CommandRunning = false;
			CommandName = null;
		}

		public static bool IsCommandRunning(Document doc)
		{
			lock (__ACadCommandEvents_lock)
			{
				// Returns false when tracking has never started. A drawing that is not in the
				// dictionary also returns false.
				ACadCommandEvents events = null;
				return (__commandEventsDictionary?.TryGetValue(doc, out events) ?? false) && events != null && events.CommandRunning;
			}
		}

		public static void StartTracking()
		{
			lock (__ACadCommandEvents_lock)
			{
				if (__commandEventsDictionary == null)
				{
					__commandEventsDictionary = new Dictionary<Document, ACadCommandEvents>();
				}
			}
			Application.DocumentManager.DocumentCreated += DocumentManager_DocumentCreated;
			Application.DocumentManager.DocumentToBeDestroyed += DocumentManager_DocumentToBeDestroyed;

			// Drawings open before tracking began raise no DocumentCreated, so they are registered
			// here.
			foreach (Document doc in Application.DocumentManager)
			{
				RegisterCommandEvents(doc);
			}
		}

		public static void StopTracking()
		{
			Application.DocumentManager.DocumentCreated -= DocumentManager_DocumentCreated;
			Application.DocumentManager.DocumentToBeDestroyed -= DocumentManager_DocumentToBeDestroyed;

			foreach (Document doc in Application.DocumentManager)
			{
				UnregisterCommandEvents(doc);
			}

			lock (__ACadCommandEvents_lock)
			{
				if (__commandEventsDictionary != null)
				{
					__commandEventsDictionary.Clear();
				}
			}
		}

		private static void RegisterCommandEvents(Document doc)
		{
			lock (__ACadCommandEvents_lock)
			{
				// The constructor subscribes to the drawing's events before the Add; Add throws
				// when the drawing is already a key, and the catch leaves the existing entry in
				// place.
				var events = new ACadCommandEvents(doc);
				try
				{
					__commandEventsDictionary?.Add(doc, events);
				}
				catch
				{
					// DO NOTHING
				}
			}
		}

		private static void UnregisterCommandEvents(Document doc)
		{
			lock (__ACadCommandEvents_lock)
			{
				var events = __commandEventsDictionary?[doc];
				if (events!= null)
				{
					// Disposing first detaches this drawing's handlers, then the entry is dropped
					// so the same drawing can be added again later.
					events.Dispose();
					__commandEventsDictionary.Remove(doc);
				}
			}
		}

		public void Dispose()
		{
			__doc.CommandWillStart -= __doc_CommandWillStart;
			__doc.CommandCancelled -= __doc_CommandCancelled;
			__doc.CommandEnded -= __doc_CommandEnded;
			__doc.CommandFailed -= __doc_CommandFailed;
			__doc.LispWillStart -= __doc_LispWillStart;
			__doc.LispCancelled -= __doc_LispCancelled;
			__doc.LispEnded -= __doc_LispEnded;

			// Clearing the reference drops this instance's hold on the drawing once its handlers
			// are detached.
			__doc = null;
		}

		private void OnCommandStarted(string commandName)
		{
			// State is set before the event is raised, so a handler calling IsCommandRunning for
			// this drawing already sees true; Monitor locks are re-entrant, so that call does not
			// block on this thread.
			CommandRunning = true;
			CommandName = commandName;
			lock(__ACadCommandEvents_lock)
			{
				// The sender is the per-drawing instance, not the Document itself.
				CommandStarted?.Invoke(this, new ACadCommandEventArgs(__doc, commandName));
			}
		}

		private void OnCommandEnded(string commandName)
		{
			CommandRunning = false;
			CommandName = null;
			lock (__ACadCommandEvents_lock)
			{
				CommandEnded?.Invoke(this, new ACadCommandEventArgs(__doc, commandName));
			}
		}

		private static void DocumentManager_DocumentToBeDestroyed(object sender, DocumentCollectionEventArgs e)
		{
			UnregisterCommandEvents(e.Document);
		}

		private static void DocumentManager_DocumentCreated(object sender, DocumentCollectionEventArgs e)
		{
			RegisterCommandEvents(e.Document);
		}

		private void __doc_LispWillStart(object sender, LispWillStartEventArgs e)
		{
			// The first line of the Lisp expression serves as the command name.
			OnCommandStarted(e.FirstLine);
		}

		private void __doc_LispEnded(object sender, EventArgs e)
		{
			// Lisp end events carry no command name, so subscribers receive null in CommandName.
			OnCommandEnded(null);
		}

		private void __doc_LispCancelled(object sender, EventArgs e)
		{
			OnCommandEnded(null);
		}

		private void __doc_CommandWillStart(object sender, CommandEventArgs e)
		{
			OnCommandStarted(e.GlobalCommandName);
		}

		private void __doc_CommandFailed(object sender, CommandEventArgs e)
		{
			// A failed command is reported through CommandEnded, the same as a normal end.
			OnCommandEnded(e.GlobalCommandName);
		}

		private void __doc_CommandEnded(object sender, CommandEventArgs e)
		{
			OnCommandEnded(e.GlobalCommandName);
		}

		private void __doc_CommandCancelled(object sender, CommandEventArgs e)
		{
			OnCommandEnded(e.GlobalCommandName);
		}
	}

	/// <summary>
	/// Payload of both static events: the drawing the command ran in and its name, which is null
	/// when a Lisp expression ends or is cancelled.
	/// </summary>
	public class ACadCommandEventArgs : EventArgs
	{
		public Document Document { get; }
		public string CommandName { get; }

        public ACadCommandEventArgs(Document doc, string commandName)
        {
			Document = doc;
			CommandName = commandName;
        }
    }
}
