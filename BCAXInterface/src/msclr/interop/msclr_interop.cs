/*
 * Marshals native strings to .NET strings and tracks the native resources tied to a conversion.
 * marshal_context converts through MarshalAsContext, which calls BcaEngine, and on Dispose it
 * disposes every IDisposable in its clean-up list. NativeStringHandle frees a native char buffer
 * through BcaEngine. GlobalStringHandle copies a .NET string into unmanaged UTF-16 memory, hands
 * out its pointer and frees the memory on disposal.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using msclr;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace msclr.interop
{
    internal class context_node_base
    {
        public static bool _Needs_Context = true;
    }

    internal partial class marshal_context : IDisposable
    {
        public class UnusedContextA
        {

        };

        public class UnusedContextB
        {

        };

        public class MarshalAsContext
        {
            /// <summary>
            /// The clean-up list isn't used here, because the result is a managed string that holds
            /// no native resource.
            /// </summary>
            public static unsafe string marshal_as(std.NativeString* _from, System.Collections.Generic.LinkedList<object> _clean_up_list)
            {
                return BcaEngine.NativeStringToManaged(_from);
            }
        }

        public class UnusedContextC
        {

        }

        public class UnusedContextD
        {

        }

         /// <summary>
         /// CleanUp disposes items in insertion order and skips entries that aren't IDisposable.
         /// </summary>
         internal readonly LinkedList<Object> _clean_up_list = new LinkedList<Object>();

         /// <summary>
         /// The list isn't cleared afterwards, so disposing the context again disposes each item
         /// again.
         /// </summary>
         private void CleanUp()
         {
             foreach (object item in _clean_up_list)
             {
                 IDisposable disposable = item as IDisposable;
                 if (disposable != null)
                 {
                     disposable.Dispose();
                 }
             }
         }

         protected virtual void Dispose([MarshalAs(UnmanagedType.U1)]  bool disposing)
         {
             if (disposing)
             {
                 CleanUp();
             }
         }

         public void Dispose()
         {
             Dispose(true);
             GC.SuppressFinalize(this);
         }

         /// <summary>
         /// The string is produced at once, and the context only has to stay alive for any handles
         /// added to its list.
         /// </summary>
         public unsafe string ConvertFromNative(std.NativeString* _from)
         {
             return MarshalAsContext.marshal_as(_from, _clean_up_list);
         }

    }

    internal unsafe class NativeStringHandle : context_node_base, IDisposable
    {
        private sbyte* _ptr;

        private void DestroyHandle()
        {
            BcaEngine.FreeNativeMemory((void*)this._ptr);
        }

        private void FinalizeHandle()
        {
            BcaEngine.FreeNativeMemory((void*)this._ptr);
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (!disposing)
            {
                FinalizeHandle();
            }
            else
            {
                BcaEngine.FreeNativeMemory((void*)_ptr);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

    }

    internal class GlobalStringHandle : context_node_base, IDisposable
    {
        private IntPtr _ip;

        /// <summary>
        /// StringToHGlobalUni allocates a null-terminated UTF-16 copy, and the pointer written to
        /// _to_object is valid only until this handle is disposed. A null string gives IntPtr.Zero,
        /// so *_to_object becomes null and FreeGlobal skips the free.
        /// </summary>
        public unsafe GlobalStringHandle(char** _to_object, string _from_object)
        {
            _ip = Marshal.StringToHGlobalUni(_from_object);
            (*_to_object) = (char*)_ip.ToPointer();
        }

        private void FinalizeHandle()
        {
            FreeGlobal();
        }

        private void FreeGlobal()
        {
            if (this._ip != IntPtr.Zero)
                Marshal.FreeHGlobal(this._ip);
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // Both branches free the unmanaged copy, because it holds no managed references and
            // the finalizer path needs nothing different.
            if (!disposing)
            {
                this.FreeGlobal();
            }
            else
            {
                this.FreeGlobal();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

    }

}
