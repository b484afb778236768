/*
 * Provides the ICommand objects behind the ribbon's buttons and check box. Every handler reports
 * itself as always executable and raises no change notifications. Button handlers post a fixed
 * command name to the active drawing's command line. The check-box handler passes the clicked box
 * to a callback supplied by its creator.
 */
using System;
using System.Windows.Input;
using Autodesk.Windows;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace FindListPlugin.UI
{
    /// <summary>
    /// Элемент ленты, всегда доступный для нажатия
    /// </summary>
    public abstract class RibbonItemCommandHandler : ICommand
    {
        // Кнопка всегда доступна, событие не возникает
        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public abstract void Execute(object parameter);
    }

    /// <summary>
    /// Кнопка ленты: отправляет свою команду в командную строку AutoCAD
    /// </summary>
    public abstract class SendCommandHandler : RibbonItemCommandHandler
    {
        private readonly string _commandName;

        protected SendCommandHandler(string commandName)
        {
            _commandName = commandName;
        }

        public override void Execute(object parameter)
        {
            // The trailing space ends the command name like Enter. With no active document nothing
            // is sent. The flags activate the document, do not wrap up an inactive one and do not
            // echo the command.
            Application.DocumentManager.MdiActiveDocument?.SendStringToExecute(_commandName + " ", true, false, false);
        }
    }

    public class CreateLayoutsCommandHandler : SendCommandHandler
    {
        public CreateLayoutsCommandHandler()
            : base("FINDANDCREATELAYOUTS")
        {
        }
    }

    public class FindFramesCommandHandler : SendCommandHandler
    {
        public FindFramesCommandHandler()
            : base("FINDFRAMES")
        {
        }
    }

    public class DeleteLayoutsCommandHandler : SendCommandHandler
    {
        public DeleteLayoutsCommandHandler()
            : base("DELETEGENERATEDLAYOUTS")
        {
        }
    }

    public class StampParametersCommandHandler : SendCommandHandler
    {
        public StampParametersCommandHandler()
            : base("EDITSTAMPPARAMETERS")
        {
        }
    }

    public class ReplaceFontsCommandHandler : SendCommandHandler
    {
        public ReplaceFontsCommandHandler()
            : base("SETISOCPEUR")
        {
        }
    }

    public class ActivateLicenseCommandHandler : SendCommandHandler
    {
        public ActivateLicenseCommandHandler()
            : base("ACTIVATELICENSE")
        {
        }
    }

    public class LicenseStatusCommandHandler : SendCommandHandler
    {
        public LicenseStatusCommandHandler()
            : base("SHOWLICENSEINFO")
        {
        }
    }

    /// <summary>
    /// Флажок ленты: передаёт себя в действие (флажок приходит параметром команды)
    /// </summary>
    public class RibbonCheckBoxCommandHandler : RibbonItemCommandHandler
    {
        private readonly Action<RibbonCheckBox> _action;

        public RibbonCheckBoxCommandHandler(Action<RibbonCheckBox> action)
        {
            _action = action;
        }

        public override void Execute(object parameter)
        {
            // A null parameter, or any parameter that is not a check box, does nothing, as does a
            // handler built with a null action.
            if (parameter is RibbonCheckBox checkBox)
            {
                _action?.Invoke(checkBox);
            }
        }
    }
}
