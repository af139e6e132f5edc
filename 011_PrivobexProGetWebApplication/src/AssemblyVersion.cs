using System.Reflection;
[assembly: AssemblyVersion("3.4.5.6")]
