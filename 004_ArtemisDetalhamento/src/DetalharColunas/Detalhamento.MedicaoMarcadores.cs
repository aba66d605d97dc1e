/*
 * Logs diagnostic details about the elements in the current view, and turns annotation markers
 * (callouts, section and elevation heads, viewers) into obstacle rectangles in the view's UV
 * plane. MapearGeometriaInternaPorPartes picks a path by category. Callouts become one bounding
 * box. Sections and elevations first try a cached render of the referenced callout's crop shape,
 * then a subdivided marker. Viewers become an outline of their associated view's crop box plus
 * corner boxes. Anything else falls back to walking the view-specific geometry. All paths share
 * _doc, _view and _obstaculos. Exceptions are swallowed, so a failing element contributes nothing
 * instead of aborting the run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Media;
using System.Xml.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ComboBox = System.Windows.Controls.ComboBox;
using View = Autodesk.Revit.DB.View;
using Transform = Autodesk.Revit.DB.Transform;

namespace DetalharColunas
{
	public partial class Detalhamento : IExternalCommand
	{
		/// <summary>
		/// Each property read sits in its own try, so one throwing getter only blanks that field.
		/// The id falls back to -1 and the category id to 0 when the element or its category is
		/// missing.
		/// </summary>
		private void DebugLogElemento(Element el, string contexto)
		{
			try
			{
				long id = el?.Id?.ValorId() ?? -1;
				string catName = "";
				long catId = 0;
				try { catName = el?.Category?.Name ?? ""; } catch { }
				try { catId = el?.Category?.Id?.ValorId() ?? 0; } catch { }
				string fam = "", typ = "";
				try
				{
					var fi = el as FamilyInstance;
					fam = (el as FamilyInstance)?.Symbol?.Family?.Name ?? "";
					typ = fi?.Symbol?.Name ?? "";
				}
				catch { }
				string elName = "";
				try { elName = el?.Name ?? ""; } catch { }
				string bbStr = "";
				try
				{
					// The box is taken in _view. The text becomes "BB=null" when the element has
					// no box there and "BB=err" when reading it throws.
					BoundingBoxXYZ bb = el?.get_BoundingBox(_view);
					if (bb != null)
						bbStr = $"BB[{bb.Min.X:F2},{bb.Min.Y:F2},{bb.Min.Z:F2}]→" +
								$"[{bb.Max.X:F2},{bb.Max.Y:F2},{bb.Max.Z:F2}]";
					else
						bbStr = "BB=null";
				}
				catch { bbStr = "BB=err"; }

			string type = el?.GetType().Name ?? "";
				DebugLog($"[{contexto}] Id={id} type={type} cat='{catName}' (catId={catId}) " +
						 $"name='{elName}' fam='{fam}' sym='{typ}' {bbStr}");
			}
			catch { }
		}

		/// <summary>
		/// Collects only instances, not types, of one category that are visible in _view. It logs
		/// the count header, then one line per element under the given label.
		/// </summary>
		private void DebugLogVarrer(BuiltInCategory bic, string label)
		{
			try
			{
				IList<Element> els = new FilteredElementCollector(_doc, _view.Id)
					.OfCategory(bic)
					.WhereElementIsNotElementType()
					.ToElements();
				DebugLog($"--- VARRER {label} ({bic}) — {els.Count} elementos ---");
				foreach (Element el in els)
				{
					DebugLogElemento(el, label);
				}
			}
			catch { }
		}

		/// <summary>
		/// Runs a fixed series of diagnostic sweeps, each in its own try so one failing sweep does
		/// not stop the rest: several categories, viewers with their dependents, a per-category
		/// histogram, family histograms and a name search.
		/// </summary>
		private void DebugLogVarrerCategoriasRelevantes()
		{
			DebugLogVarrer(BuiltInCategory.OST_Sections, "Sections");
			DebugLogVarrer(BuiltInCategory.OST_Callouts, "Callouts");
			DebugLogVarrer(BuiltInCategory.OST_Elev, "Elev");
			DebugLogVarrer(BuiltInCategory.OST_Viewports, "Viewports");
			DebugLogVarrer(BuiltInCategory.OST_GenericAnnotation, "GenericAnnotation");
			DebugLogVarrer(BuiltInCategory.OST_GenericModel, "GenericModel");
			DebugLogVarrer(BuiltInCategory.OST_StairsTags, "StairsTags");
			try
			{
				// The category is resolved by name at run time, so the sweep is silently skipped
				// when the enum has no such member.
				if (Enum.TryParse<BuiltInCategory>("OST_ReferenceViewer", out BuiltInCategory oViewer))
					DebugLogVarrer(oViewer, "ReferenceViewer");
			}
			catch { }
			try
			{
				IList<Element> viewers = new FilteredElementCollector(_doc, _view.Id)
					.OfCategory(BuiltInCategory.OST_Viewers)
					.WhereElementIsNotElementType()
					.ToElements();
				DebugLog($"--- VARRER VIEWERS DETALHADO ({viewers.Count} elementos) ---");
				foreach (Element vw in viewers)
				{
					DebugLogElemento(vw, "Viewer");
					try
			{
						// For each viewer, lists what depends on it. Views are reported with their
						// callout flag, and IsSection is judged by the runtime type name being
						// ViewSection.
						ICollection<ElementId> deps = vw.GetDependentElements(null);
						foreach (ElementId did in deps)
						{
							Element de = _doc.GetElement(did);
							if (de is View vv)
							{
								DebugLog($"    └ DependentView Id={vv.Id?.ValorId()} type={vv.GetType().Name} " +
										 $"name='{vv.Name}' viewType={vv.ViewType} " +
										 $"IsCallout={vv.IsCallout} IsSection={vv.GetType().Name == "ViewSection"}");
							}
							else if (de != null)
							{
								DebugLog($"    └ DependentElement Id={de.Id?.ValorId()} type={de.GetType().Name} " +
										 $"cat='{de.Category?.Name}' name='{de.Name}'");
							}
						}
					}
					catch (Exception depsEx)
					{
						DebugLog($"    └ ERRO ao listar deps: {depsEx.Message}");
					}
				}
			}
			catch { }
			try
			{
				DebugLog("--- TODAS AS CATEGORIAS NA VISTA (com count > 0) ---");
				IList<Element> todosNaVista = new FilteredElementCollector(_doc, _view.Id)
					.WhereElementIsNotElementType()
					.ToElements();
				// An element with a null category is counted under "(sem categoria)". One whose
				// category getter throws keeps the initial "" key.
				var countPorCat = new Dictionary<string, int>();
				foreach (Element el in todosNaVista)
				{
					string cat = "";
					try { cat = el?.Category?.Name ?? "(sem categoria)"; } catch { }
					if (!countPorCat.ContainsKey(cat)) countPorCat[cat] = 0;
					countPorCat[cat]++;
				}
				foreach (var kv in countPorCat.OrderByDescending(x => x.Value))
					DebugLog($"    {kv.Key} — {kv.Value} elementos");
			}
			catch { }
			try
			{
				// Builds a family-name histogram for each listed category. Non-family elements
				// count as "(no family)", and categories with no instances print no header at all.
				var catsParaVarrer = new[]
				{
					(BuiltInCategory.OST_GenericModel, "GenericModel"),
					(BuiltInCategory.OST_GenericAnnotation, "GenericAnnotation"),
					(BuiltInCategory.OST_DetailComponents, "DetailComponents"),
					(BuiltInCategory.OST_Lines, "Lines"),
				};
				foreach (var (cat, label) in catsParaVarrer)
				{
					try
					{
						IList<Element> els = new FilteredElementCollector(_doc, _view.Id)
							.OfCategory(cat)
							.WhereElementIsNotElementType()
							.ToElements();
						if (els.Count == 0) continue;

						var fams = new Dictionary<string, int>();
						foreach (Element el in els)
						{
							try
							{
								string fam = (el as FamilyInstance)?.Symbol?.Family?.Name ?? "(no family)";
								if (!fams.ContainsKey(fam)) fams[fam] = 0;
								fams[fam]++;
							}
							catch { }
						}
						DebugLog($"--- FAMILIAS em {label} ({els.Count} instancias) ---");
						foreach (var kv in fams.OrderByDescending(x => x.Value))
							DebugLog($"    '{kv.Key}' — {kv.Value} instancias");
					}
					catch { }
				}
			}
			catch { }
			try
			{
				// Matches case-insensitively against the text "name | family | type". The break
				// makes each element count and log at most once, even if several substrings hit.
				string[] substrs = new[] { "PRANCHA", "FOLHA", "SHEET" };
				DebugLog("--- BUSCA POR NOME (PRANCHA/FOLHA/SHEET) ---");
				int encontrados = 0;
				IList<Element> tudo = new FilteredElementCollector(_doc, _view.Id)
					.WhereElementIsNotElementType()
					.ToElements();
				foreach (Element el in tudo)
				{
					try
					{
						string elName = "";
						try { elName = el?.Name ?? ""; } catch { }
						string fam = (el as FamilyInstance)?.Symbol?.Family?.Name ?? "";
						string typ = (el as FamilyInstance)?.Symbol?.Name ?? "";
						string concat = $"{elName} | {fam} | {typ}";
						bool match = false;
						foreach (string s in substrs)
						{
							if (concat.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0)
							{
								match = true;
								break;
							}
						}
						if (!match) continue;
						DebugLogElemento(el, "BUSCA_NOME");
						encontrados++;
					}
					catch { }
				}
				DebugLog($"--- BUSCA POR NOME — {encontrados} elementos encontrados ---");
			}
			catch { }
		}

		/// <summary>
		/// Returns the UV extent of the curve endpoints in the element's view-specific geometry.
		/// The result is null when there is no geometry, no curve was found, or anything throws.
		/// The Max/Min seeds make the first point set both bounds.
		/// </summary>
		private (double uMin, double vMin, double uMax, double vMax)? CalcularBbDeGeometria(Element el)
		{
			try
			{
				var opts = new Options
				{
					View = _view,
					ComputeReferences = false,
					IncludeNonVisibleObjects = false,
				};
				GeometryElement g = el.get_Geometry(opts);
				if (g == null) return null;

				double uMin = double.MaxValue, vMin = double.MaxValue;
				double uMax = double.MinValue, vMax = double.MinValue;
				bool achouAlgum = false;

				AcumularBoundsDeGeometryElement(g, Transform.Identity,
					ref uMin, ref vMin, ref uMax, ref vMax, ref achouAlgum);

				if (!achouAlgum) return null;
				return (uMin, vMin, uMax, vMax);
			}
			catch { return null; }
		}

		/// <summary>
		/// Walks geometry recursively, carrying the accumulated transform down through nested
		/// instances. Only curve endpoints widen the bounds, and other geometry objects are
		/// ignored. A per-object try keeps one bad object from stopping the rest.
		/// </summary>
		private void AcumularBoundsDeGeometryElement(
			GeometryElement geom,
			Transform tr,
			ref double uMin, ref double vMin, ref double uMax, ref double vMax,
			ref bool achouAlgum)
		{
			foreach (GeometryObject obj in geom)
			{
				try
				{
					if (obj is GeometryInstance gi)
					{
						// The transform is composed as outer times inner. For example, an outer
						// translation of (2,0,0) applied over a nested line from (0,0,0) to
						// (1,0,0) yields points (2,0,0) and (3,0,0) before projection.
						Transform composed = tr.Multiply(gi.Transform);
						GeometryElement nested = null;
						// Symbol geometry is tried first. Instance geometry is the fallback only
						// when that returns null or throws.
						try { nested = gi.GetSymbolGeometry(); } catch { }
						if (nested == null)
						{
							try { nested = gi.GetInstanceGeometry(); } catch { }
						}
						if (nested != null)
							AcumularBoundsDeGeometryElement(nested, composed,
								ref uMin, ref vMin, ref uMax, ref vMax, ref achouAlgum);
						continue;
					}

					if (obj is Curve curve)
					{
						XYZ p0 = tr.OfPoint(curve.GetEndPoint(0));
						XYZ p1 = tr.OfPoint(curve.GetEndPoint(1));
						var (u0, v0) = UvDePt(p0);
						var (u1, v1) = UvDePt(p1);
						uMin = Math.Min(uMin, Math.Min(u0, u1));
						vMin = Math.Min(vMin, Math.Min(v0, v1));
						uMax = Math.Max(uMax, Math.Max(u0, u1));
						vMax = Math.Max(vMax, Math.Max(v0, v1));
						achouAlgum = true;
					}
				}
				catch { }
			}
		}

		/// <summary>
		/// Returns how many obstacles were added for the element. The category-specific branches
		/// return early, and any branch that adds nothing falls through to the generic geometry
		/// walk.
		/// </summary>
		private int MapearGeometriaInternaPorPartes(Element el, (double uMin, double vMin, double uMax, double vMax)? cropFiltro)
		{
			int count = 0;

			try
			{
				long catIdSpecial = el.Category?.Id?.ValorId() ?? 0;

				// For a callout, the box in _view is used, falling back to the model box. It is
				// stored as a single annotation AABB, and the method returns 1.
				if (catIdSpecial == (long)BuiltInCategory.OST_Callouts)
				{
					BoundingBoxXYZ bb = el.get_BoundingBox(_view);
					if (bb == null)
						bb = el.get_BoundingBox(null);
					(double uMin, double vMin, double uMax, double vMax)? bbUv = BbParaUv(bb);
					if (bbUv != null)
					{
						AdicionarAabbSeVisivel(el, bbUv.Value, cropFiltro, TipoObstaculo.TextoAnotacao);
						return count + 1;
					}
				}

				// Sections and elevations try the rendered crop shape first. A result of 0 lets
				// them continue to the subdivided-marker paths below.
				if (EhMarkerProblematico(catIdSpecial))
				{
					int renderCount = TentarRenderAndMeasure(el, cropFiltro);
					if (renderCount > 0)
						return count + renderCount;
				}

				if (catIdSpecial == (long)BuiltInCategory.OST_Sections)
				{
					int sectSub = MapearSectionMarkerSubdividido(el, cropFiltro);
					if (sectSub > 0)
						return count + sectSub;
				}

				if (catIdSpecial == (long)BuiltInCategory.OST_Elev)
				{
					int elevSub = MapearElevationMarkerSubdividido(el, cropFiltro);
					if (elevSub > 0)
						return count + elevSub;
				}

				if (catIdSpecial == (long)BuiltInCategory.OST_Viewers)
				{
					// The crop box of the view linked to this viewer is preferred. Failing that,
					// the element's box in _view is used, then its model box.
					BoundingBoxXYZ cropBB = ObterCropBoxDaViewAssociada(el);
					if (cropBB == null)
						cropBB = el.get_BoundingBox(_view);
					if (cropBB == null)
						cropBB = el.get_BoundingBox(null);
					(double uMin, double vMin, double uMax, double vMax)? bbUv = BbParaUv(cropBB);
					if (bbUv != null)
					{
						(double uMin, double vMin, double uMax, double vMax) bb = bbUv.Value;
						double wBb = bb.uMax - bb.uMin;
						double hBb = bb.vMax - bb.vMin;
						double longo = Math.Max(wBb, hBb);
						// Clamping the thin side to at least MmP(0.5) avoids dividing by zero for
						// a flat box. For example, a 40 by 2 box gives a ratio of 20 and takes the
						// subdivided path, while a 10 by 8 box gives 1.25 and gets the outline.
						double fino = Math.Max(MmP(0.5), Math.Min(wBb, hBb));
						if (longo / fino > 3.0)
						{
							int viewerSub = MapearSectionMarkerSubdividido(el, cropFiltro);
							if (viewerSub > 0)
								return count + viewerSub;
						}
						// The four edges of the box go in as thin leader segments, walked bottom,
						// right, top, left.
						AddSegmentoLeaderObstaculo(bb.uMin, bb.vMin, bb.uMax, bb.vMin, MmP(0.05),
							el.Id.ValorId(), cropFiltro);
						AddSegmentoLeaderObstaculo(bb.uMax, bb.vMin, bb.uMax, bb.vMax, MmP(0.05),
							el.Id.ValorId(), cropFiltro);
						AddSegmentoLeaderObstaculo(bb.uMax, bb.vMax, bb.uMin, bb.vMax, MmP(0.05),
							el.Id.ValorId(), cropFiltro);
						AddSegmentoLeaderObstaculo(bb.uMin, bb.vMax, bb.uMin, bb.vMin, MmP(0.05),
							el.Id.ValorId(), cropFiltro);

						(double circW, double circH)? circDims = ObterDimsCalloutHeadDoView();
						double circRadioU = circDims.HasValue ? circDims.Value.circW : MmP(13);
						double circRadioV = circDims.HasValue ? circDims.Value.circH : MmP(9);

						var pts = new (double u, double v)[]
						{
							(bb.uMin, bb.vMin),
							(bb.uMax, bb.vMin),
							(bb.uMin, bb.vMax),
							(bb.uMax, bb.vMax),
						};
						foreach ((double u, double v) in pts)
						{
							var obsCirc = ObstaculoRect.FromAABB(
								u - circRadioU, v - circRadioV,
								u + circRadioU, v + circRadioV,
								el.Id.ValorId(), TipoObstaculo.TextoAnotacao);
							if (ObbDentroDoCrop(obsCirc, cropFiltro))
								_obstaculos.Add(obsCirc);
						}

						// The returned 8 counts the four edges and four corner boxes requested,
						// not how many survived the crop filter.
						return count + 8;
					}
				}
			}
			catch { }

			// Generic path: reached when no special branch returned, including when the special
			// steps threw.
			try
			{
				var opts = new Options
				{
					View = _view,
					ComputeReferences = false,
					IncludeNonVisibleObjects = false,
				};
				GeometryElement g = el.get_Geometry(opts);
				if (g == null) return count;

				foreach (GeometryObject obj in g)
				{
					// Every top-level geometry object starts at the identity transform.
					// ProcessarGeometryObject reports how many obstacles each one added.
					count += ProcessarGeometryObject(obj, Transform.Identity, el.Id.ValorId(), cropFiltro);
				}
			}
			catch { }

			return count;
		}

		/// <summary>
		/// Builds the viewer-to-view map lazily, keyed by each view's own id value. It takes the
		/// dependent views of _view, then every callout or section view whose primary view is
		/// _view.
		/// </summary>
		private void GarantirMapaViewerParaView()
		{
			// Once the map exists, even empty, it is never rebuilt.
			if (_mapaViewerParaView != null) return;
			_mapaViewerParaView = new Dictionary<long, View>();

			try
			{
				ICollection<ElementId> deps = null;
				try { deps = _view.GetDependentViewIds(); } catch { }
				if (deps != null)
				{
					foreach (ElementId did in deps)
					{
						if (_doc.GetElement(did) is View vv)
							_mapaViewerParaView[vv.Id.ValorId()] = vv;
					}
				}

				foreach (View v in new FilteredElementCollector(_doc).OfClass(typeof(View)).Cast<View>())
				{
					try
					{
						if (!v.IsCallout && v.ViewType != ViewType.Section)
							continue;
						ElementId primId = v.GetPrimaryViewId();
						if (primId == null || primId == ElementId.InvalidElementId)
							continue;
						if (primId.ValorId() != _view.Id.ValorId())
							continue;
						_mapaViewerParaView[v.Id.ValorId()] = v;
					}
					catch { }
				}
			}
			catch { }
		}

		/// <summary>
		/// Returns the mapped view's crop box only when cropping is active on that view. Otherwise
		/// it returns null so the caller falls back to element boxes.
		/// </summary>
		private BoundingBoxXYZ ObterCropBoxDaViewAssociada(Element viewerEl)
		{
			try
			{
				GarantirMapaViewerParaView();
				if (_mapaViewerParaView == null) return null;
				long viewerIdVal = viewerEl.Id.ValorId();
				if (!_mapaViewerParaView.TryGetValue(viewerIdVal, out View associada))
					return null;
				if (!associada.CropBoxActive)
					return null;
				return associada.CropBox;
			}
			catch { return null; }
		}

		private static bool EhMarkerProblematico(long catId)
		{
			return catId == (long)BuiltInCategory.OST_Sections ||
				   catId == (long)BuiltInCategory.OST_Elev;
		}

		/// <summary>
		/// Results are cached per element id. A hit re-adds the same rectangles to _obstaculos and
		/// returns their count. A failed attempt is cached as an empty list, so later calls return
		/// 0 without retrying.
		/// </summary>
		private int TentarRenderAndMeasure(Element el, (double uMin, double vMin, double uMax, double vMax)? cropFiltro)
		{
			long elIdVal = el.Id.ValorId();

			if (_cacheRenderedMarkers.TryGetValue(elIdVal, out List<ObstaculoRect> cached))
			{
				foreach (ObstaculoRect o in cached)
					_obstaculos.Add(o);
				return cached.Count;
			}

			var addedRects = new List<ObstaculoRect>();

			try
			{
				// If the callout attempt throws, the rectangles collected so far are cleared
				// before the phantom-twin attempt reuses the same list.
				if (TentarRenderCallout(el, addedRects, cropFiltro))
				{
					_cacheRenderedMarkers[elIdVal] = addedRects;
					return addedRects.Count;
				}
			}
			catch { addedRects.Clear(); }

			try
			{
				if (TentarRenderPhantomTwin(el, addedRects, cropFiltro))
				{
					_cacheRenderedMarkers[elIdVal] = addedRects;
					return addedRects.Count;
				}
			}
			catch { addedRects.Clear(); }

			_cacheRenderedMarkers[elIdVal] = addedRects;

			return 0;
		}

		/// <summary>
		/// Takes the first dependent view flagged as a callout and reads its crop shape through the
		/// reference-callout manager. Each crop curve becomes an oriented rectangle along its
		/// endpoint chord.
		/// </summary>
		private bool TentarRenderCallout(Element el, List<ObstaculoRect> rects, (double uMin, double vMin, double uMax, double vMax)? cropFiltro)
		{
			try
			{
				ElementId calloutViewId = null;
				try
				{
					ICollection<ElementId> deps = el.GetDependentElements(null);
					foreach (ElementId did in deps)
					{
						if (_doc.GetElement(did) is View vw &&
							vw.IsCallout)
						{
							calloutViewId = vw.Id;
							break;
						}
					}
				}
				catch { }
				if (calloutViewId == null)
					return false;

				ViewCropRegionShapeManager mgr = null;
				try
				{
					mgr = View.GetCropRegionShapeManagerForReferenceCallout(_doc, calloutViewId);
				}
				catch { }
				if (mgr == null)
					return false;

				IList<CurveLoop> shape = mgr.GetCropShape();
				if (shape == null || shape.Count == 0)
					return false;

				double thickness = MmP(0.05);
				int addCount = 0;
				foreach (CurveLoop loop in shape)
				{
					foreach (Curve c in loop)
					{
						try
						{
							XYZ p0 = c.GetEndPoint(0);
							XYZ p1 = c.GetEndPoint(1);
							var (u0, v0) = UvDePt(p0);
							var (u1, v1) = UvDePt(p1);
							double dU = u1 - u0;
							double dV = v1 - v0;
							double len = Math.Sqrt(dU * dU + dV * dV);
							// Skips curves whose endpoints project to nearly the same UV point,
							// which keeps the division below from blowing up.
							if (len < 1e-9) continue;

							// For example, endpoints (0,0) and (0,4) give length 4, centre (0,2),
							// half-length 2 and an angle of atan2(1,0) = π/2.
							double ux = dU / len;
							double uy = dV / len;
							double cx = (u0 + u1) * 0.5;
							double cy = (v0 + v1) * 0.5;
							double ang = Math.Atan2(uy, ux);

							var obs = ObstaculoRect.FromOBB(
								cx, cy, len * 0.5, thickness, ang,
								el.Id.ValorId(), TipoObstaculo.LinhaChamada);
							if (!ObbDentroDoCrop(obs, cropFiltro))
								continue;

							_obstaculos.Add(obs);
							rects.Add(obs);
							addCount++;
						}
						catch { }
					}
				}
				// Succeeds only when at least one segment passed the crop filter. A shape fully
				// outside the crop therefore counts as a failed render.
				return addCount > 0;
			}
			catch { return false; }
		}
	}
}
