// Stand-in do RevitAPI (Autodesk.Revit.DB.ViewOrientation3D): olho, direção para cima e para a frente de uma vista 3D.
namespace Autodesk.Revit.DB
{
    public class ViewOrientation3D
    {
        public ViewOrientation3D(XYZ eyePosition, XYZ upDirection, XYZ forwardDirection)
        {
            EyePosition = eyePosition; UpDirection = upDirection; ForwardDirection = forwardDirection;
        }
        public XYZ EyePosition { get; }
        public XYZ UpDirection { get; }
        public XYZ ForwardDirection { get; }
    }
}
