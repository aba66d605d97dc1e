/*
 * Exercises the advanced-conditions pipeline for material-list keys. ChaveDicionarioParser splits
 * a "family || type || angle || diameter" key, and CondicoesEngine matches conditions against it
 * and builds a description from the category values. CondicoesValidador checks a configuration,
 * CondicoesPersistenciaManager saves and reloads it, and PropostaAutoPreencher applies the saved
 * rules to dictionary entries. Config builds the shared fixture: two categories and two conditions
 * with different priorities. Tests that save first point HOME and XDG_CONFIG_HOME at a fresh
 * temporary folder, so the file lands there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Artemis.FrontEnd.ListaMateriais.CondicoesAvancadas;
using ListaMateriaisCore.CondicoesAvancadas;
using Xunit;

namespace Artemis.Tests.ListaMateriais
{
    // HOME vale para o processo todo: mesma coleção dos outros testes que o trocam.
    [Collection("Sessao")]
    public class CondicoesAvancadasTests
    {
        /// <summary>
        /// A leading "*" or "**" sets the alert flag and is stripped from the family. A four-part
        /// key gives the angle text and its number. The diameter number is the first number in its
        /// segment (110mm (DN100) → 110). With only two parts, angle and diameter stay empty and
        /// zero.
        /// </summary>
        [Theory]
        [InlineData("* Tubo || PVC Esgoto || 45 || 100mm (DN100)", true, "Tubo", "PVC Esgoto", "45", 45, "100mm (DN100)", 100)]
        [InlineData("Tubo || Tubo IsolSomFF || 110mm (DN100)", false, "Tubo", "Tubo IsolSomFF", "", 0, "110mm (DN100)", 110)]
        [InlineData("** BSPT press 16 Bar || Tubo", true, "BSPT press 16 Bar", "Tubo", "", 0, "", 0)]
        public void Parser_separa_alerta_familia_tipo_angulo_e_diametro(string chave, bool alerta, string familia, string tipo,
                                                                         string angulo, double anguloNum, string diametro, double diametroNum)
        {
            var p = ChaveDicionarioParser.Parsear(chave);
            Assert.Equal((alerta, familia, tipo, angulo, anguloNum, diametro, diametroNum),
                         (p.TemPrefixoAlerta, p.NomeFamilia, p.NomeTipo, p.Angulo, p.AnguloNum, p.Diametro, p.DiametroNum));
        }

        /// <summary>Categorias "Peca" (1ª na descrição) e "Bitola" (2ª, com valor padrão por placeholder).</summary>
        private static (ConfiguracaoAvancada cfg, Categoria peca, Categoria bitola) Config()
        {
            var cfg = new ConfiguracaoAvancada();
            var peca = CondicoesFactory.NovaCategoria("Peca", 1);
            var bitola = CondicoesFactory.NovaCategoria("Bitola", 2);
            // The placeholder is filled from each key's DiametroNum, so a key with 100mm gives
            // DN100 whenever no condition assigns a value to Bitola.
            bitola.ValorPadrao = "DN{DiametroNum}";
            cfg.Categorias.AddRange(new[] { peca, bitola });

            // Tubo de esgoto entre DN 75 e 150 (E), prioridade baixa
            var esgoto = CondicoesFactory.NovaCondicaoVazia(peca.Id);
            esgoto.Nome = "Esgoto"; esgoto.ValorAtribuido = "Tubo Esgoto {NomeTipo}";
            esgoto.Raiz.Filhos.Add(CondicoesFactory.NovaRegra(CampoRegra.NomeFamilia, OperadorRegra.Igual, "TUBO"));
            var entre = CondicoesFactory.NovaRegra(CampoRegra.Diametro, OperadorRegra.Entre, null);
            // The bounds go in as 150 then 75, high first. The tests still expect DN100 and DN90
            // to match and 50mm not to, so the engine does not depend on the order of the bounds.
            entre.ValorNum1 = 150; entre.ValorNum2 = 75;
            esgoto.Raiz.Filhos.Add(entre);

            // Curva 45 ou 90 que NÃO é de PPR (grupo OU + regra negada), prioridade alta
            var curva = CondicoesFactory.NovaCondicaoVazia(peca.Id);
            curva.Nome = "Curva"; curva.Prioridade = 5; curva.ValorAtribuido = "Curva {AnguloLimpo}";
            var ou = CondicoesFactory.NovoGrupoRaiz();
            // The OU group holds if either angle rule holds: starting with "45", or a 9 followed
            // by a digit, as in "90".
            ou.Composicao = TipoComposicao.OU;
            ou.Filhos.Add(CondicoesFactory.NovaRegra(CampoRegra.Angulo, OperadorRegra.ComecaCom, "45"));
            ou.Filhos.Add(CondicoesFactory.NovaRegra(CampoRegra.Angulo, OperadorRegra.Regex, @"^9\d"));
            curva.Raiz.Filhos.Add(ou);
            var ppr = CondicoesFactory.NovaRegra(CampoRegra.NomeTipo, OperadorRegra.Contem, "ppr");
            // Negado inverts the rule, so the Curva fails for any type containing "ppr". The key
            // "PPR" drops it below, so this comparison ignores case, as does "TUBO" against
            // "Tubo".
            ppr.Negado = true;
            curva.Raiz.Filhos.Add(ppr);

            cfg.Condicoes.AddRange(new[] { esgoto, curva });
            return (cfg, peca, bitola);
        }

        [Fact]
        public void Engine_escolhe_a_condicao_de_maior_prioridade_e_compoe_a_descricao_na_ordem_das_categorias()
        {
            var (cfg, peca, _) = Config();
            var engine = new CondicoesEngine(cfg);

            // As duas casam: vence a Curva (prioridade 5); a Bitola vem do valor padrão
            var r = engine.AvaliarChave("Tubo || PVC || 45° || 100mm (DN100)");
            Assert.Equal("Curva 45 DN100", r.DescricaoComposta);
            Assert.Equal("Curva", r.CondicoesQueDispararam.Single().CondicaoNome);

            // Sem ângulo só o Esgoto casa
            Assert.Equal("Tubo Esgoto PVC DN100", engine.AvaliarChave("Tubo || PVC || 100mm").DescricaoComposta);
            // Regra negada: tipo PPR derruba a Curva; DN 50 fora do Entre derruba o Esgoto
            Assert.Equal("Tubo Esgoto PPR DN90", engine.AvaliarChave("Tubo || PPR || 90 || DN90").DescricaoComposta);
            // Neither condition fires for 50mm, so the description is only the Bitola default,
            // DN50.
            Assert.Equal("DN50", engine.AvaliarChave("Tubo || PVC || 50mm").DescricaoComposta);

            // Numérico sem número: não casa; a trilha conta o porquê
            var t = engine.AvaliarComTrilha(new CondicaoContext { NomeFamilia = "Tubo", Diametro = "sem" });
            Assert.DoesNotContain(peca.Id, t.AtribuicoesPorCategoriaId.Keys);
            Assert.Contains(t.TrilhaCondicoesNaoDisparadas, s => s.Contains("valor nao numerico"));
        }

        [Fact]
        public void Validador_barra_categoria_orfa_e_persistencia_guarda_os_enums_das_regras()
        {
            string home = Path.Combine(Path.GetTempPath(), "artemis-cond-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(home, ".config"));
            Environment.SetEnvironmentVariable("HOME", home);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, ".config"));

            var (cfg, peca, _) = Config();
            // The valid fixture may produce only lines starting with "AVISO:". A condition
            // pointing at a category that does not exist must produce an error.
            Assert.DoesNotContain(CondicoesValidador.Validar(cfg), e => !e.StartsWith("AVISO:"));
            cfg.Condicoes.Add(CondicoesFactory.NovaCondicaoVazia("inexistente"));
            Assert.Contains(CondicoesValidador.Validar(cfg), e => e.Contains("sem CategoriaId valido"));
            // Index 2 is the orphan appended after Esgoto and Curva; removing it makes the
            // configuration valid again before saving.
            cfg.Condicoes.RemoveAt(2);

            CondicoesPersistenciaManager.Salvar(cfg);
            // Reloading checks that group composition, operators, field and negation survive the
            // file, and that the loaded copy evaluates exactly like the original.
            var lida = CondicoesPersistenciaManager.Carregar();
            var curva = lida.Condicoes.Single(c => c.Nome == "Curva");
            Assert.Equal(TipoComposicao.OU, curva.Raiz.Filhos[0].Composicao);
            Assert.Equal(new OperadorRegra?[] { OperadorRegra.ComecaCom, OperadorRegra.Regex }, curva.Raiz.Filhos[0].Filhos.Select(f => f.Operador));
            Assert.Equal(CampoRegra.NomeTipo, curva.Raiz.Filhos[1].Campo);
            Assert.True(curva.Raiz.Filhos[1].Negado);
            Assert.Equal("Curva 45 DN100", new CondicoesEngine(lida).AvaliarChave("Tubo || PVC || 45 || DN100").DescricaoComposta);
        }

        [Fact]
        public void Auto_preencher_do_Dicionario_propoe_o_nome_das_regras_salvas_para_cada_chave()
        {
            string home = Path.Combine(Path.GetTempPath(), "artemis-cond-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(home, ".config"));
            Environment.SetEnvironmentVariable("HOME", home);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, ".config"));
            // Montar is given only the dictionary, so the rules it applies come from this saved
            // file in the fresh folder.
            CondicoesPersistenciaManager.Salvar(Config().cfg);

            var propostas = PropostaAutoPreencher.Montar(new Dictionary<string, string>
            {
                ["Tubo || PVC || 100mm"] = "Tubo - PVC - 100 mm",
                ["Tubo || PVC || 50mm"] = "Tubo - PVC - 50 mm",
            });

            // The test expects proposals in the dictionary's insertion order. The 100mm key fires
            // Esgoto and gets a new name; the 50mm key fires nothing and keeps its old name.
            var dispara = propostas[0];
            Assert.Equal(("Tubo || PVC || 100mm", "Tubo - PVC - 100 mm", "Tubo Esgoto PVC DN100", true),
                         (dispara.Chave, dispara.NomeAntes, dispara.NomeProposto, dispara.CondicaoDispara));
            Assert.Contains("Esgoto", dispara.Detalhes);
            Assert.False(propostas[1].CondicaoDispara);
            Assert.Equal("Tubo - PVC - 50 mm", propostas[1].NomeAntes);
        }
    }
}
