using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;

namespace ProdutividadeArtemis.Versoes
{
    /// <summary>
    /// Versões do modelo: cada versão (Commit) é uma cópia do .rvt salvo, numa pasta ao lado do projeto
    /// (_Artemis_Versoes\&lt;projeto&gt;), com a descrição, o ramo (branch), a data, o tamanho e a versão
    /// anterior do mesmo ramo (ParentId) guardados em versoes.json.
    /// </summary>
    public static class VersoesAction
    {
        public const string BRANCH_PADRAO = "principal";
        private const string ARQUIVO_INDICE = "versoes.json";
        private static readonly JsonSerializerOptions _json = new JsonSerializerOptions { IncludeFields = true, WriteIndented = true };

        public static string PastaVersoes(Document doc)
        {
            string nome = Path.GetFileNameWithoutExtension(doc.PathName);
            return Path.Combine(Path.GetDirectoryName(doc.PathName) ?? "", "_Artemis_Versoes", nome);
        }

        /// <summary>As versões do projeto, da mais nova para a mais antiga.</summary>
        public static List<Commit> Listar(Document doc)
        {
            if (string.IsNullOrWhiteSpace(doc.PathName)) return new List<Commit>();
            List<Commit> lista = _Ler(PastaVersoes(doc));
            lista.Reverse();
            return lista;
        }

        /// <summary>Salva o modelo e guarda uma cópia dele como nova versão do ramo. A versão anterior é a
        /// última do ramo; num ramo novo, a última versão salva.</summary>
        public static Commit Salvar(Document doc, string descricao, string branch)
        {
            if (string.IsNullOrWhiteSpace(doc.PathName) || !File.Exists(doc.PathName))
                throw new InvalidOperationException("Salve o projeto (.rvt) antes de criar uma versão.");
            branch = string.IsNullOrWhiteSpace(branch) ? BRANCH_PADRAO : branch.Trim();
            string pasta = PastaVersoes(doc);
            Directory.CreateDirectory(pasta);
            List<Commit> commits = _Ler(pasta);

            doc.Save();
            Commit c = new Commit
            {
                Id = Guid.NewGuid().ToString("N").Substring(0, 8),
                Descricao = descricao ?? "",
                Data = DateTime.Now,
                ParentId = (commits.LastOrDefault(x => x.Branch == branch) ?? commits.LastOrDefault())?.Id,
                Branch = branch,
            };
            string arquivo = Path.Combine(pasta, c.Id + ".rvt");
            File.Copy(doc.PathName, arquivo, true);
            c.TamanhoBytes = new FileInfo(arquivo).Length;

            commits.Add(c);
            File.WriteAllText(Path.Combine(pasta, ARQUIVO_INDICE), JsonSerializer.Serialize(commits, _json));
            return c;
        }

        private static List<Commit> _Ler(string pasta)
        {
            string indice = Path.Combine(pasta, ARQUIVO_INDICE);
            if (!File.Exists(indice)) return new List<Commit>();
            return JsonSerializer.Deserialize<List<Commit>>(File.ReadAllText(indice), _json) ?? new List<Commit>();
        }
    }
}
