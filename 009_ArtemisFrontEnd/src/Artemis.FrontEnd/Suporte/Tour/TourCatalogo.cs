/*
 * Static catalogue that turns a tour id into a new, ordered list of TourPasso steps, which
 * TourOverlay.Iniciar then plays one by one. Each of the four tours follows the same shape: a
 * centered intro step with no target, a run of steps that each point at a ribbon command id with
 * Auto placement, and a centered closing step with no target. A new list is built on every call,
 * so a caller that changes the list does not change what later calls return. An unknown id yields
 * an empty list, and TourOverlay then calls its completion callback straight away without showing
 * anything.
 */
using System.Collections.Generic;

namespace Artemis.FrontEnd.Suporte.Tour
{
    /// <summary>
    /// Catalogo estatico dos roteiros do tour. Cada roteiro tem ID e lista de passos.
    /// </summary>
    public static class TourCatalogo
    {
        /// <summary>
        /// Matches the id exactly and case-sensitively against the four known ids. A null id
        /// matches no case label, so it falls to default like any other unknown id.
        /// </summary>
        public static List<TourPasso> Buscar(string id)
        {
            switch (id)
            {
                case "primeiro-contato":   return _PrimeiroContato();
                case "primeiro-projeto":   return _PrimeiroProjeto();
                case "dimensionar":        return _Dimensionar();
                case "ifc-apresentacao":   return _IFCApresentacao();
                // Returns an empty list rather than null. Callers can use Count without a null
                // check, and TourOverlay treats zero steps as an immediately finished tour.
                default:                   return new List<TourPasso>();
            }
        }

        // ---------------- 1) Tour rapido de boas-vindas ----------------
        // Mostra os botoes-chave na ordem do fluxo: Vistas → Pranchas → Detalhamento
        // → Preferencias → Dimensionamento → Exportacoes. Pulo manual a qualquer momento.
        private static List<TourPasso> _PrimeiroContato()
        {
            // Eight steps, so the overlay counter runs from "PASSO 1 DE 8" to "PASSO 8 DE 8". The
            // first and last steps have an empty alvoCommandId, so the overlay skips the ribbon
            // lookup, darkens the whole screen and centers the card. Their textoBotaoPrimario
            // replaces the overlay's default Proximo or Concluir label. Every other alvoCommandId
            // must equal a ribbon item Id, compared without regard to case. If no such item is
            // found, or it is not visible, that step also falls back to a centered card.
            return new List<TourPasso>
            {
                new TourPasso(
                    titulo: "Bem-vindo ao ArtemisX",
                    texto:  "Vou te mostrar os botoes principais do plugin em 90 segundos. A qualquer momento voce pode pular este tour.",
                    alvoCommandId: "",
                    posicao: PosicaoBalao.Centro,
                    textoBotaoPrimario: "Comecar  →"),

                new TourPasso(
                    titulo: "1.  Criar Vistas",
                    texto:  "Tudo comeca aqui. Este botao gera todas as vistas tecnicas (plantas, cortes, vista 3D e elevacoes) de uma vez so, respeitando os templates configurados em Preferencias.",
                    alvoCommandId: "cmdCriarVistas",
                    posicao: PosicaoBalao.Auto),

                new TourPasso(
                    titulo: "2.  Criar Pranchas",
                    texto:  "Depois das vistas, gere as pranchas automaticamente — com selo, escala e ordem certa para impressao.",
                    alvoCommandId: "cmdCriarPranchas",
                    posicao: PosicaoBalao.Auto),

                new TourPasso(
                    titulo: "3.  Detalhar Vistas",
                    texto:  "Insere tags, cotas e anotacoes em todas as vistas que voce criou. Marque o que quer detalhar nas Preferencias antes.",
                    alvoCommandId: "cmdDetailAll",
                    posicao: PosicaoBalao.Auto),

                new TourPasso(
                    titulo: "4.  Preferencias",
                    texto:  "Templates, escalas, palavras-chave de sistema e familias padrao ficam aqui. Configure uma vez, use sempre.",
                    alvoCommandId: "cmdPreferenciasDetalhamento",
                    posicao: PosicaoBalao.Auto),

                new TourPasso(
                    titulo: "5.  Dimensionamento",
                    texto:  "Calcula vazao, pressao e diametros conforme NBR 5626 e NBR 8160 — direto no modelo Revit.",
                    alvoCommandId: "cmdDimensionamento",
                    posicao: PosicaoBalao.Auto),

                new TourPasso(
                    titulo: "6.  Exportar",
                    texto:  "Pranchas em PDF/DWG, lista de materiais Excel/PDF, IFC colorido para apresentacao e modelo otimizado para Sketchfab.",
                    alvoCommandId: "cmdExportarPranchas",
                    posicao: PosicaoBalao.Auto),

                new TourPasso(
                    titulo: "Pronto!",
                    texto:  "Voce ja viu os botoes principais. Quando quiser, volte aqui pela Central de Suporte → Tour Guiado. Bons projetos!",
                    alvoCommandId: "",
                    posicao: PosicaoBalao.Centro,
                    textoBotaoPrimario: "Concluir  ✓"),
            };
        }

        // ---------------- 2) Tour do primeiro projeto ----------------
        // Guia passo-a-passo do fluxo completo.
        private static List<TourPasso> _PrimeiroProjeto()
        {
            // Twelve steps: intro, ten numbered actions and the closing step. The order differs
            // from the welcome tour because preferences come first here. Several command ids are
            // shared with the other tours, so renaming one of those ribbon ids breaks the
            // highlight in every tour that uses it. The step still shows, only centered and
            // without a hole.
            return new List<TourPasso>
            {
                new TourPasso(
                    titulo: "Do zero ao primeiro projeto",
                    texto:  "Vamos fazer juntos: modelo Revit cru → projeto detalhado e exportado. Vou pausar nos passos para voce executar cada acao no Revit.",
                    alvoCommandId: "",
                    posicao: PosicaoBalao.Centro,
                    textoBotaoPrimario: "Vamos la  →"),

                new TourPasso(
                    titulo: "1. Configure as preferencias",
                    texto:  "Primeiro, abra as Preferencias e defina seus templates de vista, escalas e palavras-chave de sistema.",
                    alvoCommandId: "cmdPreferenciasDetalhamento",
                    posicao: PosicaoBalao.Auto),

                new TourPasso(
                    titulo: "2. Crie as vistas",
                    texto:  "Agora gere todas as vistas que vai precisar. Selecione os pavimentos e tipos de vista.",
                    alvoCommandId: "cmdCriarVistas",
                    posicao: PosicaoBalao.Auto),

                new TourPasso(
                    titulo: "3. Detalhe as vistas",
                    texto:  "Insere tags, cotas e organiza as anotacoes nas vistas criadas.",
                    alvoCommandId: "cmdDetailAll",
                    posicao: PosicaoBalao.Auto),

                new TourPasso(
                    titulo: "4. Crie pranchas",
                    texto:  "Gere as pranchas a partir das vistas detalhadas.",
                    alvoCommandId: "cmdCriarPranchas",
                    posicao: PosicaoBalao.Auto),

                new TourPasso(
                    titulo: "5. Dimensionamento",
                    texto:  "Verifique se a hidraulica esta dimensionada. O plugin calcula conforme normas brasileiras.",
                    alvoCommandId: "cmdDimensionamento",
                    posicao: PosicaoBalao.Auto),

                new TourPasso(
                    titulo: "6. Coordene furos",
                    texto:  "Detecte conflitos com estrutura e marque os furos necessarios.",
                    alvoCommandId: "cmdFuro",
                    posicao: PosicaoBalao.Auto),

                new TourPasso(
                    titulo: "7. Lista de materiais",
                    texto:  "Exporte quantitativos em Excel ou PDF — completo ou por pavimento.",
                    alvoCommandId: "cmdMaterialListHub",
                    posicao: PosicaoBalao.Auto),

                new TourPasso(
                    titulo: "8. IFC Colorido",
                    texto:  "Gere um IFC com cores por sistema para apresentar ao cliente.",
                    alvoCommandId: "cmdExportarIFCColorido",
                    posicao: PosicaoBalao.Auto),

                new TourPasso(
                    titulo: "9. Orcamento",
                    texto:  "Compras do Meu Jeito cota os materiais do projeto automaticamente.",
                    alvoCommandId: "cmdComprasDoMeuJeito",
                    posicao: PosicaoBalao.Auto),

                new TourPasso(
                    titulo: "10. Exporte as pranchas",
                    texto:  "PDF e DWG em lote — pronto para o cliente ou para o canteiro.",
                    alvoCommandId: "cmdExportarPranchas",
                    posicao: PosicaoBalao.Auto),

                new TourPasso(
                    titulo: "Projeto pronto!",
                    texto:  "Voce passou pelo fluxo completo. Cada um desses botoes tem um tutorial detalhado na Biblioteca.",
                    alvoCommandId: "",
                    posicao: PosicaoBalao.Centro,
                    textoBotaoPrimario: "Concluir  ✓"),
            };
        }

        // ---------------- 3) Tour de dimensionamento ----------------
        // Focado no workflow de dimensionamento NBR 5626.
        private static List<TourPasso> _Dimensionar()
        {
            // Six steps. Dimensionamento is highlighted before Preferencias, although its text
            // tells the user to check the preferences before running the calculation. Keep that
            // wording in line with the step order if either one changes.
            return new List<TourPasso>
            {
                new TourPasso(
                    titulo: "Dimensionar instalacoes",
                    texto:  "Vou te mostrar como dimensionar uma instalacao hidraulica seguindo a NBR 5626 em 2 minutos.",
                    alvoCommandId: "",
                    posicao: PosicaoBalao.Centro,
                    textoBotaoPrimario: "Comecar  →"),

                new TourPasso(
                    titulo: "Botao Dimensionamento",
                    texto:  "O calculo comeca por aqui. O plugin le os pontos de consumo e calcula vazao acumulada, perdas e pressao.",
                    alvoCommandId: "cmdDimensionamento",
                    posicao: PosicaoBalao.Auto),

                new TourPasso(
                    titulo: "Templates e padroes",
                    texto:  "Antes de rodar, confirme que as preferencias tem material de tubo e pressao minima certos.",
                    alvoCommandId: "cmdPreferenciasDetalhamento",
                    posicao: PosicaoBalao.Auto),

                new TourPasso(
                    titulo: "Verifique o detalhamento",
                    texto:  "Apos dimensionar, redetalhe para que cotas e tags reflitam os novos diametros calculados.",
                    alvoCommandId: "cmdDetailAll",
                    posicao: PosicaoBalao.Auto),

                new TourPasso(
                    titulo: "Exporte o memorial",
                    texto:  "Use Exportar Pranchas para gerar o memorial de calculo em PDF.",
                    alvoCommandId: "cmdExportarPranchas",
                    posicao: PosicaoBalao.Auto),

                new TourPasso(
                    titulo: "Pronto",
                    texto:  "Quer ver o tutorial completo com os parametros normativos? Abra o tutorial \"Dimensionamento Hidraulico\" na Biblioteca.",
                    alvoCommandId: "",
                    posicao: PosicaoBalao.Centro,
                    textoBotaoPrimario: "Concluir  ✓"),
            };
        }

        // ---------------- 4) Tour IFC / Sketchfab ----------------
        // Modelo 3D para apresentacao: colorido para cliente, otimizado para Sketchfab.
        private static List<TourPasso> _IFCApresentacao()
        {
            // Four steps, the shortest tour. Only the two middle steps have a target. Each of them
            // highlights one export button and lets Auto choose the card's side.
            return new List<TourPasso>
            {
                new TourPasso(
                    titulo: "IFC para apresentacao",
                    texto:  "Em 60 segundos voce vai exportar um modelo 3D colorido pronto para mostrar ao cliente.",
                    alvoCommandId: "",
                    posicao: PosicaoBalao.Centro,
                    textoBotaoPrimario: "Comecar  →"),

                new TourPasso(
                    titulo: "IFC Colorido",
                    texto:  "Este botao colore cada sistema (agua fria, esgoto, etc.) antes de exportar, e desfaz a coloracao ao terminar.",
                    alvoCommandId: "cmdExportarIFCColorido",
                    posicao: PosicaoBalao.Auto),

                new TourPasso(
                    titulo: "Sketchfab",
                    texto:  "Para apresentacao web, use este botao — gera um IFC otimizado pronto para upload no Sketchfab.",
                    alvoCommandId: "cmdExportarSketchfab",
                    posicao: PosicaoBalao.Auto),

                new TourPasso(
                    titulo: "Pronto",
                    texto:  "Modelo 3D na nuvem em poucos cliques. Bom trabalho!",
                    alvoCommandId: "",
                    posicao: PosicaoBalao.Centro,
                    textoBotaoPrimario: "Concluir  ✓"),
            };
        }
    }
}
