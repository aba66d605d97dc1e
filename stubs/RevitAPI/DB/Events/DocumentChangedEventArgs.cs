// Stand-in do RevitAPI: argumentos do evento Application.DocumentChanged.
using System;

namespace Autodesk.Revit.DB.Events
{
    public class DocumentChangedEventArgs : EventArgs
    {
    }
}
