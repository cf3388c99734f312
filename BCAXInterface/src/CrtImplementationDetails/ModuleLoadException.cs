/*
 * Exception for a module that fails to load. Nested is fixed text for a second failure that
 * follows the first, and the protected constructor lets the exception be rebuilt from serialized
 * data.
 */
using System;
using System.Runtime.Serialization;

namespace CrtImplementationDetails
{
    [Serializable]
    internal class ModuleLoadException : Exception
    {
        public const string Nested = "A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n";

        protected ModuleLoadException(
          SerializationInfo info,
          StreamingContext context)
            : base(info, context)
        { ; }

        public ModuleLoadException(string message, Exception innerException)
            : base(message, innerException)
        { ; }

        public ModuleLoadException(string message)
            : base(message)
        { ; }
    }
}
