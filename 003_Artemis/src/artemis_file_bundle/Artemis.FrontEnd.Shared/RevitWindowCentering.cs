// Centraliza uma janela WPF sobre a janela principal do Revit.
using System;
using System.Windows;
using System.Windows.Interop;

namespace Artemis.FrontEnd.Shared
{
    public static class RevitWindowCentering
    {
        /// <summary>Põe a janela do Revit como dona e centraliza a janela sobre ela.</summary>
        public static void CentralizarNoRevit(Window janela)
        {
            if (janela == null) return;
            IntPtr revit = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
            if (revit == IntPtr.Zero) return;

            new WindowInteropHelper(janela).Owner = revit;
            janela.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
    }
}
