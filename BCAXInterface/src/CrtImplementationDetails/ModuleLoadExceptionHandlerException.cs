/*
 * Exception that keeps both the primary failure, as InnerException, and a nested one that happened
 * while handling it. ToString prints both in delimited blocks. GetObjectData and the protected
 * constructor carry NestedException through serialization under the key NestedException.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;
using System.Security;

namespace CrtImplementationDetails
{
    [Serializable]
    internal class ModuleLoadExceptionHandlerException : ModuleLoadException
    {
        /// <summary>
        /// {0} is the type name, {1} the message, {2} the inner exception text and {3} the nested
        /// exception text.
        /// </summary>
        private const string formatString =
    "\n{0}: {1}" +
    "\n--- Start of primary exception ---\n{2}\n--- End of primary exception ---\n" +
    "\n--- Start of nested exception ---\n{3}\n--- End of nested exception ---\n";

        Exception m_NestedException;

        protected ModuleLoadExceptionHandlerException(
          SerializationInfo info,
          StreamingContext context)
            : base(info, context)
        {
            NestedException = (Exception)info.GetValue("NestedException", typeof(Exception));
        }

        public ModuleLoadExceptionHandlerException(string message, Exception innerException, Exception nestedException) :
            base(message, innerException)
        {
            NestedException = nestedException;
        }

        public Exception NestedException
        {
            get { return m_NestedException; }
            set { m_NestedException = value; }
        }

        public override string ToString()
        {
            // A missing inner or nested exception prints as an empty block instead of failing.
            string innerExceptionText = InnerException != null ? InnerException.ToString() : String.Empty;
            string nestedExceptionText = NestedException != null ? NestedException.ToString() : String.Empty;

            return String.Format(
                ModuleLoadExceptionHandlerException.formatString,
                this.GetType(), Message ?? String.Empty, innerExceptionText ?? String.Empty,
                nestedExceptionText ?? String.Empty);
        }

        [SecurityCritical]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);

            // Stored with type Exception, so the serialization constructor can read it back with
            // the same key and type.
            info.AddValue("NestedException", NestedException, typeof(Exception));
        }
    }
}
