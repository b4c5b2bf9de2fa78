using System.Reflection;

[assembly: AssemblyTitle ("ScreenTransfer")]
[assembly: AssemblyDescription ("")]
[assembly: AssemblyConfiguration ("")]
[assembly: AssemblyCompany ("")]
[assembly: AssemblyProduct ("")]
[assembly: AssemblyCopyright ("")]
[assembly: AssemblyTrademark ("")]
[assembly: AssemblyCulture ("")]
[assembly: AssemblyVersion ("9.4.0.0")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo ("ScreenTransfer.Tests")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo ("Viewer")]
