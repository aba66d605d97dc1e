// Stand-in do RevitAPI (Autodesk.Revit.DB.Color): cor RGB.
namespace Autodesk.Revit.DB
{
    public class Color
    {
        public Color(byte vermelho, byte verde, byte azul) { Red = vermelho; Green = verde; Blue = azul; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        /// <summary>
        /// Always true here, unlike Revit, where an invalid color reports false.
        /// </summary>
        public bool IsValid => true;
    }
}
