/*
 * Defines the exception types raised when a module fails to load, and a per-domain stack of
 * cleanup handlers run at unload. ModuleLoadExceptionHandlerException carries a nested exception
 * beside its inner one and keeps it through serialization and ToString. The static constructor of
 * ModuleUninitializer creates the shared lock and the single instance, whose constructor hooks
 * DomainUnload and ProcessExit. AddHandler pushes handlers under that lock, and
 * SingletonDomainUnload runs them under the same lock in stack order.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.Serialization;
using System.Security;
using System.Threading;

namespace CrtImplementationDetails
{
    [Serializable()]
    internal class Exception : System.Exception
    {
        protected Exception(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        public Exception(String message, System.Exception innerException) : base(message, innerException)
        {
        }

        public Exception(String message) : base(message)
        {
        }
    }

    [Serializable()]
    internal class ModuleLoadException : System.Exception
    {
        /// <summary>
        /// Message text for a failure that occurred while an earlier load failure was already being
        /// handled.
        /// </summary>
        public const String Nested = "A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n";

        protected ModuleLoadException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        public ModuleLoadException(String message, System.Exception innerException) : base(message, innerException)
        {
        }

        public ModuleLoadException(String message) : base(message)
        {
        }
    }

    [Serializable()]
    internal class ModuleLoadExceptionHandlerException : ModuleLoadException
    {
        /// <summary>
        /// Placeholders: {0} the runtime type, {1} the message, {2} the primary (inner) exception
        /// text, {3} the nested exception text.
        /// </summary>
        private const String formatString = "\n{0}: {1}\n--- Start of primary exception ---\n{2}\n--- End of primary exception ---\n\n--- Start of nested exception ---\n{3}\n--- End of nested exception ---\n";

        private System.Exception _nestedException;

        protected ModuleLoadExceptionHandlerException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            // Reads the value GetObjectData stores under "NestedException"; the key and type must
            // match that method, or deserialization throws.
            NestedException = (System.Exception)info.GetValue("NestedException", typeof(System.Exception));
        }

        public ModuleLoadExceptionHandlerException(String message, System.Exception innerException, System.Exception nestedException) : base(message, innerException)
        {
            // Assign member variables
            NestedException = nestedException;
        }

        public System.Exception NestedException
        {
            get
            {
                return _nestedException;
            }
            set
            {
                _nestedException = value;
            }
        }

        public override String ToString()
        {
            // Generate a custom ToString() implementation which
            // produces readable output on the exception and it's
            // nested up-call exception.
            String exceptionToStringValue = InnerException != null ? InnerException.ToString() : String.Empty;
            // A missing inner or nested exception becomes an empty string, so its section is still
            // printed but left empty.
            String nestedExceptionString = NestedException != null ? NestedException.ToString() : String.Empty;
            Object[] parameters = new Object[4];
            parameters[0] = GetType();
            parameters[1] = Message != null ? Message : String.Empty;
            parameters[2] = exceptionToStringValue != null ? exceptionToStringValue : String.Empty;
            parameters[3] = nestedExceptionString != null ? nestedExceptionString : String.Empty;
            return String.Format(formatString, parameters);
        }

        [SecurityCritical]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            // Stored under the same key the serialization constructor reads back.
            info.AddValue("NestedException", NestedException, typeof(System.Exception));
        }
    }

    internal class ModuleUninitializer : Stack
    {
        /// <summary>
        /// Guards the stack for both AddHandler and SingletonDomainUnload, so no handler is added
        /// while the handlers are running.
        /// </summary>
        private static Object @lock;

        internal static ModuleUninitializer _ModuleUninitializer;

        [SecuritySafeCritical]
        internal void AddHandler(EventHandler handler)
        {
            bool lockTaken = false;
            // Marks the try as a constrained region so its finally is prepared in advance and
            // Monitor.Exit still runs under thread abort or low memory.
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                // lockTaken is set only once the lock is held, so the finally releases it only
                // when it was actually acquired.
                Monitor.Enter(@lock, ref lockTaken);
                // Prepares the handler's code now so it can be invoked at unload without further
                // JIT work.
                RuntimeHelpers.PrepareDelegate(handler);
                this.Push(handler);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(@lock);
                }
            }
        }

        [SecurityCritical]
        static ModuleUninitializer()
        {
            @lock = new Object();
            // Runs once per domain, so every caller of _ModuleUninitializer shares this one stack
            // and event subscription.
            _ModuleUninitializer = new ModuleUninitializer();
        }

        [SecuritySafeCritical]
        private ModuleUninitializer()
        {
            EventHandler handler = new EventHandler(SingletonDomainUnload);
            AppDomain.CurrentDomain.DomainUnload += handler;
            // One delegate serves both events, so the handlers run whether the domain unloads or
            // the process exits.
            AppDomain.CurrentDomain.ProcessExit += handler;
        }

        [SecurityCritical]
        [PrePrepareMethod]
        private void SingletonDomainUnload(Object source, EventArgs arguments)
        {
            bool lockTaken = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                Monitor.Enter(@lock, ref lockTaken);
                // Stack enumeration starts at the top, so handlers run in reverse order of
                // addition: after pushing A then B, B runs first, then A.
                IEnumerator enumerator = this.GetEnumerator();
                try
                {
                    while (enumerator.MoveNext())
                    {
                        ((EventHandler)enumerator.Current).Invoke(source, arguments);
                    }
                }
                finally
                {
                    // A non-generic enumerator need not implement IDisposable, so it is disposed
                    // only when it does.
                    IDisposable disposable = enumerator as IDisposable;
                    if (disposable != null)
                    {
                        disposable.Dispose();
                    }
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(@lock);
                }
            }
        }
    }

    [Serializable()]
    internal class OpenMPWithMultipleAppdomainsException : System.Exception
    {
        protected OpenMPWithMultipleAppdomainsException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        public OpenMPWithMultipleAppdomainsException()
        {
        }
    }
}
