// Stand-in do RevitAPI: vistas.
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Keeps a view's settings, overrides, filters, hidden elements and isolation as in-memory
    /// state. Nothing here draws that state or checks it against the model.
    /// </summary>
    public class View : Element
    {
        public View(Document document) : base(document) { }
        public bool IsTemplate { get; set; }
        public ViewType ViewType { get; set; } = ViewType.FloorPlan;
        public bool CanBePrinted { get; set; } = true;
        public bool CropBoxActive { get; set; }
        public BoundingBoxXYZ CropBox { get; set; }
        public Level GenLevel { get; set; }
        public int Scale { get; set; }
        public ElementId ViewTemplateId { get; set; } = ElementId.InvalidElementId;
        public ViewDetailLevel DetailLevel { get; set; }
        public DisplayStyle DisplayStyle { get; set; }

        // Orientação do plano da vista (planta: X para a direita, Y para cima).
        public XYZ RightDirection { get; set; } = XYZ.BasisX;
        public XYZ UpDirection { get; set; } = XYZ.BasisY;
        public bool IsCallout { get; set; }
        public System.Collections.Generic.ICollection<ElementId> GetDependentViewIds() =>
            Document.Elementos.OfType<View>().Where(v => v._primariaId == Id).Select(v => v.Id).ToList();
        private ViewCropRegionShapeManager _recorte;
        public ViewCropRegionShapeManager GetCropRegionShapeManager() => _recorte ??= new ViewCropRegionShapeManager(this);
        public static ViewCropRegionShapeManager GetCropRegionShapeManagerForReferenceCallout(Document doc, ElementId calloutId) =>
            (doc.GetElement(calloutId) as View)?.GetCropRegionShapeManager();

        private System.Collections.Generic.List<ElementId> _isolados;
        public bool IsTemporaryHideIsolateActive() => _isolados != null;
        public void IsolateElementsTemporary(System.Collections.Generic.ICollection<ElementId> ids) { _isolados = new System.Collections.Generic.List<ElementId>(ids); }
        /// <summary>
        /// Clears isolation whatever mode is passed, unlike Revit, which ends only the mode named.
        /// </summary>
        public void DisableTemporaryViewMode(TemporaryViewMode modo) { _isolados = null; }

        // Sobreposições gráficas por elemento e filtros da vista (com visibilidade e sobreposição).
        private readonly System.Collections.Generic.Dictionary<ElementId, OverrideGraphicSettings> _overrides = new System.Collections.Generic.Dictionary<ElementId, OverrideGraphicSettings>();
        private readonly System.Collections.Generic.List<ElementId> _filtros = new System.Collections.Generic.List<ElementId>();
        private readonly System.Collections.Generic.Dictionary<ElementId, bool> _visibFiltro = new System.Collections.Generic.Dictionary<ElementId, bool>();
        private readonly System.Collections.Generic.Dictionary<ElementId, OverrideGraphicSettings> _overridesFiltro = new System.Collections.Generic.Dictionary<ElementId, OverrideGraphicSettings>();
        internal readonly System.Collections.Generic.HashSet<ElementId> OcultosNaVista = new System.Collections.Generic.HashSet<ElementId>();
        private readonly System.Collections.Generic.HashSet<ElementId> _categoriasOcultas = new System.Collections.Generic.HashSet<ElementId>();

        public OverrideGraphicSettings GetElementOverrides(ElementId id) => _overrides.TryGetValue(id, out var o) ? o : new OverrideGraphicSettings();
        public void SetElementOverrides(ElementId id, OverrideGraphicSettings o) { _overrides[id] = o; }
        public System.Collections.Generic.ICollection<ElementId> GetFilters() => new System.Collections.Generic.List<ElementId>(_filtros);
        public bool IsFilterApplied(ElementId id) => _filtros.Contains(id);
        public void AddFilter(ElementId id) { if (!_filtros.Contains(id)) _filtros.Add(id); }
        public void RemoveFilter(ElementId id) { _filtros.Remove(id); _visibFiltro.Remove(id); _overridesFiltro.Remove(id); }
        /// <summary>
        /// A filter never added still reads as visible and gives empty overrides, while Revit
        /// throws for a filter not applied to the view.
        /// </summary>
        public bool GetFilterVisibility(ElementId id) => !_visibFiltro.TryGetValue(id, out var v) || v;
        public void SetFilterVisibility(ElementId id, bool visivel) { _visibFiltro[id] = visivel; }
        public OverrideGraphicSettings GetFilterOverrides(ElementId id) => _overridesFiltro.TryGetValue(id, out var o) ? o : new OverrideGraphicSettings();
        public void SetFilterOverrides(ElementId id, OverrideGraphicSettings o) { _overridesFiltro[id] = o; }
        /// <summary>
        /// Nothing fills this set and there is no SetCategoryHidden, so every category reads as
        /// shown.
        /// </summary>
        public bool GetCategoryHidden(ElementId categoriaId) => _categoriasOcultas.Contains(categoriaId);
        public void HideElements(System.Collections.Generic.ICollection<ElementId> ids) { foreach (var id in ids) OcultosNaVista.Add(id); }
        public void UnhideElements(System.Collections.Generic.ICollection<ElementId> ids) { foreach (var id in ids) OcultosNaVista.Remove(id); }

        public bool CropBoxVisible { get; set; }

        // Vista dependente: aponta a primária (Duplicate AsDependent); as demais não têm primária.
        private ElementId _primariaId = ElementId.InvalidElementId;
        public ElementId GetPrimaryViewId() => _primariaId;

        /// <summary>Cópia da vista no documento (mesma classe, tipo, nível, escala, recorte, modelo e parâmetros).</summary>
        public ElementId Duplicate(ViewDuplicateOption opcao)
        {
            // Unlike Revit, any view can be duplicated with either option, and the copy's name
            // only appends a suffix.
            var copia = (View)System.Activator.CreateInstance(GetType(), Document);
            copia.Name = Name + (opcao == ViewDuplicateOption.AsDependent ? " - Dependente" : " Cópia");
            copia.Category = Category; copia.ViewType = ViewType; copia.GenLevel = GenLevel; copia.LevelId = LevelId;
            copia.Scale = Scale; copia.ViewTemplateId = ViewTemplateId; copia.CropBox = CropBox;
            copia.CropBoxActive = CropBoxActive; copia.CropBoxVisible = CropBoxVisible;
            copia.DetailLevel = DetailLevel; copia.DisplayStyle = DisplayStyle;
            foreach (var p in _parametros)
                copia.AdicionarParametro(p.Definition.Name, p.StorageType, p.Definition.BuiltInParameter).CopiarDe(p);
            Document.Adicionar(copia);
            copia.ChangeTypeId(GetTypeId());
            if (opcao == ViewDuplicateOption.AsDependent) copia._primariaId = Id;
            return copia.Id;
        }
    }
}
