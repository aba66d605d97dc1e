using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Artemis.FrontEnd.Familias.Actions;
using Autodesk.Revit.DB;

namespace ProdutividadeArtemis.Biblioteca
{
    /// <summary>
    /// Biblioteca de famílias: a pasta local %APPDATA%\Artemis\Familias que as ações de família usam
    /// (ImportarFamiliaAction e ImportarFamiliasPacoteAction guardam ali suas cópias). Exporta para ela as
    /// famílias e os templates de vista do projeto e carrega no projeto um pacote de famílias.
    /// </summary>
    public static class BibliotecaAction
    {
        public const string ARQUIVO_TEMPLATES = "Templates_Artemis.rvt";

        public static string PastaBiblioteca() =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis", "Familias");

        /// <summary>Arquivos (.rfa e .rvt) da biblioteca, por nome.</summary>
        public static List<string> ListarArquivos()
        {
            string pasta = PastaBiblioteca();
            if (!Directory.Exists(pasta)) return new List<string>();
            return Directory.GetFiles(pasta)
                .Where(f => f.EndsWith(".rfa", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase))
                .Select(Path.GetFileName)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>Famílias editáveis do projeto (as que podem ir para a biblioteca).</summary>
        public static List<string> ListarFamilias(Document doc) =>
            new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>()
                .Where(f => f.IsEditable).Select(f => f.Name)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();

        public static List<string> ListarTemplates(Document doc) =>
            new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                .Where(v => v.IsTemplate).Select(v => v.Name)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();

        /// <summary>Grava as famílias como .rfa na biblioteca; devolve os arquivos gravados.</summary>
        public static List<string> ExportarFamilias(Document doc, IEnumerable<string> nomes) =>
            ExportarFamiliasAction.Execute(doc, nomes, PastaBiblioteca());

        /// <summary>Grava os templates num projeto novo, Templates_Artemis.rvt, na biblioteca.</summary>
        public static bool ExportarTemplates(Document doc, IEnumerable<string> nomes) =>
            ExportarTemplatesAction.Execute(doc, nomes, Path.Combine(PastaBiblioteca(), ARQUIVO_TEMPLATES));

        /// <summary>Carrega no projeto as famílias do pacote (que ficam também na biblioteca); devolve quantas.</summary>
        public static int ImportarPacote(Document doc, string pastaPacote) =>
            ImportarFamiliasPacoteAction.Execute(doc, pastaPacote);
    }
}
