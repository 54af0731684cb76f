using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

using SelvoVan.AWPIConfiguration.AWPIClientConfiguration;
using SelvoVan.AWPIConfiguration.AWPICommonConfiguration;
using SelvoVan.AWPIConfiguration.AWPIServerConfiguration;

[assembly: AWPIClientConfiguration]

namespace SelvoVan.AWPIConfiguration.Example
{
    /// <summary>
    /// Server configuration object that the example finds when it scans its own folder.
    /// </summary>
    [AWPIServerConfiguration]
    public class ExampleServerConfiguration
    {
    }

    /// <summary>
    /// Example program that prints the AWPI configuration objects found in a folder.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Find and print the AWPI configuration objects.
        /// </summary>
        /// <param name="args">
        /// The folder to scan; the example's own folder when none is given.
        /// </param>
        public static void Main(string[] args)
        {
            // Show the library's trace on the console.
            Trace.Listeners.Add(new ConsoleTraceListener());

            // Scan the folder given, or the example's own folder.
            string objectDirectory = args.Length > 0 ? args[0] : Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            // Print each type found, one to a line.
            foreach (Type type in AWPIConfigurationDiscovery.FindAWPIConfigurationObjects(objectDirectory))
            {
                Console.WriteLine(type.AssemblyQualifiedName);
            }
        }
    }
}
