// Stand-in do RevitAPIUI: argumentos do evento Idling.
using System;

namespace Autodesk.Revit.UI.Events
{
    public class IdlingEventArgs : EventArgs
    {
    }
}
