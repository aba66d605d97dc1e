// Stand-in do RevitAPI: caminho de modelo (só guarda o caminho do arquivo).
namespace Autodesk.Revit.DB
{
    public class ModelPath
    {
        public ModelPath(string caminho) { Caminho = caminho; }
        internal string Caminho { get; }
    }

    public static class ModelPathUtils
    {
        public static ModelPath ConvertUserVisiblePathToModelPath(string caminho) => new ModelPath(caminho);
    }
}
