// Stand-in for Autodesk AutoCAD (AcMgd.dll / AcCoreMgd.dll): Autodesk.AutoCAD.Runtime, the plug-in entry points.
using System;

namespace Autodesk.AutoCAD.Runtime
{
    /// <summary>The plug-in's entry class (named by [assembly: ExtensionApplication]).</summary>
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExtensionApplicationAttribute : Attribute
    {
        public ExtensionApplicationAttribute(Type type) { Type = type; }
        public Type Type { get; }
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
        public string GlobalName { get; }
    }
}
