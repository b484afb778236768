/*
 * Registers two AutoCAD commands that open license dialogs, both sharing one LicenseManager that
 * is created on first use. ACTIVATELICENSE shows the activation dialog modally and, if the dialog
 * reports success, prints confirmation lines to the active document's command line.
 * SHOWLICENSEINFO only shows the information dialog. An exception raised while building or showing
 * either dialog is caught and shown in a Windows error message box, so it does not propagate to
 * AutoCAD.
 */
using System;
using System.Windows.Forms;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using FindListPlugin.Licensing;
using FindListPlugin.UI;

namespace FindFramesPlugin
{
    /// <summary>
    /// Команды AutoCAD для управления лицензиями
    /// </summary>
    public class LicensingCommands
    {
        private const string PLUGIN_ID = "<PLUGIN_ID>";
        private const string API_BASE_URL =  "https://zalvitra.ru";
        /// <summary>
        /// Static, so the manager and its license state persist across command invocations, even
        /// though AutoCAD may create separate instances of this command class.
        /// </summary>
        private static LicenseManager _licenseManager = null;

        /// <summary>
        /// Creates the manager on the first call and returns that same instance afterwards, so both
        /// commands work with one shared manager.
        /// </summary>
        private static LicenseManager GetLicenseManager()
        {
            if (_licenseManager == null)
            {
                _licenseManager = new LicenseManager("FindListPlugin", PLUGIN_ID, API_BASE_URL);
            }
            return _licenseManager;
        }

        [CommandMethod("ACTIVATELICENSE")]
        public void ActivateLicense()
        {
            try
            {
                // The using declaration disposes the dialog when the method exits, which is after
                // the modal call has returned.
                using var dlg = new LicenseActivationDialog(GetLicenseManager());

                // Показываем диалог модально (без WinForms Application.Run)
                Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(dlg);

                // Read only after the modal dialog has closed; if it is false, nothing is printed.
                if (dlg.ActivationSuccessful)
                {
                    var editor = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
                    editor.WriteMessage("\n✅ Лицензия успешно активирована!");
                    editor.WriteMessage("\n✓ Лицензия готова к использованию.");
                }
            }
            catch (System.Exception ex)
            {
                // This covers failures from creating the manager, constructing the dialog or
                // showing it.
                System.Windows.Forms.MessageBox.Show(
                    "Ошибка при открытии диалога активации:\n" + ex.Message,
                    "Ошибка",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        [CommandMethod("SHOWLICENSEINFO")]
        public void ShowLicenseInfo()
        {
            try
            {
                // Показываем диалог модально (без WinForms Application.Run)
                using var dlg = new LicenseInfoDialog(GetLicenseManager());
                Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(dlg);
            }
            catch (System.Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(
                    "Ошибка при открытии информации о лицензии:\n" + ex.Message,
                    "Ошибка",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error);
            }
        }
    }
}
