using System;
using System.Collections.Generic;
using System.Linq;
using Artemis.BackEnd.Detalhamento;
using Artemis.FrontEnd.Shared;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Organizar
{
    /// <summary>
    /// Organizar legendas: arruma as tags já postas na vista ativa, pelas chaves org_*:
    /// - org_organizar: liga a etapa;
    /// - org_duplicadas: apaga as tags repetidas (mesmo tipo sobre os mesmos elementos), fica a mais antiga;
    /// - org_conflitos: tag que se sobrepõe a outra sobe até ficar livre, com o espaço esp_v_tags entre elas;
    /// - org_escala: esse espaço (mm do papel) acompanha a escala da vista; desligado, vale em mm do modelo.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class Detalhamento : IExternalCommand
    {
        // Quantas vezes uma tag pode subir procurando lugar livre.
        private const int MAX_TENTATIVAS = 20;

        public int TagsRemovidas { get; private set; }
        public int TagsMovidas { get; private set; }

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            Document doc = uidoc.Document;
            try { ArtemisConfig.Recarregar(); } catch { }

            View vista = uidoc.ActiveView;
            if (vista == null || vista.IsTemplate)
            {
                TaskDialog.Show("ArtemisX - Organizar", "Abra uma vista valida (Planta, Corte, Elevacao, 3D).");
                return Result.Cancelled;
            }
            if (!ArtemisConfig.OrgOrganizar) return Result.Succeeded;

            var tags = new FilteredElementCollector(doc, vista.Id).OfClass(typeof(IndependentTag)).Cast<IndependentTag>()
                .Where(t => t.OwnerViewId == vista.Id)
                .OrderBy(t => t.Id.ValorId())
                .ToList();
            if (tags.Count == 0) return Result.Succeeded;

            using (var tx = new Transaction(doc, "ArtemisX - Organizar Tags"))
            {
                tx.Start();

                // --- Duplicadas: mesmo tipo sobre o mesmo conjunto de elementos ---
                if (ArtemisConfig.OrgDuplicadas)
                {
                    var repetidas = tags
                        .GroupBy(t => t.GetTypeId().ValorId() + ":" + string.Join(",", t.GetTaggedLocalElementIds().Select(id => id.ValorId()).OrderBy(v => v)))
                        .SelectMany(g => g.Skip(1))
                        .ToList();
                    foreach (var t in repetidas)
                    {
                        try { doc.Delete(t.Id); TagsRemovidas++; } catch { }
                    }
                    tags = tags.Except(repetidas).ToList();
                }

                // --- Conflitos: cada tag sobe até não tocar as anteriores ---
                if (ArtemisConfig.OrgConflitos)
                {
                    double espaco = ArtemisConfig.EspVerticalTags / 304.8 * (ArtemisConfig.OrgEscala ? Math.Max(1, vista.Scale) : 1);
                    var colocadas = new List<(double uMin, double vMin, double uMax, double vMax)>();
                    foreach (var tag in tags)
                    {
                        var caixa = CaixaUv(tag.get_BoundingBox(vista), vista);
                        if (caixa == null) continue;
                        var c = caixa.Value;
                        double subida = 0;
                        for (int i = 0; i < MAX_TENTATIVAS; i++)
                        {
                            var choque = colocadas.Where(o => c.uMin < o.uMax && o.uMin < c.uMax && c.vMin + subida < o.vMax && o.vMin < c.vMax + subida).ToList();
                            if (choque.Count == 0) break;
                            subida = choque.Max(o => o.vMax) + espaco - c.vMin;
                        }
                        if (subida > 0 && tag.TagHeadPosition != null)
                        {
                            try { tag.TagHeadPosition = tag.TagHeadPosition + vista.UpDirection * subida; TagsMovidas++; }
                            catch { subida = 0; }
                        }
                        colocadas.Add((c.uMin, c.vMin + subida, c.uMax, c.vMax + subida));
                    }
                }

                tx.Commit();
            }
            BatchLog.Log("  Organizar: " + TagsRemovidas + " tag(s) duplicada(s) removida(s), " + TagsMovidas + " tag(s) afastada(s).");
            return Result.Succeeded;
        }

        // Caixa da tag nos eixos da vista (u = direita, v = cima).
        private static (double uMin, double vMin, double uMax, double vMax)? CaixaUv(BoundingBoxXYZ bb, View vista)
        {
            if (bb == null) return null;
            var us = new List<double>();
            var vs = new List<double>();
            foreach (double x in new[] { bb.Min.X, bb.Max.X })
                foreach (double y in new[] { bb.Min.Y, bb.Max.Y })
                    foreach (double z in new[] { bb.Min.Z, bb.Max.Z })
                    {
                        var p = new XYZ(x, y, z);
                        us.Add(p.DotProduct(vista.RightDirection));
                        vs.Add(p.DotProduct(vista.UpDirection));
                    }
            return (us.Min(), vs.Min(), us.Max(), vs.Max());
        }
    }
}
