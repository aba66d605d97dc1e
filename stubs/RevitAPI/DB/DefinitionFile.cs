// Stand-in do RevitAPI (Autodesk.Revit.DB.DefinitionFile): o arquivo de parâmetros compartilhados
// (texto com linhas GROUP e PARAM separadas por tabulação). Lido ao abrir; grupos e parâmetros novos
// são acrescentados ao arquivo.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class DefinitionFile
    {
        internal DefinitionFile(string caminho)
        {
            Filename = caminho;
            Groups = new DefinitionGroups(this);
            var grupos = new Dictionary<string, DefinitionGroup>();
            foreach (var linha in File.ReadAllLines(caminho))
            {
                var c = linha.Split('\t');
                if (c[0] == "GROUP" && c.Length >= 3)
                    grupos[c[1]] = Groups.Acrescentar(c[2], int.Parse(c[1]));
                else if (c[0] == "PARAM" && c.Length >= 6 && grupos.TryGetValue(c[5], out var g))
                    g.Definitions.Acrescentar(new ExternalDefinition(c[2], System.Guid.Parse(c[1]), SpecTypeId.DoArquivo(c[3])));
            }
        }

        public string Filename { get; }
        public DefinitionGroups Groups { get; }
    }

    public class DefinitionGroups : IEnumerable<DefinitionGroup>
    {
        private readonly DefinitionFile _arquivo;
        private readonly List<DefinitionGroup> _grupos = new List<DefinitionGroup>();
        internal DefinitionGroups(DefinitionFile arquivo) { _arquivo = arquivo; }

        internal DefinitionGroup Acrescentar(string nome, int id)
        {
            var g = new DefinitionGroup(_arquivo, nome, id);
            _grupos.Add(g);
            return g;
        }

        /// <summary>
        /// A name already used by a group gets a second group with a new id here, while Revit
        /// refuses a duplicate group name.
        /// </summary>
        public DefinitionGroup Create(string nome)
        {
            int id = _grupos.Count == 0 ? 1 : _grupos.Max(g => g.IdNoArquivo) + 1;
            File.AppendAllText(_arquivo.Filename, "\nGROUP\t" + id + "\t" + nome);
            return Acrescentar(nome, id);
        }

        public IEnumerator<DefinitionGroup> GetEnumerator() => _grupos.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DefinitionGroup
    {
        internal DefinitionGroup(DefinitionFile arquivo, string nome, int id)
        {
            Name = nome; IdNoArquivo = id; Definitions = new Definitions(arquivo, this);
        }
        public string Name { get; }
        internal int IdNoArquivo { get; }
        public Definitions Definitions { get; }
    }

    public class Definitions : IEnumerable<Definition>
    {
        private readonly DefinitionFile _arquivo;
        private readonly DefinitionGroup _grupo;
        private readonly List<Definition> _itens = new List<Definition>();
        internal Definitions(DefinitionFile arquivo, DefinitionGroup grupo) { _arquivo = arquivo; _grupo = grupo; }

        internal void Acrescentar(Definition d) { _itens.Add(d); }

        /// <summary>
        /// No check for a name already in the group, so a duplicate definition is appended to the
        /// file, whereas Revit refuses a duplicate parameter name.
        /// </summary>
        public Definition Create(ExternalDefinitionCreationOptions opcoes)
        {
            var d = new ExternalDefinition(opcoes.Name, opcoes.GUID, opcoes.Type);
            File.AppendAllText(_arquivo.Filename, "\nPARAM\t" + opcoes.GUID + "\t" + opcoes.Name + "\t" + SpecTypeId.ParaArquivo(opcoes.Type)
                + "\t\t" + _grupo.IdNoArquivo + "\t" + (opcoes.Visible ? 1 : 0) + "\t\t1");
            _itens.Add(d);
            return d;
        }

        public IEnumerator<Definition> GetEnumerator() => _itens.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
