// Stand-in do RevitAPI: atributos dos comandos externos.
using System;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }
    public enum RegenerationOption { Manual }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute { public TransactionAttribute(TransactionMode modo) { Mode = modo; } public TransactionMode Mode { get; } }

    [AttributeUsage(AttributeTargets.Class)]
    public class RegenerationAttribute : Attribute { public RegenerationAttribute(RegenerationOption opcao) { Option = opcao; } public RegenerationOption Option { get; } }
}
