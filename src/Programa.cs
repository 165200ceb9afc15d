/*
 * Creates the WPF application, reports unhandled UI-thread exceptions in a warning dialog, and
 * runs the main window until it closes.
 */
using System;
using System.Windows;

namespace Edith
{
    public static class Programa
    {
        [STAThread]
        public static void Main()
        {
            var app = new Application();
            app.ShutdownMode = ShutdownMode.OnMainWindowClose;
            app.DispatcherUnhandledException += (s, e) =>
            {
                MessageBox.Show("Ocurrió un error inesperado:\n\n" + e.Exception.Message, "E.D.I.T.H.",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                // Setting Handled keeps the application alive after the dialog instead of letting
                // the exception terminate it.
                e.Handled = true;
            };
            try
            {
                var principal = new Principal();
                app.Run(principal.Win);
            }
            catch (Exception ex)
            {
                // Startup failures show the full exception text, stack trace included, because ex
                // itself is concatenated rather than its Message.
                MessageBox.Show("No se pudo iniciar E.D.I.T.H.:\n\n" + ex, "E.D.I.T.H.",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
