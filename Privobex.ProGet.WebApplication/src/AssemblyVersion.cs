using System.Reflection;
[assembly: AssemblyVersion("24.0.20.0")]
