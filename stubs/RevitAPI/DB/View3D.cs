// Stand-in do RevitAPI (Autodesk.Revit.DB.View3D): vista 3D com caixa de corte.
namespace Autodesk.Revit.DB
{
    public class View3D : View
    {
        public View3D(Document document) : base(document) { }

        public static View3D CreateIsometric(Document doc, ElementId tipoVistaId)
        {
            var v = doc.Adicionar(new View3D(doc) { Name = "{3D}", ViewType = ViewType.ThreeD, Scale = 100 });
            v.ChangeTypeId(tipoVistaId);
            return v;
        }

        public bool IsSectionBoxActive { get; set; }
        public void SetSectionBox(BoundingBoxXYZ caixa)
        {
            IsSectionBoxActive = true;
            _caixaCorte = caixa;
            // Como no Revit, a caixa de corte é um elemento do modelo (OST_SectionBox), um por vista.
            if (_caixaCorteId == null)
                _caixaCorteId = Document.Adicionar(new Element(Document) { Name = "Caixa de corte", Category = new Category(BuiltInCategory.OST_SectionBox, "Caixas de corte") }).Id;
        }

        private BoundingBoxXYZ _caixaCorte;
        private ElementId _caixaCorteId;
        public BoundingBoxXYZ GetSectionBox() => _caixaCorte;

        /// <summary>Orientação da câmera; travada por SaveOrientationAndLock.</summary>
        private ViewOrientation3D _orientacao;
        public void SetOrientation(ViewOrientation3D orientacao) { _orientacao = orientacao; }
        public void SaveOrientationAndLock() { _travada = true; }
        public void Unlock() { _travada = false; }
        private bool _travada;

        /// <summary>Orientação travada (SaveOrientationAndLock): o que o detalhamento em 3D exige para etiquetar.</summary>
        public bool IsLocked => _travada;
    }
}
