/*
 * Exposes the version number of the running assembly.
 */
using System;
using System.Reflection;

namespace Orthodontic_Archiving.Methods
{
    public static class ApplicationInfo
    {
        public static Version Version => Assembly.GetExecutingAssembly().GetName().Version;
    }
}
