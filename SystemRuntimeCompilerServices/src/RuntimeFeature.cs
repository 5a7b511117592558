namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Reports runtime capabilities on frameworks that lack this type.
    /// </summary>
    internal class RuntimeFeature
    {
        /// <summary>
        /// Dynamically generated code is compiled before it runs.
        /// </summary>
        public const bool IsDynamicCodeCompiled = true;

        /// <summary>
        /// The runtime supports generating code at run time.
        /// </summary>
        public const bool IsDynamicCodeSupported = true;
    }
}
