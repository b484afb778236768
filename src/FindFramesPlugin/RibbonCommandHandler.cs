using System;
using System.Windows.Input;
using Autodesk.AutoCAD.ApplicationServices.Core;

namespace FindFramesPlugin
{
    /// <summary>
    /// Обработчик команды для кнопок Ribbon
    /// </summary>
    public class RibbonCommandHandler : ICommand
    {
        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// Always enabled, so CanExecuteChanged is never raised.
        /// </summary>
        public bool CanExecute(object parameter)
        {
            return true;
        }

        /// <summary>
        /// The trailing space in the string ends the command like Enter; with no active document
        /// nothing is sent.
        /// </summary>
        public void Execute(object parameter)
        {
            // Отправляем команду в командную строку AutoCAD
            Application.DocumentManager.MdiActiveDocument?.SendStringToExecute("OPENFRAMESPANEL ", true, false, false);
        }
    }
}
