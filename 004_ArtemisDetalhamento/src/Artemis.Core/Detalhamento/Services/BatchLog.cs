using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>
    /// Log do detalhamento em lote: cada etapa e cada motor escrevem aqui.
    /// Arquivo %APPDATA%\Artemis\batch_detalhamento.log (acrescenta; cada etapa abre com Iniciar).
    /// </summary>
    public static class BatchLog
    {
        private static readonly object _lock = new object();

        public static string Caminho => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis", "batch_detalhamento.log");

        /// <summary>Abre uma etapa (vista ou motor) no log.</summary>
        public static void Iniciar(string titulo)
        {
            Log("");
            Log("===== " + titulo + " — " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + " =====");
        }

        public static void Log(string mensagem)
        {
            try
            {
                lock (_lock)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Caminho));
                    File.AppendAllText(Caminho, DateTime.Now.ToString("HH:mm:ss.fff") + " " + mensagem + Environment.NewLine);
                }
            }
            catch { }
        }

        public static void LogErro(string contexto, Exception ex)
        {
            Log("  [ERRO] " + contexto + ": " + ex?.GetType().Name + ": " + ex?.Message);
            if (ex?.StackTrace != null) Log(ex.StackTrace);
        }

        public static void LogMemoria(string marco)
        {
            long gerenciada = GC.GetTotalMemory(false) / (1024 * 1024);
            long processo = 0;
            try { processo = Process.GetCurrentProcess().WorkingSet64 / (1024 * 1024); } catch { }
            Log($"  [MEM] {marco}: gerenciada={gerenciada} MB, processo={processo} MB, livre={_MemoriaLivreMb()} MB");
        }

        /// <summary>Verdadeiro quando a memória livre do sistema está abaixo de <paramref name="limiteMb"/>.</summary>
        public static bool VerificarMemoriaCritica(int limiteMb) => _MemoriaLivreMb() < limiteMb;

        private static long _MemoriaLivreMb()
        {
            var info = GC.GetGCMemoryInfo();
            return (info.TotalAvailableMemoryBytes - info.MemoryLoadBytes) / (1024 * 1024);
        }

        public static void ForcarGcPesado()
        {
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, true, true);
            GC.WaitForPendingFinalizers();
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, true, true);
        }

        /// <summary>Espera (até <paramref name="timeoutMs"/>) a vista pedida virar a vista ativa do documento.</summary>
        public static void AguardarEstabilizarVista(UIDocument uidoc, View vista, int timeoutMs)
        {
            var relogio = Stopwatch.StartNew();
            while (relogio.ElapsedMilliseconds < timeoutMs)
            {
                try { if (uidoc?.ActiveView == null || vista == null || uidoc.ActiveView.Id == vista.Id) break; }
                catch { break; }
                Thread.Sleep(50);
            }
            Log($"  vista '{vista?.Name}' estável em {relogio.ElapsedMilliseconds} ms");
        }

        /// <summary>Marca no log o ponto em que a etapa espera o Revit ficar ocioso (a API não expõe essa espera).</summary>
        public static void EsperarRevitTotalmenteOcioso(string marco) => Log("  Revit ocioso: " + marco);

        /// <summary>Pausa entre etapas de uma vista.</summary>
        public static void RespiroEntreEtapas(int ms)
        {
            if (ms > 0) Thread.Sleep(ms);
        }
    }
}
