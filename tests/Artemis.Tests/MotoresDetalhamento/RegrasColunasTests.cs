using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Xunit;
using static Artemis.Tests.MotoresDetalhamento.ModeloDetalhamento;
using Colunas = DetalharColunas.Detalhamento;

namespace Artemis.Tests.MotoresDetalhamento
{
    // As regras de pontuação, escolha de layout e desempilhamento das tags de coluna, pelos métodos
    // do próprio motor (privados: chamados por reflexão), com medidas de tag fixas em pés.
    [Collection("Preferencias")]
    public class RegrasColunasTests
    {
        /// <summary>
        /// Public is included too, so lookups succeed whatever the member's access.
        /// </summary>
        const BindingFlags Priv = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public;
        static readonly Type TuboT = typeof(Colunas).GetNestedType("TuboEntry", Priv);
        static readonly Type ObstT = typeof(Colunas).GetNestedType("ObstaculoRect", Priv);
        /// <summary>
        /// Mirrors the engine's placed-tag tuple (u, v, TuboEntry); lists passed by reflection must
        /// have exactly this element type.
        /// </summary>
        static readonly Type TagPosT = typeof(ValueTuple<,,>).MakeGenericType(typeof(double), typeof(double), TuboT);

        static void Campo(object alvo, string nome, object valor) => alvo.GetType().GetField(nome, Priv).SetValue(alvo, valor);
        static T Ler<T>(object alvo, string nome) => (T)alvo.GetType().GetField(nome, Priv).GetValue(alvo);
        /// <summary>
        /// Passing a Type as the target calls a static method with a null instance.
        /// </summary>
        static object Chamar(object alvo, string nome, params object[] args) =>
            typeof(Colunas).GetMethod(nome, Priv).Invoke(alvo is Type ? null : alvo, args);

        readonly Document _doc = new Document();

        // Tag de 2 x 1 pés; passo vertical 1.2; afastamento 0.5.
        Colunas Motor(bool planta)
        {
            var m = new Colunas();
            // _margem 0 makes the de-overlap step equal the tag height, 2 * 0.5 = 1.
            foreach (var (n, v) in new[] { ("_meiaU", 1.0), ("_meiaV", 0.5), ("_tagLarg", 2.0), ("_vStep", 1.2), ("_offset", 0.5), ("_margem", 0.0), ("_espaco", 0.2) })
                Campo(m, n, v);
            // At 1:50, 1 ft is 304.8 / 50 = 6.096 mm on paper.
            Campo(m, "_escala", 50);
            Campo(m, "_ehPlanta", planta);
            return m;
        }

        object Tubo(double u, double v)
        {
            var t = Activator.CreateInstance(TuboT, true);
            Campo(t, "el", _doc.Adicionar(new Element(_doc)));
            // Each pipe has a radius of 0.1 ft.
            Campo(t, "uPipe", u); Campo(t, "vPipe", v); Campo(t, "raioFt", 0.1);
            return t;
        }

        static IList Lista(Type t, IEnumerable itens)
        {
            // A List<object> would not match the engine's parameter types, so the list is built
            // with the engine's own element type.
            var l = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(t));
            foreach (var i in itens) l.Add(i);
            return l;
        }

        static object Obstaculo(double uMin, double vMin, double uMax, double vMax, long id) =>
            ObstT.GetMethod("FromAABB").Invoke(null, new object[] { uMin, vMin, uMax, vMax, id, Enum.ToObject(typeof(Colunas).GetNestedType("TipoObstaculo", Priv), 0) });

        static List<(double u, double v)> Pos(params (double, double)[] p) => p.Select(x => ((double u, double v))x).ToList();

        [Fact]
        public void Colisao_da_tag_com_obstaculo_girado_usa_os_eixos_do_obstaculo()
        {
            var tipo = Enum.ToObject(typeof(Colunas).GetNestedType("TipoObstaculo", Priv), 0);
            // The thin bar is turned by π/4: (2, 2) lies along it, while (3, -3) falls only inside
            // its axis-aligned box.
            object barra = ObstT.GetMethod("FromOBB").Invoke(null, new object[] { 0.0, 0.0, 5.0, 0.1, Math.PI / 4, 1L, tipo });
            // Tag half sizes of 0.5 x 0.5 ft.
            bool Colide(double u, double v, object ob) => (bool)Chamar(typeof(Colunas), "ColideTagComObstaculo", u, v, 0.5, 0.5, ob);

            Assert.True(Colide(2, 2, barra));          // sobre a diagonal
            Assert.False(Colide(3, -3, barra));        // dentro da caixa alinhada, fora da barra
            // Head at 0.4: its edge at 0.9 is inside the box edge at 1; head at 1.6: its edge at
            // 1.1 clears it.
            Assert.True(Colide(0.4, 0, Obstaculo(-1, -1, 1, 1, 2)));
            Assert.False(Colide(1.6, 0, Obstaculo(-1, -1, 1, 1, 2)));
        }

        [Fact]
        public void Pontuacao_soma_conflitos_sobreposicao_e_distancia_ao_tubo()
        {
            var planta = Motor(planta: true);
            var tubo = Tubo(0, 0);
            long idTubo = Ler<Element>(tubo, "el").Id.Value;
            // An obstacle from u 9 to 11 around the point (10, 0) used below.
            Ler<IList>(planta, "_obstaculos").Add(Obstaculo(9, -1, 11, 1, 99));
            var ids = new HashSet<long> { idTubo };
            var semTags = Lista(TagPosT, new object[0]);
            var grupo = Lista(TuboT, new[] { tubo });
            int Score(Colunas m, List<(double u, double v)> p) => (int)Chamar(m, "ScorePosicoes", p, ids, semTags, grupo);

            // Planta: 2 pés do tubo = 12,2 mm no papel a 1:50 (faixas >5 e >10 mm da tabela: 1 + 2).
            Assert.Equal(3, Score(planta, Pos((2, 0))));
            // Sobre o obstáculo (3 por conflito) e a 61 mm do tubo (1+2+5+15+60+250).
            Assert.Equal(3 + 333, Score(planta, Pos((10, 0))));
            // Tags do mesmo grupo uma sobre a outra: 5 (a segunda não tem tubo par: sem distância).
            Assert.Equal(3 + 5, Score(planta, Pos((2, 0), (2.5, 0.2))));

            // Fora da planta: 5 por passo vertical de afastamento e 2 por largura de tag além da folga.
            var corte = Motor(planta: false);
            Assert.Equal(0, Score(corte, Pos((1.6, 1.1))));
            Assert.Equal(5 * 2 + 2 * 1, Score(corte, Pos((1.6 + 2.5, 2.5))));
        }

        [Fact]
        public void Escolha_do_layout_por_pontuacao_prioridade_e_vantagem_sobre_o_individual()
        {
            var m = Motor(planta: false);
            var opT = typeof(Colunas).GetNestedType("OpcaoLayout", Priv);
            var grT = typeof(Colunas).GetNestedType("GrupoLayout", Priv);
            object Opcao(string nome, int score, int prio, double u)
            {
                var o = Activator.CreateInstance(opT, true);
                Campo(o, "nome", nome); Campo(o, "score", score); Campo(o, "prioridade", prio);
                Campo(o, "posicoes", Pos((u, 0), (u, -1), (u, -2)));
                return o;
            }
            object Grupo(params object[] opcoes)
            {
                var g = Activator.CreateInstance(grT, true);
                // Three pipes 0.3 ft apart in u, one per position of each option.
                Campo(g, "grupo", Lista(TuboT, new[] { Tubo(0, 0), Tubo(0.3, 0), Tubo(0.6, 0) }));
                Campo(g, "opcoes", Lista(opT, opcoes));
                return g;
            }
            // "Linha" and "Coluna ESQ" tie at 5 and both beat the individual's 10; "Coluna ESQ"
            // wins on priority 2 against 3, so pipe 2 ends at u = 7.
            var desempate = Grupo(Opcao("Individual", 10, 99, 0), Opcao("Linha", 5, 3, 3), Opcao("Coluna ESQ", 5, 2, 7));
            // One point less than the individual layout is not enough gain to switch.
            var poucoGanho = Grupo(Opcao("Individual", 10, 99, 0), Opcao("Coluna ESQ", 9, 2, 7));
            var tags = Lista(TagPosT, new object[0]);

            // The chosen layout is written into each TuboEntry's uTag.
            Chamar(m, "SelecionarLayout", Lista(grT, new[] { desempate, poucoGanho }), tags);

            double UTag(object grupo, int i) => Ler<double>(Ler<IList>(grupo, "grupo")[i], "uTag");
            Assert.Equal(7, UTag(desempate, 2));       // mesma pontuação: vence a de menor prioridade
            Assert.Equal(0, UTag(poucoGanho, 0));      // 9 contra 10 não basta: fica o individual
        }

        [Fact]
        public void Desempilhamento_empurra_para_baixo_as_tags_da_mesma_coluna()
        {
            var m = Motor(planta: false);
            var a = Tubo(0, 0); var b = Tubo(0, 0); var c = Tubo(0, 0); var longe = Tubo(10, 0);
            void Tag(object t, double u, double v) { Campo(t, "uTag", u); Campo(t, "vTag", v); }
            // a is far above; b at 0.3 and c at 0 are 0.3 apart, less than one step, and |du| = 1
            // < 2, so c goes to 0.3 - 1 = -0.7; longe has |du| = 10.5 from c and stays.
            Tag(a, 0, 5); Tag(b, 0.5, 0.3); Tag(c, -0.5, 0); Tag(longe, 10, 0.3);
            var todos = new[] { a, b, c, longe };
            var tags = Lista(TagPosT, todos.Select(t => Activator.CreateInstance(TagPosT, Ler<double>(t, "uTag"), Ler<double>(t, "vTag"), t)));

            Chamar(m, "DeOverlapGlobal", Lista(TuboT, todos), tags);

            // Passo = altura da tag (1) + margem (0): só desce quem está a menos de um passo da de cima,
            // na mesma coluna (|du| < largura); a lista de tags postas acompanha.
            Assert.Equal(new[] { 5.0, 0.3, -0.7, 0.3 }, todos.Select(t => Math.Round(Ler<double>(t, "vTag"), 9)));
            // The tag list entry for c, at index 2, is updated along with the pipe.
            Assert.Equal(-0.7, Math.Round((double)((System.Runtime.CompilerServices.ITuple)tags[2])[1], 9));
        }
    }
}
