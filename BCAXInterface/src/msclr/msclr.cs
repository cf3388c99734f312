/*
 * Helpers in the msclr namespace. _detail_class keeps a non-null string and a null string as
 * static values. ByteArrayHandle wraps a managed byte array and drops its reference on Dispose.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace msclr
{
    internal struct _detail_class
    {
        public struct dummy_struct
        {
            public static readonly String dummy_string = "";
        };

        public static string _safe_true = _detail_class.dummy_struct.dummy_string;

        public static string _safe_false = null;
    }

    internal class ByteArrayHandle : IDisposable
    {
        public ByteArrayHandle(byte[] _ptr)
        {
            m_handle = _ptr;
        }

        /// <summary>
        /// Returns the encapsulated pointer
        /// </summary>
        /// <returns></returns>
        public byte[] GetHandle()
        {
            return m_handle;
        }

        /// <summary>
        /// Only the reference is cleared. The array itself is left to the garbage collector, and a
        /// caller that got it from GetHandle can keep using it.
        /// </summary>
        private void Release()
        {
            if (m_handle != null)
                m_handle = null;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        private bool valid()
        {

            // Becomes false once the handle has been disposed, or when it was built with null.
            return m_handle != null;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
                Release();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        byte[] m_handle;

    }
}
