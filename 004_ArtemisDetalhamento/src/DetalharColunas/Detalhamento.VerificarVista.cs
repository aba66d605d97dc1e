/*
 * Validates the active Revit view before detailing and copies its state into fields shared with
 * the rest of the partial class: the view, its scale, its right and up directions, and an active
 * section box with its transform. Null or template views and unlocked 3D views are rejected, with
 * a dialog shown only when _Mostrar allows it. For plan views it also resolves a global Z band
 * from the view range. It then collects the view's plan regions, each with its boundary loops and
 * its own Z band, into _planRegions. It tries several ways to read each region and appends every
 * step to a debug text file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DetalharColunas;

public partial class Detalhamento : IExternalCommand
{
	/// <summary>
	/// Returns false only for the two rejection cases. Every other view, plan or not, gets its
	/// fields assigned and returns true, even when no plan region could be collected.
	/// </summary>
	private bool VerificarVista()
	{
		View view = _uidoc.ActiveView;
		if (view == null || view.IsTemplate)
		{
			// _Mostrar only decides whether the dialog appears. The method returns false either
			// way.
			if (_Mostrar(ERRO_VISTA_INVALIDA_ATIVO))
			{
				TaskDialog.Show(ERRO_VISTA_INVALIDA_TITULO, ERRO_VISTA_INVALIDA_MSG);
			}
			return false;
		}

		View3D view3D = view as View3D;
		// A non-3D view passes here because view3D is null. Only a 3D view that is not locked is
		// rejected.
		if (view3D != null && !view3D.IsLocked)
		{
			if (_Mostrar(ERRO_VISTA_3D_BLOQUEADA_ATIVO))
			{
				TaskDialog.Show(ERRO_VISTA_3D_BLOQUEADA_TITULO, ERRO_VISTA_3D_BLOQUEADA_MSG);
			}
			return false;
		}
		_view = view;
		_escala = view.Scale;
		_right = view.RightDirection;
		_up = view.UpDirection;
		// _sectionBox and _sbTransform are assigned only when a section box is active. Otherwise
		// this method leaves their previous values untouched.
		if (view3D != null && view3D.IsSectionBoxActive)
		{
			_sectionBox = view3D.GetSectionBox();
			_sbTransform = _sectionBox.Transform;
		}

		// Captura o view range (somente vistas em planta).
		ViewPlan vp = view as ViewPlan;
		// _ehPlanta is true only for ViewPlan instances. All the plan-region work below runs only
		// in that case.
		_ehPlanta = vp != null;
		if (vp != null)
		{
			// An exception while reading the view range stops the assignments at that point and is
			// ignored, so the global band may stay partly or wholly unset.
			try
			{
				PlanViewRange viewRange = vp.GetViewRange();
				_planZMax = ResolverZPlano(viewRange, PlanViewPlane.TopClipPlane, vp);
				double? zCorte = ResolverZPlano(viewRange, PlanViewPlane.CutPlane, vp);
				double? zInferior = ResolverZPlano(viewRange, PlanViewPlane.BottomClipPlane, vp);
				// The bottom of the global band comes from MenorZ applied to the cut plane and the
				// bottom clip plane. A null result is treated below as an open lower side.
				_planZMin = MenorZ(zCorte, zInferior);
			}
			catch
			{
			}

			// Both collections are emptied first, so repeated calls do not accumulate entries.
			// _colunasPorOrigem is only cleared here and is not filled by this method.
			_planRegions.Clear();
			_colunasPorOrigem.Clear();
			// The log goes to Artemis\debug_detalhar.txt under the roaming application data
			// folder. Lines are only appended, so the file grows across runs.
			string dbgPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis", "debug_detalhar.txt");
			Action<string> WriteDbg = delegate(string s)
			{
				// Write failures are swallowed so that logging can never abort the view check.
				try { File.AppendAllText(dbgPath, s); } catch { }
			};

			WriteDbg($"=== VerificarVista: vp.Id={vp.Id.ValorId()} Name='{vp.Name}' GenLevel={(vp.GenLevel?.Name ?? "(null)")} (Elev={(vp.GenLevel != null ? Ft2Mm(vp.GenLevel.Elevation) : 0):F1}mm)\n");
			// A null bound is printed by converting an infinity, which marks that side of the band
			// as open.
			WriteDbg($"  Faixa global: zTop={Ft2Mm(_planZMax ?? double.PositiveInfinity):F1}mm zBot={Ft2Mm(_planZMin ?? double.NegativeInfinity):F1}mm\n");

			// Listar TODAS as PRs do documento (sem filtro) pra inspecao completa
			List<Element> allPRs = new FilteredElementCollector(_doc)
				.OfCategory(BuiltInCategory.OST_PlanRegion)
				.WhereElementIsNotElementType()
				.ToList();
			// This list is also the source for the owner-view fallback below, so the collector
			// runs only once.
			WriteDbg($"  PRs no documento (total): {allPRs.Count}\n");
			foreach (Element pr in allPRs)
			{
				// match_vp shows whether each region's owner view is the active plan.
				WriteDbg($"    Id={pr.Id.ValorId()} OwnerViewId={pr.OwnerViewId.ValorId()} match_vp={(pr.OwnerViewId == vp.Id)}\n");
			}

			List<Element> loops = new List<Element>();
			try
			{
				ElementCategoryFilter catFilter = new ElementCategoryFilter(BuiltInCategory.OST_PlanRegion);
				// The main source is the set of plan-region elements that depend on the view. If
				// the query throws, the message is logged and loops stays empty.
				IList<ElementId> dependents = vp.GetDependentElements(catFilter);
				WriteDbg($"  GetDependentElements retornou {dependents?.Count ?? 0} PR(s)\n");
				if (dependents != null)
				{
					foreach (ElementId wid in dependents)
					{
						Element found = _doc.GetElement(wid);
						if (found != null) loops.Add(found);
					}
				}
			}
			catch (Exception exDep)
			{
				WriteDbg($"  GetDependentElements falhou: {exDep.Message}\n");
			}

			// The fallback runs only when the dependency query found nothing. It filters the
			// already collected regions by owner view id.
			if (loops.Count == 0)
			{
				WriteDbg("  Fallback: usando filtro OwnerViewId\n");
				loops.AddRange(allPRs.Where(e => e.OwnerViewId == vp.Id));
			}

			WriteDbg($"  PRs a processar: {loops.Count}\n");

			foreach (Element loop in loops)
			{
				try
				{
					// The method and property names gathered here are only written to the log.
					// Nothing downstream reads them.
					System.Type t = loop.GetType();
					// Listar os membros da instancia relacionados a boundary/sketch/view range
					StringBuilder sbApi = new StringBuilder();
					foreach (System.Reflection.MethodInfo m in t.GetMethods())
					{
						string n = m.Name;
						if (n.Contains("Boundary") || n.Contains("Sketch") || n.Contains("ViewRange") || n.Contains("Profile"))
							sbApi.Append(n).Append("() ");
					}
					foreach (System.Reflection.PropertyInfo p in t.GetProperties())
					{
						string n = p.Name;
						if (n.Contains("Boundary") || n.Contains("Sketch") || n.Contains("ViewRange") || n.Contains("Profile"))
							sbApi.Append(n).Append("[prop] ");
					}
					WriteDbg($"    Id={loop.Id.ValorId()} type={t.FullName}\n");
					WriteDbg($"      api=({sbApi.ToString()})\n");

					IList<CurveLoop> bnd = null;
					PlanViewRange prRange = null;

					// Tentativa 1: dynamic dispatch (runtime resolution)
					try
					{
						// Dynamic dispatch binds GetBoundary and GetViewRange at run time. If
						// GetBoundary fails, the exception skips GetViewRange as well. If only
						// GetViewRange fails, bnd keeps the loops already read.
						dynamic dyn = loop;
						System.Collections.IList rawBnd = dyn.GetBoundary() as System.Collections.IList;
						if (rawBnd != null)
						{
							List<CurveLoop> fromDyn = new List<CurveLoop>();
							foreach (object item in rawBnd)
							{
								CurveLoop itemLoop = item as CurveLoop;
								if (itemLoop != null) fromDyn.Add(itemLoop);
							}
							// Only items that are CurveLoop instances are kept, and bnd is set
							// only when at least one survives.
							if (fromDyn.Count > 0) bnd = fromDyn;
						}
						prRange = dyn.GetViewRange() as PlanViewRange;
						WriteDbg($"      via dynamic: loops={bnd?.Count ?? -1} range={prRange != null}\n");
					}
					catch (Exception exDyn)
					{
						WriteDbg($"      via dynamic falhou: {exDyn.Message}\n");
					}

					// Tentativa 2: Sketch dependente + Profile (sketch atrelado ao plan region)
					if (bnd == null || bnd.Count == 0)
					{
						// The second attempt runs only without a boundary. It takes the first
						// dependent Sketch and rebuilds one CurveLoop from each CurveArray of its
						// Profile. An array whose curves throw on Append is skipped while the
						// others are kept.
						try
						{
							ElementClassFilter sketchFilter = new ElementClassFilter(typeof(Sketch));
							IList<ElementId> sketchIds = loop.GetDependentElements(sketchFilter);
							int skCount = sketchIds?.Count ?? 0;
							WriteDbg($"      Sketches dependentes: {skCount}\n");
							if (skCount > 0)
							{
								Sketch sk = null;
								foreach (ElementId sid in sketchIds)
								{
									sk = _doc.GetElement(sid) as Sketch;
									if (sk != null) break;
								}
								if (sk != null && sk.Profile != null)
								{
									List<CurveLoop> fromSketch = new List<CurveLoop>();
									foreach (CurveArray ca in sk.Profile)
									{
										try
										{
											CurveLoop cl = new CurveLoop();
											foreach (Autodesk.Revit.DB.Curve ci in ca) cl.Append(ci);
											fromSketch.Add(cl);
										}
										catch { }
									}
									if (fromSketch.Count > 0)
									{
										bnd = fromSketch;
										WriteDbg($"      via sketch: loops={bnd.Count}\n");
									}
								}
							}
						}
						catch (Exception exSkch)
						{
							WriteDbg($"      via sketch falhou: {exSkch.Message}\n");
						}
					}

					// Tentativa 2.5: GetViewRange() via reflection
					if (prRange == null)
					{
						try
						{
							// The lookup on the runtime type is public-only and runs only while no
							// range is known. An ambiguous match or an invoke failure lands in the
							// catch.
							System.Reflection.MethodInfo gvr = t.GetMethod("GetViewRange");
							if (gvr != null)
							{
								prRange = gvr.Invoke(loop, null) as PlanViewRange;
								WriteDbg($"      via reflection.GetViewRange: range={prRange != null}\n");
							}
							else
							{
								WriteDbg($"      GetViewRange nao existe em t.GetMethods()\n");
							}
						}
						catch (Exception exInst)
						{
							WriteDbg($"      reflection.GetViewRange falhou: {exInst.Message}\n");
						}
					}

					// A region without any boundary is dropped here, even if a view range was
					// found. No entry is added for it.
					if (bnd == null || bnd.Count == 0)
					{
						WriteDbg($"    Id={loop.Id.ValorId()} — nenhum boundary obtido por nenhum caminho\n");
						continue;
					}

					double? zTopNullable;
					double? zCutNullable;
					double? zBottomNullable;
					// A range obtained by the dynamic or reflection attempts is resolved plane by
					// plane against the active plan.
					if (prRange != null)
					{
						zTopNullable = ResolverZPlano(prRange, PlanViewPlane.TopClipPlane, vp);
						zCutNullable = ResolverZPlano(prRange, PlanViewPlane.CutPlane, vp);
						zBottomNullable = ResolverZPlano(prRange, PlanViewPlane.BottomClipPlane, vp);
						WriteDbg("      via PlanViewRange (ResolverZPlano)\n");
					}
					else
					{
						// Despeja os parametros da instancia e do tipo associado
						try
						{
							// The parameter dumps of the instance and its type only feed the log.
							// They do not change prRange.
							DumparTodosParams(loop, "instancia", WriteDbg);
							ElementId typeId = loop.GetTypeId();
							if (typeId != null && typeId != ElementId.InvalidElementId)
							{
								Element tipo = _doc.GetElement(typeId);
								if (tipo != null)
								{
									WriteDbg($"      --- TIPO ASSOCIADO id={typeId.ValorId()} class={tipo.GetType().FullName} ---\n");
									DumparTodosParams(tipo, "tipo", WriteDbg);
								}
								else
								{
									WriteDbg($"      --- TIPO ASSOCIADO id={typeId.ValorId()} (GetElement retornou null) ---\n");
								}
							}
							else
							{
								WriteDbg("      --- (sem tipo associado: GetTypeId == InvalidElementId) ---\n");
							}
						}
						catch (Exception exDump)
						{
							WriteDbg($"      DumparTodosParams falhou: {exDump.Message}\n");
						}

						// Tentativa 3: PlanRegion dedicado — achar type PlanRegion e invocar GetViewRange
						if (prRange == null)
						{
							try
							{
								System.Type prType = null;
								// Every loaded assembly is scanned for a type named PlanRegion.
								// When an assembly throws ReflectionTypeLoadException, its
								// loadable types are still checked, and the first match found is
								// kept.
								foreach (System.Reflection.Assembly asm in System.AppDomain.CurrentDomain.GetAssemblies())
								{
									try
									{
										System.Type[] types;
										try { types = asm.GetTypes(); }
										catch (ReflectionTypeLoadException rtle) { types = System.Linq.Enumerable.ToArray<System.Type>(System.Linq.Enumerable.Where<System.Type>(rtle.Types, delegate(System.Type tt) { return tt != null; })); }
										foreach (System.Type tt in types)
										{
											if (tt == null) continue;
											if (tt.Name == "PlanRegion" || tt.FullName == "Autodesk.Revit.DB.PlanRegion")
											{
												WriteDbg($"      candidato PlanRegion: '{tt.FullName}' em {asm.GetName().Name}\n");
												if (prType == null) prType = tt;
											}
										}
									}
									catch { }
								}
								WriteDbg($"      PlanRegion type capturado: {(prType != null ? prType.FullName : "nao encontrado")}\n");
								if (prType != null)
								{
									System.Reflection.MethodInfo gvr = prType.GetMethod(
										"GetViewRange",
										System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
									WriteDbg($"      GetViewRange method: {(gvr != null ? "found" : "nao encontrado")}\n");
									if (gvr != null)
									{
										try
										{
											// Invoke wraps exceptions from the target, so the log
											// prefers the inner message. A loop that is not an
											// instance of prType also throws here and is logged.
											prRange = gvr.Invoke(loop, null) as PlanViewRange;
											WriteDbg($"      gvr.Invoke: prRange={prRange != null}\n");
										}
										catch (Exception exGvr)
										{
											WriteDbg($"      gvr.Invoke falhou: {(exGvr.InnerException != null ? exGvr.InnerException.Message : exGvr.Message)}\n");
										}
									}
								}
							}
							catch (Exception exPR)
							{
								WriteDbg($"      reflection PlanRegion falhou: {exPR.Message}\n");
							}
						}

						// Tentativa 4: inspecao do parametro PLAN_REGION_VIEW_RANGE via reflection
						if (prRange == null)
						{
							WriteDbg("      [T5] inicio inspecao profunda PLAN_REGION_VIEW_RANGE\n");
							Parameter paramVRO = null;
							try
							{
								// The last attempt (logged as T5) reads the PLAN_REGION_VIEW_RANGE
								// parameter. It then inspects that object by reflection for any
								// value that is a PlanViewRange.
								paramVRO = loop.get_Parameter(BuiltInParameter.PLAN_REGION_VIEW_RANGE);
								WriteDbg($"      [T5] get_Parameter retornou: {(paramVRO == null ? "null" : "Parameter")}\n");
							}
							catch (Exception exGP)
							{
								WriteDbg($"      [T5] get_Parameter falhou: {exGP.Message}\n");
							}

							if (paramVRO != null)
							{
								// So As* / Get* sem argumentos e Props sem indice.
								try
								{
									WriteDbg($"      [T5] HasValue={paramVRO.HasValue} ReadOnly={paramVRO.IsReadOnly} StorageType={paramVRO.StorageType} type={paramVRO.GetType().FullName}\n");
								}
								catch (Exception exMeta)
								{
									WriteDbg($"      [T5] metadata falhou: {exMeta.Message}\n");
								}

								int callOk = 0;
								try
								{
									foreach (System.Reflection.MethodInfo m in paramVRO.GetType().GetMethods(
										System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance))
									{
										// Only parameterless methods whose names start with As or
										// Get are invoked. When several return a PlanViewRange,
										// the last one wins.
										if (m.GetParameters().Length != 0) continue;
										if (!m.Name.StartsWith("As") && !m.Name.StartsWith("Get")) continue;
										try
										{
											object r = m.Invoke(paramVRO, null);
											callOk++;
											WriteDbg($"        method {m.Name}() = {(r == null ? "null" : r.ToString())} [{(r == null ? "null" : r.GetType().Name)}]\n");
											if (r is PlanViewRange pvr)
											{
												prRange = pvr;
												WriteDbg($"        ↑ ESTE eh um PlanViewRange! capturado.\n");
											}
										}
										catch (Exception exM)
										{
											WriteDbg($"        method {m.Name}() throw: {(exM.InnerException != null ? exM.InnerException.Message : exM.Message)}\n");
										}
									}
									WriteDbg($"      [T5] {callOk} metodos logados\n");
								}
								catch (Exception exLM)
								{
									WriteDbg($"      [T5] enum methods falhou: {exLM.Message}\n");
								}

								int propOk = 0;
								try
								{
									foreach (System.Reflection.PropertyInfo p in paramVRO.GetType().GetProperties(
										System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance))
									{
										// Indexed properties are skipped because GetValue without
										// index arguments would throw. A PlanViewRange found here
										// overwrites one found through the methods.
										if (p.GetIndexParameters().Length != 0) continue;
										try
										{
											object r = p.GetValue(paramVRO);
											propOk++;
											WriteDbg($"        prop {p.Name} = {(r == null ? "null" : r.ToString())} [{(r == null ? "null" : r.GetType().Name)}]\n");
											if (r is PlanViewRange pvr)
											{
												prRange = pvr;
												WriteDbg($"        ↑ ESTA prop eh um PlanViewRange! capturado.\n");
											}
										}
										catch (Exception exP)
										{
											WriteDbg($"        prop {p.Name} throw: {(exP.InnerException != null ? exP.InnerException.Message : exP.Message)}\n");
										}
									}
									WriteDbg($"      [T5] {propOk} props logadas\n");
								}
								catch (Exception exEP)
								{
									WriteDbg($"      [T5] enum props falhou: {exEP.Message}\n");
								}
							}
						}

						// When no attempt produced a range, all three planes become null and the
						// fallback below decides.
						if (prRange != null)
						{
							zTopNullable = ResolverZPlano(prRange, PlanViewPlane.TopClipPlane, vp);
							zCutNullable = ResolverZPlano(prRange, PlanViewPlane.CutPlane, vp);
							zBottomNullable = ResolverZPlano(prRange, PlanViewPlane.BottomClipPlane, vp);
							WriteDbg($"      prRange OBTIDO via tentativa final: zTop={(zTopNullable.HasValue ? Ft2Mm(zTopNullable.Value).ToString("F1") + "mm" : "null")} zInf={(zCutNullable.HasValue ? Ft2Mm(zCutNullable.Value).ToString("F1") + "mm" : "null")} zPrf={(zBottomNullable.HasValue ? Ft2Mm(zBottomNullable.Value).ToString("F1") + "mm" : "null")}\n");
						}
						else
						{
							zTopNullable = null;
							zCutNullable = null;
							zBottomNullable = null;
							WriteDbg("      sem prRange — view range indeterminado\n");
						}
					}

					// The region's bottom combines its cut and bottom clip planes through MenorZ,
					// the same rule used for the global band.
					double? zBotNullable = MenorZ(zCutNullable, zBottomNullable);
					// A region with neither bound inherits the global band of the view. A region
					// with at least one own bound keeps it, and its missing side stays open.
					if (!zTopNullable.HasValue && !zBotNullable.HasValue)
					{
						// Sem faixa propria: usa a faixa global da vista quando ha boundary.
						if (bnd != null && bnd.Count > 0)
						{
							zTopNullable = _planZMax;
							zBotNullable = _planZMin;
							WriteDbg($"    Id={loop.Id.ValorId()} — view range null mas boundary OK; usando Z global (zTop={Ft2Mm(zTopNullable ?? double.PositiveInfinity):F1}mm zBot={Ft2Mm(zBotNullable ?? double.NegativeInfinity):F1}mm)\n");
						}
						else
						{
							WriteDbg($"    Id={loop.Id.ValorId()} — view range nao pode ser determinado E boundary vazia — descartando\n");
							continue;
						}
					}

					// Faixa Z da plan region.
					double zTop = zTopNullable ?? double.PositiveInfinity;
					// Null bounds become infinities, so the band is open on that side. For
					// example, only zTop known at 3.0 ft gives a band from negative infinity up to
					// 3.0.
					double zBot = zBotNullable ?? double.NegativeInfinity;

					// Serializa amostra do boundary: ate 4 pontos iniciais do primeiro loop (em metros).
					StringBuilder sbBnd = new StringBuilder();
					sbBnd.Append("[");
					{int r = 0;
						// The sample logs the start point of up to four curves of the first loop,
						// converted with Ft2Mm and divided by LIMITE_FAM_MM. With four curves all
						// are printed. With six curves, four are printed followed by "...".
						foreach (Autodesk.Revit.DB.Curve ci in bnd[0])
						{
							if (r >= 4) { sbBnd.Append("...,"); break; }
							XYZ q = ci.GetEndPoint(0);
							sbBnd.AppendFormat("({0:F2},{1:F2})", Ft2Mm(q.X) / LIMITE_FAM_MM, Ft2Mm(q.Y) / LIMITE_FAM_MM);
							sbBnd.Append(",");
							r++;
						}
						sbBnd.Append("]");}

					WriteDbg($"    Id={loop.Id.ValorId()} ADICIONADO: loops={bnd.Count} zTop={Ft2Mm(zTop):F1}mm zBot={Ft2Mm(zBot):F1}mm bnd_m={sbBnd.ToString()}\n");
					// Each stored entry keeps the element id, every boundary loop and the resolved
					// band.
					_planRegions.Add(new PlanRegionInfo
					{
						Id = loop.Id.ValorId(),
						Boundary = bnd,
						ZTop = zTop,
						ZBot = zBot
					});
				}
				catch (Exception eLoop)
				{
					// An exception in one region is logged and only that region is skipped. The
					// loop goes on with the next one.
					WriteDbg($"    Id={loop.Id.ValorId()} — exception: {eLoop.Message}\n");
				}
			}

			WriteDbg($"  _planRegions populado: {_planRegions.Count} entrada(s)\n");

			WriteDbg($"\n  ╔═══════════════════════════════════════════════════════╗\n");
			WriteDbg($"  ║  FAIXAS DE VISTA — cotas absolutas (mm)              ║\n");
			WriteDbg($"  ╚═══════════════════════════════════════════════════════╝\n");
			// The summary table repeats the global band and each collected band in absolute
			// millimetres, using the same infinity convention for open sides.
			WriteDbg($"    GLOBAL                : zTopo={Ft2Mm(_planZMax ?? double.PositiveInfinity),10:F1}mm   zBase={Ft2Mm(_planZMin ?? double.NegativeInfinity),10:F1}mm\n");

			if (_planRegions.Count > 0)
			{
				foreach (var rr in _planRegions)
				{
					WriteDbg($"    PR Id={rr.Id,-10}        : zTopo={Ft2Mm(rr.ZTop),10:F1}mm   zBase={Ft2Mm(rr.ZBot),10:F1}mm\n");
				}
				WriteDbg($"\n");
			}
			else
			{
				WriteDbg($"    (nenhuma Plan Region coletada)\n\n");
			}
		}
		// Reaching here means the view was accepted. A plan view with zero collected regions still
		// returns true.
		return true;
	}
}
