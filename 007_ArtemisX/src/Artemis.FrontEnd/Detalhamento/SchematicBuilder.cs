/*
 * Draws small schematic piping drawings (section, plan, elevation, 3D) on a fixed 480×300 WPF
 * Canvas and records which drawn elements belong to each optional annotation layer. Build picks a
 * drawing routine from a tab string. Each routine adds fixed background geometry first, then a
 * title badge, then annotation elements, grouped into lists stored by key in the caller's
 * dictionary. SetVisible later shows or collapses a whole group by key, and WrapPanel frames the
 * canvas for display. The dictionary is the only shared state: Build never clears it, so a key a
 * routine does not assign keeps the list it already held.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Detalhamento
{
    /// <summary>
    /// Stateless helpers: every method takes the target Canvas or dictionary as an argument, and
    /// every drawing primitive appends its shape to Canvas.Children and returns it so callers can
    /// group it.
    /// </summary>
    internal static class SchematicBuilder
    {
        private const string LOGO =
            "pack://application:,,,/Hidráulico;component/Imagens/00. Logotipo/" +
            "IconLightBlue" +
            ".png";

        /// <summary>
        /// Toggles one annotation layer by the key used in the Build routines; every element in
        /// that key's list gets the same visibility.
        /// </summary>
        public static void SetVisible(
            Dictionary<string, List<UIElement>> map,
            string nome, bool vis)
        {
            // Unknown keys are ignored rather than thrown on, so a layer the current view never
            // drew (e.g. "Cotas de Nivel" outside the 3D view) is a no-op.
            if (!map.ContainsKey(nome)) return;
            // Collapsed rather than Hidden, so hidden tags and dimensions take no part in layout
            // at all.
            var v = vis ? Visibility.Visible : Visibility.Collapsed;
            // A key set to an empty list (as the plan and 3D views do for the equipment tags) runs
            // zero iterations, so toggling it changes nothing.
            foreach (var e in map[nome]) e.Visibility = v;
        }

        /// <summary>
        /// Wraps a canvas from Build into a display block: a caption naming the view, the drawing
        /// in a white bordered box, and a hint line, stacked and centred.
        /// </summary>
        public static UIElement WrapPanel(Canvas canvas, string titulo)
        {
            // Outer border supplies the themed background and padding around the whole stack; it
            // is the element returned to the caller.
            var border = new Border
            {
                Background = ArtemisTheme.FundoRodapeBrush,
                Padding = new Thickness(16, 12, 16, 12)
            };

            // Centred StackPanel keeps caption, drawing and hint in a single column in that order,
            // since Children are added top to bottom.
            var sp = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            sp.Children.Add(new TextBlock
            {
                Text = $"Pré-visualização — {titulo}",
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = ArtemisTheme.AccentSecundarioBrush,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 8)
            });
            // The Viewbox scales the fixed-size canvas uniformly to fit its limits: for 480×300,
            // width binds first (520/480 ≈ 1.083, giving 520×325, under the 350 height cap), so
            // the drawing keeps its aspect ratio.
            sp.Children.Add(new Border
            {
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1.5),
                Background = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                Child = new Viewbox
                {
                    Child = canvas,
                    Stretch = Stretch.Uniform,
                    MaxWidth = 520,
                    MaxHeight = 350
                }
            });
            // Hint text below the drawing; it is static and does not depend on which layers are
            // visible.
            sp.Children.Add(new TextBlock
            {
                Text = "Os elementos marcados são inseridos ao executar o detalhamento.",
                FontSize = 9,
                Foreground = ArtemisTheme.TextoDicaBrush,
                FontStyle = FontStyles.Italic,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 7, 0, 0)
            });

            border.Child = sp;
            return border;
        }

        /// <summary>
        /// Maps a tab name to a drawing routine. "PlantaBaixa" and "PlantaBaixaLocal" share one
        /// routine, so they produce identical drawings and keys. Any other string yields a blank
        /// 480×300 canvas and leaves the map untouched.
        /// </summary>
        public static Canvas Build(string aba, Dictionary<string, List<UIElement>> map) => aba switch
        {
            "Vista3D"           => _3D(map),
            "Corte"             => _Corte(map),
            "Elevacao"          => _Elevacao(map),
            "PlantaBaixa"       => _PlantaBaixa(map),
            "PlantaBaixaLocal"  => _PlantaBaixa(map),   // detalhe de planta baixa
            _                   => new Canvas { Width = 480, Height = 300, Background = Brushes.White }
        };

        // ═══════════════════════════════════════════════════════════════
        //  CORTE
        // ═══════════════════════════════════════════════════════════════
        private static Canvas _Corte(Dictionary<string, List<UIElement>> map)
        {
            // Section view: three hatched horizontal bands (top at y 15, 148, 272, each 14 tall)
            // with side lines at x 22 and 458 frame two storeys, and the pipes are drawn between
            // them.
            var c = new Canvas { Width = 480, Height = 300, Background = Brushes.White };
            var cinza  = new SolidColorBrush(Color.FromRgb(0x80, 0x88, 0x98));
            var cinzLt = new SolidColorBrush(Color.FromRgb(0xA8, 0xB0, 0xC0));
            var azul   = new SolidColorBrush(Color.FromRgb(0x20, 0x80, 0xC8));
            var azulEs = new SolidColorBrush(Color.FromRgb(0x10, 0x55, 0x9A));
            var laranja= new SolidColorBrush(Color.FromRgb(0xB0, 0x60, 0x18));
            var laranE = new SolidColorBrush(Color.FromRgb(0x80, 0x40, 0x08));
            var cota   = new SolidColorBrush(Color.FromRgb(0x1A, 0x5A, 0x7A));
            var verde  = new SolidColorBrush(Color.FromRgb(0x18, 0x9A, 0x50));

            // Plano ref. e base pavimento
            AR(c, 22,  15, 436, 14, cinza);
            // Band edges line up with the column drawn next: it starts at y 29 (15+14) and is 243
            // tall, ending at 272, exactly the bottom band's top.
            AR(c, 22, 148, 436, 14, cinza);
            AR(c, 22, 272, 436, 14, cinza);
            AL(c,  22,  15,  22, 286, cinza, 3);
            AL(c, 458,  15, 458, 286, cinza, 3);
            // Hatching: x runs 30, 44, … 450 (31 steps, since 464 fails x < 458), each stroke
            // rising 9 px across a band's full 14 px height, repeated for all three bands.
            for (int x = 30; x < 458; x += 14)
            {
                AL(c, x,  15, x+9,  29, cinzLt, .5);
                AL(c, x, 148, x+9, 162, cinzLt, .5);
                AL(c, x, 272, x+9, 286, cinzLt, .5);
            }

            // Pilar / laje
            AR(c, 196, 29, 20, 243, azul, azulEs);
            // Upper pipe runs right from the column face (x 216 to 436). The run at x 60–196 ends
            // at the column's left face, so both meet the column at y 108.
            AR(c, 216, 108, 220, 12, laranja, laranE);
            AR(c,  60, 108, 136, 12, laranja, laranE);
            AR(c, 216, 220, 170, 12, azul, azulEs);

            // Conexão pilar
            AE(c, 194, 106, 14, 14, cinzLt, Brushes.Gray);
            // Connection circles are offset 2 px left of the column (x 194 vs 196) and 2 px above
            // each pipe (y 106, 218), so they straddle the column edge and the pipe top.
            AE(c, 194, 218, 14, 14, cinzLt, Brushes.Gray);

            // Dispositivo de expansão (esquemático)
            AL(c, 308, 108, 330, 120, Brushes.DarkRed, 2);
            // Two crossing diagonals plus an outline rectangle over the same 22×12 box make the
            // device symbol; it is added after the pipe, so it draws over it.
            AL(c, 330, 108, 308, 120, Brushes.DarkRed, 2);
            AR(c, 308, 108, 22, 12, Brushes.Transparent, Brushes.DarkRed);

            // Bacia
            AR(c, 390, 214, 30, 24, cinzLt, Brushes.Gray, 1.5);

            // Rótulo no topo da representação (canvas 480×300)
            var logo = new System.Windows.Controls.Border
            {
                Background      = new SolidColorBrush(Color.FromRgb(0x1E, 0x50, 0xA0)),
                CornerRadius    = new CornerRadius(3),
                Padding         = new Thickness(5, 2, 5, 2),
            };
            logo.Child = new TextBlock
            {
                Text       = "CORTE ESQUEMÁTICO",
                FontSize   = 8,
                Foreground = Brushes.White,
                FontWeight = FontWeights.Bold,
            };
            // The title badge uses a fixed Left, not one measured from the text width, and is
            // added after the geometry so it renders above it.
            Canvas.SetLeft(logo, 170);
            Canvas.SetTop (logo,   1);
            c.Children.Add(logo);

            // Tags come after all geometry so their boxes and leader lines render on top. Each
            // call returns a line+box pair that becomes that key's layer, replacing any list the
            // key held before.
            map["Tag de Tubos"]                = MakeTag(c, "EG\nDN100",          265,        83, 300, 108);
            map["Tag de Colunas Verticais"]    = MakeTag(c, "AF\nCV-01\n∅50",      136,        68, 196,  90);
            map["Tag de Conexoes"]             = MakeTag(c, "Tê 90°\nDN100",      100,       106, 194, 113);
            map["Tag de Acessorios"]           = MakeTag(c, "Reg.\nDN100",        330,        84, 319, 108);
            map["Tag de Pecas Hidrossanitarias"]= MakeTag(c, "Bacia\nSan.",        420,       198, 405, 214);
            // Length dimension for the upper right pipe: two 10 px ticks at x 216 and 436 and a
            // line between them at y 133, all three added to the canvas as they are built inside
            // the initializer.
            map["Tag de Comprimento"] = new() {
                AL(c, 216, 128, 216, 138, Brushes.DimGray, .8),
                AL(c, 436, 128, 436, 138, Brushes.DimGray, .8),
                AL(c, 216, 133, 436, 133, Brushes.DimGray, .8),
                AT(c, "L = 2,40 m", 292, 135, 8, Brushes.DimGray)
            };
            // Two vertical dimensions at x 46, one per storey (y 29–148 and 162–272). The labels
            // are fixed strings, so both read 2,80 m although the spans are 119 and 110 px. Each
            // arrow's base sits 4 px inside its tick and its tip points a further 6 px inward.
            map["Cotas Verticais"] = new() {
                AL(c,  46,  29,  46, 148, cota), AL(c, 38,  29, 54,  29, cota), AL(c, 38, 148, 54, 148, cota),
                ArrowV(c, 46,  33, true,  cota), ArrowV(c, 46, 144, false, cota),
                AT(c, "2,80 m", 18, 83, 8, cota),
                AL(c,  46, 162,  46, 272, cota), AL(c, 38, 162, 54, 162, cota), AL(c, 38, 272, 54, 272, cota),
                ArrowV(c, 46, 166, true,  cota), ArrowV(c, 46, 268, false, cota),
                AT(c, "2,80 m", 18, 211, 8, cota)
            };
            // Two horizontal dimensions on one baseline at y 296 split at x 196 (the column's left
            // face). The second reuses the first's tick at 196 and adds only the tick at 458.
            map["Cotas Horizontais"] = new() {
                AL(c,  22, 296,  196, 296, cota), AL(c,  22, 289, 22, 303, cota), AL(c, 196, 289, 196, 303, cota),
                ArrowH(c,  26, 296, true, cota), ArrowH(c, 192, 296, false, cota),
                AT(c, "1,70 m", 92, 298, 8, cota),
                AL(c, 196, 296,  458, 296, cota), AL(c, 458, 289, 458, 303, cota),
                ArrowH(c, 200, 296, true, cota), ArrowH(c, 454, 296, false, cota),
                AT(c, "2,60 m", 308, 298, 8, cota)
            };
            // Flow arrows: one pointing right along the upper pipe, and one on the column pointing
            // down at y 95 and one pointing up at y 200.
            map["Indicacao de Fluxo"]  = new() {
                ArrowH(c,  270, 114, true, verde),
                ArrowV(c,  206,  95, true,  verde), ArrowV(c, 206, 200, false, verde)
            };
            // Diameter labels are coloured with the same brushes as the pipe they annotate.
            map["Indicacao de Diametro"]= new() {
                AT(c, "∅100", 355,  96, 8, laranja, FontWeights.Bold),
                AT(c, "∅50",  207, 172, 8, azul,    FontWeights.Bold)
            };
            // The section view never assigns the equipment tag keys, "Cotas Lineares", "Indicacao
            // Sobe/Desce" or "Cotas de Nivel".
            return c;
        }

        // ═══════════════════════════════════════════════════════════════
        //  PLANTA BAIXA
        // ═══════════════════════════════════════════════════════════════
        private static Canvas _PlantaBaixa(Dictionary<string, List<UIElement>> map)
        {
            // Plan view: a filled outline at x 30–450, y 25–275 holds a main horizontal run at y
            // 155 and branches at x 220 and x 360. Every other coordinate in the method is placed
            // inside that box.
            var c = new Canvas { Width = 480, Height = 300, Background = Brushes.White };
            var cinza  = new SolidColorBrush(Color.FromRgb(0x70, 0x78, 0x88));
            var azul   = new SolidColorBrush(Color.FromRgb(0x20, 0x80, 0xC8));
            var laranja= new SolidColorBrush(Color.FromRgb(0xB0, 0x60, 0x18));
            var cota   = new SolidColorBrush(Color.FromRgb(0x1A, 0x5A, 0x7A));
            var verde  = new SolidColorBrush(Color.FromRgb(0x18, 0x9A, 0x50));
            var fundoC = new SolidColorBrush(Color.FromRgb(0xF5, 0xF7, 0xFA));

            // Contorno da planta
            AR(c, 30, 25, 420, 250, fundoC, cinza, 3);
            // Tubulação vertical e horizontal
            AL(c, 220, 25, 220, 175, cinza, 3);
            // The horizontal run spans the outline's full width (30–450). Its ends are where the
            // rise/drop symbols are placed at the end of the method.
            AL(c, 30, 155, 450, 155, azul, 3);
            // Drawn after the thicker line at x 220 (y 25–175) and over part of it, so the 25–155
            // stretch shows in this brush while 155–175 keeps the earlier one, since later
            // Children render on top.
            AL(c, 220, 25, 220, 155, laranja, 2.5);
            // This drop runs from the main run down to the outline's bottom edge; the third
            // rise/drop symbol sits at its lower end (360, 275).
            AL(c, 360, 155, 360, 275, azul, 2.5);

            // Apoios
            AE(c, 213, 148, 14, 14, new SolidColorBrush(Color.FromRgb(0xA0, 0xA8, 0xB8)), Brushes.Gray);
            // Supports are 14 px circles offset 7 px left and up from the pipe junctions at
            // (220,155) and (360,155), so they are centred on them.
            AE(c, 353, 148, 14, 14, new SolidColorBrush(Color.FromRgb(0xA0, 0xA8, 0xB8)), Brushes.Gray);

            // Registro
            AL(c, 112, 149, 128, 161, Brushes.DarkRed, 2);
            // Valve symbol drawn the same way as in the section view (crossed diagonals inside an
            // outline box, here 16×12) and centred on the y 155 run.
            AL(c, 128, 149, 112, 161, Brushes.DarkRed, 2);
            AR(c, 112, 149, 16, 12, Brushes.Transparent, Brushes.DarkRed);

            // Mobiliário — posições fixas dentro do contorno da planta (x 30–450, y 25–275).
            // Ilha no quadrante inferior direito
            AR(c, 380, 220, 40, 50, new SolidColorBrush(Color.FromRgb(0xD8, 0xE0, 0xEA)), cinza);
            // The 32 px ellipse is inset 4 px into the 40×50 rectangle on both x and y, so it sits
            // in the rectangle's upper part.
            AE(c, 384, 224, 32, 32, new SolidColorBrush(Color.FromRgb(0xEC, 0xF2, 0xF8)), cinza);
            // Lava no quadrante superior esquerdo (x 55–100, y 35–65)
            AR(c,  55, 35, 45, 30, new SolidColorBrush(Color.FromRgb(0xD8, 0xE0, 0xEA)), cinza);
            // Fixture ellipse inset 10 px from the left and 3 px from the top of its 45×30
            // rectangle.
            AE(c,  65, 38, 26, 24, new SolidColorBrush(Color.FromRgb(0xF5, 0xF7, 0xFA)), cinza);
            // Peça hidrossanitária no quadrante inferior esquerdo
            AE(c, 73, 235, 14, 14, new SolidColorBrush(Color.FromRgb(0xC0, 0xC8, 0xD8)), Brushes.Gray);
            AL(c, 80, 235, 80, 249, Brushes.Gray, .8);
            // Two 14 px strokes through the circle's centre (80, 242) form a cross over it.
            AL(c, 73, 242, 87, 242, Brushes.Gray, .8);

            // Rótulo no topo da representação (canvas 480×300)
            var logo = new System.Windows.Controls.Border
            {
                Background      = new SolidColorBrush(Color.FromRgb(0x1E, 0x50, 0xA0)),
                CornerRadius    = new CornerRadius(3),
                Padding         = new Thickness(5, 2, 5, 2),
            };
            logo.Child = new TextBlock
            {
                Text       = "PLANTA BAIXA ESQUEMÁTICA",
                FontSize   = 8,
                Foreground = Brushes.White,
                FontWeight = FontWeights.Bold,
            };
            // Fixed Left, as in the other views, with a wider text here.
            Canvas.SetLeft(logo, 155);
            Canvas.SetTop (logo,   1);
            c.Children.Add(logo);

            // Leader anchors sit on drawn geometry: (200,155) on the main run, (213,155) at the
            // support's left edge, (120,149) on the valve's top edge.
            map["Tag de Tubos"]                = MakeTag(c, "AF\nDN50",           155, 128, 200, 155);
            map["Tag de Colunas Verticais"]    = MakeTag(c, "EG\nCV-01",          240,  55, 220,  80);
            map["Tag de Conexoes"]             = MakeTag(c, "Joelho\n90°",        175, 148, 213, 155);
            map["Tag de Acessorios"]           = MakeTag(c, "Reg.\nDN50",         120, 128, 120, 149);
            map["Tag de Pecas Hidrossanitarias"]= MakeTag(c, "Bacia\nSan.",        432, 225, 420, 245);
            // Equipamentos hidráulicos → lava no quadrante superior esquerdo
            map["Tag de Equipamentos Hidraulicos"]=MakeTag(c, "Equip.\nHidr.", 45, 75,  72, 65);
            // Keys assigned empty lists so a later SetVisible on them finds the key and toggles
            // nothing, and so any elements from an earlier drawing stored under these keys are
            // replaced.
            map["Tag de Equipamentos Eletricos"]   = new();
            map["Tag de Equipamentos Mecanicos"]   = new();
            // Length dimension between the outline's left edge and the vertical branch at x 220,
            // drawn 15 px below the main run. Unlike the section view's, it has arrowheads 4 px
            // inside each tick.
            map["Tag de Comprimento"] = new() {
                AL(c,  30, 170,  220, 170, Brushes.DimGray, .8),
                AL(c,  30, 163,  30, 177, Brushes.DimGray, .8), AL(c, 220, 163, 220, 177, Brushes.DimGray, .8),
                ArrowH(c, 34, 170, true,  new SolidColorBrush(Colors.DimGray)),
                ArrowH(c, 216, 170, false, new SolidColorBrush(Colors.DimGray)),
                AT(c, "L = 1,90 m", 100, 172, 8, Brushes.DimGray)
            };
            // The horizontal and vertical dimensions measure the outline itself (420 × 250 px),
            // labelled with fixed texts.
            map["Cotas Lineares"]  = new() {
                AL(c,  30, 285,  450, 285, cota), AL(c, 30, 278, 30, 292, cota), AL(c, 450, 278, 450, 292, cota),
                ArrowH(c,  34, 285, true, cota), ArrowH(c, 446, 285, false, cota),
                AT(c, "4,20 m", 220, 287, 8, cota),  // medida horizontal no rodapé (30-450)
                AL(c, 465,  25, 465, 275, cota), AL(c, 458,  25, 472,  25, cota), AL(c, 458, 275, 472, 275, cota),
                ArrowV(c, 465, 29, true, cota), ArrowV(c, 465, 271, false, cota),
                AT(c, "2,50 m", 467, 140, 8, cota)   // medida vertical na lateral direita (25-275)
            };
            // Diameter labels sit beside the run they refer to: the horizontal one 13 px above y
            // 155, the vertical one 2 px right of x 220.
            map["Indicacao de Diametro"] = new() {
                AT(c, "∅50", 310, 142, 8, azul, FontWeights.Bold),     // EG horizontal
                AT(c, "∅40", 222, 100, 8, laranja, FontWeights.Bold)   // coluna vertical
            };
            // Two arrows on the main run point away from each other (right at x 270, left at x
            // 80), and one at x 360, y 210 points up.
            map["Indicacao de Fluxo"]    = new() {
                ArrowH(c, 270, 155, true, verde), ArrowH(c, 80, 155, false, verde),
                ArrowV(c, 360, 210, false, verde)    // descida na ilha (360, 155-275)
            };
            // The list is created first because SobeDe returns a new list per symbol; AddRange
            // merges the three symbols' 2 or 3 elements each into one layer.
            map["Indicacao Sobe/Desce"] = new();
            // Passing true draws the filled-dot variant; false draws the X variant.
            map["Indicacao Sobe/Desce"].AddRange(SobeDe(c,  30, 155, true));   // esquerda: sobe x sai
            map["Indicacao Sobe/Desce"].AddRange(SobeDe(c, 450, 155, false));  // direita:  desce x entra
            map["Indicacao Sobe/Desce"].AddRange(SobeDe(c, 360, 275, false));  // ilha (360,155-275): desce x entra
            return c;
        }

        // ═══════════════════════════════════════════════════════════════
        //  ELEVAÇÃO
        // ═══════════════════════════════════════════════════════════════
        private static Canvas _Elevacao(Dictionary<string, List<UIElement>> map)
        {
            // Elevation view: a wall panel at x 30–450, y 15–285, a floor band from y 270, a
            // column at x 192–210 and two horizontal runs branching right from it.
            var c = new Canvas { Width = 480, Height = 300, Background = Brushes.White };
            var cinzBd = new SolidColorBrush(Color.FromRgb(0xB8, 0xC0, 0xCC));
            var azul   = new SolidColorBrush(Color.FromRgb(0x20, 0x80, 0xC8));
            var azulEs = new SolidColorBrush(Color.FromRgb(0x10, 0x55, 0x9A));
            var laranja= new SolidColorBrush(Color.FromRgb(0xB0, 0x60, 0x18));
            var laranE = new SolidColorBrush(Color.FromRgb(0x80, 0x40, 0x08));
            var cota   = new SolidColorBrush(Color.FromRgb(0x1A, 0x5A, 0x7A));
            var verde  = new SolidColorBrush(Color.FromRgb(0x18, 0x9A, 0x50));

            // Parede
            AR(c, 30, 15, 420, 270, new SolidColorBrush(Color.FromRgb(0xF2, 0xF4, 0xF8)), cinzBd, 2.5);
            // Piso de referência
            AR(c, 22, 270, 436, 14, new SolidColorBrush(Color.FromRgb(0x90, 0x98, 0xA8)));
            // Coluna AF
            AR(c, 192, 15, 18, 255, azul, azulEs);
            // Traves
            AR(c, 210,  86, 200, 12, laranja, laranE);
            // Both runs start at the column's right face (x 210); the upper one is 200 long (to
            // 410), the lower one 180 (to 390).
            AR(c, 210, 186, 180, 12, azul, azulEs);
            // Conexão coluna
            AE(c, 190,  84, 14, 14, new SolidColorBrush(Color.FromRgb(0xA0, 0xA8, 0xB8)), Brushes.Gray);
            // Connection circles offset 2 px from the column and pipe edges, like in the section
            // view.
            AE(c, 190, 184, 14, 14, new SolidColorBrush(Color.FromRgb(0xA0, 0xA8, 0xB8)), Brushes.Gray);
            // Peça sanitária junto à parede
            AR(c, 340, 176, 28, 28, new SolidColorBrush(Color.FromRgb(0xD8, 0xE0, 0xEA)), cinzBd);
            // Dispositivo de expansão do EG (esquemático)
            AL(c, 260, 86, 278, 98, Brushes.DarkRed, 2);
            // Device symbol over the upper run at x 260–278; the accessory tag below anchors at
            // its midpoint x 269.
            AL(c, 278, 86, 260, 98, Brushes.DarkRed, 2);
            AR(c, 260, 86, 18, 12, Brushes.Transparent, Brushes.DarkRed);
            // Rótulo no topo da representação (canvas 480×300)
            var logo = new System.Windows.Controls.Border
            {
                Background      = new SolidColorBrush(Color.FromRgb(0x1E, 0x50, 0xA0)),
                CornerRadius    = new CornerRadius(3),
                Padding         = new Thickness(5, 2, 5, 2),
            };
            logo.Child = new TextBlock
            {
                Text       = "ELEVAÇÃO ESQUEMÁTICA",
                FontSize   = 8,
                Foreground = Brushes.White,
                FontWeight = FontWeights.Bold,
            };
            // Fixed Left for the badge, as in the other views.
            Canvas.SetLeft(logo, 165);
            Canvas.SetTop (logo,   1);
            c.Children.Add(logo);

            // Tags are assigned after all geometry so they draw on top; each key's list replaces
            // any previous one.
            map["Tag de Tubos"]                = MakeTag(c, "EG\nDN75",          310,        62, 360,  86);
            map["Tag de Colunas Verticais"]    = MakeTag(c, "AF\nCV-01\n∅50",      132,        55, 192,  80);
            map["Tag de Conexoes"]             = MakeTag(c, "Joelho\n90°",        126,        84, 190,  91);
            // A tag aponta para o topo do tubo na vertical do acessório.
            map["Tag de Acessorios"]           = MakeTag(c, "Reg.\nDN75",         278,        62, 269,  86);
            // Anchor (354, 176) is the top centre of the 28×28 fixture box at x 340.
            map["Tag de Pecas Hidrossanitarias"]= MakeTag(c, "Torneira\nDN15",    370, 160, 354, 176);
            // Length dimension at y 110, 12 px below the upper run, spanning its full length
            // (210–410) with inward arrowheads 4 px inside each tick.
            map["Tag de Comprimento"] = new() {
                AL(c, 210, 105, 210, 115, Brushes.DimGray, .8),
                AL(c, 410, 105, 410, 115, Brushes.DimGray, .8),
                AL(c, 210, 110,  410, 110, Brushes.DimGray, .8),
                ArrowH(c, 214, 110, true, new SolidColorBrush(Colors.DimGray)),
                ArrowH(c, 406, 110, false, new SolidColorBrush(Colors.DimGray)),
                AT(c, "L = 2,00 m", 290, 112, 8, Brushes.DimGray)  // trecho horizontal EG (210-410)
            };
            // Three stacked vertical dimensions at x 46 share end ticks: the first draws ticks at
            // 15 and 90, the next two draw only their lower tick (190, then 270) and reuse the
            // previous one. Labels are fixed strings, not derived from the 75, 100 and 80 px
            // spans.
            map["Cotas Verticais"] = new() {
                AL(c, 46,  15, 46, 90, cota), AL(c, 38,  15, 54, 15, cota), AL(c, 38,  90, 54, 90, cota),
                ArrowV(c, 46, 19, true, cota), ArrowV(c, 46,  86, false, cota),
                AT(c, "1,20 m", 16, 47, 8, cota),  // cota parede alta (15-90)
                AL(c, 46, 90, 46, 190, cota), AL(c, 38, 190, 54, 190, cota),
                ArrowV(c, 46, 94, true, cota), ArrowV(c, 46, 186, false, cota),
                AT(c, "1,40 m", 16, 134, 8, cota),  // níveis intermediários (90-190)
                AL(c, 46, 190, 46, 270, cota), AL(c, 38, 270, 54, 270, cota),
                ArrowV(c, 46, 194, true, cota), ArrowV(c, 46, 266, false, cota),
                AT(c, "1,10 m", 16, 224, 8, cota)  // altura piso (190-270)
            };
            // A single horizontal dimension from the wall's left edge to the column's left face (x
            // 30–192) at y 290.
            map["Cotas Horizontais"] = new() {
                AL(c,  30, 290,  192, 290, cota), AL(c, 30, 283, 30, 297, cota), AL(c, 192, 283, 192, 297, cota),
                ArrowH(c, 34, 290, true, cota), ArrowH(c, 188, 290, false, cota),
                AT(c, "1,60 m", 95, 292, 8, cota)  // recuo coluna AF (30-192)
            };
            // One arrow on the upper run pointing right and one on the column (centre x 201)
            // pointing down.
            map["Indicacao de Fluxo"]  = new() {
                ArrowH(c, 250, 92, true, verde), ArrowV(c, 201, 140, true,  verde)
            };
            // The elevation never assigns the equipment tag keys, so lists already stored under
            // them are kept.
            return c;
        }

        // ═══════════════════════════════════════════════════════════════
        //  3D / PERSPECTIVA
        // ═══════════════════════════════════════════════════════════════
        private static Canvas _3D(Dictionary<string, List<UIElement>> map)
        {
            // 3D view: polygons stand in for a floor diamond, a column and two slanted runs.
            // Coordinates are hand-placed rather than projected from 3D values.
            var c = new Canvas { Width = 480, Height = 300, Background = Brushes.White };
            var azul   = new SolidColorBrush(Color.FromRgb(0x20, 0x80, 0xC8));
            var azulEs = new SolidColorBrush(Color.FromRgb(0x10, 0x55, 0x9A));
            var laranja= new SolidColorBrush(Color.FromRgb(0xB0, 0x60, 0x18));
            var laranE = new SolidColorBrush(Color.FromRgb(0x80, 0x40, 0x08));
            var cinz   = new SolidColorBrush(Color.FromRgb(0xB8, 0xC2, 0xD4));
            var cinzEs = new SolidColorBrush(Color.FromRgb(0x90, 0x9A, 0xAC));
            var cota   = new SolidColorBrush(Color.FromRgb(0x1A, 0x5A, 0x7A));
            var verde  = new SolidColorBrush(Color.FromRgb(0x18, 0x9A, 0x50));

            // Piso / laje (losango isométrico simples)
            var piso = new Polygon { Fill = cinz, Stroke = cinzEs, StrokeThickness = 1.5,
                Points = new PointCollection {
                    new(240,  30), new(400,  90), new(240, 150), new( 80,  90)
                }};
            // Floor diamond spans x 80–400 and y 30–150, centred on x 240; it is added first so
            // everything after draws over it.
            c.Children.Add(piso);

            // Coluna vertical (barra perspectiva)
            var colV = new Polygon { Fill = azul, Stroke = azulEs, StrokeThickness = 1,
                Points = new PointCollection {
                    new(230,  35), new(248,  35), new(248, 265), new(230, 265)
                }};
            // Column polygon is an 18 px wide rectangle (x 230–248) running from the floor
            // diamond's top region down to y 265.
            c.Children.Add(colV);

            // Traves horizontais
            var trav1 = new Polygon { Fill = laranja, Stroke = laranE, StrokeThickness = 1,
                Points = new PointCollection {
                    new(248, 115), new(380, 155), new(380, 167), new(248, 127)
                }};
            // Right run: from the column's right face (248, 115–127) to x 380, dropping 40 px over
            // 132 px with a constant 12 px thickness.
            c.Children.Add(trav1);
            var trav2 = new Polygon { Fill = azul, Stroke = azulEs, StrokeThickness = 1,
                Points = new PointCollection {
                    new(230, 115), new(100,  75), new(100,  87), new(230, 127)
                }};
            // Left run mirrors it from the column's left face (230) up to x 100 (y 75–87).
            c.Children.Add(trav2);

            // Conexão no pilar
            AE(c, 232, 113, 16, 16, new SolidColorBrush(Color.FromRgb(0xA0, 0xA8, 0xB8)), Brushes.Gray);

            // Registro
            var regV = new Polygon { Fill = new SolidColorBrush(Color.FromRgb(0xD8, 0xE0, 0xEA)), Stroke = Brushes.Gray, StrokeThickness = 1,
                Points = new PointCollection { new(380,140), new(398,148), new(398,175), new(380,167) }};
            // Parallelogram at the right run's end (x 380–398); the crossed strokes after it sit
            // on the left run at x 148–160.
            c.Children.Add(regV);
            AL(c, 148, 88, 160, 96, Brushes.DarkRed, 2);
            AL(c, 160, 88, 148, 96, Brushes.DarkRed, 2);

            // Rótulo no topo da representação (canvas 480×300)
            var logo = new System.Windows.Controls.Border
            {
                Background      = new SolidColorBrush(Color.FromRgb(0x1E, 0x50, 0xA0)),
                CornerRadius    = new CornerRadius(3),
                Padding         = new Thickness(5, 2, 5, 2),
            };
            logo.Child = new TextBlock
            {
                Text       = "VISTA 3D ESQUEMÁTICA",
                FontSize   = 8,
                Foreground = Brushes.White,
                FontWeight = FontWeights.Bold,
            };
            // Fixed Left, as in the other views.
            Canvas.SetLeft(logo, 165);
            Canvas.SetTop (logo,   1);
            c.Children.Add(logo);

            // The 3D view sets no "Tag de Tubos" and no "Tag de Pecas Hidrossanitarias" drawing of
            // its own beyond the one here; keys it does not assign keep earlier lists.
            map["Tag de Colunas Verticais"]    = MakeTag(c, "AF\nCV-01\n∅50",   258, 155, 240, 160);
            map["Tag de Pecas Hidrossanitarias"]= MakeTag(c, "Equip.\nHidr.",  400, 135, 390, 152);
            // Anchor (232, 121) is the centre of the connection circle drawn at (232,113) with
            // size 16.
            map["Tag de Conexoes"]             = MakeTag(c, "Tê 90°",         200, 112, 232, 121);
            map["Tag de Acessorios"]           = MakeTag(c, "Reg.\nDN40",       135,  70, 148,  88);
            // Empty lists give these keys no elements in this view, so toggling them does nothing.
            map["Tag de Equipamentos Hidraulicos"]=new();
            map["Tag de Equipamentos Eletricos"]  =new();
            map["Tag de Equipamentos Mecanicos"]  =new();
            // Length dimension 6 px below the right run's lower end (y 167→173), spanning its x
            // range 248–380 with ticks but no arrowheads.
            map["Tag de Comprimento"] = new() {
                AL(c, 248, 173, 380, 173, Brushes.DimGray, .8),
                AL(c, 248, 168, 248, 178, Brushes.DimGray, .8), AL(c, 380, 168, 380, 178, Brushes.DimGray, .8),
                AT(c, "L = 1,50 m", 296, 175, 8, Brushes.DimGray)
            };
            // Level dimension unique to this view: two 50 px reference lines at y 120 and 215
            // joined by a vertical at x 55, with inward arrowheads.
            map["Cotas de Nivel"]  = new() {
                AL(c, 30, 120, 80, 120, cota), AL(c, 30, 215, 80, 215, cota), AL(c, 55, 120, 55, 215, cota),
                ArrowV(c, 55, 124, true, cota), ArrowV(c, 55, 211, false, cota),
                AT(c, "h = 2,80 m", 12, 163, 8, cota)
            };
            // One arrow pointing right along the right run and one on the column pointing up at y
            // 195.
            map["Indicacao de Fluxo"]  = new() {
                ArrowH(c, 315, 161, true, verde), ArrowV(c, 239, 195, false, verde)
            };
            return c;
        }

        // ── Primitivos desenho ────────────────────────────────────────────────
        internal static Line AL(Canvas c, double x1, double y1, double x2, double y2,
            Brush s, double t = 1.5)
        { var l = new Line { X1=x1, Y1=y1, X2=x2, Y2=y2, Stroke=s, StrokeThickness=t }; c.Children.Add(l); return l; }

        /// <summary>
        /// Adds a rectangle with its top-left corner at (x, y). With the default null stroke it has
        /// no outline, and t only matters when a stroke is given.
        /// </summary>
        internal static Rectangle AR(Canvas c, double x, double y, double w, double h,
            Brush f, Brush? s = null, double t = 1)
        { var r = new Rectangle { Width=w, Height=h, Fill=f, Stroke=s, StrokeThickness=t };
          Canvas.SetLeft(r,x); Canvas.SetTop(r,y); c.Children.Add(r); return r; }

        /// <summary>
        /// Same placement as AR: (x, y) is the bounding box's top-left, so centring needs the
        /// caller to subtract half the size (e.g. 213 = 220 − 7 for a 14 px circle).
        /// </summary>
        internal static Ellipse AE(Canvas c, double x, double y, double w, double h,
            Brush f, Brush? s = null, double t = 1)
        { var e = new Ellipse { Width=w, Height=h, Fill=f, Stroke=s, StrokeThickness=t };
          Canvas.SetLeft(e,x); Canvas.SetTop(e,y); c.Children.Add(e); return e; }

        /// <summary>
        /// Adds text with its top-left at (x, y). Foreground defaults to black and weight to
        /// normal. Line height is 1.3× the font size (8 → 10.4), which spaces the "\n"-separated
        /// lines.
        /// </summary>
        internal static TextBlock AT(Canvas c, string txt, double x, double y,
            double fs = 9, Brush? fg = null, FontWeight? fw = null)
        { var t = new TextBlock { Text=txt, FontSize=fs, Foreground=fg??Brushes.Black,
              FontWeight=fw??FontWeights.Normal, LineHeight=fs*1.3 };
          Canvas.SetLeft(t,x); Canvas.SetTop(t,y); c.Children.Add(t); return t; }

        /// <summary>
        /// Builds one callout: a dashed leader from the anchor (lx, ly) to a point inside the box,
        /// then a white bordered box with the text at (tx, ty). Both are returned as the list that
        /// SetVisible toggles together.
        /// </summary>
        internal static List<UIElement> MakeTag(Canvas c, string txt, double tx, double ty, double lx, double ly)
        {
            var lst = new List<UIElement>();

            // Linha da tag — PONTILHADA fina, para reduzir o destaque visual.
            // Origem = ponto ancorado; destino = caixa da tag.
            var lv = new Line { X1=lx, Y1=ly, X2=tx+22, Y2=ty+10,
                 Stroke=new SolidColorBrush(Color.FromRgb(0x60,0x60,0x60)), StrokeThickness=.8 };
            // Dash lengths are multiples of the stroke thickness, so at 0.8 this gives 2.4 px
            // dashes and 1.6 px gaps.
            lv.StrokeDashArray = new System.Windows.Media.DoubleCollection { 3, 2 };  // pontilhada
            // The line is added before the box so the box, with its opaque white background,
            // renders over the leader's end.
            c.Children.Add(lv); lst.Add(lv);

            // Caixa arredondada branca com borda roxa (compacta): texto pequeno, padding mínimo
            // e bordas arredondadas pequenas; texto em tom escuro para legibilidade.
            var tb = new TextBlock { Text = txt, FontSize = 8.5,
                 Foreground = new SolidColorBrush(Color.FromRgb(0x1E, 0x3A, 0x6A)),
                 LineHeight = 11, Padding = new Thickness(4, 2, 4, 2)
                 };
            // The text's padding sits inside the border, so the box size follows the text;
            // multi-line labels grow downward from ty with 11 px per line.
            var border = new Border { Child = tb,
                  Background = Brushes.White,
                  BorderBrush = new SolidColorBrush(Color.FromRgb(0x4A, 0x38, 0x80)),
                  BorderThickness = new Thickness(.8), CornerRadius = new CornerRadius(2) };
            // Posiciona o próprio Border (não o TextBlock) para o anel não engolir o texto.
            Canvas.SetLeft(border, tx); Canvas.SetTop(border, ty);
            // Returned list order is line then box; SetVisible treats them the same, so the order
            // carries no meaning.
            c.Children.Add(border); lst.Add(border);
            return lst;
        }

        /// <summary>
        /// Filled triangle with its vertical base at x (from y−3 to y+3) and its tip 6 px along the
        /// direction: right when dir is true, left when false.
        /// </summary>
        internal static UIElement ArrowH(Canvas c, double x, double y, bool dir, SolidColorBrush cor)
        {
            double d = dir ? 1 : -1;
            var p = new Polygon { Points = new PointCollection {
                new(x, y-3), new(x+d*6, y), new(x, y+3) }, Fill = cor };
            c.Children.Add(p); return p;
        }

        /// <summary>
        /// Vertical counterpart of ArrowH: base at y from x−3 to x+3, tip 6 px below when down is
        /// true, above when false.
        /// </summary>
        internal static UIElement ArrowV(Canvas c, double x, double y, bool down, SolidColorBrush cor)
        {
            double d = down ? 1 : -1;
            var p = new Polygon { Points = new PointCollection {
                new(x-3, y), new(x, y+d*6), new(x+3, y) }, Fill = cor };
            c.Children.Add(p); return p;
        }

        /// <summary>
        /// Símbolo NBR Sobe/Desce: círculo branco com borda azul + miolo azul preenchido
        /// (sobe x sai do plano) ou um X (desce x entra). Centrado no ponto.
        /// </summary>
        internal static List<UIElement> SobeDe(Canvas c, double x, double y, bool sobe)
        {
            var lst  = new List<UIElement>();
            var azul = new SolidColorBrush(Color.FromRgb(0x1E, 0x50, 0xA0));
            // 14 px circle offset by 7 on each axis so it is centred on (x, y); it is added before
            // the marker so the marker draws on top.
            var r = new Ellipse { Width = 14, Height = 14, Fill = Brushes.White,
                                  Stroke = azul, StrokeThickness = 1.5 };
            Canvas.SetLeft(r, x - 7); Canvas.SetTop(r, y - 7);
            c.Children.Add(r); lst.Add(r);
            if (sobe)
            {
                // 4 px dot offset by 2 so it is centred on (x, y), giving a list of two elements.
                var d = new Ellipse { Width = 4, Height = 4, Fill = azul };
                Canvas.SetLeft(d, x - 2); Canvas.SetTop(d, y - 2);
                c.Children.Add(d); lst.Add(d);
            }
            else
            {
                // Otherwise an X of two 8 px diagonals through (x, y), drawn via AL so they are on
                // the canvas and in the list, giving three elements.
                lst.Add(AL(c, x - 4, y - 4, x + 4, y + 4, azul, 1.5));
                lst.Add(AL(c, x + 4, y - 4, x - 4, y + 4, azul, 1.5));
            }
            return lst;
        }
    }
}
