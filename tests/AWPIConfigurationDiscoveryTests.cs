using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

using SelvoVan.AWPIConfiguration.AWPIClientConfiguration;
using SelvoVan.AWPIConfiguration.AWPIServerConfiguration;
using Xunit;

namespace SelvoVan.AWPIConfiguration.AWPICommonConfiguration.Tests
{
    /// <summary>
    /// Tests of AWPI configuration discovery, each on assemblies it saves into a new temporary folder.
    /// </summary>
    public class AWPIConfigurationDiscoveryTests
    {
        /// <summary>
        /// Marked DLLs are scanned before marked EXEs, and only the marked types of marked assemblies are returned.
        /// </summary>
        [Fact]
        public void FindsMarkedTypesOfMarkedAssembliesDLLsFirst()
        {
            // Save a marked EXE, a marked DLL and an unmarked DLL whose class carries a marker.
            string objectDirectory = CreateObjectDirectory();
            string[] exeTypes = SaveAssembly(objectDirectory, ".exe", typeof(AWPIServerConfigurationAttribute), typeof(AWPIServerConfigurationAttribute));
            string[] dllTypes = SaveAssembly(objectDirectory, ".dll", typeof(AWPIClientConfigurationAttribute), typeof(AWPIClientConfigurationAttribute), typeof(AWPIServerConfigurationAttribute), null);
            SaveAssembly(objectDirectory, ".dll", null, typeof(AWPIClientConfigurationAttribute));

            // Find the configuration objects.
            List<Type> configurationObjects = AWPIConfigurationDiscovery.FindAWPIConfigurationObjects(objectDirectory);

            Assert.Equal(new[] { dllTypes[0], dllTypes[1], exeTypes[0] }, configurationObjects.Select(type => type.FullName));
        }

        /// <summary>
        /// A file that is not an assembly is traced and skipped, a marked assembly without marked types is traced,
        /// and a missing folder throws to the caller.
        /// </summary>
        [Fact]
        public void TracesSkippedFilesAndAssembliesWithoutMarkedTypes()
        {
            // Put a text file named as a DLL before a marked EXE without marked types.
            string objectDirectory = CreateObjectDirectory();
            File.WriteAllText(Path.Combine(objectDirectory, "NotAnAssembly.dll"), "not an assembly");
            SaveAssembly(objectDirectory, ".exe", typeof(AWPIClientConfigurationAttribute), (Type)null);
            string exeFileName = Directory.GetFiles(objectDirectory, "*.exe").Single();

            // Find the configuration objects while capturing the trace.
            StringWriter trace = new StringWriter();
            TextWriterTraceListener listener = new TextWriterTraceListener(trace);
            Trace.Listeners.Add(listener);
            try
            {
                Assert.Empty(AWPIConfigurationDiscovery.FindAWPIConfigurationObjects(objectDirectory));
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }

            Assert.Contains("Loading AWPI configuration assembly " + exeFileName + ".", trace.ToString());
            Assert.Contains("No AWPI configuration object found.", trace.ToString());
            Assert.Throws<DirectoryNotFoundException>(() => AWPIConfigurationDiscovery.FindAWPIConfigurationObjects(Path.Combine(objectDirectory, "Missing")));
        }

        /// <summary>
        /// Create a new, empty temporary folder and return its path.
        /// </summary>
        private static string CreateObjectDirectory()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        }

        /// <summary>
        /// Save an assembly with a name unique in the run, marked with the assembly marker unless it is null, holding one
        /// public class for each class marker (null for an unmarked class), and return the classes' full names.
        /// </summary>
        private static string[] SaveAssembly(string objectDirectory, string extension, Type assemblyMarker, params Type[] classMarkers)
        {
            // Define the assembly, marked if asked.
            string assemblyName = "Objects" + Guid.NewGuid().ToString("N");
            string fileName = assemblyName + extension;
            AssemblyBuilder assemblyBuilder = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName(assemblyName), AssemblyBuilderAccess.Save, objectDirectory);
            if (assemblyMarker != null)
            {
                assemblyBuilder.SetCustomAttribute(new CustomAttributeBuilder(assemblyMarker.GetConstructor(Type.EmptyTypes), new object[0]));
            }

            // Define one class for each marker.
            ModuleBuilder moduleBuilder = assemblyBuilder.DefineDynamicModule(assemblyName, fileName);
            string[] typeNames = new string[classMarkers.Length];
            for (int index = 0; index < classMarkers.Length; index++)
            {
                TypeBuilder typeBuilder = moduleBuilder.DefineType(assemblyName + ".Class" + index, TypeAttributes.Public);
                if (classMarkers[index] != null)
                {
                    typeBuilder.SetCustomAttribute(new CustomAttributeBuilder(classMarkers[index].GetConstructor(Type.EmptyTypes), new object[0]));
                }

                typeNames[index] = typeBuilder.CreateType().FullName;
            }

            // Write the file.
            assemblyBuilder.Save(fileName);
            return typeNames;
        }
    }
}
