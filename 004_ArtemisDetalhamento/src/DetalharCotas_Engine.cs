/*
 * Declares two internal enums: which kind of view is being dimensioned, with NaoSuportado for
 * anything else, and a pipe's direction class, with Ignorado.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.ApplicationServices;
using Artemis.BackEnd.Detalhamento;
using Artemis.FrontEnd.Shared;

namespace DetalharCotas
{
    // --- ENUMS AUXILIARES ---
    
    enum ModoDimensionamento
    {
        Planta,
        CorteElevacao,
        Vista3D,
        NaoSuportado
    }
    
    enum DirecaoTubo
    {
        Horizontal,
        Vertical,
        Diagonal,
        Ignorado
    }

}
