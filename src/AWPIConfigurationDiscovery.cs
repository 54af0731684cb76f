using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;

using SelvoVan.AWPIConfiguration.AWPICommonConfiguration.Properties;
using SelvoVan.AWPIConfiguration.AWPIClientConfiguration;
using SelvoVan.AWPIConfiguration.AWPIServerConfiguration;

namespace SelvoVan.AWPIConfiguration.AWPICommonConfiguration
{
    /// <summary>
    /// Class containing methods for discovering AWPI configuration objects.
    /// </summary>
    public class AWPIConfigurationDiscovery
    {
        /// <summary>
        /// Static constructor to set up assembly resolution.
        /// </summary>
        static AWPIConfigurationDiscovery()
        {
            // Registered once per AppDomain, before any scan runs; without it, reflection-only
            // loads fail whenever a scanned assembly references one that is not already in the
            // reflection-only context.
            AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve += CurrentDomain_ReflectionOnlyAssemblyResolve;
        }

        /// <summary>
        /// Resolve any assemblies not already loaded in the AppDomain.
        /// </summary>
        /// <param name="sender">
        /// Internal host.
        /// </param>
        /// <param name="args">
        /// Event arguments.
        /// </param>
        /// <returns>
        /// Assembly loaded, or null.
        /// </returns>
        private static Assembly CurrentDomain_ReflectionOnlyAssemblyResolve(object sender, ResolveEventArgs args)
        {
            // Loads by display name into the reflection-only context only, so dependencies are
            // inspected without running any of their code; a failed lookup throws here and
            // surfaces in the caller's catch.
            return Assembly.ReflectionOnlyLoad(args.Name);
        }

        /// <summary>
        /// Find all AWPI configuration objects.
        /// </summary>
        /// <remarks>
        /// AWPI configuration decription:
        ///     - Class.
        ///     - Tagged with AWPIClientConfiguration or AWPIServerConfiguration attribute.
        /// </remarks>
        /// <param name="objectDirectory">
        /// The directory to locate objects in.
        /// </param>
        /// <returns>
        /// The configuration types.
        /// </returns>
        public static List<Type> FindAWPIConfigurationObjects(string objectDirectory)
        {
            // Create a list to hold the types.
            List<Type> configurationObjects = new List<Type>();

            // Add class (DLL) files.
            string[] fileNames = Directory.GetFiles(objectDirectory, ResourcesAWPICommonConfiguration.DLLSearchPattern);
            // DLLs are scanned before EXEs, which fixes the order of types in the returned list; a
            // missing or invalid directory throws to the caller rather than being traced.
            FindAWPIConfigurationObjects(fileNames, configurationObjects);

            // Look for objects in executable (EXE) files.
            fileNames = Directory.GetFiles(objectDirectory, ResourcesAWPICommonConfiguration.EXESearchPattern);
            FindAWPIConfigurationObjects(fileNames, configurationObjects);

            // Never null; empty when no file carries a marker. A type is not removed if it appears
            // twice across files.
            return configurationObjects;
        }

        /// <summary>
        /// Process all configuration objects found.
        /// </summary>
        /// <param name="fileNames">
        /// The names of the files to scan.
        /// </param>
        /// <param name="configurationObjects">
        /// List to put the configuration objects in to.
        /// </param>
        private static void FindAWPIConfigurationObjects(string[] fileNames, List<Type> configurationObjects)
        {
            // Iterate the found files.
            foreach (string fileName in fileNames)
            {
                // One bad file, such as a native DLL or a reference that cannot be resolved, is
                // traced and skipped so the rest of the folder is still scanned.
                try
                {
                    // Reflection-only load the assembly.
                    Assembly assembly = Assembly.ReflectionOnlyLoadFrom(fileName);

                    // Get the assembly attributes and see if this is an AWPI configuration assembly.
                    IList<CustomAttributeData> attributes = CustomAttributeData.GetCustomAttributes(assembly);
                    // Only assemblies carrying a client or server marker at assembly level are
                    // loaded for execution; type-level markers in unmarked assemblies are never
                    // seen.
                    if (IsAWPIConfigurationObject(attributes))
                    {
                        // Log this if trace is enabled.
                        Trace.WriteLine(string.Format(ResourcesAWPICommonConfiguration.AWPILoadingAssemblyMessage, fileName));

                        // Load the assembly.
                        assembly = Assembly.LoadFile(fileName);

                        // Find all types in the assembly.
                        FindObjectTypes(assembly, configurationObjects);
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.Message);
                }
            }
        }

        /// <summary>
        /// Decide if this is an AWPI configuration object by looking for a configuration (client or server) attribute.
        /// </summary>
        /// <param name="attributes">
        /// The attributes for an object.
        /// </param>
        /// <returns>
        /// True if this is an AWPI configuration object, false otherwise.
        /// </returns>
        private static bool IsAWPIConfigurationObject(IList<CustomAttributeData> attributes)
        {
            // See if either client or server attibute.
            foreach (CustomAttributeData attribute in attributes)
            {
                // Names are compared as strings, because in a reflection-only context the
                // attribute's declaring type is not the same Type object as the one loaded for
                // execution, so a direct Type comparison would never match.
                if (attribute.Constructor.DeclaringType.ToString() == typeof(AWPIClientConfigurationAttribute).ToString()
                    || attribute.Constructor.DeclaringType.ToString() == typeof(AWPIServerConfigurationAttribute).ToString())
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Iterate all types in an assembly and put AWPI configuration objects into a list.
        /// </summary>
        /// <param name="assembly">
        /// The assembly to iterate.
        /// </param>
        /// <param name="configurationObjects">
        /// List to put the configuration objects in to.
        /// </param>
        private static void FindObjectTypes(Assembly assembly, List<Type> configurationObjects)
        {
            // Track whether any AWPI configuration objects are found.
            bool found = false;
            // Runs on the executable copy from LoadFile; a type that fails to load throws here,
            // and the whole assembly is then skipped by the caller's catch.
            Type[] types = assembly.GetTypes();
            foreach (Type type in types)
            {
                // Get the attributes and see if this is an AWPI configuration object.
                IList<CustomAttributeData> attributes = CustomAttributeData.GetCustomAttributes(type);
                // The same marker test is reused for types, so a type with either attribute
                // qualifies regardless of whether it is a class.
                if (IsAWPIConfigurationObject(attributes))
                {
                    // Log and stash this type.
                    Trace.WriteLine(string.Format(ResourcesAWPICommonConfiguration.AWPITypeFoundMessage, ResourcesAWPICommonConfiguration.AWPIConfigurationObject, type.ToString()));
                    configurationObjects.Add(type);
                    found = true;
                }
            }

            // If needed, log no AWPI configuration objects found.
            if (!found)
            {
                // Reported per assembly, so a marked assembly with no marked types still leaves a
                // trace entry.
                Trace.WriteLine(string.Format(ResourcesAWPICommonConfiguration.AWPITypeNotFoundMessage, ResourcesAWPICommonConfiguration.AWPIConfigurationObject));
            }
        }
    }
}
