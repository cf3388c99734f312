/*
 * A single process-wide stack of unload handlers. AddHandler pushes handlers under a lock. On
 * DomainUnload or ProcessExit the instance runs every handler, newest first, because a Stack
 * enumerates from the top. The static constructor creates the lock before the instance, since the
 * instance's constructor subscribes the unload events that take that lock.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Security;
using System.Threading;

namespace CrtImplementationDetails
{
    internal class ModuleUninitializer : Stack
    {
        [SecurityCritical]
        static ModuleUninitializer()
        {
            lock_ = new Object();
            _ModuleUninitializer = new ModuleUninitializer();
        }

        [SecuritySafeCritical]
        ModuleUninitializer()
            : base()
        {
            // The same handler is attached to both events, so if both fire, every registered
            // handler runs twice.
            EventHandler unload = new EventHandler(SingletonDomainUnload);
            AppDomain.CurrentDomain.DomainUnload += unload;
            AppDomain.CurrentDomain.ProcessExit += unload;
        }

        [SecuritySafeCritical]
        internal void AddHandler(EventHandler handler)
        {
            bool lockTaken = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                Monitor.Enter(lock_, ref lockTaken);

                // PrepareDelegate prepares the handler ahead of time, so it can run later in the
                // constrained region of the unload path.
                RuntimeHelpers.PrepareDelegate(handler);
                Push(handler);
            }

            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(lock_);
                }
            }
        }

        [PrePrepareMethod, SecurityCritical]
        void SingletonDomainUnload(object source, EventArgs arguments)
        {
            bool lockTaken = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                Monitor.Enter(lock_, ref lockTaken);

                // Runs while holding the lock, so a handler that calls AddHandler on another
                // thread waits until all the handlers have finished.
                foreach (EventHandler legacyUnloadEvent in this)
                {
                    legacyUnloadEvent(source, arguments);
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(lock_);
                }
            }
        }

        static Object lock_;
        internal static ModuleUninitializer _ModuleUninitializer;
    }
}
