/*
 * Runs registered cleanup handlers when the application domain unloads or the process exits. A
 * single instance, built by the static constructor, subscribes one handler to both events.
 * AddHandler pushes more handlers onto the inherited stack under a shared static lock.
 * SingletonDomainUnload takes the same lock and invokes each stored handler with the event's
 * source and arguments. A stack enumerates from the top, so the handler added last runs first.
 */
using CrtImplementationDetails;
using msclr.interop;
using std;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Security;
using System.Threading;

namespace CrtImplementationDetails
{
  internal class ModuleUninitializer : Stack
  {
    /// <summary>
    /// Shared by AddHandler and SingletonDomainUnload, so no handler can be pushed while the list
    /// is being run.
    /// </summary>
    static Object @lock = new object();
    internal static ModuleUninitializer _ModuleUninitializer;

    // Adds a call to the "global destructors" of the module.

    [SecuritySafeCritical]
    internal void AddHandler(EventHandler handler)
    {
      // Monitor.Enter sets lockTaken only once the lock is held, so the finally block releases it
      // only if it was acquired, even if entry is interrupted.
      bool lockTaken = false;
      try
      {
        RuntimeHelpers.PrepareConstrainedRegions();
        Monitor.Enter(@lock, ref lockTaken);
        // Prepares the handler ahead of time so it can run inside the constrained region at
        // unload.
        RuntimeHelpers.PrepareDelegate(handler);

        Push(handler);
      }
      finally
      {
        if (lockTaken) Monitor.Exit(@lock);
      }
    }

    [SecurityCritical]
    static ModuleUninitializer()
    {
      _ModuleUninitializer = new ModuleUninitializer();
    }

    [SecuritySafeCritical]
    private ModuleUninitializer()
    {
      var handler = new EventHandler(SingletonDomainUnload);
      AppDomain.CurrentDomain.DomainUnload += handler;
      AppDomain.CurrentDomain.ProcessExit += handler;
    }
    [SecurityCritical]
    [PrePrepareMethod]
    private void SingletonDomainUnload(object source, EventArgs arguments)
    {
      bool lockTaken = false;
      try
      {
        RuntimeHelpers.PrepareConstrainedRegions();
        Monitor.Enter(@lock, ref lockTaken);

        IEnumerator enumerator = GetEnumerator();
        try
        {
          // Enumeration does not pop, so the handlers stay on the stack after they run.
          while (enumerator.MoveNext())
          {
            ((EventHandler) enumerator.Current).Invoke(source, arguments);
          }
        }
        finally
        {
          IDisposable disposable = enumerator as IDisposable;
          if (disposable != null)
            disposable.Dispose();
        }
      }
      finally
      {
        if (lockTaken) Monitor.Exit(@lock);
      }
    }
  }

  [Serializable]
  internal class OpenMPWithMultipleAppdomainsException : Exception
  {
    protected OpenMPWithMultipleAppdomainsException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    public OpenMPWithMultipleAppdomainsException() { }
  }

}
