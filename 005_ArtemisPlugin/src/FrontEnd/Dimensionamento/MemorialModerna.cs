/*
 * One form serves two memorials, selected by the calculo flag. The flag changes the title,
 * subtitle and button text, and only when it is true are seven calculation fields created.
 * Executar copies the fields into a new DadosMemorial, reading the calculation fields only under
 * the same flag. It then asks for an .rtf path and calls the matching MemorialAction generator
 * with the document, the data and that path. The returned path is shown both in Resultado and in a
 * message box.
 */
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using DimensionamentoArtemis.Memoriais;

namespace Artemis.FrontEnd.Dimensionamento
{
    /// <summary>Memorial descritivo ou de calculo: coleta DadosMemorial e grava o RTF onde o usuario escolher.</summary>
    public class MemorialModerna : JanelaCalculo
    {
        /// <summary>
        /// The document is kept only to pass to the generator. It may be null, because the
        /// constructor reads it with doc?.Title.
        /// </summary>
        private readonly Document _doc;
        /// <summary>
        /// The calculation fields exist only when this is true, so Executar must read them under
        /// the same condition.
        /// </summary>
        private readonly bool _calculo;
        private readonly TextBox _txtProjeto, _txtEndereco, _txtCliente, _txtResponsavel, _txtCidade, _txtData;
        private readonly CheckBox _chkAF, _chkAQ, _chkEsg, _chkPluv, _chkInc, _chkGas;
        private readonly TextBox _txtPessoas, _txtPerCapita, _txtResInf, _txtResSup, _txtResInc, _txtIntensidade, _txtCidadeIDF;

        public MemorialModerna(Document doc, bool calculo)
            : base(calculo ? "Memorial de Calculo" : "Memorial Descritivo",
                   calculo ? "Reservatorios, consumo, metodo e tabelas (RTF/Word)." : "Sistemas e metodos do projeto (RTF/Word).",
                   "Gerar RTF...")
        {
            _doc = doc;
            _calculo = calculo;
            // The defaults come from a fresh DadosMemorial, except the project name, which comes
            // from the document title, or "" when there is no document.
            var d = new DadosMemorial();

            _txtProjeto = CampoTexto("Projeto", doc?.Title ?? "");
            _txtEndereco = CampoTexto("Endereco", d.Endereco);
            _txtCliente = CampoTexto("Cliente", d.Cliente);
            _txtResponsavel = CampoTexto("Responsavel tecnico", d.Responsavel);
            _txtCidade = CampoTexto("Cidade", d.Cidade);
            _txtData = CampoTexto("Data", d.DataReferencia);
            _chkAF = CampoMarcar("Agua fria", d.TemAguaFria);
            _chkAQ = CampoMarcar("Agua quente", d.TemAguaQuente);
            _chkEsg = CampoMarcar("Esgoto sanitario", d.TemEsgoto);
            _chkPluv = CampoMarcar("Aguas pluviais", d.TemPluvial);
            _chkInc = CampoMarcar("Incendio", d.TemIncendio);
            _chkGas = CampoMarcar("Gas", d.TemGas);
            // When calculo is false, the seven calculation fields stay null.
            if (calculo)
            {
                _txtPessoas = CampoNumero("Numero de pessoas", d.NumeroPessoas);
                _txtPerCapita = CampoNumero("Consumo per capita (L/dia)", d.ConsumoPerCapitaLDia);
                _txtResInf = CampoNumero("Reservatorio inferior (L)", d.VolumeReservatorioInferiorL);
                _txtResSup = CampoNumero("Reservatorio superior (L)", d.VolumeReservatorioSuperiorL);
                _txtResInc = CampoNumero("Reserva de incendio (L)", d.VolumeReservaIncendioL);
                _txtIntensidade = CampoNumero("Intensidade pluviometrica (mm/h)", d.IntensidadePluvial);
                _txtCidadeIDF = CampoTexto("Cidade da IDF", d.CidadeIDF);
            }
        }

        protected override void Executar()
        {
            // IsChecked is a bool?, so == true makes both unchecked and indeterminate boxes count
            // as false.
            var d = new DadosMemorial
            {
                NomeProjeto = _txtProjeto.Text,
                Endereco = _txtEndereco.Text,
                Cliente = _txtCliente.Text,
                Responsavel = _txtResponsavel.Text,
                Cidade = _txtCidade.Text,
                DataReferencia = _txtData.Text,
                TemAguaFria = _chkAF.IsChecked == true,
                TemAguaQuente = _chkAQ.IsChecked == true,
                TemEsgoto = _chkEsg.IsChecked == true,
                TemPluvial = _chkPluv.IsChecked == true,
                TemIncendio = _chkInc.IsChecked == true,
                TemGas = _chkGas.IsChecked == true,
            };
            if (_calculo)
            {
                // The (int) cast truncates the number of people, so 12.8 becomes 12.
                d.NumeroPessoas = (int)Numero(_txtPessoas);
                d.ConsumoPerCapitaLDia = Numero(_txtPerCapita);
                d.VolumeReservatorioInferiorL = Numero(_txtResInf);
                d.VolumeReservatorioSuperiorL = Numero(_txtResSup);
                d.VolumeReservaIncendioL = Numero(_txtResInc);
                d.IntensidadePluvial = Numero(_txtIntensidade);
                d.CidadeIDF = _txtCidadeIDF.Text;
            }

            // The suggested file name follows the memorial type, and the filter offers only .rtf.
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Rich Text (*.rtf)|*.rtf",
                FileName = (_calculo ? "Memorial de Calculo" : "Memorial Descritivo") + ".rtf",
            };
            // ShowDialog returns a bool?, and anything other than true ends the method before any
            // data is written.
            if (dlg.ShowDialog(this) != true) return;

            // The displayed path is the one the generator returns, not dlg.FileName.
            string destino = _calculo
                ? MemorialAction.GerarMemorialCalculo(_doc, d, dlg.FileName)
                : MemorialAction.GerarMemorialDescritivo(_doc, d, dlg.FileName);
            Resultado.Text = "Memorial gravado em:\n" + destino;
            MessageBox.Show("Memorial gravado em:\n" + destino, "ArtemisX — Concluido");
        }
    }
}
