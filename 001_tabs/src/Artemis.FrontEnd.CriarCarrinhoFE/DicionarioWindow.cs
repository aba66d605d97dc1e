/*
 * Shows a Revit-hosted WPF dialog for editing a saved dictionary that maps each element key to a
 * formatted name and an include flag. It can also merge in keys collected from the open model. The
 * constructor builds the whole UI and wires its events. Once the window loads, an ExternalEvent
 * collects project keys in Revit's API context and hands them back through the Dispatcher, which
 * triggers a rebuild. _AtualizarLista reloads the stored dictionary and recreates every row on
 * each call, so typed edits survive only if _GuardarEdicoes copies them into _edicoesPendentes
 * first. Saving merges pending edits and then the visible rows over a fresh load of the stored
 * dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.FrontEnd.Shared;
using Artemis.FrontEnd.ListaMateriais.CondicoesAvancadas;
using ComprasDoMeuJeito;
using Microsoft.Win32;
using Color = System.Windows.Media.Color;
using Grid = System.Windows.Controls.Grid;
using TextBox = System.Windows.Controls.TextBox;

namespace Artemis.FrontEnd.CriarCarrinhoFE
{
    /// <summary>
    /// The window never keeps the dictionary in memory between rebuilds. Rows are recreated from
    /// NomenclaturaManager storage each time, and only _edicoesPendentes and _chavesProjeto carry
    /// state across rebuilds.
    /// </summary>
    public class DicionarioWindow : Window
    {
        /// <summary>
        /// Holds the row cards. It may also hold the new-items banner or a single grey empty-state
        /// message, and it is emptied at the start of every _AtualizarLista call.
        /// </summary>
        private StackPanel _spRows;

        // Capturas para coletar elementos do projeto atual
        private readonly ArtemisRequestHandler _handler;
        /// <summary>
        /// May be null when the parameterless constructor is used. Every use checks it together
        /// with _handler and _cats, and any null among the three disables project features.
        /// </summary>
        private readonly ExternalEvent _exEvent;
        /// <summary>
        /// Categories passed to CarrinhoBackend both for collecting project keys and for isolating
        /// a sample of a key in 3D.
        /// </summary>
        private readonly BuiltInCategory[] _cats;

        // Filtro de busca e filtro por projeto
        private TextBox _txtBusca;
        /// <summary>
        /// Starts checked. It only has an effect once _chavesProjeto is non-null, and it is
        /// disabled and unchecked when the window has no Revit callback.
        /// </summary>
        private CheckBox _chkSoEsteProjeto;

        // Linhas do dicionário (Chave + TextBox por linha) - usada por Localizar/Substituir
        private List<LinhaDicionario> _linhasDicionario = new List<LinhaDicionario>();

        // Edicoes feitas nas linhas e ainda nao salvas (preservadas ao refazer a lista pelo filtro)
        private readonly Dictionary<string, EntradaNomenclatura> _edicoesPendentes = new Dictionary<string, EntradaNomenclatura>();

        // Conjunto de chaves coletadas no projeto (null = nao coletado ainda; vazio = projeto sem elementos)
        private HashSet<string> _chavesProjeto = null;

        /// <summary>Construtor "sem projeto": lista apenas as entradas salvas do dicionario.</summary>
        public DicionarioWindow() : this(null, null, null) { }

        /// <summary>
        /// Construtor "com projeto": recebe o ExternalEvent + handler + categorias do comando PDF
        /// para que a janela possa coletar as chaves dos elementos MEP presentes no modelo
        /// aberto e exibir as entradas do dicionario separadas entre "ja no projeto" e
        /// "guardadas (fora do modelo atual)".
        /// </summary>
        public DicionarioWindow(ArtemisRequestHandler handler, ExternalEvent exEvent, BuiltInCategory[] cats)
        {
            // All three Revit objects may be null. They are stored before any UI is built because
            // later steps in the constructor test them.
            _handler = handler;
            _exEvent = exEvent;
            _cats = cats;
            // MontarChrome returns the root grid that fills the window. The four rows added below
            // hold the header, the column titles, the scrolling list and the footer, in that
            // order.
            var root = DlgUI.MontarChrome(this, largura: 1000, altura: 600);
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // header
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // tabs / colunas
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // lista
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // rodapé

            // ── Header ──
            var header = new Border
            {
                Background = ArtemisTheme.CabecalhoBrush,
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(18, 14, 12, 14),
            };
            // Stacks the title grid above the filter toolbar so both sit inside the same header
            // border.
            var hdrInfo = new StackPanel();
            var headerGrid = new Grid();
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Icon badge behind the glyph, tinted with the same purple as the glyph. Its alpha is
            // 46 on the dark theme and 26 on the light one.
            var icoRoundedDict = new Border
            {
                Width = 34, Height = 34,
                CornerRadius = new CornerRadius(9),
                Background = new SolidColorBrush(Color.FromArgb(ArtemisTheme.IsEscuro ? (byte)46 : (byte)26, 0x73, 0x55, 0xC8)),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0),
            };
            icoRoundedDict.Child = new TextBlock
            {
                Text = DlgUI.Glifo(59437),
                FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 16,
                Foreground = DlgUI.Br("#7355C8"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(icoRoundedDict, 0);
            headerGrid.Children.Add(icoRoundedDict);

            var titGroup = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            titGroup.Children.Add(new TextBlock
            {
                Text = "Dicionario de Nomes",
                FontSize = 16, FontWeight = FontWeights.SemiBold,
                Foreground = ArtemisTheme.TextoTituloBrush,
            });
            titGroup.Children.Add(new TextBlock
            {
                Text = "Marque os que sairao na lista. Use o botao 3D para localizar uma amostra.",
                FontSize = 11,
                Foreground = ArtemisTheme.TextoDicaBrush,
                Margin = new Thickness(0, 1, 0, 0),
            });
            Grid.SetColumn(titGroup, 1);
            headerGrid.Children.Add(titGroup);

            // Custom minimize, maximize/restore and close buttons, which sit at the far right
            // column of the header grid.
            var ls = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            ls.Children.Add(DlgUI.BotaoJanela("─", () => WindowState = WindowState.Minimized, false));
            ls.Children.Add(DlgUI.BotaoJanela("□", MaximizarRestaurar, false));
            ls.Children.Add(DlgUI.BotaoJanela("✕", Close, fechar: true));
            Grid.SetColumn(ls, 2);
            headerGrid.Children.Add(ls);

            hdrInfo.Children.Add(headerGrid);

            // ── Toolbar: Filtro + Checkbox em 2 colunas ──
            // Permite filtrar por chave ou nome formatado, e marcar para mostrar
            // apenas os itens que existem no projeto atual.
            var abasGrid = new Grid { Margin = new Thickness(0, 12, 0, 0) };
            abasGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            abasGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Filtro com ícone de busca
            var filtroBorder = new Border
            {
                Background = ArtemisTheme.InputFundoBrush,
                BorderBrush = ArtemisTheme.InputBordaBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(7),
                Padding = new Thickness(10, 0, 8, 0),
                Margin = new Thickness(0, 0, 14, 0),
            };
            var filtroGrid = new Grid();
            filtroGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            filtroGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            filtroGrid.Children.Add(new TextBlock
            {
                Text = DlgUI.Glifo(59169),
                FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 13,
                Foreground = ArtemisTheme.TextoDicaBrush,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0),
            });
            // Every change to this text triggers a full rebuild through the TextChanged handler,
            // so filtering is live.
            _txtBusca = new TextBox
            {
                FontSize = 12, Height = 32,
                VerticalContentAlignment = VerticalAlignment.Center,
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                ToolTip = "Filtra por chave ou por nome formatado",
            };
            Grid.SetColumn(_txtBusca, 1);
            filtroGrid.Children.Add(_txtBusca);
            filtroBorder.Child = filtroGrid;
            Grid.SetColumn(filtroBorder, 0);
            abasGrid.Children.Add(filtroBorder);

            // Checkbox "So itens deste projeto"
            _chkSoEsteProjeto = new CheckBox
            {
                Content = "So itens deste projeto",
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                IsChecked = true,
                ToolTip = "Mostra apenas elementos que existem no modelo aberto atualmente"
            };
            // Aplica o estilo minimalista do checkbox (se existir no Resources da janela)
            var chkStyle = TryFindResource("ModernCheckBox") as Style;
            // The style is optional. Without the resource the checkbox keeps its default look.
            if (chkStyle != null)
                _chkSoEsteProjeto.Style = chkStyle;
            Grid.SetColumn(_chkSoEsteProjeto, 1);
            abasGrid.Children.Add(_chkSoEsteProjeto);

            hdrInfo.Children.Add(abasGrid);
            header.Child = hdrInfo;

            // Drag da janela pelo header
            headerGrid.MouseLeftButtonDown += (s, e) =>
            {
                // A double-click toggles maximize instead of dragging. DragMove throws when the
                // left button is no longer pressed, and that exception is swallowed here.
                if (e.ClickCount == 2) { MaximizarRestaurar(); return; }
                try { DragMove(); } catch { }
            };

            Grid.SetRow(header, 0);
            root.Children.Add(header);

            // ── Cabeçalho das Colunas ──
            var colHeaderGrid = new Grid { Margin = new Thickness(20, 12, 30, 6) };
            // These widths must stay in step with the per-row grid built in _AtualizarLista, or
            // the titles will no longer line up with the row cards.
            colHeaderGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) }); // Listar
            colHeaderGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star) }); // Chave
            colHeaderGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // Nome Formatado
            colHeaderGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) }); // Encontrar 3D
            colHeaderGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) }); // Ações

            // Column titles in the same order as the row cells: include checkbox, original key,
            // editable name, 3D search and delete.
            var cLbl1 = DlgUI.LabelColuna("Listar");
            cLbl1.HorizontalAlignment = HorizontalAlignment.Center;
            Grid.SetColumn(cLbl1, 0);
            colHeaderGrid.Children.Add(cLbl1);

            var cLbl2 = DlgUI.LabelColuna("Chave Original (Familia || Tipo || Ang || Diam)");
            Grid.SetColumn(cLbl2, 1);
            colHeaderGrid.Children.Add(cLbl2);

            var cLbl3 = DlgUI.LabelColuna("Nome Formatado (Pode editar livremente)", "#28A050");
            Grid.SetColumn(cLbl3, 2);
            colHeaderGrid.Children.Add(cLbl3);

            var cLbl4 = DlgUI.LabelColuna("Encontrar 3D", "#C87820");
            cLbl4.HorizontalAlignment = HorizontalAlignment.Center;
            Grid.SetColumn(cLbl4, 3);
            colHeaderGrid.Children.Add(cLbl4);

            var cLbl5 = DlgUI.LabelColuna("Apagar", "#C83C3C");
            cLbl5.HorizontalAlignment = HorizontalAlignment.Center;
            Grid.SetColumn(cLbl5, 4);
            colHeaderGrid.Children.Add(cLbl5);

            Grid.SetRow(colHeaderGrid, 1);
            root.Children.Add(colHeaderGrid);

            // ── Lista de Mapeamentos ──
            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Margin = new Thickness(20, 0, 20, 0),
            };
            _spRows = new StackPanel { Margin = new Thickness(0, 0, 10, 0) };
            scroll.Content = _spRows;
            Grid.SetRow(scroll, 2);
            root.Children.Add(scroll);

            // ── Rodapé ──
            var footer = DlgUI.Rodape();
            // The footer grid holds two stacks aligned left and right, so dictionary actions and
            // close/save actions stay at opposite ends.
            footer.MinHeight = 60;
            var fGrid = new Grid();

            // Ações do dicionario (esquerda)
            var leftStack = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
            // BotaoAcao returns the outer decorated element, which goes into the layout. The inner
            // Button comes out through the out parameter and is the one that receives Click
            // handlers.
            var btnLimpar = DlgUI.BotaoAcao("Limpar Memoria", DlgUI.TipoBotao.Vermelho, out var btnLimparInner, glifo: 59213);
            btnLimpar.Margin = new Thickness(0, 0, 8, 0);
            leftStack.Children.Add(btnLimpar);

            var btnImport = DlgUI.BotaoAcao("Importar", DlgUI.TipoBotao.AzulEsc, out var btnImportInner, glifo: 59573);
            btnImport.Margin = new Thickness(0, 0, 8, 0);
            leftStack.Children.Add(btnImport);

            var btnExport = DlgUI.BotaoAcao("Exportar", DlgUI.TipoBotao.AzulInfo, out var btnExportInner, glifo: 59544);
            btnExport.Margin = new Thickness(0, 0, 8, 0);
            leftStack.Children.Add(btnExport);

            var btnSubstituir = DlgUI.BotaoAcao("Localizar e Substituir", DlgUI.TipoBotao.Roxo, out var btnSubstituirInner, glifo: 59169);
            leftStack.Children.Add(btnSubstituir);

            fGrid.Children.Add(leftStack);

            // Ações de rodapé (direita)
            var rightStack = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            // Auto-fill only changes the name TextBoxes of visible rows. Nothing is stored until
            // Save.
            var btnAuto = DlgUI.BotaoAcao("Auto-preencher com regras", DlgUI.TipoBotao.Roxo, out var btnAutoInner, glifo: 59717);
            btnAutoInner.ToolTip = "Aplica as regras cadastradas em Regras (auto-preencher) para preencher as entradas pendentes do dicionario.";
            btnAuto.Margin = new Thickness(0, 0, 16, 0);
            rightStack.Children.Add(btnAuto);

            var btnCancelar = DlgUI.BotaoAcao("Cancelar", DlgUI.TipoBotao.Outline, out var btnCancelarInner, minLargura: 84);
            btnCancelar.Margin = new Thickness(0, 0, 8, 0);
            rightStack.Children.Add(btnCancelar);
            var btnSalvar = DlgUI.BotaoAcao("Salvar Alteracoes", DlgUI.TipoBotao.Verde, out var btnSalvarInner, glifo: 59643);
            rightStack.Children.Add(btnSalvar);
            fGrid.Children.Add(rightStack);
            footer.Child = fGrid;
            Grid.SetRow(footer, 3);
            root.Children.Add(footer);

            // ── Eventos ──
            _txtBusca.TextChanged += (s, e) => { _GuardarEdicoes(); _AtualizarLista(); };
            _chkSoEsteProjeto.Checked += (s, e) => { _GuardarEdicoes(); _AtualizarLista(); };
            _chkSoEsteProjeto.Unchecked += (s, e) => { _GuardarEdicoes(); _AtualizarLista(); };

            // Sem callback (ex.: aberto via CriarCarrinho FE direto) => desabilita o filtro
            // por projeto para nao exibir uma lista "projeto vazia" que confunde o usuario.
            if (_handler == null || _exEvent == null || _cats == null)
            {
                // The Unchecked handler is already attached, so this line fires it and causes an
                // early rebuild. The list is built again at the end of the constructor anyway.
                _chkSoEsteProjeto.IsEnabled = false;
                _chkSoEsteProjeto.IsChecked = false;
                _chkSoEsteProjeto.ToolTip = "Disponivel apenas quando aberto pela Lista de Materiais";
            }

            // Key collection waits until the window is shown. Until the callback returns,
            // _chavesProjeto stays null and only stored entries (or the loading message) appear.
            Loaded += (s, e) => _DispararColetaChavesProjeto();

            // First build. At this point it contains only stored entries and pending edits,
            // because project keys arrive later.
            _AtualizarLista();

            // Limpar tudo
            btnLimparInner.Click += (s, e) =>
            {
                // Confirmed clearing overwrites storage with an empty dictionary. Pending edits
                // are discarded so they cannot bring old names back on the next rebuild.
                if (MessageBox.Show("Apagar todo o aprendizado do ArtemisX?", "Atenção", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                {
                    NomenclaturaManager.SalvarComStatus(new Dictionary<string, EntradaNomenclatura>());
                    _edicoesPendentes.Clear();
                    _AtualizarLista();
                }
            };

            // Exportar
            btnExportInner.Click += (s, e) =>
            {
                // Only the chosen file name is passed to the export. The window hands over no row
                // contents, so unsaved edits in the rows are not part of the call.
                var dlg = new SaveFileDialog { Filter = "ArtemisX Dicionario (*.cfg)|*.cfg", FileName = "MeusNomes_Artemis.cfg" };
                if (dlg.ShowDialog() == true)
                    NomenclaturaManager.ExportarDicionario(dlg.FileName);
            };

            // Importar
            btnImportInner.Click += (s, e) =>
            {
                var dlg = new OpenFileDialog { Filter = "ArtemisX Dicionario (*.cfg)|*.cfg" };
                if (dlg.ShowDialog() == true)
                {
                    // After importing, pending edits are cleared so the rebuilt rows show the
                    // imported values instead of earlier edits to the same keys.
                    NomenclaturaManager.ImportarDicionario(dlg.FileName);
                    _edicoesPendentes.Clear();
                    _AtualizarLista();
                }
            };

            // Auto-preencher com regras
            btnAutoInner.Click += (s, e) => _AcaoAutoPreencher();

            // Localizar e Substituir
            btnSubstituirInner.Click += (s, e) =>
            {
                try
                {
                    // _linhasDicionario holds only the rows currently shown after filtering. Both
                    // the empty check and the replacement therefore apply to the filtered subset
                    // only.
                    if (_linhasDicionario.Count == 0)
                    {
                        MessageBox.Show("Nao ha itens no dicionario para substituir.",
                                        "Localizar e Substituir", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }
                    // The dialog receives the live TextBoxes and edits them in place. The new text
                    // stays on screen but is not stored until Save.
                    var wnd = new LocalizarSubstituirWindow(_linhasDicionario.Select(l => l.TxtNome).ToList())
                    {
                        Owner = this
                    };
                    wnd.ShowDialog();
                    // The summary appears only when at least one replacement happened. Cancelling
                    // or finding nothing shows no message.
                    if (wnd.Substituicoes > 0)
                    {
                        MessageBox.Show(
                            $"{wnd.Substituicoes} ocorrencia(s) substituida(s) em {wnd.LinhasAfetadas} linha(s).\n\n"
                            + "Clique em 'Salvar Alteracoes' para persistir as mudancas no dicionario.",
                            "Localizar e Substituir", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
                catch (Exception exc)
                {
                    MessageBox.Show("Erro: " + exc.Message, "ArtemisX - Localizar e Substituir");
                }
            };

            btnCancelarInner.Click += (s, e) => Close();
            btnSalvarInner.Click += (s, e) =>
            {
                // Starts from a fresh load of storage, so entries hidden by the filter and never
                // edited keep their stored values. Pending edits are applied first and visible
                // rows second, so a visible row wins for the same key. For example, if key A has
                // pending "X" and its row shows "Y", "Y" is saved.
                var dictAtual = NomenclaturaManager.CarregarComStatus();
                foreach (var kv in _edicoesPendentes)
                {
                    // A blank name is skipped rather than deleting the entry. The stored value is
                    // kept, or a new project key is simply not added.
                    if (!string.IsNullOrWhiteSpace(kv.Value.Nome))
                        dictAtual[kv.Key] = new EntradaNomenclatura { Nome = kv.Value.Nome.Trim(), Incluir = kv.Value.Incluir };
                }
                foreach (var linha in _linhasDicionario)
                {
                    if (!string.IsNullOrWhiteSpace(linha.TxtNome.Text))
                    {
                        dictAtual[linha.Chave] = new EntradaNomenclatura
                        {
                            Nome = linha.TxtNome.Text.Trim(),
                            Incluir = linha.ChkIncluir.IsChecked == true
                        };
                    }
                }
                // Storage is written once, with the merged dictionary, and only then is the window
                // closed. Cancel and the close button skip this write entirely.
                NomenclaturaManager.SalvarComStatus(dictAtual);
                Close();
            };
        }

        /// <summary>
        /// Copies every visible row into _edicoesPendentes, edited or not, with the text untrimmed.
        /// A new project item that was shown once keeps its suggested name here, so a later Save
        /// stores it even after the filter hides it.
        /// </summary>
        private void _GuardarEdicoes()
        {
            foreach (var l in _linhasDicionario)
                _edicoesPendentes[l.Chave] = new EntradaNomenclatura { Nome = l.TxtNome.Text, Incluir = l.ChkIncluir.IsChecked == true };
        }

        /// <summary>
        /// Links a key to the live controls of its row. Save, Localizar/Substituir and auto-fill
        /// all read or write the name through this link.
        /// </summary>
        private sealed class LinhaDicionario
        {
            public string Chave;
            public TextBox TxtNome;
            public CheckBox ChkIncluir;
        }

        /// <summary>"Auto-preencher com regras" — aplica as regras salvas as linhas; as propostas aceitas vao para os nomes (gravados em 'Salvar Alteracoes').</summary>
        private void _AcaoAutoPreencher()
        {
            // Proposals are built from each visible row's key and its current, possibly unsaved,
            // text, so rules see what the user has typed.
            var propostas = PropostaAutoPreencher.Montar(_linhasDicionario.Select(l => new KeyValuePair<string, string>(l.Chave, l.TxtNome.Text)));
            var wnd = new AutoPreenchimentoPreviewWindow(propostas) { Owner = this };
            // Proceeds only when the preview dialog returns true. Any other result leaves all rows
            // unchanged.
            if (wnd.ShowDialog() != true) return;
            // Each accepted proposal is written into the matching row's TextBox, found by key. The
            // result is stored only by Save.
            foreach (var p in wnd.Aceitas)
                _linhasDicionario.First(l => l.Chave == p.Chave).TxtNome.Text = p.NomeProposto;
        }

        /// <summary>
        /// Reconstrói a lista combinando o dicionário SALVO com os ITENS ATUAIS do projeto
        /// (itens do projeto ainda sem entrada recebem uma sugestão de nome).
        ///
        /// Layout: grid com colunas [Listar | Chave | Nome | Encontrar 3D | Apagar]
        /// </summary>
        private void _AtualizarLista()
        {
            // Both lists are cleared together so _linhasDicionario never points at TextBoxes that
            // are no longer on screen.
            _spRows.Children.Clear();
            _linhasDicionario.Clear();

            // Storage is reread on every rebuild. Changes made by Clear, Import or a delete
            // therefore show up without any other refresh.
            var dictSalvo = NomenclaturaManager.CarregarComStatus();
            var linhasParaFiltro = new List<(string chave, EntradaNomenclatura entry, bool isNew)>();

            // A pending edit replaces the stored value for display. These rows are never flagged
            // as new, whatever their text.
            foreach (var kv in dictSalvo)
                linhasParaFiltro.Add((kv.Key, _edicoesPendentes.TryGetValue(kv.Key, out var ed) ? ed : kv.Value, false));

            // A null set means collection has not finished or has failed. Project keys that are
            // missing from storage become new rows, with a suggested name unless an edit is
            // pending for them.
            if (_chavesProjeto != null)
            {
                foreach (var k in _chavesProjeto)
                {
                    if (!dictSalvo.ContainsKey(k))
                    {
                        var sugest = CarrinhoBackend.GerarSugestaoInteligente(k);
                        linhasParaFiltro.Add((k, _edicoesPendentes.TryGetValue(k, out var edN) ? edN : new EntradaNomenclatura { Nome = sugest, Incluir = true }, true));
                    }
                }
            }

            // This message is shown only when both storage and the project contribute nothing. The
            // filter has not been applied yet at this point.
            if (linhasParaFiltro.Count == 0)
            {
                // The wording depends on the state of collection. Null means collection is still
                // pending, while an empty set means the model has no matching elements.
                string vazio = _chavesProjeto == null
                    ? "Carregando elementos do projeto... aguarde alguns segundos."
                    : "Nenhum nome salvo e nenhum elemento MEP encontrado no projeto.\n\n"
                    + "Insira tubulacoes/conexoes/pecas no modelo e reabra o Dicionario, ou clique em PDF/Excel/Tudo na janela principal.";

                _spRows.Children.Add(new TextBlock { Text = vazio, Foreground = Brushes.Gray, Margin = new Thickness(10), TextWrapping = TextWrapping.Wrap });
                return;
            }

            // Recomputed from the fields rather than stored. The 3D button on each row is enabled
            // only when this is true.
            bool temCallback = _handler != null && _exEvent != null && _cats != null;
            string filtroTxt = (_txtBusca?.Text ?? "").Trim();
            // Project filtering applies only once keys have arrived. A checked box with null
            // _chavesProjeto hides nothing.
            bool soDesteProjeto = (_chkSoEsteProjeto?.IsChecked == true) && _chavesProjeto != null;

            // Rows are first restricted to project keys, then to a case-insensitive substring
            // found in either the key or the name. For example, filter "tee" keeps key "Tee PVC ||
            // ..." and also name "TEE 90". New rows sort first, then by key ignoring case.
            var linhas = linhasParaFiltro
                .Where(it =>
                {
                    if (soDesteProjeto && !_chavesProjeto.Contains(it.chave)) return false;
                    if (filtroTxt.Length > 0)
                    {
                        bool casaChave = (it.chave ?? "").IndexOf(filtroTxt, StringComparison.OrdinalIgnoreCase) >= 0;
                        bool casaNome = (it.entry.Nome ?? "").IndexOf(filtroTxt, StringComparison.OrdinalIgnoreCase) >= 0;
                        if (!casaChave && !casaNome) return false;
                    }
                    return true;
                })
                .OrderByDescending(it => it.isNew)
                .ThenBy(it => it.chave, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // The message names the active filter: text first, then the project filter, then a
            // generic fallback.
            if (linhas.Count == 0)
            {
                string vazio = filtroTxt.Length > 0
                    ? $"Nenhum item corresponde ao filtro \"{filtroTxt}\"."
                    : soDesteProjeto
                        ? "Nenhum item do dicionario encontrado no projeto atual."
                        : "Nenhum item para exibir.";
                _spRows.Children.Add(new TextBlock
                {
                    Text = vazio,
                    Foreground = Brushes.Gray,
                    Margin = new Thickness(10),
                    FontStyle = FontStyles.Italic
                });
                return;
            }

            // Counts only the new rows that survived the filter. The banner is added above the
            // cards but is not a row, so it is not part of _linhasDicionario.
            int novos = linhas.Count(it => it.isNew);
            if (novos > 0)
            {
                _spRows.Children.Add(new TextBlock
                {
                    Text = $"⚠ {novos} elemento(s) novo(s) detectado(s) no projeto (fundo amarelo). "
                         + "Edite o nome e clique em 'Salvar Alteracoes' para confirmar.",
                    Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFF7E0")),
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#7A5C00")),
                    Padding = new Thickness(8, 6, 8, 6),
                    Margin = new Thickness(0, 0, 0, 10),
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    TextWrapping = TextWrapping.Wrap
                });
            }

            // Looked up once per rebuild rather than once per row. When the resource is missing,
            // the checkboxes keep the default style.
            var modernCheckBoxStyle = TryFindResource("ModernCheckBox") as Style;

            foreach (var item in linhas)
            {
                // Copied into locals so the click closures below capture this row's values, not a
                // variable shared by the loop.
                var chaveCapturada = item.chave;
                var entry = item.entry;
                bool isNew = item.isNew;

                // Amber accent used only for new rows. The background alpha is 34 on the dark
                // theme and 26 on the light one, and the border alpha is 120 or 90.
                var linhaColor = (Color)ColorConverter.ConvertFromString("#C8861E");
                var card = new Border
                {
                    Background = isNew
                        ? new SolidColorBrush(Color.FromArgb(ArtemisTheme.IsEscuro ? (byte)34 : (byte)26, linhaColor.R, linhaColor.G, linhaColor.B))
                        : ArtemisTheme.FundoCardBrush,
                    BorderBrush = isNew
                        ? new SolidColorBrush(Color.FromArgb(ArtemisTheme.IsEscuro ? (byte)120 : (byte)90, linhaColor.R, linhaColor.G, linhaColor.B))
                        : ArtemisTheme.BordaBrush,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(8, 8, 10, 8),
                    Margin = new Thickness(0, 0, 0, 6),
                };

                // Cell widths for the row grid. Changes here must match the column-title grid
                // built in the constructor.
                var linhaGrid = new Grid();
                linhaGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52) });
                linhaGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star) });
                linhaGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                linhaGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
                linhaGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(56) });

                // Starts from the stored or pending Incluir flag. New project items start checked
                // because their suggestion sets Incluir to true.
                var chk = new CheckBox
                {
                    IsChecked = entry.Incluir,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    ToolTip = "Marcado = inclui este item na Lista de Materiais. Desmarcado = ignora.",
                };
                if (modernCheckBoxStyle != null)
                    chk.Style = modernCheckBoxStyle;
                Grid.SetColumn(chk, 0);
                linhaGrid.Children.Add(chk);

                // Shows each " || " separated part of the key on its own line. For example, "A ||
                // B || 90" is displayed as three lines. Only the display changes, never the stored
                // key.
                var txtChave = new TextBlock
                {
                    Text = chaveCapturada.Replace(" || ", "\n"),
                    VerticalAlignment = VerticalAlignment.Center,
                    FontSize = 10.5,
                    Foreground = ArtemisTheme.TextoDicaBrush,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 10, 0),
                };
                Grid.SetColumn(txtChave, 1);
                linhaGrid.Children.Add(txtChave);

                // This TextBox is the single source of the row's name for Save, _GuardarEdicoes,
                // auto-fill and Localizar/Substituir.
                var txtNome = new TextBox
                {
                    Text = entry.Nome,
                    FontSize = 12,
                    Height = 32,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 8, 0),
                };
                Grid.SetColumn(txtNome, 2);
                linhaGrid.Children.Add(txtNome);

                // Without a callback the button is disabled and drawn in neutral grey, and its
                // tooltip explains when it becomes available.
                var btnZoom = _BotaoLinha(59169, "3D", temCallback ? "#C87820" : null, temCallback,
                    temCallback
                        ? "Buscar uma amostra deste item no modelo e isolar no 3D"
                        : "Disponivel quando a janela e aberta pela Lista de Materiais",
                    out var btnZoomInner);
                btnZoom.HorizontalAlignment = HorizontalAlignment.Center;
                btnZoom.Margin = new Thickness(8, 0, 0, 0);
                // Stores the action on the shared handler and then raises the event. Revit runs
                // the action later in its API context, and the Dispatcher is passed so results can
                // reach the UI thread.
                btnZoomInner.Click += (s, e) =>
                {
                    // Repeats the callback check because the handler is built for every row,
                    // including rows where the button is disabled.
                    if (_handler == null || _exEvent == null || _cats == null) return;
                    _handler.ActionToExecute = (app) =>
                        CarrinhoBackend.IsolarUmaAmostra(
                            app,
                            chaveCapturada,
                            _cats,
                            this.Dispatcher);
                    _exEvent.Raise();
                };
                Grid.SetColumn(btnZoom, 3);
                linhaGrid.Children.Add(btnZoom);

                // Captured when the row is built. The confirmation text therefore shows the name
                // as it was at build time, not any later edit in the TextBox.
                string chaveApagar = chaveCapturada;
                string nomeApagar = entry.Nome;
                // Delete is disabled for new rows because they have no stored entry to remove.
                // Users drop such an item by blanking its name before saving.
                var btnDel = _BotaoLinha(59213, null, isNew ? null : "#C83C3C", !isNew,
                    isNew
                        ? "Item novo (ainda nao salvo). Apague o nome no campo do meio se nao quiser salvar."
                        : "Apagar esta entrada. Na proxima Lista de Materiais o elemento aparecera para reconfirmar o nome.",
                    out var btnDelInner);
                btnDel.HorizontalAlignment = HorizontalAlignment.Center;
                btnDel.Margin = new Thickness(8, 0, 0, 0);
                btnDelInner.Click += (s, e) =>
                {
                    var confirmar = MessageBox.Show(
                        "Apagar a entrada do dicionario:\n\n"
                        + $"  {chaveApagar}\n→ \"{nomeApagar}\"\n\n"
                        + "Na proxima geracao de PDF/Excel este elemento sera detectado como novo e voce vera o "
                        + "Mapeamento para confirmar o nome.\n\nConfirmar?",
                        "ArtemisX - Apagar entrada",
                        MessageBoxButton.YesNo, MessageBoxImage.Warning);
                    if (confirmar != MessageBoxResult.Yes) return;
                    // Reloads storage and writes it back only when the key was actually present.
                    // The pending edit is also removed, so if the key is still in the project it
                    // comes back as new with a fresh suggestion.
                    var dict = NomenclaturaManager.CarregarComStatus();
                    if (dict.Remove(chaveApagar)) NomenclaturaManager.SalvarComStatus(dict);
                    _edicoesPendentes.Remove(chaveApagar);
                    _AtualizarLista();
                };
                Grid.SetColumn(btnDel, 4);
                linhaGrid.Children.Add(btnDel);

                card.Child = linhaGrid;
                _spRows.Children.Add(card);

                // Registers the row only after its card has been added, keeping _linhasDicionario
                // in the same order as the cards on screen.
                _linhasDicionario.Add(new LinhaDicionario { Chave = chaveCapturada, TxtNome = txtNome, ChkIncluir = chk });
            }
        }

        /// <summary>Cria um botão de ação pequeno (Zoom 3D / Apagar) como Border arredondado.</summary>
        private Border _BotaoLinha(int glifo, string texto, string corHex, bool habilitado, string tooltip, out Button btnInner)
        {
            // The colored look requires the button to be enabled and a color to be given.
            // Otherwise the button falls back to a theme grey at 0.6 opacity with an arrow cursor.
            bool comCor = habilitado && corHex != null;
            // DlgUI.Br receives the grey fallback when corHex is null. Disabled buttons that have
            // a color keep it, only faded.
            var bgColor = DlgUI.Br(corHex ?? (ArtemisTheme.IsEscuro ? "#2A2A30" : "#C0C8DC"));
            var shell = new Border { CornerRadius = new CornerRadius(7), Background = bgColor, VerticalAlignment = VerticalAlignment.Center, Opacity = comCor ? 1.0 : 0.6 };
            var inner = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            inner.Children.Add(new TextBlock
            {
                Text = DlgUI.Glifo(glifo),
                FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 13,
                Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center
            });
            if (!string.IsNullOrEmpty(texto))
            {
                inner.Children.Add(new TextBlock
                {
                    Text = texto,
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = Brushes.White,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(5, 0, 0, 0)
                });
            }
            // Icon-only buttons get 10 units of horizontal padding and buttons with a label get
            // 12. Vertical padding is 6 in both cases.
            btnInner = new Button
            {
                Content = inner,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(string.IsNullOrEmpty(texto) ? 10 : 12, 6, string.IsNullOrEmpty(texto) ? 10 : 12, 6),
                Cursor = comCor ? Cursors.Hand : Cursors.Arrow,
                IsEnabled = habilitado,
                ToolTip = tooltip
            };
            shell.Child = btnInner;
            // Hover feedback is attached only to colored buttons, so disabled or grey buttons
            // never change opacity.
            if (comCor)
            {
                btnInner.MouseEnter += (s, e) => shell.Opacity = 0.85;
                btnInner.MouseLeave += (s, e) => shell.Opacity = 1.0;
            }
            return shell;
        }

        /// <summary>Dispara o ExternalEvent para coletar as chaves únicas dos elementos MEP no modelo aberto.
        /// A coleta acontece no contexto válido da Revit API, e os resultados são enviados
        /// de volta à janela via Dispatcher.Invoke para atualizar a lista. Em caso de erro,
        /// o filtro por projeto é desmarcado e o usuário é avisado.</summary>
        private void _DispararColetaChavesProjeto()
        {
            // Without a callback this does nothing. _chavesProjeto then stays null and the project
            // filter never applies.
            if (_handler == null || _exEvent == null || _cats == null) return;

            // The action runs in Revit's API context, not on the window's thread. That is why
            // every change to fields and controls goes through Dispatcher.Invoke.
            _handler.ActionToExecute = (app) =>
            {
                try
                {
                    var chaves = CarrinhoBackend.ColetarChavesDoProjeto(app, _cats);
                    Dispatcher.Invoke(() =>
                    {
                        // The field is set before the rebuild so _AtualizarLista sees the keys. An
                        // empty set with the box checked hides every stored entry.
                        _chavesProjeto = chaves;
                        _AtualizarLista();
                    });
                }
                catch (Exception ex)
                {
                    Dispatcher.Invoke(() =>
                    {
                        // Resetting to null makes the project filter inert. Unchecking fires the
                        // Unchecked handler, which snapshots the rows and rebuilds the list.
                        _chavesProjeto = null;
                        if (_chkSoEsteProjeto != null)
                        {
                            _chkSoEsteProjeto.IsChecked = false;
                        }
                        MessageBox.Show(
                            "Nao foi possivel filtrar pelo projeto atual.\n"
                            + "Detalhe: " + ex.Message,
                            "ArtemisX - Dicionario",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                    });
                }
            };
            // Raise only queues the request. The keys arrive later through the Dispatcher callback
            // above, not when this method returns.
            _exEvent.Raise();
        }

        /// <summary>
        /// Maximiza ou restaura a janela (alterna entre Normal e Maximized).
        /// </summary>
        private void MaximizarRestaurar()
        {
            // Toggles between the two states. Any state other than Maximized, including Minimized,
            // switches to Maximized.
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }
    }
}
