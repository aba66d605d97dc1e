using Autodesk.Revit.DB;

namespace DetalharConexoes
{
    // O mapeamento de obstáculos da vista (passo 7 do Execute).
    public partial class Detalhamento
    {
        // Conteúdo da vista que a tag de conexão deve contornar.
        static readonly BuiltInCategory[] CATS_OBSTACULO =
        {
            BuiltInCategory.OST_PipeCurves,
            BuiltInCategory.OST_PipeFitting,
            BuiltInCategory.OST_PipeAccessory,
            BuiltInCategory.OST_PlumbingFixtures,
            BuiltInCategory.OST_FlexPipeCurves,
            BuiltInCategory.OST_DuctCurves,
            BuiltInCategory.OST_MechanicalEquipment,
            BuiltInCategory.OST_Dimensions,
            BuiltInCategory.OST_GenericAnnotation,
            BuiltInCategory.OST_TextNotes,
        };

        /// <summary>
        /// Limites da vista em UV (caixa de recorte, quando ativa) e a caixa em UV de todo o
        /// conteúdo da vista: elementos das categorias acima e as tags já existentes.
        /// </summary>
        private void MapearObstaculos()
        {
            _obstaculos.Clear();
            // _viewUv stays null when the crop box is inactive, leaving no view limits for
            // callers.
            _viewUv = null;
            if (_vista.CropBoxActive && _vista.CropBox != null)
                _viewUv = UvBoundsOfBb(_vista.CropBox, _vista.CropBox.Transform);

            foreach (var cat in CATS_OBSTACULO)
            {
                // A category that fails to collect is skipped without stopping the remaining
                // categories.
                try
                {
                    foreach (var el in new FilteredElementCollector(_doc, _vista.Id)
                        .OfCategory(cat).WhereElementIsNotElementType().ToElements())
                    {
                        // Only elements for which BbParaUv returns a rectangle become obstacles.
                        var ob = BbParaUv(el.get_BoundingBox(_vista), el.Id.ValorId());
                        if (ob != null) _obstaculos.Add(ob);
                    }
                }
                catch { }
            }

            // Tags are collected by class, not category. This loop has no try, so an exception
            // here propagates.
            foreach (var tag in new FilteredElementCollector(_doc, _vista.Id).OfClass(typeof(IndependentTag)))
            {
                var ob = BbParaUv(tag.get_BoundingBox(_vista), tag.Id.ValorId());
                if (ob != null) _obstaculos.Add(ob);
            }
        }
    }
}
