using System;
using System.Collections.Generic;
using Autodesk.Revit.UI;

namespace Artemis.Acesso
{
    /// <summary>
    /// Liga os botões da faixa ao plano da sessão: cada botão registrado com sua chave
    /// (botao_*) só fica ativo quando o plano libera aquela chave.
    /// </summary>
    public static class AcessoManager
    {
        private static readonly List<KeyValuePair<RibbonItem, string>> _botoes =
            new List<KeyValuePair<RibbonItem, string>>();

        public static void Registrar(RibbonItem item, string chave)
        {
            if (item == null) return;
            _botoes.Add(new KeyValuePair<RibbonItem, string>(item, chave));
            item.Enabled = _Liberado(chave);
        }

        /// <summary>Reaplica o plano atual a todos os botões registrados.</summary>
        public static void Atualizar()
        {
            foreach (var b in _botoes)
            {
                try { b.Key.Enabled = _Liberado(b.Value); } catch { }
            }
        }

        /// <summary>Plano de desenvolvimento: libera tudo, inclusive os recursos ainda não lançados.</summary>
        public static bool EhPlanoDev()
        {
            return Sessao.EstaLogado &&
                   string.Equals(Sessao.Dados?.Plano, "dev", StringComparison.OrdinalIgnoreCase);
        }

        private static bool _Liberado(string chave)
        {
            if (!Sessao.EstaLogado) return false;
            return EhPlanoDev() || (Sessao.Dados?.Recursos?.Contains(chave) ?? false);
        }
    }
}
