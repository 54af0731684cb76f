using System;

namespace SelvoVan.AWPIConfiguration.AWPIServerConfiguration
{
    /// <summary>
    /// Marks an assembly, and the classes in it, as holding AWPI server configuration objects.
    /// </summary>
    public class AWPIServerConfigurationAttribute : Attribute
    {
    }
}
