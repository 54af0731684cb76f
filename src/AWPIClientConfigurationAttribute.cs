using System;

namespace SelvoVan.AWPIConfiguration.AWPIClientConfiguration
{
    /// <summary>
    /// Marks an assembly, and the classes in it, as holding AWPI client configuration objects.
    /// </summary>
    public class AWPIClientConfigurationAttribute : Attribute
    {
    }
}
