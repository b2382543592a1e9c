namespace NationalInstruments.Internal
{
    /// <summary>
    /// This is a generated class containing information about the managed .NET 
    /// assembly to be used as a substitute for the AssemblyInfo.cs file controlled
    /// by Visual Studio.
    /// </summary>
    internal class NIAssemblyInfo
    {
        /// <summary>
        /// Dotted decimal assembly version
        /// </summary>
        public const string Version = "23.5.1.0";
        /// <summary>
        /// Version number read in LabVIEW "x.y.z.wwscpp string"
        /// </summary>
        public const string ReadableFileVersion = "23.5.1f35";
        /// <summary>
        /// Dotted decimal assembly file version
        /// </summary>
        public const string FileVersion = "23.5.1.49187";
    }
}
