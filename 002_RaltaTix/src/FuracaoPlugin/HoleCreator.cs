using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;

namespace FuracaoPlugin
{
    public class HoleCreator
    {
        /// <summary>
        /// Target document; every lookup and creation below runs against it.
        /// </summary>
        private Document _doc;
        /// <summary>
        /// Shared configuration object; Shape can be changed by EnsureMaterialsAndSystemsExist,
        /// which the caller will see.
        /// </summary>
        private HoleConfiguration _config;
        
        // Owned Types & Systems
        private DuctType _rectTypeViga;
        /// <summary>
        /// The Viga/Laje pairs are picked by Interference.IsSlab in CreateElement; all four stay
        /// null until setup runs.
        /// </summary>
        private DuctType _rectTypeLaje;
        private PipeType _circTypeViga;
        private PipeType _circTypeLaje;
        /// <summary>
        /// InvalidElementId here makes CreateElement skip the matching branch.
        /// </summary>
        private ElementId _sysIdRect;
        private ElementId _sysIdCirc;

        // Shaft
        private DuctType _shaftTypeViga;
        private DuctType _shaftTypeLaje;
        private ElementId _sysIdShaft;

        public HoleCreator(Document doc, HoleConfiguration config)
        {
            _doc = doc;
            _config = config;
        }

        /// <summary>
        /// Idempotent by name: each lookup reuses an element named with the discipline suffix, so
        /// repeated calls do not duplicate materials, systems or types.
        /// </summary>
        public void EnsureMaterialsAndSystemsExist()
        {
            string disc = _config.Discipline;

            // 1. Materials
            Material mat = new FilteredElementCollector(_doc) // NOSONAR
                .OfClass(typeof(Material)).Cast<Material>().FirstOrDefault(m => m.Name == $"Artemis_Mat_{disc}");
            // Created only when missing; an existing material keeps whatever color and
            // transparency it already has.
            if (mat == null)
            {
                ElementId matId = Material.Create(_doc, $"Artemis_Mat_{disc}");
                mat = _doc.GetElement(matId) as Material;
                if (disc == "HID")
                    mat.Color = new Autodesk.Revit.DB.Color(0, 0, 255); // Azul
                else if (disc == "SAN")
                    mat.Color = new Autodesk.Revit.DB.Color(0, 255, 0); // Verde
                else
                    mat.Color = new Autodesk.Revit.DB.Color(255, 0, 0); // Vermelho
                // Half transparent so the host structure stays visible through the hole element.
                mat.Transparency = 50;
            }

            // 2. Mechanical System (Ducts - Retangular & Circular)
            MechanicalSystemType sysDuto = new FilteredElementCollector(_doc) // NOSONAR
                .OfClass(typeof(MechanicalSystemType)).Cast<MechanicalSystemType>().FirstOrDefault(s => s.Name == $"Artemis_SysDuto_{disc}");
            if (sysDuto == null)
            {
                // Any existing MechanicalSystemType serves as the template; only its name and
                // material are changed on the copy.
                MechanicalSystemType baseSys = new FilteredElementCollector(_doc) // NOSONAR
                    .OfClass(typeof(MechanicalSystemType)).FirstOrDefault(x => x is ElementType) as MechanicalSystemType;
                
                if (baseSys != null)
                {
                    sysDuto = baseSys.Duplicate($"Artemis_SysDuto_{disc}") as MechanicalSystemType;
                    // Falls back to a parameter named "Material" when the built-in one is absent;
                    // if neither is writable, the system keeps the template's material.
                    Parameter p = sysDuto.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM) ?? (Parameter)sysDuto.LookupParameter("Material");
                    if (p != null && !p.IsReadOnly) p.Set(mat.Id);
                }
                else
                {
                    _sysIdRect = ElementId.InvalidElementId;
                    _config.Shape = HoleShape.Circular; // Fallback
                }
            }

            // 3. Piping System (Pipes)
            PipingSystemType sysTubo = new FilteredElementCollector(_doc) // NOSONAR
                .OfClass(typeof(PipingSystemType)).Cast<PipingSystemType>().FirstOrDefault(s => s.Name == $"Artemis_SysTubo_{disc}");
            if (sysTubo == null)
            {
                PipingSystemType baseSys = new FilteredElementCollector(_doc) // NOSONAR
                    .OfClass(typeof(PipingSystemType)).FirstOrDefault(x => x is ElementType) as PipingSystemType;
                
                if (baseSys != null)
                {
                    // Unlike the duct system, the piping system is given no material.
                    sysTubo = baseSys.Duplicate($"Artemis_SysTubo_{disc}") as PipingSystemType;
                }
            }

            // Invalid ids mark systems that could not be found or made; CreateElement checks these
            // before creating.
            _sysIdRect = sysDuto?.Id ?? ElementId.InvalidElementId;
            _sysIdCirc = sysTubo?.Id ?? ElementId.InvalidElementId;

            // 4. Element Types (Metadata)
            _rectTypeViga = ObterOuCriarDuctType($"Artemis_Furo_Viga_{disc}");
            _rectTypeLaje = ObterOuCriarDuctType($"Artemis_Furo_Laje_{disc}");
            _circTypeViga = ObterOuCriarPipeType($"Artemis_Furo_Viga_{disc}");
            _circTypeLaje = ObterOuCriarPipeType($"Artemis_Furo_Laje_{disc}");

            // Shaft Material & System
            Material matShaft = new FilteredElementCollector(_doc) // NOSONAR
                .OfClass(typeof(Material)).Cast<Material>().FirstOrDefault(m => m.Name == "Artemis_Mat_Shaft");
            if (matShaft == null)
            {
                ElementId matId = Material.Create(_doc, "Artemis_Mat_Shaft");
                matShaft = _doc.GetElement(matId) as Material;
                matShaft.Color = new Autodesk.Revit.DB.Color(30, 30, 30);
                matShaft.Transparency = 30;
            }

            MechanicalSystemType sysShaft = new FilteredElementCollector(_doc) // NOSONAR
                .OfClass(typeof(MechanicalSystemType)).Cast<MechanicalSystemType>().FirstOrDefault(s => s.Name == "Artemis_Sys_Shaft");
            if (sysShaft == null)
            {
                MechanicalSystemType baseSys = new FilteredElementCollector(_doc) // NOSONAR
                    .OfClass(typeof(MechanicalSystemType)).FirstOrDefault(x => x is ElementType) as MechanicalSystemType;
                if (baseSys != null)
                {
                    sysShaft = baseSys.Duplicate("Artemis_Sys_Shaft") as MechanicalSystemType;
                    Parameter p = sysShaft.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM) ?? (Parameter)sysShaft.LookupParameter("Material");
                    if (p != null && !p.IsReadOnly) p.Set(matShaft.Id);
                }
            }
            _sysIdShaft = sysShaft?.Id ?? ElementId.InvalidElementId;

            // Shaft types are also discipline-independent.
            _shaftTypeViga = ObterOuCriarDuctType("Shaft Viga");
            _shaftTypeLaje = ObterOuCriarDuctType("Shaft Laje");
        }

        /// <summary>
        /// Returns a rectangular duct type with this name, creating it by duplicating the first
        /// rectangular type found.
        /// </summary>
        private DuctType ObterOuCriarDuctType(string name)
        {
            DuctType type = new FilteredElementCollector(_doc) // NOSONAR
                .OfClass(typeof(DuctType)).Cast<DuctType>().FirstOrDefault(x => x.Name == name && x.Shape == ConnectorProfileType.Rectangular);
            if (type != null) return type;

            // A same-named round or oval type is removed so the duplicate below does not clash
            // with it; a failed delete is ignored.
            DuctType rounded = new FilteredElementCollector(_doc) // NOSONAR
                .OfClass(typeof(DuctType)).Cast<DuctType>().FirstOrDefault(x => x.Name == name && x.Shape != ConnectorProfileType.Rectangular);
            if (rounded != null)
            {
                try { _doc.Delete(rounded.Id); } catch { }
            }

            DuctType baseType = new FilteredElementCollector(_doc) // NOSONAR
                .OfClass(typeof(DuctType)).Cast<DuctType>().FirstOrDefault(x => x.Shape == ConnectorProfileType.Rectangular);
            // Holes need width and height parameters, so only a rectangular base type will do.
            if (baseType == null) throw new Exception("Seu template não tem nenhum tipo de Duto RETANGULAR para gerar furos.");
            
            return baseType.Duplicate(name) as DuctType;
        }

        /// <summary>
        /// Matches by name alone; the base type is the first PipeType in the document.
        /// </summary>
        private PipeType ObterOuCriarPipeType(string name)
        {
            PipeType type = new FilteredElementCollector(_doc) // NOSONAR
                .OfClass(typeof(PipeType)).Cast<PipeType>().FirstOrDefault(x => x.Name == name);
            if (type != null) return type;

            PipeType baseType = new FilteredElementCollector(_doc) // NOSONAR
                .OfClass(typeof(PipeType)).FirstOrDefault(x => x is ElementType) as PipeType;
            if (baseType == null) throw new Exception("Seu template não tem nenhum tipo de Tubo para gerar furos circulares.");
            
            return baseType.Duplicate(name) as PipeType;
        }

        /// <summary>
        /// Returns the id of a duct or pipe spanning the hole along HoleDirection. Shaft takes
        /// priority, then rectangular, and circular is the final fallback.
        /// </summary>
        public ElementId CreateElement(Interference inf)
        {
            // Usar o nível da vista ativa ou o primeiro nível do projeto
            Level levelTarget = null;
            // Views without an associated level, or a view whose level cannot be read, leave this
            // null; the first level in the document is used instead.
            try { levelTarget = _doc.ActiveView?.GenLevel; } catch { }
            
            if (levelTarget == null)
                levelTarget = new FilteredElementCollector(_doc) // NOSONAR
                    .OfClass(typeof(Level)).Cast<Level>().FirstOrDefault();
                
            if (levelTarget == null) throw new Exception("Não foi possível encontrar nenhum Nível válido no projeto.");

            // Endpoints sit half the length either side of the center. Example: HoleLength 2 ft
            // with direction (0,0,1) spans center z−1 to z+1. The span equals HoleLength only when
            // HoleDirection has unit length.
            XYZ p1 = inf.CenterPoint - (inf.HoleDirection * (inf.HoleLength / 2.0));
            XYZ p2 = inf.CenterPoint + (inf.HoleDirection * (inf.HoleLength / 2.0));

            // Without a shaft system, shaft interferences fall through to the rectangular or
            // circular branches.
            if (inf.IsShaft && _sysIdShaft != ElementId.InvalidElementId)
            {
                if (_shaftTypeViga != null || _shaftTypeLaje != null)
                {
                    DuctType dt = (inf.IsSlab ? _shaftTypeLaje : _shaftTypeViga);
                    Duct d = Duct.Create(_doc, _sysIdShaft, dt.Id, levelTarget.Id, p1, p2);
                    try
                    {
                        // Sizes are in Revit's internal feet with a 0.05 ft (15.24 mm) floor. If
                        // setting fails, the duct keeps its type's default size.
                        d.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM).Set(Math.Max(inf.HoleWidth, 0.05)); 
                        d.get_Parameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM).Set(Math.Max(inf.HoleHeight, 0.05)); 
                    }
                    catch { }
                    return d.Id;
                }
            }

            // Skipped when Shape is not Rectangular or no duct system exists, leaving the circular
            // block below.
            if (_config.Shape == HoleShape.Rectangular && _sysIdRect != ElementId.InvalidElementId)
            {
                if (_rectTypeViga != null || _rectTypeLaje != null)
                {
                    DuctType dt = (inf.IsSlab ? _rectTypeLaje : _rectTypeViga);
                    Duct d = Duct.Create(_doc, _sysIdRect, dt.Id, levelTarget.Id, p1, p2);
                    try
                    {
                        d.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM).Set(Math.Max(inf.HoleWidth, 0.05)); 
                        d.get_Parameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM).Set(Math.Max(inf.HoleHeight, 0.05)); 
                    }
                    catch { }
                    return d.Id;
                }
            }

            // Circular
            {
                // Throws rather than falling back, because this is the last branch.
                PipeType pt = (inf.IsSlab ? _circTypeLaje : _circTypeViga);
                if (pt == null) throw new Exception("Tipo de tubo circular ArtemisX não inicializado.");
                if (_sysIdCirc == ElementId.InvalidElementId) throw new Exception("Sistema hidráulico Artemis_SysTubo não foi criado.");

                // Feet to millimetres. Example: width 0.3 ft, height 0.2 ft gives max 0.3 × 304.8
                // = 91.44 mm, and the next listed size is 100 mm.
                double reqMM = Math.Max(inf.HoleWidth, inf.HoleHeight) * 304.8;
                double[] stdDiams = new double[] { 32, 40, 50, 75, 100, 150, 200, 250, 300, 400 };
                // Picks the smallest listed diameter not below the request; any request up to 32
                // mm, including zero, gets 32.
                double diamMM = stdDiams.FirstOrDefault(c => c >= reqMM);
                // Requests above 400 mm match nothing, so FirstOrDefault gives 0 and the exact
                // size is used, e.g. 500 mm.
                if (diamMM == 0) diamMM = reqMM;

                // Both ends shift by 0.0016 ft (about 0.49 mm) on every axis, so the pipe axis is
                // slightly off the computed center.
                XYZ microOffset = new XYZ(0.0016, 0.0016, 0.0016); 
                XYZ cp1 = p1 + microOffset;
                XYZ cp2 = p2 + microOffset;

                Pipe pipe = Pipe.Create(_doc, _sysIdCirc, pt.Id, levelTarget.Id, cp1, cp2);
                if (pipe == null) throw new Exception("Pipe.Create retornou null.");

                try
                {
                    // Converts back to feet for the API; if setting fails, the pipe keeps its
                    // type's default diameter.
                    pipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(diamMM / 304.8);
                }
                catch { }
                
                return pipe.Id;
            }
        }
    }
}
