/*
 * Checks AvaliadorCondicoesPeca.PrimeiraQueCasa against one plumbing fixture that has text,
 * length, integer and level parameters. R builds a rule from the parameter name, operator text,
 * value, unit and connector (E by default), and C wraps rules in a named condition with a tag
 * family name. Each Casa helper asks whether a single condition matches.
 */
using System.Collections.Generic;
using Artemis.FrontEnd.Familias.TagPeca;
using Autodesk.Revit.DB;
using DetalharPecasHidrossanitarias;
using Xunit;
using static Artemis.Tests.MotoresDetalhamento.ModeloDetalhamento;

namespace Artemis.Tests.MotoresDetalhamento
{
    public class AvaliadorCondicoesPecaTests
    {
        static RegraPeca R(string par, string op, string val, string un = "", string con = "E") =>
            new RegraPeca { Parametro = par, Operador = op, Valor = val, Unidade = un, Conector = con };

        static CondicaoPeca C(string nome, params RegraPeca[] regras)
        {
            var c = new CondicaoPeca { Nome = nome, TagFamiliaNome = "Tag " + nome };
            c.Regras.AddRange(regras);
            return c;
        }

        [Fact]
        public void Regras_por_operador_unidade_e_conector_e_a_primeira_condicao_que_casa()
        {
            var doc = new Document();
            var ralo = Instancia(doc, BuiltInCategory.OST_PlumbingFixtures, "Ralo Sifonado", "150x150", P(0, 0, 0));
            // The diameter is stored as 100 * MM in internal units, so a rule's value is converted
            // by its unit first. 100 mm, 10 cm and 0,1 m all equal it, which is why "maior que 0,1
            // m" fails.
            ralo.AdicionarParametro("Diâmetro", StorageType.Double).Set(100 * MM);
            ralo.AdicionarParametro("Sistema", StorageType.String).Set("Esgoto Primário");
            ralo.AdicionarParametro("Quantidade", StorageType.Integer).Set(2);
            var nivel = Level.Create(doc, 0);
            ralo.AdicionarParametro("Nível", StorageType.ElementId).Set(nivel.Id);
            bool Casa(params RegraPeca[] r) => AvaliadorCondicoesPeca.PrimeiraQueCasa(ralo, new List<CondicaoPeca> { C("x", r) }) != null;

            Assert.True(Casa(R("Nome da familia", "contem", "RALO")));
            Assert.True(Casa(R("Tipo da familia", "e igual a", "150x150")));
            Assert.True(Casa(R("Sistema", "nao contem", "pluvial")));
            Assert.True(Casa(R("Diâmetro", "e igual a", "100", "mm")));
            Assert.True(Casa(R("Diâmetro", "maior ou igual", "10", "cm")));
            Assert.False(Casa(R("Diâmetro", "maior que", "0,1", "m")));
            Assert.True(Casa(R("Quantidade", "menor que", "3")));
            // An ElementId parameter is matched through the name of the level it refers to.
            Assert.True(Casa(R("Nível", "contem", nivel.Name)));
            // A missing parameter fails even with "diferente de". A numeric operator on a text
            // field fails as well.
            Assert.False(Casa(R("Inexistente", "diferente de", "x")));
            Assert.False(Casa(R("Nome da familia", "maior ou igual a", "1")));
            // Conectores: a regra seguinte se junta ao acumulado com E ou OU.
            Assert.True(Casa(R("Nome da familia", "contem", "bacia"), R("Sistema", "contem", "esgoto", con: "OU")));
            Assert.False(Casa(R("Nome da familia", "contem", "ralo"), R("Sistema", "contem", "pluvial", con: "E")));

            var semTag = C("sem tag", R("Nome da familia", "contem", "ralo"));
            semTag.TagFamiliaNome = "";
            var primeira = C("Ralos", R("Nome da familia", "contem", "ralo"));
            var segunda = C("Esgoto", R("Sistema", "contem", "esgoto"));
            // List order decides the winner, but the condition with an empty tag family and the
            // one with no rules are skipped. That makes "primeira" the result ahead of "segunda",
            // which also matches.
            Assert.Same(primeira, AvaliadorCondicoesPeca.PrimeiraQueCasa(ralo, new List<CondicaoPeca> { semTag, C("vazia"), primeira, segunda }));
        }

        [Fact]
        public void Valor_com_virgula_decimal_e_lido_como_decimal()
        {
            var doc = new Document();
            var ralo = Instancia(doc, BuiltInCategory.OST_PlumbingFixtures, "Ralo Sifonado", "150x150", P(0, 0, 0));
            ralo.AdicionarParametro("Diâmetro", StorageType.Double).Set(100 * MM);
            bool Casa(RegraPeca r) => AvaliadorCondicoesPeca.PrimeiraQueCasa(ralo, new List<CondicaoPeca> { C("x", r) }) != null;

            // Comma decimals: 0,1 m equals 100 mm, 0,05 m is 50 mm (below it) and 10,5 cm is 105
            // mm (above it).
            Assert.True(Casa(R("Diâmetro", "e igual a", "0,1", "m")));
            Assert.True(Casa(R("Diâmetro", "maior que", "0,05", "m")));
            Assert.True(Casa(R("Diâmetro", "menor que", "10,5", "cm")));
        }
    }
}
