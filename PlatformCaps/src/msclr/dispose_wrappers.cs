using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using msclr.interop;

namespace msclr
{
  namespace interop
    {
        unsafe class NativePointerHolder : context_node_base, IDisposable
        {
        private sbyte* _ptr;

        void do_cleanups()
        {
            NativeHeap.Free((void*)_ptr);
        }

        void do_cleanups_noexcept()
        {
            NativeHeap.Free((void*)_ptr);
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose (Boolean disposing) {
            // Both branches free the same pointer. _ptr is reset afterwards, so a second
            // Dispose frees nothing.
            if (_ptr == null)
            {
                return;
            }
            if (disposing)
            {
                NativeHeap.Free((void*)_ptr);
            }
            else
            {
                do_cleanups_noexcept();
            }
            _ptr = null;
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
     }
    unsafe class UnicodeStringHolder : context_node_base, IDisposable
    {
        private IntPtr _ip;

        // to_object, from_object
        // converts from_object to to_object.
        public UnicodeStringHolder(char** _to_object, String _from_object)
        {
            // The string copy lives on the native heap until FreeHGlobal. The caller's char* stays
            // valid only until this holder is disposed.
            IntPtr h_global = Marshal.StringToHGlobalUni(_from_object);

            // Set output to resulting HGLOBAL as a pointer
            _ip = h_global;
            *_to_object = (char*)_ip.ToPointer();
        }

        // Implement IDisposable::Dispose, this function can
        // be overridden in a derived class
        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose (Boolean disposing) {
            if (disposing)
        {
            free_resource();
        }
            else
            {
                free_resource();
            }
    }

        void do_cleanups()
        {
            free_resource();
        }

        void free_resource()
        {
            // _ip is reset after the free, so a second Dispose passes nothing to FreeHGlobal.
            if (_ip != IntPtr.Zero)
            {
                 Marshal.FreeHGlobal(_ip);
                 _ip = IntPtr.Zero;
            }
        }
        
        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
        
    }
}
}
