// Stand-in do RevitAPI (Autodesk.Revit.DB.IndependentTag): etiqueta numa vista; Create a põe no documento.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Tags here only record a head point, owner view, tagged ids and leader points. No label text
    /// is evaluated.
    /// </summary>
    public enum TagMode { TM_ADDBY_CATEGORY, TM_ADDBY_MULTICATEGORY, TM_ADDBY_MATERIAL }
    public enum TagOrientation { Horizontal, Vertical, AnyModelDirection }
    public enum LeaderEndCondition { Attached, Free }

    public class IndependentTag : Element
    {
        private readonly System.Collections.Generic.List<ElementId> _etiquetados = new System.Collections.Generic.List<ElementId>();

        public IndependentTag(Document document) : base(document) { }

        /// <summary>
        /// Unlike Revit, this overload ignores the leader flag, tag mode and orientation. It sets
        /// neither category nor tagged reference, so GetTaggedReferences is empty for tags made
        /// only through it.
        /// </summary>
        public static IndependentTag Create(Document doc, ElementId vistaId, Reference referencia, bool comChamada,
            TagMode modo, TagOrientation orientacao, XYZ ponto)
        {
            var tag = doc.Adicionar(new IndependentTag(doc) { OwnerViewId = vistaId, Location = new LocationPoint(ponto) });
            tag._etiquetados.Add(referencia.ElementId);
            return tag;
        }

        public System.Collections.Generic.ICollection<ElementId> GetTaggedLocalElementIds() => new System.Collections.Generic.List<ElementId>(_etiquetados);

        /// <summary>Etiqueta do tipo dado (a categoria vem da família do tipo), com a cabeça no ponto.</summary>
        public static IndependentTag Create(Document doc, ElementId tipoId, ElementId vistaId, Reference referencia,
            bool comChamada, TagOrientation orientacao, XYZ ponto)
        {
            var tag = Create(doc, vistaId, referencia, comChamada, TagMode.TM_ADDBY_CATEGORY, orientacao, ponto);
            tag.ChangeTypeId(tipoId);
            tag.Category = (doc.GetElement(tipoId) as FamilySymbol)?.Family?.FamilyCategory;
            tag.HasLeader = comChamada;
            tag.TagOrientation = orientacao;
            tag._referencias.Add(referencia);
            return tag;
        }

        private readonly System.Collections.Generic.List<Reference> _referencias = new System.Collections.Generic.List<Reference>();
        private readonly System.Collections.Generic.Dictionary<ElementId, XYZ> _cotovelos = new System.Collections.Generic.Dictionary<ElementId, XYZ>();
        private readonly System.Collections.Generic.Dictionary<ElementId, XYZ> _fins = new System.Collections.Generic.Dictionary<ElementId, XYZ>();

        public XYZ TagHeadPosition { get => (Location as LocationPoint)?.Point; set => Location = new LocationPoint(value); }

        /// <summary>Caixa da etiqueta na vista: a caixa dada ao seu tipo (X e Y em pés do papel, em torno da
        /// cabeça) levada à escala e aos eixos da vista dona; null sem ela (não há texto desenhado aqui).</summary>
        public override BoundingBoxXYZ get_BoundingBox(View vista)
        {
            var dada = base.get_BoundingBox(vista);
            var caixaTipo = Document?.GetElement(GetTypeId())?.CaixaEnvolvente;
            var dona = Document?.GetElement(OwnerViewId) as View;
            if (dada != null || caixaTipo == null || TagHeadPosition == null || dona == null) return dada;
            double escala = dona.Scale > 0 ? dona.Scale : 1;
            XYZ min = null, max = null;
            foreach (double x in new[] { caixaTipo.Min.X, caixaTipo.Max.X })
                foreach (double y in new[] { caixaTipo.Min.Y, caixaTipo.Max.Y })
                {
                    XYZ p = TagHeadPosition + dona.RightDirection * (x * escala) + dona.UpDirection * (y * escala);
                    min = min == null ? p : new XYZ(System.Math.Min(min.X, p.X), System.Math.Min(min.Y, p.Y), System.Math.Min(min.Z, p.Z));
                    max = max == null ? p : new XYZ(System.Math.Max(max.X, p.X), System.Math.Max(max.Y, p.Y), System.Math.Max(max.Z, p.Z));
                }
            return new BoundingBoxXYZ { Min = min, Max = max };
        }
        public bool HasLeader { get; set; }
        public LeaderEndCondition LeaderEndCondition { get; set; }
        public TagOrientation TagOrientation { get; set; }
        public double RotationAngle { get; set; }
        /// <summary>Texto da etiqueta: o rótulo não é avaliado aqui, fica o que foi dado.</summary>
        public string TagText { get; set; } = "";
        public System.Collections.Generic.IList<Reference> GetTaggedReferences() => new System.Collections.Generic.List<Reference>(_referencias);
        public void SetLeaderElbow(Reference referencia, XYZ ponto) { _cotovelos[referencia.ElementId] = ponto; }
        public XYZ GetLeaderElbow(Reference referencia) => _cotovelos.TryGetValue(referencia.ElementId, out var p) ? p : throw new System.InvalidOperationException("Sem cotovelo.");
        public void SetLeaderEnd(Reference referencia, XYZ ponto) { _fins[referencia.ElementId] = ponto; }
        /// <summary>
        /// Revit throws when LeaderEndCondition is not Free. Here the condition is not checked,
        /// only whether an end was stored for that element id.
        /// </summary>
        public XYZ GetLeaderEnd(Reference referencia) => _fins.TryGetValue(referencia.ElementId, out var p) ? p : throw new System.InvalidOperationException("Sem fim de chamada livre.");
    }
}
