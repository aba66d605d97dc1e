/*
 * Scans a Revit document for pipes, fittings, accessories, plumbing fixtures and mechanical
 * equipment that have connectors, and classifies each one by how its connectors are joined. From
 * that it builds a parent/child tree of NetworkNode objects, with flow and weight summed toward a
 * root. AnalyzeNetwork drives the whole run: it fills the element set and the free-connector
 * index, and caches a ConnectorAnalysis per element. It then sorts elements into endpoints and
 * possible errors, optionally pairs nearby free connectors into virtual connections, and calls
 * BuildNetworkGraph. BuildNetworkGraph walks from every endpoint with _TracePath until a junction
 * or dead end, and _LinkJunctions then joins the stretches between junctions. These steps share
 * the instance lists and caches, so BuildNetworkGraph and ResolveVirtualConnections depend on the
 * state AnalyzeNetwork leaves behind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace DimensionamentoHidraulico
{
    /// <summary>
    /// Analisa a rede hidraulica: detecta caminhos, conexoes simbolicas e constroi grafo hierarquico.
    /// </summary>
    public class NetworkAnalyzer
    {
        /// <summary>
        /// Endpoints found by the last AnalyzeNetwork run, in element collection order;
        /// BuildNetworkGraph starts one trace from each.
        /// </summary>
        private List<EndpointInfo> _endpoints = new List<EndpointInfo>();
        /// <summary>
        /// Pairs of free connectors matched by proximity and facing; _GetConnectedElement treats
        /// them as links when a connector is not physically connected.
        /// </summary>
        private List<VirtualConnection> _virtualConnections = new List<VirtualConnection>();
        /// <summary>
        /// Every node produced by the last BuildNetworkGraph; that method assigns a new list here
        /// instead of clearing this one.
        /// </summary>
        private List<NetworkNode> _allNodes = new List<NetworkNode>();
        private List<Element> _networkElements = new List<Element>();
        /// <summary>
        /// Id set of _networkElements, used to keep traces from stepping into elements outside the
        /// collected categories.
        /// </summary>
        private HashSet<ElementId> _networkElementIds = new HashSet<ElementId>();
        /// <summary>
        /// Per-element analysis computed with the search radius; trace code analyzes missing
        /// elements with a radius of zero, which yields no symbolic connections.
        /// </summary>
        private Dictionary<ElementId, ConnectorAnalysis> _analysisCache = new Dictionary<ElementId, ConnectorAnalysis>();
        /// <summary>
        /// One entry per endpoint trace, numbered from 1 in _endpoints order.
        /// </summary>
        private List<Ramal> _ramais = new List<Ramal>();
        /// <summary>
        /// Elements with more than one totally free connector; they are kept out of _endpoints and
        /// so never start a trace.
        /// </summary>
        private List<EndpointInfo> _possibleErrors = new List<EndpointInfo>();
        /// <summary>
        /// Fixture data supplied by the caller, matched against element names before the built-in
        /// table is consulted.
        /// </summary>
        private Dictionary<string, FixtureHydraulicData> _customFixtures = new Dictionary<string, FixtureHydraulicData>();

        // Conversao
        private const double CM_TO_FEET = 0.0328084;
        /// <summary>
        /// Revit internal lengths are in feet; 304.8 mm per foot converts both ways, e.g. a 50 mm
        /// radius becomes about 0.164 ft.
        /// </summary>
        private const double FEET_TO_MM = 304.8;
        /// <summary>
        /// Largest deviation from exactly opposite connector directions that still counts as a
        /// facing pair.
        /// </summary>
        private const double ANGULAR_TOLERANCE_DEG = 10.0;

        private readonly Document _doc;
        /// <summary>
        /// Chosen at the end of BuildNetworkGraph; null when no nodes were produced.
        /// </summary>
        private NetworkNode _rootNode;

        // Cache de conectores livres no projeto (global, para performance)
        private List<(ElementId ownerId, Connector connector)> _freeConnectorIndex = new List<(ElementId, Connector)>();

        /// <summary>
        /// These getters return the live fields, so callers see later clears and refills; AllNodes
        /// differs because a rebuild assigns a new list and earlier references keep the old one.
        /// </summary>
        public List<EndpointInfo> Endpoints => _endpoints;
        public List<VirtualConnection> VirtualConnections => _virtualConnections;
        public NetworkNode RootNode => _rootNode;
        public List<NetworkNode> AllNodes => _allNodes;
        public List<Ramal> Ramais => _ramais;
        public List<EndpointInfo> PossibleErrors => _possibleErrors;

        /// <summary>
        /// Only stores the document; nothing is analyzed until AnalyzeNetwork runs.
        /// </summary>
        public NetworkAnalyzer(Document doc)
        {
            _doc = doc;
        }

        /// <summary>
        /// Extrai conectores de qualquer tipo de elemento MEP.
        /// </summary>
        private List<Connector> _GetConnectors(Element elem)
        {
            // Any exception from the API yields an empty list, so callers treat such elements as
            // having no connectors.
            try
            {
                ConnectorManager cm = null;
                // Pipes expose connectors directly; family instances only through their MEP model,
                // which can be null.
                if (elem is MEPCurve mepCurve)
                {
                    cm = mepCurve.ConnectorManager;
                }
                else if (elem is FamilyInstance fi)
                {
                    cm = fi.MEPModel?.ConnectorManager;
                }

                if (cm?.Connectors != null)
                {
                    return cm.Connectors.Cast<Connector>().ToList();
                }
            }
            catch { }
            // Other element kinds reach here and get no connectors.
            return new List<Connector>();
        }

        /// <summary>
        /// Verifica se dois conectores estao alinhados (direcoes opostas = alinhados).
        /// </summary>
        private bool _AreDirectionsOpposite(Connector c1, Connector c2, double toleranceDeg = ANGULAR_TOLERANCE_DEG)
        {
            try
            {
                // BasisZ of a connector's coordinate system points out of the connector, so two
                // mated ends point in opposite directions.
                XYZ dir1 = c1.CoordinateSystem.BasisZ;
                XYZ dir2 = c2.CoordinateSystem.BasisZ;

                double dot = dir1.DotProduct(dir2);
                // The dot product is clamped to [-1, 1] because rounding can push it slightly
                // outside, where Acos returns NaN. Example: dot -0.985 gives about 170.1 degrees,
                // within 10 of 180 and accepted; dot -0.98 gives about 168.5 and is rejected.
                double angleDeg = Math.Acos(Math.Max(-1.0, Math.Min(1.0, dot))) * 180.0 / Math.PI;

                return Math.Abs(angleDeg - 180.0) <= toleranceDeg;
            }
            catch
            {
                // A connector without a usable coordinate system counts as not facing.
                return false;
            }
        }

        /// <summary>
        /// Analisa os conectores de um elemento, detectando conexoes fisicas e simbolicas
        /// </summary>
        private ConnectorAnalysis _AnalyzeElementConnectors(Element elem, double searchRadiusMm)
        {
            // Counts physically connected, symbolically connected and totally free connectors; the
            // symbolic search reads _freeConnectorIndex, which must already hold the whole model.
            var connectors = _GetConnectors(elem);
            if (connectors.Count == 0)
            {
                // With no connectors, every flag stays at its default, so the element is neither
                // endpoint nor error.
                return new ConnectorAnalysis { TotalConnectors = 0 };
            }

            var physicallyConnected = connectors.Where(c => c.IsConnected).ToList();
            var unconnected = connectors.Where(c => !c.IsConnected).ToList();

            int symbolicallyConnected = 0;
            int totallyFree = 0;

            // A radius of zero or less skips the proximity search, so every unconnected connector
            // counts as totally free.
            if (searchRadiusMm > 0 && unconnected.Count > 0)
            {
                double radiusFt = searchRadiusMm / FEET_TO_MM;

                foreach (var conn in unconnected)
                {
                    var connOrigin = conn.Origin;
                    bool foundSymbolic = false;

                    // Linear scan over every free connector in the model, once for each
                    // unconnected connector of this element.
                    foreach (var (ownerId, freeConn) in _freeConnectorIndex)
                    {
                        // The index also holds this element's own free connectors, which must not
                        // count as partners.
                        if (ownerId == elem.Id) continue;

                        // Both distance within the radius and near-opposite facing are required;
                        // the first match is enough.
                        if (connOrigin.DistanceTo(freeConn.Origin) <= radiusFt &&
                            _AreDirectionsOpposite(conn, freeConn, ANGULAR_TOLERANCE_DEG))
                        {
                            foundSymbolic = true;
                            break;
                        }
                    }

                    if (foundSymbolic) symbolicallyConnected++;
                    else totallyFree++;
                }
            }
            else
            {
                totallyFree = unconnected.Count;
            }

            // Logica de endpoint
            bool isEndpoint = false;
            string typeName = null;
            bool isPossibleError = false;

            // Single-connector elements are always endpoints; the sub-type records whether that
            // connector is physically joined, has a facing neighbour or is free.
            if (connectors.Count == 1)
            {
                isEndpoint = true;
                if (physicallyConnected.Count == 1)
                    typeName = "unico_conector_conectado";
                else if (symbolicallyConnected == 1)
                    typeName = "unico_conector_simbolicamente_conectado";
                else
                    typeName = "unico_conector_totalmente_livre";
            }
            else if (totallyFree == 1)
            {
                // Multi-connector element with exactly one free end, e.g. a pipe whose other end
                // is joined to a fitting.
                isEndpoint = true;
                typeName = "multiplos_conectores_1_totalmente_livre";
            }
            else if (totallyFree > 1)
            {
                // Two or more free ends on one element flag a possible modelling gap; elements
                // with no free connector get neither flag.
                isPossibleError = true;
            }

            return new ConnectorAnalysis
            {
                TotalConnectors = connectors.Count,
                Connected = physicallyConnected.Count,
                SymbolicallyConnected = symbolicallyConnected,
                TotallyFree = totallyFree,
                IsEndpoint = isEndpoint,
                EndpointTypeName = typeName,
                IsPossibleError = isPossibleError
            };
        }

        /// <summary>
        /// Encontra conexoes simbolicas entre tubulacoes sem conectores fisicos.
        /// </summary>
        public void ResolveVirtualConnections(double searchRadiusMm = 50.0)
        {
            // Rebuilt from scratch on every call, only from endpoints that have a free connector.
            _virtualConnections.Clear();
            // Unordered element-pair keys, so at most one virtual connection is recorded per pair
            // of elements.
            var processedPairs = new HashSet<string>();

            foreach (var ep in _endpoints)
            {
                if (ep.DisconnectedConnector == null) continue;

                var connPoint = ep.DisconnectedConnector.Origin;
                // Radius in feet for the bounding-box query; the exact distance test below works
                // in millimetres.
                double radiusFt = searchRadiusMm / FEET_TO_MM;

                // Axis-aligned cube with sides twice the radius, centred on the free connector;
                // elements whose boxes touch it are candidates.
                var searchOutline = new Outline(
                    new XYZ(connPoint.X - radiusFt, connPoint.Y - radiusFt, connPoint.Z - radiusFt),
                    new XYZ(connPoint.X + radiusFt, connPoint.Y + radiusFt, connPoint.Z + radiusFt)
                );

                var filter = new BoundingBoxIntersectsFilter(searchOutline);
                var collector = new FilteredElementCollector(_doc)
                    .WherePasses(filter)
                    .WhereElementIsNotElementType();

                foreach (var nearbyElem in collector.ToList())
                {
                    // The endpoint's own element is never its partner.
                    if (nearbyElem.Id == ep.ElementId) continue;

                    var nearbyConnectors = _GetConnectors(nearbyElem);
                    foreach (var nearbyConn in nearbyConnectors)
                    {
                        // Only free connectors on the neighbour can take part.
                        if (nearbyConn.IsConnected) continue;

                        // The cube's corners lie beyond the radius, so the true distance is
                        // checked here. Example: a connector 0.15 ft away is 45.72 mm, within the
                        // default 50.
                        double distMm = connPoint.DistanceTo(nearbyConn.Origin) * FEET_TO_MM;
                        if (distMm > searchRadiusMm) continue;

                        long srcId = ep.ElementId.ValorId();
                        long tgtId = nearbyElem.Id.ValorId();
                        // Ordering the two ids makes A-B and B-A the same key, e.g. ids 12 and 7
                        // both give "7_12".
                        string pairKey = srcId < tgtId ? $"{srcId}_{tgtId}" : $"{tgtId}_{srcId}";

                        // A pair already linked, whether from this endpoint or from the
                        // neighbour's own search, is not linked again.
                        if (processedPairs.Contains(pairKey)) continue;

                        if (_AreDirectionsOpposite(ep.DisconnectedConnector, nearbyConn, ANGULAR_TOLERANCE_DEG))
                        {
                            // The key is added only on a match, so a non-facing connector does not
                            // block a later facing one on the same neighbour.
                            processedPairs.Add(pairKey);
                            _virtualConnections.Add(new VirtualConnection
                            {
                                SourceElementId = ep.ElementId,
                                TargetElementId = nearbyElem.Id,
                                SourceConnector = ep.DisconnectedConnector,
                                TargetConnector = nearbyConn,
                                Distance = distMm
                            });
                        }
                    }
                }
            }
        }
                /// <summary>
        /// Retorna o elemento conectado a um conector (fisica ou simbolicamente).
        /// </summary>
        private Element _GetConnectedElement(Connector conn, out Connector refConnector)
        {
            // Set first so callers get null whenever no partner is found.
            refConnector = null;
            try
            {
                // Free connectors are resolved only through _virtualConnections, which stays empty
                // unless ResolveVirtualConnections has run since AnalyzeNetwork cleared it.
                if (!conn.IsConnected)
                {
                    // conector livre: o outro lado da conexao virtual (ResolveVirtualConnections), se houver
                    foreach (var v in _virtualConnections)
                    {
                        // Matches by owner id and connector id on either side of the pair and
                        // returns the element on the opposite side.
                        if (v.SourceElementId == conn.Owner.Id && v.SourceConnector.Id == conn.Id) refConnector = v.TargetConnector;
                        else if (v.TargetElementId == conn.Owner.Id && v.TargetConnector.Id == conn.Id) refConnector = v.SourceConnector;
                        if (refConnector != null) return _doc.GetElement(refConnector.Owner.Id);
                    }
                    return null;
                }

                // AllRefs can include references back to the same element; those are skipped.
                foreach (Connector refConn in conn.AllRefs)
                {
                    if (refConn.Owner.Id != conn.Owner.Id)
                    {
                        Element refElem = _doc.GetElement(refConn.Owner.Id);
                        if (refElem != null)
                        {
                            // The matching connector on the other element is returned too, so the
                            // caller knows through which connector the next element is entered.
                            var refConnectors = _GetConnectors(refElem);
                            foreach (var rc in refConnectors)
                            {
                                if (rc.IsConnectedTo(conn))
                                {
                                    refConnector = rc;
                                    return refElem;
                                }
                            }
                        }
                    }
                }
            }
            catch { }
            // API exceptions end as no connection.
            return null;
        }

        /// <summary>
        /// Percorre um ramal a partir de um elemento de inicio.
        /// </summary>
        private Ramal _TracePath(Element startElem, ConnectorAnalysis startAnalysis, int ramalId, Dictionary<ElementId, NetworkNode> nodeMap)
        {
            // Walks one connection at a time from an endpoint until it reaches a junction, a dead
            // end, a revisit or 1000 steps. Along the way it creates nodes in nodeMap and makes
            // each node's first onward neighbour its parent.
            var ramal = new Ramal
            {
                Id = ramalId,
                StartElementId = startElem.Id,
                StartElementName = startElem.Name ?? ""
            };

            // A start element with nothing reachable, physically or virtually, becomes a one-step
            // ramal, typed "conexao_simbolica" when proximity found a facing neighbour but no
            // virtual link leads to it.
            if (startAnalysis.Connected == 0 && !_GetConnectors(startElem).Any(c => _GetConnectedElement(c, out _) != null))
            {
                ramal.EndElementId = startElem.Id;
                ramal.EndElementName = startElem.Name ?? "";
                ramal.EndType = (startAnalysis.SymbolicallyConnected > 0) ? "conexao_simbolica" : "isolado";
                ramal.StepCount = 1;
                _EnsureNode(startElem, nodeMap, isEndpoint: true);
                return ramal;
            }

            var visited = new HashSet<ElementId>();
            Element currentElem = startElem;
            Connector incomingConnector = null;
            int steps = 0;

            // The 1000-step cap bounds the walk on very long chains.
            while (currentElem != null && steps < 1000)
            {
                steps++;

                // Revisiting an element means the walk looped back; it ends with type "ciclo".
                if (visited.Contains(currentElem.Id))
                {
                    ramal.EndElementId = currentElem.Id;
                    ramal.EndElementName = currentElem.Name ?? "";
                    ramal.EndType = "ciclo";
                    ramal.StepCount = steps;
                    return ramal;
                }
                visited.Add(currentElem.Id);

                // Only the first step marks its node as an endpoint; _EnsureNode never clears that
                // flag later.
                var currentNode = _EnsureNode(currentElem, nodeMap, isEndpoint: (steps == 1));

                ConnectorAnalysis analysis;
                if (!_analysisCache.TryGetValue(currentElem.Id, out analysis))
                {
                    analysis = _AnalyzeElementConnectors(currentElem, 0.0);
                }

                // Counts physical and symbolic links; the first step is exempt from both end
                // tests, so the start element always looks for a neighbour.
                int totalPhysical = analysis.Connected + analysis.SymbolicallyConnected;
                // Three or more links mark a junction, where the ramal ends and _LinkJunctions
                // continues. Example: fixture, pipe, tee gives "juncao" with StepCount 3.
                if (totalPhysical >= 3 && steps > 1)
                {
                    ramal.EndElementId = currentElem.Id;
                    ramal.EndElementName = currentElem.Name ?? "";
                    ramal.EndType = "juncao";
                    ramal.StepCount = steps;
                    return ramal;
                }

                // One link or none after the first step means the far end of a chain, typed
                // "fonte".
                if (totalPhysical <= 1 && steps > 1)
                {
                    ramal.EndElementId = currentElem.Id;
                    ramal.EndElementName = currentElem.Name ?? "";
                    ramal.EndType = "fonte";
                    ramal.StepCount = steps;
                    return ramal;
                }

                var connectors = _GetConnectors(currentElem);
                // Connectors leading to any element, physically or through a virtual connection.
                var connectedConns = connectors.Where(c => _GetConnectedElement(c, out _) != null).ToList();

                Element nextElem = null;
                Connector outgoingConnector = null;

                foreach (var conn in connectedConns)
                {
                    // The connector through which this element was entered is skipped so the walk
                    // does not turn back.
                    if (incomingConnector != null && conn.Id == incomingConnector.Id)
                        continue;

                    Connector refConn;
                    Element refElem = _GetConnectedElement(conn, out refConn);
                    // The first neighbour inside the collected network wins; other outlets of a
                    // multi-outlet element are ignored.
                    if (refElem != null && _networkElementIds.Contains(refElem.Id))
                    {
                        nextElem = refElem;
                        outgoingConnector = refConn;

                        var nextNode = _EnsureNode(nextElem, nodeMap);
                        // A node keeps the parent from the first trace that reaches it; later
                        // traces passing through change neither its parent nor its new neighbour's
                        // children.
                        if (currentNode.Parent == null)
                        {
                            currentNode.Parent = nextNode;
                            if (!nextNode.Children.Contains(currentNode))
                                nextNode.Children.Add(currentNode);
                        }
                        break;
                    }
                }

                // No onward neighbour in the network ends the ramal as "fim_rede"; this also
                // happens on the first step if BuildNetworkGraph runs before AnalyzeNetwork, since
                // _networkElementIds is then empty.
                if (nextElem == null)
                {
                    ramal.EndElementId = currentElem.Id;
                    ramal.EndElementName = currentElem.Name ?? "";
                    ramal.EndType = "fim_rede";
                    ramal.StepCount = steps;
                    return ramal;
                }

                currentElem = nextElem;
                // The partner connector on the next element becomes its entry connector for the
                // skip test above.
                incomingConnector = outgoingConnector;
            }

            // Reached only through the step cap.
            ramal.EndElementId = currentElem?.Id ?? ElementId.InvalidElementId;
            ramal.EndElementName = currentElem?.Name ?? "";
            ramal.EndType = "limite_passos";
            ramal.StepCount = steps;
            return ramal;
        }
                /// <summary>
        /// Garante que um elemento tem um no criado no NetworkNode.
        /// </summary>
        private NetworkNode _EnsureNode(Element elem, Dictionary<ElementId, NetworkNode> nodeMap, bool isEndpoint = false)
        {
            // Existing nodes are reused so traces crossing the same element share one node; the
            // endpoint flag can be raised here but never lowered.
            if (nodeMap.ContainsKey(elem.Id))
            {
                if (isEndpoint) nodeMap[elem.Id].IsEndpoint = true;
                return nodeMap[elem.Id];
            }

            var node = _CreateNodeFromElement(elem);
            node.IsEndpoint = isEndpoint;
            nodeMap[elem.Id] = node;
            return node;
        }

        /// <summary>
        /// Varre o modelo: tubos, conexoes, acessorios, aparelhos e equipamentos com conectores,
        /// indexa os conectores livres, classifica pontos finais e possiveis erros e monta o grafo
        /// (com considerVirtualConnections, resolve antes as conexoes virtuais, que o traco atravessa).
        /// As folhas recebem vazao e peso do aparelho (os customizados das preferencias, cuja chave ou tipo
        /// aparece no nome do elemento, antes da FixtureHydraulicTable); os acumulados sobem ate a raiz.
        /// </summary>
        public void AnalyzeNetwork(double searchRadiusMm = 50.0, Dictionary<string, FixtureHydraulicData> customFixtures = null, bool considerVirtualConnections = false)
        {
            // Resets every per-run collection except the graph, which BuildNetworkGraph resets
            // itself.
            _customFixtures = customFixtures ?? new Dictionary<string, FixtureHydraulicData>();
            _endpoints.Clear();
            _virtualConnections.Clear();
            _possibleErrors.Clear();
            _networkElements.Clear();
            _networkElementIds.Clear();
            _analysisCache.Clear();
            _freeConnectorIndex.Clear();

            // Category names as produced by _GetCategoryString.
            var categorias = new[] { "Pipe", "Fitting", "Accessory", "Fixture", "Equipment" };
            foreach (Element elem in new FilteredElementCollector(_doc).WhereElementIsNotElementType())
            {
                // Elements without a category, with a category outside this set, or without
                // connectors are left out of the network.
                if (elem.Category == null || !categorias.Contains(_GetCategoryString(elem))) continue;
                var connectors = _GetConnectors(elem);
                if (connectors.Count == 0) continue;

                _networkElements.Add(elem);
                _networkElementIds.Add(elem.Id);
                // The free connector index must be complete before any analysis, because each
                // analysis searches it for partners of its own free ends.
                foreach (var c in connectors)
                    if (!c.IsConnected) _freeConnectorIndex.Add((elem.Id, c));
            }

            foreach (var elem in _networkElements)
            {
                // Analysis uses the search radius, so symbolic counts are filled here and cached
                // for the traces.
                var analysis = _AnalyzeElementConnectors(elem, searchRadiusMm);
                _analysisCache[elem.Id] = analysis;
                // The two flags never hold together, so an element lands in at most one list.
                if (analysis.IsPossibleError) _possibleErrors.Add(_CreateEndpointInfo(elem, analysis));
                else if (analysis.IsEndpoint) _endpoints.Add(_CreateEndpointInfo(elem, analysis));
            }

            // Virtual connections must exist before the graph is built, since traces follow them
            // through _GetConnectedElement.
            if (considerVirtualConnections) ResolveVirtualConnections(searchRadiusMm);
            BuildNetworkGraph();

            foreach (var ep in _endpoints)
            {
                // Only endpoint nodes that are leaves get their suggested demand; an endpoint that
                // gained children during linking is skipped. Suggestions are only set for fixtures
                // in _CreateEndpointInfo.
                var node = _allNodes.FirstOrDefault(n => n.ElementId == ep.ElementId);
                if (node == null || !node.IsLeaf) continue;
                node.FlowRate = ep.SuggestedFlowRate;
                node.HydraulicWeight = ep.SuggestedWeight;
            }
            // Sums cover only nodes reachable from the root; nodes in separate trees are not
            // visited.
            _Accumulate(_rootNode, new HashSet<NetworkNode>());
        }

        /// <summary>
        /// Monta o EndpointInfo de um elemento (aparelhos recebem a sugestao da tabela NBR 5626).
        /// </summary>
        private EndpointInfo _CreateEndpointInfo(Element elem, ConnectorAnalysis analysis)
        {
            // A temporary node is built only to reuse its category and position extraction; it is
            // not added to any graph.
            var node = _CreateNodeFromElement(elem);
            // DisconnectedConnector is the first free connector, or null when all are joined, e.g.
            // a single connected connector; ResolveVirtualConnections skips such endpoints.
            var info = new EndpointInfo
            {
                ElementId = elem.Id,
                Name = elem.Name ?? "",
                Category = node.Category,
                Position = node.Position,
                DisconnectedConnector = _GetConnectors(elem).FirstOrDefault(c => !c.IsConnected),
                Analysis = analysis
            };

            // Any other name, including the null name of possible-error entries, maps to
            // MultipleConnectorsOneFree.
            switch (analysis.EndpointTypeName)
            {
                case "unico_conector_conectado": info.Type = EndpointType.SingleConnectorConnected; break;
                case "unico_conector_simbolicamente_conectado": info.Type = EndpointType.SingleConnectorSymbolic; break;
                case "unico_conector_totalmente_livre": info.Type = EndpointType.SingleConnectorFree; break;
                default: info.Type = EndpointType.MultipleConnectorsOneFree; break;
            }

            if (info.Category == "Fixture")
            {
                string nome = elem.Name ?? "";
                // A custom entry matches when its key or its FixtureType occurs in the element
                // name, ignoring case; the first match in enumeration order wins, and the built-in
                // table is used only when none matches. Example: custom key "lavatorio" matches an
                // element named "Lavatorio Suspenso".
                var fixture = _customFixtures
                    .Where(kv => kv.Value != null && (nome.IndexOf(kv.Key, StringComparison.OrdinalIgnoreCase) >= 0
                        || (!string.IsNullOrEmpty(kv.Value.FixtureType) && nome.IndexOf(kv.Value.FixtureType, StringComparison.OrdinalIgnoreCase) >= 0)))
                    .Select(kv => kv.Value).FirstOrDefault()
                    ?? FixtureHydraulicTable.SuggestFromContext(null, nome);
                // Without any suggestion, type, flow and weight stay unset.
                if (fixture != null)
                {
                    info.SuggestedFixtureType = fixture.FixtureType;
                    info.SuggestedFlowRate = fixture.FlowRate;
                    info.SuggestedWeight = fixture.HydraulicWeight;
                }
            }
            return info;
        }

        /// <summary>
        /// Soma em pos-ordem a vazao e o peso dos filhos (AccumulatedFlow / AccumulatedWeight).
        /// </summary>
        private void _Accumulate(NetworkNode node, HashSet<NetworkNode> visited)
        {
            // visited.Add returns false for a node already handled, so a node reached twice
            // through shared links or a loop is not recursed into again.
            if (node == null || !visited.Add(node)) return;
            // Each node starts from its own values and then adds each child's total once that
            // child is computed. Example: leaves of 0.1 and 0.2 under a pipe of 0 give the pipe
            // 0.3, which its parent then adds.
            node.AccumulatedFlow = node.FlowRate;
            node.AccumulatedWeight = node.HydraulicWeight;
            foreach (var child in node.Children)
            {
                _Accumulate(child, visited);
                node.AccumulatedFlow += child.AccumulatedFlow;
                node.AccumulatedWeight += child.AccumulatedWeight;
            }
        }

        /// <summary>
        /// Constroi o grafo de rede hierarquico a partir dos tracos.
        /// </summary>
        public void BuildNetworkGraph()
        {
            // Relies on _endpoints, _analysisCache and _networkElementIds as left by
            // AnalyzeNetwork.
            _allNodes.Clear();
            _rootNode = null;
            _ramais.Clear();

            // One node map shared by every trace, so traces reaching the same element reuse its
            // node.
            var nodeMap = new Dictionary<ElementId, NetworkNode>();
            var junctions = new Dictionary<ElementId, int>();

            int ramalId = 0;
            foreach (var ep in _endpoints)
            {
                var elem = _doc.GetElement(ep.ElementId);
                if (elem == null) continue;

                ConnectorAnalysis analysis;
                // Uncached endpoints are analyzed with radius zero, which counts no symbolic
                // links.
                if (!_analysisCache.TryGetValue(ep.ElementId, out analysis))
                {
                    analysis = _AnalyzeElementConnectors(elem, 0);
                }

                // Ids increase only for endpoints whose element still exists, so they stay
                // consecutive.
                ramalId++;
                var ramal = _TracePath(elem, analysis, ramalId, nodeMap);
                _ramais.Add(ramal);

                if (ramal.EndType == "juncao" && ramal.EndElementId != null)
                {
                    if (!junctions.ContainsKey(ramal.EndElementId))
                        junctions[ramal.EndElementId] = 0;
                    junctions[ramal.EndElementId]++;
                }
            }

            // Traces stop at the first junction, so the stretches between junctions are joined
            // here before a root is chosen.
            _LinkJunctions(nodeMap);
            _allNodes = nodeMap.Values.ToList();

            // Preferred root is a parentless node that did not start a trace, with the most
            // children; ties go to the first in enumeration order.
            _rootNode = _allNodes
                .Where(n => n.Parent == null && !n.IsEndpoint)
                .OrderByDescending(n => n.Children.Count)
                .FirstOrDefault();

            if (_rootNode == null)
            {
                // Fallback when every parentless node is an endpoint, e.g. only isolated elements;
                // stays null for an empty map.
                _rootNode = _allNodes.FirstOrDefault(n => n.Parent == null);
            }

            if (_rootNode != null)
            {
                // Only the chosen root is flagged as source.
                _rootNode.IsSource = true;
            }
        }

        /// <summary>
        /// Liga as juncoes que ficaram sem pai: cada ramal para na primeira juncao, entao os trechos
        /// entre juncoes sao percorridos aqui, a partir de cada juncao sem pai, ate um no ja existente
        /// ou a proxima juncao (que passa a ser o pai). Nao liga o que fecharia um ciclo. As juncoes que
        /// levam a uma ponta livre que nao e aparelho (a alimentacao) vao por ultimo: ficam como raiz.
        /// </summary>
        private void _LinkJunctions(Dictionary<ElementId, NetworkNode> nodeMap)
        {
            // Non-fixture endpoints stand for feed points; a junction whose subtree reaches one is
            // handled last so it tends to remain a root.
            var sources = new HashSet<ElementId>(_endpoints.Where(ep => ep.Category != "Fixture").Select(ep => ep.ElementId));
            // Repeats passes until one links nothing; each link restarts the scan because parents
            // and the node map have changed.
            bool linked = true;
            while (linked)
            {
                linked = false;
                // Candidates are parentless nodes that already have children; the stable OrderBy
                // moves source-bearing ones to the end.
                var junctions = nodeMap.Values.Where(n => n.Parent == null && n.Children.Count > 0)
                    .OrderBy(n => _SubtreeContains(n, sources) ? 1 : 0).ToList();
                foreach (var junction in junctions)
                {
                    var elem = _doc.GetElement(junction.ElementId);
                    if (elem == null) continue;

                    // Only physically connected connectors are followed; virtual connections are
                    // not walked from junctions.
                    foreach (var conn in _GetConnectors(elem).Where(c => c.IsConnected))
                    {
                        Connector incoming;
                        Element current = _GetConnectedElement(conn, out incoming);
                        // Neighbours outside the collected network are ignored.
                        if (current == null || !_networkElementIds.Contains(current.Id)) continue;
                        // A neighbour that is already this junction's child is the way its ramal
                        // arrived and is not walked again.
                        if (nodeMap.TryGetValue(current.Id, out var known) && known.Parent == junction) continue;

                        var chain = new List<NetworkNode>();
                        // The junction seeds the seen set so the walk cannot come back through it.
                        var seen = new HashSet<ElementId> { junction.ElementId };
                        NetworkNode target = null;
                        while (current != null && seen.Add(current.Id))
                        {
                            // Reaching any element already in the map ends the walk, with that
                            // node as the target.
                            if (nodeMap.TryGetValue(current.Id, out target)) break;
                            var connected = _GetConnectors(current).Where(c => c.IsConnected).ToList();
                            // Three or more physical connections mark the next junction, created
                            // as a new target node; unlike _TracePath, this count ignores symbolic
                            // links.
                            if (connected.Count >= 3)
                            {
                                target = _CreateNodeFromElement(current);
                                break;
                            }
                            // Plain elements between junctions become chain nodes, in walk order.
                            chain.Add(_CreateNodeFromElement(current));

                            Element next = null;
                            Connector nextIncoming = null;
                            foreach (var c in connected)
                            {
                                // The entry connector is skipped so the walk keeps moving away
                                // from where it came in.
                                if (incoming != null && c.Id == incoming.Id) continue;
                                Connector rc;
                                var e = _GetConnectedElement(c, out rc);
                                if (e != null && _networkElementIds.Contains(e.Id)) { next = e; nextIncoming = rc; break; }
                            }
                            current = next;
                            incoming = nextIncoming;
                        }

                        // A walk that dead-ends or revisits an element without reaching a target
                        // links nothing.
                        if (target == null) continue;
                        bool cycle = false;
                        // If the junction is among the target's ancestors, making the target its
                        // parent would close a loop.
                        for (var a = target; a != null; a = a.Parent)
                            if (a == junction) { cycle = true; break; }
                        if (cycle) continue;

                        // New junction targets enter the map here and can be handled as parentless
                        // junctions in later passes.
                        nodeMap[target.ElementId] = target;
                        NetworkNode child = junction;
                        // Links junction, chain nodes and target so each becomes the parent of the
                        // one before. Example: junction J, pipes P1, P2 and target T give J.Parent
                        // = P1, P1.Parent = P2, P2.Parent = T.
                        foreach (var node in chain.Append(target))
                        {
                            nodeMap[node.ElementId] = node;
                            child.Parent = node;
                            node.Children.Add(child);
                            child = node;
                        }
                        linked = true;
                        // One link per pass; the outer loop then recomputes the candidates.
                        break;
                    }
                    if (linked) break;
                }
            }
        }

        private static bool _SubtreeContains(NetworkNode node, HashSet<ElementId> ids)
        {
            // Iterative depth-first search, including the start node; the visited set keeps shared
            // or looping children from being scanned twice.
            var stack = new Stack<NetworkNode>(new[] { node });
            var visited = new HashSet<NetworkNode>();
            while (stack.Count > 0)
            {
                var n = stack.Pop();
                if (!visited.Add(n)) continue;
                if (ids.Contains(n.ElementId)) return true;
                foreach (var c in n.Children) stack.Push(c);
            }
            return false;
        }

        /// <summary>
        /// Cria um no a partir do elemento com todas as propriedades extraidas.
        /// </summary>
        private NetworkNode _CreateNodeFromElement(Element elem)
        {
            // Elements with neither a point nor a curve location are placed at the origin.
            XYZ position = XYZ.Zero;
            // Point-based elements use their insertion point; curve-based ones use the midpoint at
            // normalized parameter 0.5.
            if (elem.Location is LocationPoint locPoint)
                position = locPoint.Point;
            else if (elem.Location is LocationCurve locCurve)
                position = locCurve.Curve.Evaluate(0.5, true);

            // Diameter is in millimetres, length and elevation in metres, e.g. Z of 10 ft gives
            // ElevationM 3.048. FittingType holds the element name only for fittings and
            // accessories.
            return new NetworkNode
            {
                ElementId = elem.Id,
                ElementName = elem.Name ?? "",
                Category = _GetCategoryString(elem),
                FittingType = _GetCategoryString(elem) is "Fitting" or "Accessory" ? elem.Name ?? "" : "",
                Position = position,
                IsEndpoint = false,
                IsSource = false,
                PipeDiameter = _GetPipeDiameter(elem),
                PipeLength = _GetPipeLength(elem),
                Material = _GetPipeMaterial(elem),
                SystemClassification = _GetSystemClassification(elem),
                ElevationM = position.Z * 0.3048
            };
        }

        /// <summary>
        /// Converte a categoria do elemento para string simplificada.
        /// </summary>
        private string _GetCategoryString(Element elem)
        {
            // A null element or category gives "Unknown".
            if (elem?.Category == null) return "Unknown";
            long catId = elem.Category.Id.ValorId();
            // Pipes and flex pipes both map to "Pipe", so later filters treat them alike.
            if (catId == (long)BuiltInCategory.OST_PipeCurves || catId == (long)BuiltInCategory.OST_FlexPipeCurves)
                return "Pipe";
            else if (catId == (long)BuiltInCategory.OST_PipeFitting)
                return "Fitting";
            else if (catId == (long)BuiltInCategory.OST_PipeAccessory)
                return "Accessory";
            else if (catId == (long)BuiltInCategory.OST_PlumbingFixtures)
                return "Fixture";
            else if (catId == (long)BuiltInCategory.OST_MechanicalEquipment)
                return "Equipment";
            // Other categories keep their own display name.
            return elem.Category.Name ?? "Unknown";
        }

        /// <summary>
        /// Extrai a classificacao do sistema MEP do elemento.
        /// </summary>
        private string _GetSystemClassification(Element elem)
        {
            // Tries sources in order and returns the first non-empty value, or "" if none yields
            // one.
            if (elem == null) return "";

            // First the element's own built-in classification parameter.
            var param = elem.get_Parameter(BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM);
            if (param != null)
            {
                string val = param.AsString();
                if (!string.IsNullOrEmpty(val)) return val;
            }

            // For pipes, next the classification of the piping system's type.
            if (elem is Pipe pipe)
            {
                var sysType = _doc.GetElement((pipe as MEPCurve)?.MEPSystem?.GetTypeId() ?? ElementId.InvalidElementId);
                if (sysType != null)
                {
                    var sysParam = sysType.get_Parameter(BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM);
                    if (sysParam != null)
                    {
                        string sysVal = sysParam.AsString();
                        if (!string.IsNullOrEmpty(sysVal)) return sysVal;
                    }
                }
            }

            // Then these named parameters in order, reading text or, failing that, the formatted
            // value.
            string[] paramNames = { "Classificacao do sistema", "System Classification", "Classificacao", "System Type" };
            foreach (var pname in paramNames)
            {
                var p = elem.LookupParameter(pname);
                if (p != null)
                {
                    string v = p.AsString() ?? p.AsValueString();
                    if (!string.IsNullOrEmpty(v)) return v;
                }
            }

            // Last, a family instance takes the classification of the first connector whose system
            // has a non-empty one.
            if (elem is FamilyInstance fi)
            {
                if (fi.MEPModel?.ConnectorManager?.Connectors != null)
                {
                    foreach (Connector c in fi.MEPModel.ConnectorManager.Connectors)
                    {
                        if (c.MEPSystem != null)
                        {
                            var p = (c.MEPSystem as Element).get_Parameter(BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM);
                            if (p != null)
                            {
                                string v = p.AsString();
                                if (!string.IsNullOrEmpty(v)) return v;
                            }
                        }
                    }
                }
            }

            return "";
        }

        /// <summary>
        /// Obtem o diametro do duto/tubo em milimetros.
        /// </summary>
        private double _GetPipeDiameter(Element elem)
        {
            // Returns millimetres, or 0 when nothing is found.
            if (elem == null) return 0;

            // The pipe diameter parameter first, then the generic curve diameter.
            var p = elem.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
            if (p != null && p.HasValue) return p.AsDouble() * FEET_TO_MM;

            var p2 = elem.get_Parameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM);
            if (p2 != null && p2.HasValue) return p2.AsDouble() * FEET_TO_MM;

            var connectors = _GetConnectors(elem);
            foreach (var conn in connectors)
            {
                // Fallback for fittings and other family instances: the first round connector's
                // radius doubled. Example: radius 0.082 ft gives about 50 mm.
                if (conn.Shape == ConnectorProfileType.Round)
                {
                    return conn.Radius * 2 * FEET_TO_MM;
                }
            }

            return 0;
        }

        /// <summary>
        /// Obtem o comprimento do elemento MEP em metros.
        /// </summary>
        private double _GetPipeLength(Element elem)
        {
            // Returns metres; 0 for elements with neither a length parameter nor a curve location.
            if (elem == null) return 0;

            var p = elem.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH);
            // Feet to metres at 0.3048, e.g. 3.281 ft gives about 1.0 m.
            if (p != null && p.HasValue) return p.AsDouble() * 0.3048;

            if (elem.Location is LocationCurve locCurve)
            {
                return locCurve.Curve.Length * 0.3048;
            }

            return 0;
        }

        /// <summary>
        /// Obtem o material do duto/tubo.
        /// </summary>
        private string _GetPipeMaterial(Element elem)
        {
            if (elem == null) return "";

            // Tries the system material parameter, then the type name, the type mark and the
            // element name; the last three are parsed for known material words.
            var param = elem.get_Parameter(BuiltInParameter.RBS_SYSTEM_MATERIAL_PARAM);
            if (param != null)
            {
                string val = param.AsValueString();
                if (!string.IsNullOrEmpty(val)) return val;
            }

            var typeId = elem.GetTypeId();
            if (typeId != null && typeId != ElementId.InvalidElementId)
            {
                var elemType = _doc.GetElement(typeId);
                if (elemType != null)
                {
                    string typeName = _ExtractMaterialFromString(elemType.Name ?? "");
                    if (!string.IsNullOrEmpty(typeName)) return typeName;

                    var typeParam = elemType.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_MARK);
                    if (typeParam != null)
                    {
                        string val = _ExtractMaterialFromString(typeParam.AsString() ?? "");
                        if (!string.IsNullOrEmpty(val)) return val;
                    }
                }
            }

            string elemName = _ExtractMaterialFromString(elem.Name ?? "");
            if (!string.IsNullOrEmpty(elemName)) return elemName;

            return "";
        }

        /// <summary>
        /// Extrai material de uma string (nome do tipo ou parametro).
        /// </summary>
        private string _ExtractMaterialFromString(string text)
        {
            // Empty or null text yields "".
            if (string.IsNullOrEmpty(text)) return "";
            string upper = text.ToUpperInvariant();

            // Order matters: "CPVC" is tested before "PVC" because it contains it, and "GALV" is
            // only reached after the iron and steel words, so "ACO GALVANIZADO" yields "Aco".
            if (upper.Contains("CPVC")) return "CPVC";
            if (upper.Contains("PVC")) return "PVC";
            if (upper.Contains("PPR")) return "PPR";
            if (upper.Contains("COBRE") || upper.Contains("COPPER")) return "Cobre";
            if (upper.Contains("FERRO") || upper.Contains("IRON")) return "Ferro";
            if (upper.Contains("ACO") || upper.Contains("STEEL")) return "Aco";
            if (upper.Contains("PEAD") || upper.Contains("HDPE")) return "PEAD";
            if (upper.Contains("GALV")) return "Galvanizado";

            return "";
        }

        /// <summary>
        /// Gera resumo da analise para exibicao.
        /// </summary>
        public string GetNetworkSummary()
        {
            // Reads state from the last run; lines are joined with "\n", and entries starting with
            // "\n" add an extra blank line.
            var lines = new List<string>();
            lines.Add("=== RESUMO DA REDE HIDRAULICA ===");
            lines.Add("");
            lines.Add($"Elementos MEP no modelo: {_networkElements.Count}");
            lines.Add($"Pontos finais: {_endpoints.Count}");
            int symbolicCount = _endpoints.Count(e => e.Type == EndpointType.SingleConnectorSymbolic);
            // The symbolic sub-count appears only when it is non-zero.
            if (symbolicCount > 0) lines.Add($"  - Simbolicamente conectados: {symbolicCount}");
            lines.Add($"Possiveis erros de modelagem: {_possibleErrors.Count}");

            // The ramal list appears only after a graph build produced traces.
            if (_ramais.Count > 0)
            {
                lines.Add("");
                lines.Add($"Ramais tracados: {_ramais.Count}");
                foreach (var r in _ramais)
                {
                    lines.Add($"  Ramal {r.Id}: {r.StartElementName} -> {r.EndElementName} ({r.EndType}, {r.StepCount} passos)");
                }
            }

            lines.Add("");
            lines.Add($"Nos no grafo: {_allNodes.Count}");
            lines.Add($"  - Pipe:      {_allNodes.Count(n => n.Category == "Pipe")}");
            lines.Add($"  - Fitting:   {_allNodes.Count(n => n.Category == "Fitting")}");
            lines.Add($"  - Accessory: {_allNodes.Count(n => n.Category == "Accessory")}");
            lines.Add($"  - Fixture:   {_allNodes.Count(n => n.Category == "Fixture")}");
            lines.Add($"  - Equipment: {_allNodes.Count(n => n.Category == "Equipment")}");

            if (_rootNode != null)
            {
                lines.Add($"\nRaiz: {_rootNode.ElementName} (Id: {_rootNode.ElementId.ValorId()})");
            }
            else
            {
                lines.Add("\nRaiz: NAO ENCONTRADA");
            }

            // Distinct non-empty classifications, sorted, each listed with its node count.
            var systemTags = _allNodes
                .Where(n => !string.IsNullOrEmpty(n.SystemClassification))
                .Select(n => n.SystemClassification)
                .Distinct()
                .OrderBy(s => s)
                .ToList();

            if (systemTags.Any())
            {
                lines.Add("");
                lines.Add("Sistemas:");
                foreach (var sys in systemTags)
                {
                    int count = _allNodes.Count(n => n.SystemClassification == sys);
                    lines.Add($"  - {sys}: {count} nos");
                }
            }

            return string.Join("\n", lines);
        }

        /// <summary>
        /// Retorna endpoints filtrados por classificacao de sistema.
        /// </summary>
        public List<EndpointInfo> GetEndpointsBySystem(string systemClassification)
        {
            // A null or empty filter returns a copy of all endpoints, so changing the result does
            // not touch _endpoints.
            if (string.IsNullOrEmpty(systemClassification))
                return new List<EndpointInfo>(_endpoints);

            // Classification is read again from the model for each endpoint; deleted elements are
            // dropped, and the test is a case-insensitive substring, e.g. "cold" matches "Domestic
            // Cold Water".
            return _endpoints.Where(ep =>
            {
                var elem = _doc.GetElement(ep.ElementId);
                if (elem == null) return false;
                string sys = _GetSystemClassification(elem);
                return sys.IndexOf(systemClassification, StringComparison.OrdinalIgnoreCase) >= 0;
            }).ToList();
        }

        /// <summary>
        /// Obtem a profundidade de um no na hierarquia (0 = raiz).
        /// </summary>
        public int GetNodeDepth(NetworkNode node)
        {
            // Counts parent hops: the root gives 0 and its direct child 1.
            int depth = 0;
            var current = node;
            while (current.Parent != null)
            {
                depth++;
                current = current.Parent;
                // Guard against parent loops; in that case the result stops at 10001.
                if (depth > 10000) break;
            }
            return depth;
        }

        /// <summary>
        /// Retorna o caminho de um no ate a raiz.
        /// </summary>
        public List<NetworkNode> GetPathToRoot(NetworkNode node)
        {
            var path = new List<NetworkNode>();
            var current = node;
            // Visited ids end the walk if parents form a loop.
            var visited = new HashSet<ElementId>();
            while (current != null)
            {
                if (visited.Contains(current.ElementId)) break;
                visited.Add(current.ElementId);
                // The path starts with the given node and ends with the topmost ancestor reached;
                // a null node gives an empty list.
                path.Add(current);
                current = current.Parent;
            }
            return path;
        }
    }
}
