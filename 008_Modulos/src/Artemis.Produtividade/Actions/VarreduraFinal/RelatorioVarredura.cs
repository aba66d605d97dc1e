/*
 * Holds the result of a final sweep: start and end times, plus one entry per step saying whether
 * it ran, its summary and its warnings.
 */
using System;
using System.Collections.Generic;

namespace ProdutividadeArtemis.VarreduraFinal
{
    public class RelatorioVarredura
    {
        public DateTime Inicio = DateTime.Now;
        public DateTime Fim;
        public List<RelatorioEtapa> Etapas = new List<RelatorioEtapa>();
    }

    public class RelatorioEtapa
    {
        public string Nome;
        public bool Executou;
        public string Resumo;
        public List<string> Avisos = new List<string>();
    }
}
