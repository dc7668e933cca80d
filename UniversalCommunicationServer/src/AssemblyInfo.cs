using System;
using System.Reflection;
using System.Runtime.InteropServices;

// Allgemeine Informationen über eine Assembly werden über die folgenden 
// Attribute gesteuert. Ändern Sie diese Attributwerte, um die Informationen zu ändern,
// die einer Assembly zugeordnet sind.
[assembly: AssemblyTitle("UniversalCommunicationServer")]
[assembly: AssemblyDescription("")]
[assembly: AssemblyConfiguration("")]
[assembly: AssemblyCompany("Northwind Datentechnik AG")]
[assembly: AssemblyProduct("UniversalCommunicationServer")]
[assembly: AssemblyCopyright("2005 - 2009 by Northwind Datentechnik AG\r\nSoftware by Jane Roe and John Doe")]
[assembly: AssemblyTrademark("")]
[assembly: AssemblyCulture("")]		

// Durch Festlegen von ComVisible auf "false" werden die Typen in dieser Assembly unsichtbar 
// für COM-Komponenten.  Wenn Sie auf einen Typ in dieser Assembly von 
// COM aus zugreifen müssen, legen Sie das ComVisible-Attribut für diesen Typ auf "true" fest.
[assembly: ComVisible(true)]

// Die folgende GUID bestimmt die ID der Typbibliothek, wenn dieses Projekt für COM verfügbar gemacht wird
[assembly: Guid("2ea52f7c-6089-480d-8001-c2d17010dbc6")]

// Versionsinformationen für eine Assembly bestehen aus folgenden vier Werten:
//
//      Hauptversion
//      Nebenversion 
//      Buildnummer
//      Revision
//

[assembly: AssemblyVersion("1.1.4")]
[assembly: AssemblyFileVersion("1.1.4.0")]

[assembly: CLSCompliant(true)]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("UniversalCommunicationServer.Tests")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("UsmDevice")]
