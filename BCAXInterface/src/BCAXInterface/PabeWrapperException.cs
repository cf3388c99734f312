/*
 * Exception that carries a numeric error code next to its message. GetError returns the code, and
 * TransAuthProvider passes such exceptions to its OnAuthResultError handlers.
 */
using System;

namespace BCAXInterface
{
    public class PabeWrapperException : Exception
    {
        public UInt32 GetError()
        {
            return m_ErrorCode;
        }
        protected UInt32 m_ErrorCode;

        public PabeWrapperException(UInt32 errorCode, string message)
            : base(message)
        {
            m_ErrorCode = errorCode;
        }
    }
}
