namespace Artemis.FrontEnd.Suporte.Tour {
    public class TourPasso {
        public string Titulo, Texto, AlvoCommandId; public PosicaoBalao Posicao; public string TextoBotaoPrimario;
        public TourPasso(string titulo, string texto, string alvoCommandId="", PosicaoBalao pos=PosicaoBalao.Auto, string textoBtn=null)
        { Titulo=titulo; Texto=texto; AlvoCommandId=alvoCommandId; Posicao=pos; TextoBotaoPrimario=textoBtn; }
    }
}
