using System;
using System.Windows;
using System.Reflection;

//
// General Information about an assembly is controlled through the following
// set of attributes. Change these attribute values to modify the information
// associated with an assembly.
//

[assembly: AssemblyTitle("OrthodonticPhotoGallery")]
[assembly: AssemblyDescription("Orthodontic Photo Gallery")]
[assembly: AssemblyConfiguration("")]
[assembly: AssemblyCompany("Lumen Dental Software Ltd.")]
[assembly: AssemblyProduct("Orthodontic Photo Gallery")]
[assembly: AssemblyCopyright("Copyright © Lumen Dental Software Ltd.")]
[assembly: AssemblyTrademark("")]
[assembly: AssemblyCulture("")]

[assembly: ThemeInfo(
    ResourceDictionaryLocation.None, //where theme specific resource dictionaries are located
                                     //(used if a resource is not found in the page,
                                     // or application resource dictionaries)
    ResourceDictionaryLocation.SourceAssembly //where the generic resource dictionary is located
                                              //(used if a resource is not found in the page,
                                              // app, or any theme specific resource dictionaries)
)]

//
// Version information for an assembly consists of the following four values:
//
//      Major Version
//      Minor Version 
//      Build Number
//      Revision
//
[assembly: AssemblyVersion("1.11.0.0")]
[assembly: AssemblyFileVersion("1.11.0.0")]
