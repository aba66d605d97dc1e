// Stand-in do RevitAPI: vistas.
namespace Autodesk.Revit.DB
{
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

        private System.Collections.Generic.List<ElementId> _isolados;
        public bool IsTemporaryHideIsolateActive() => _isolados != null;
        public void IsolateElementsTemporary(System.Collections.Generic.ICollection<ElementId> ids) { _isolados = new System.Collections.Generic.List<ElementId>(ids); }
        public void DisableTemporaryViewMode(TemporaryViewMode modo) { _isolados = null; }

        public bool CropBoxVisible { get; set; }

        // Vista dependente: aponta a primária (Duplicate AsDependent); as demais não têm primária.
        private ElementId _primariaId = ElementId.InvalidElementId;
        public ElementId GetPrimaryViewId() => _primariaId;

        /// <summary>Cópia da vista no documento (mesma classe, tipo, nível, escala, recorte, modelo e parâmetros).</summary>
        public ElementId Duplicate(ViewDuplicateOption opcao)
        {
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

        // Elementos ocultos na vista (HideElements).
        private readonly System.Collections.Generic.HashSet<ElementId> _ocultos = new System.Collections.Generic.HashSet<ElementId>();
        public void HideElements(System.Collections.Generic.ICollection<ElementId> ids) { foreach (var id in ids) _ocultos.Add(id); }
    }
}
