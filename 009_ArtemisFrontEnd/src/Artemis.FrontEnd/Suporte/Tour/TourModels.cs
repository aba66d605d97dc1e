/*
 * Plain data holder for one tour step: title, text, target command id, balloon position and
 * primary button label.
 */
namespace Artemis.FrontEnd.Suporte.Tour {
    public class TourPasso {
        public string Titulo, Texto, AlvoCommandId; public PosicaoBalao Posicao; public string TextoBotaoPrimario;
        /// <summary>
        /// An omitted target becomes an empty string, and an omitted button label becomes null.
        /// </summary>
        public TourPasso(string titulo, string texto, string alvoCommandId="", PosicaoBalao posicao=PosicaoBalao.Auto, string textoBotaoPrimario=null)
        { Titulo=titulo; Texto=texto; AlvoCommandId=alvoCommandId; Posicao=posicao; TextoBotaoPrimario=textoBotaoPrimario; }
    }
}
