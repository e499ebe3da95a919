/*
 * Keeps a process-wide stack of cleanup handlers and runs them when the application domain unloads
 * or the process exits. The static constructor creates a single instance, which subscribes its own
 * handler to both events. Callers register handlers through AddHandler, and registration and the
 * unload run take the same lock.
 */
using System;
using System.Collections;
using System.Runtime.ConstrainedExecution;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Security;

using System.Collections.Generic;

using System.Threading;

namespace ManagedCodecsWrapper
{
    internal class ModuleUninitializer : Stack
    {
        private static object @lock;
        internal static ModuleUninitializer _ModuleUninitializer;

        [SecurityCritical]
        static ModuleUninitializer()
        {
            @lock = new object();
            _ModuleUninitializer = new ModuleUninitializer();
        }

        [SecuritySafeCritical]
        private ModuleUninitializer()
        {
            EventHandler handler = new EventHandler(SingletonDomainUnload);
            AppDomain.CurrentDomain.DomainUnload += handler;
            // One handler serves both events, and running the handlers never pops them from the
            // stack, so every event that fires runs the whole stack.
            AppDomain.CurrentDomain.ProcessExit += handler;
        }

        [SecuritySafeCritical]
        internal void AddHandler(EventHandler handler)
        {
            bool taken = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                // The ref flag records whether the lock was actually acquired, so the finally
                // block releases it only in that case, even if Enter is interrupted.
                Monitor.Enter(@lock, ref taken);
                // Preparing the delegate at registration lets it run inside the constrained region
                // at unload without being prepared then.
                RuntimeHelpers.PrepareDelegate(handler);

                Push(handler);
            }
            finally
            {
                if (taken)
                { 
                    Monitor.Exit(@lock);
                }
            }
        }

        [PrePrepareMethod, SecurityCritical]
        private void SingletonDomainUnload(object source, EventArgs arguments)
        {
            bool taken = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                Monitor.Enter(@lock, ref taken);

                // Enumerating a Stack yields the most recently pushed handler first, so handlers
                // run in reverse order of registration.
                foreach (EventHandler eventHandler in this)
                {
                    eventHandler(source, arguments);
                }
            }
            finally
            {
                if (taken)
                { 
                    Monitor.Exit(@lock);
                }
            }
        }
    }

    [Serializable]
    internal class OpenMPWithMultipleAppdomainsException : Exception
    {
        protected OpenMPWithMultipleAppdomainsException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }
        public OpenMPWithMultipleAppdomainsException() {}
    }
}
