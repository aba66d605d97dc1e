using System;
using System.IO;
using System.Text;

namespace ListaMateriaisCore
{
    /// <summary>
    /// Guarda o modo de captura escolhido na Lista de Materiais ("hidraulico" = offset 0 m,
    /// "sanitario" = offset -1 m) em %AppData%\Artemis\Artemis_ListaMateriais_Captura.cfg.
    /// </summary>
    public static class SettingsManager
    {
        public static string GetConfigPath()
        {
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Artemis");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "Artemis_ListaMateriais_Captura.cfg");
        }

        public static void Save(string modoCaptura)
        {
            try { File.WriteAllText(GetConfigPath(), "ModoCaptura=" + modoCaptura, new UTF8Encoding(false)); }
            catch { /* preferencia de interface: falha ao gravar nao interrompe a janela */ }
        }
    }
}
