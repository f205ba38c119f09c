/*
 * Entry point that allows one running instance through a named mutex: a second launch only brings
 * the existing window forward, otherwise it starts the WinForms message loop with App.
 */
using System;

internal static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        bool created;
        using (var mutex = new System.Threading.Mutex(true, "PrineTra.Desktop.Single", out created))
        {
            if (!created)
            {
                App.SignalExisting(); // segundo atalho: só traz a janela que já está aberta
                return;
            }
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            System.Windows.Forms.Application.Run(new App(args));
        }
    }
}
