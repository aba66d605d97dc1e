using System.Windows;

namespace Artemis.FrontEnd.Suporte.Tour
{
    /// <summary>
    /// Posicao do balao em relacao ao target.
    /// </summary>
    public enum PosicaoBalao
    {
        /// <summary>
        /// Auto is the first member, so it is the enum's default value.
        /// </summary>
        Auto,
        Direita,
        Esquerda,
        Acima,
        Abaixo,
        Centro,
    }
}
