using System;
using System.Reflection;
using System.Resources;
using System.Runtime.InteropServices;
using Privobex;

[assembly: AssemblyTitle("ProGet Service")]
[assembly: AssemblyDescription("")]
[assembly: AssemblyProduct("ProGet Service")]
[assembly: CLSCompliant(false)]

[assembly: AssemblyVersion("5.3.38.4")]
[assembly: AssemblyFileVersion("5.3.38.4")]
[assembly: AssemblyInformationalVersion("5.3.38")]
[assembly: ComVisible(false)]
[assembly: NeutralResourcesLanguage("en")]

#region Unexposed Assembly Info

[assembly: AssemblyTrademark("")]
[assembly: AssemblyCulture("")]


#endregion
