namespace msclr.interop
{
  // Base class for support of context chain items for containment of data to be passed around in nested marshaling operations.
  internal class context_node_base
  {
    public context_node_base() { }
    /// <summary>
    /// Nested marshaling checks this flag to decide whether a marshal_context is required;
    /// NoContextNode hides it with false.
    /// </summary>
    public static bool _Needs_Context = true;
  }

  // Class for holding items in marshal_context, and for maintaining the clean up list.
  internal class marshal_context : System.IDisposable
  {
    public marshal_context() { }
    // Clean up list for later purging.
    internal readonly System.Collections.Generic.LinkedList<System.Object> _clean_up_list = new System.Collections.Generic.LinkedList<System.Object>();

    // Clear out the cleanup list of allocated resources.
    void ClearCleanUpList()
    {
      // Items not implementing IDisposable are skipped, not removed; the list is never emptied
      // here.
      System.IDisposable disp;
      System.Collections.Generic.LinkedList<System.Object>.Enumerator enumerator = _clean_up_list.GetEnumerator();
      // The do-while guarded by MoveNext visits each element once and does nothing on an empty
      // list.
      if (enumerator.MoveNext())
      do
      {
        disp = enumerator.Current as System.IDisposable;
        if (!object.ReferenceEquals(disp, null))
          disp.Dispose();
      }while (enumerator.MoveNext());
    }

    /// <summary>
    /// Only the disposing path frees resources; there is no finalizer, so undisposed contexts leave
    /// their items to their own cleanup.
    /// </summary>
    protected virtual void Dispose([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing)
    {
      if (disposing) {
        // Dispose every item held in the clean up list.
        ClearCleanUpList();
      }
    }

    public void Dispose()
    {
      Dispose(true);
      // This object shall not be on the finalization queue to save GC time.
      System.GC.SuppressFinalize(this);
    }

    public class ContextScope
    {
      public ContextScope() { }
    }
  }

  // Class for storage of native and managed strings.
  internal class NativeBuffer : context_node_base, System.IDisposable
  {
    private unsafe System.SByte* _ptr;
    unsafe void DestructBuffer()
    {
      // DestructBuffer, FinalizeBuffer and Dispose all release the same pointer, so two of these
      // on one instance would free it twice.
      NativeItaLib.FreeNativeMemory(_ptr);
    }
    unsafe void FinalizeBuffer()
    {
      NativeItaLib.FreeNativeMemory(_ptr);
    }

    /// <summary>
    /// Lets an access violation raised while freeing native memory reach managed handlers instead
    /// of terminating the process.
    /// </summary>
    [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
    protected virtual unsafe void Dispose([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing)
    {
      if (disposing) {
        // Free unmanaged objects
        NativeItaLib.FreeNativeMemory(_ptr);
      } 
      else {
        FinalizeBuffer();
      }
    }

    public void Dispose()
    {
      Dispose(true);
      // This object shall not be on the finalization queue to save GC time.
      System.GC.SuppressFinalize(this);
    }
  }

  // Class for unicode strings.
  internal class MarshaledUnicodeString : context_node_base, System.IDisposable
  {
    private System.IntPtr _ip;

    public unsafe MarshaledUnicodeString(char** _to_object, string _from_object)
    {
      // Allocates a null-terminated UTF-16 copy in unmanaged memory; the caller receives the raw
      // pointer and it stays valid only until this object is disposed.
      System.IntPtr tempIP = System.Runtime.InteropServices.Marshal.StringToHGlobalUni(_from_object);
      _ip = tempIP;
      *_to_object = (char*) ((void*) _ip);
    }

    void DestructString()
    {
      FreeString();
    }
    void FreeString()
    {
      // A zero handle is skipped, and _ip is reset after freeing, so a second Dispose frees
      // nothing.
      if (_ip != System.IntPtr.Zero)
        System.Runtime.InteropServices.Marshal.FreeHGlobal(_ip);
      _ip = System.IntPtr.Zero;
    }

    [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
    protected virtual void Dispose([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing)
    {
      if (disposing) {
        // Free unmanaged objects
        FreeString();
      } 
      else {
        // Both branches free, since an HGLOBAL string holds no managed references that could
        // already be collected.
        FreeString();
      }
    }

    public void Dispose()
    {
      Dispose(true);
      // This object shall not be on the finalization queue to save GC time.
      System.GC.SuppressFinalize(this);
    }
  }

}

namespace msclr.interop
{

  internal class NoContextNode : context_node_base
  {
    public NoContextNode() { }
    //
    // Summary:
    //     Used by the compiler during marshaling operations.
    public static bool _Needs_Context = false;
  }

}
