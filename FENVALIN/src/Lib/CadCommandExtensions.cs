/*
 * Extension methods on an AutoCAD Document that abort whatever command is running and can then
 * queue a new command string. CancelAndSendString calls CancelCommand first, so the escape
 * characters are queued ahead of the new text. Both methods do nothing for a null document, a null
 * database or a partially opened database. AutoCAD errors other than ReturnOnEntry are written to
 * the document's editor rather than thrown.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;
using Exception = Autodesk.AutoCAD.Runtime.Exception;
using Autodesk.AutoCAD.GraphicsInterface;

namespace FENVALIN.Lib
{
    public static class CadCommandExtensions
    {
        public static void CancelCommand(this Document doc)
        {
            if (doc == null || doc.Database == null)
            {
                return;
            }

            if (!doc.Database.IsPartiallyOpened)
            {
                try
                {
                    // Enter cancel condition for any command requiring user input
                    doc.SendStringToExecute("\x1b\x1b\x1b", false, false, false);
                }
                catch (Exception exception)
                {
                    // ReturnOnEntry is swallowed silently, and any other AutoCAD runtime error is
                    // printed to the command line.
                    if (exception.ErrorStatus != ErrorStatus.ReturnOnEntry)
                    {
                        doc.Editor.WriteMessage(exception.ToString());
                    }
                }
            }
        }

        public static void CancelAndSendString(this Document doc, string command, bool activate = true, bool wrapUpInactiveDoc = false, bool echo = false)
        {
            if (doc == null || doc.Database == null)
            {
                return;
            }

            if (!doc.Database.IsPartiallyOpened)
            {
                try
                {
                    // The escapes are queued before the command text so the new command does not
                    // start inside a pending prompt.
                    doc.CancelCommand();
                    // Trailing whitespace is trimmed and one space is added to submit the command,
                    // so "LINE\n" becomes "LINE "; a null command queues just " ".
                    doc.SendStringToExecute(command?.TrimEnd() + " ", activate, wrapUpInactiveDoc, echo);
                }
                catch (Exception exception)
                {
                    if (exception.ErrorStatus != ErrorStatus.ReturnOnEntry)
                    {
                        doc.Editor.WriteMessage(exception.ToString());
                    }
                }
                catch (System.Exception exception)
                {
                    doc.Editor.WriteMessage(exception.ToString());
                }
            }
        }
    }
}
