/*
 * Two ribbon command handlers that take a ribbon item's string command parameter and send it to
 * the active drawing's command line, cancelling any running command first. They can always
 * execute, and both classes run the same code; the alternate one also keeps the command key passed
 * to its constructor.
 */
using System;
using System.Windows.Input;

using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.Windows;


namespace FENVALIN.Lib
{
    public class ACadCommandCommand : ICommand
    {
        #region Events

        public event EventHandler CanExecuteChanged;

        #endregion

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter)
        {
            // Only a RibbonCommandItem whose CommandParameter is a string is acted on; any other
            // parameter is ignored without error.
            if (parameter is RibbonCommandItem p && (p.CommandParameter is string command))
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.CancelAndSendString(command, true, false, true);
            }
        }
    }

    public class ACadAlternateCommandCommand : ICommand
    {
        #region Public Events

        public event EventHandler CanExecuteChanged;

        #endregion

        public string CommandKey { get; set; }
        public ACadAlternateCommandCommand(string commandKey)
        {
            this.CommandKey = commandKey;
        }

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter)
        {
            if (parameter is RibbonCommandItem p && (p.CommandParameter is string command))
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.CancelAndSendString(command, true, false, true);
            }
        }
    }
}
