using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Security;
using System.Threading;

namespace msclr.interop
{
    ///
    /// Base class of all 'context' node classes
    ///
    internal class context_node_base
    {
        public context_node_base()
        {
        }

        public static Boolean _Needs_Context = true;
    }

    internal class marshal_context : System.IDisposable
    {
        /// <summary>
        /// Objects collected here are disposed in insertion order when the context is disposed;
        /// entries that are not IDisposable are skipped.
        /// </summary>
        internal readonly LinkedList<Object> _clean_up_list = new LinkedList<Object>();

        public marshal_context()
        {
        }

        ///
        /// Deletes all objects in the clean-up list if they implement IDisposable.
        ///
        private void _clean_up_list_impl()
        {
            foreach (Object _cleanup_listed in _clean_up_list)
            {
                IDisposable _cleanup = _cleanup_listed as IDisposable;
                if (_cleanup != null)
                {
                    _cleanup.Dispose();
                }
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _clean_up_list_impl();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    internal class NativeBufferHandle : context_node_base, IDisposable
    {
        private unsafe sbyte* _ptr;

        ///
        /// Copies the String _from_object to a new narrow pointer at *_to_object.
        ///
        public unsafe NativeBufferHandle(sbyte** _to_object, String _from_object)
        {
            // Allocates an unmanaged narrow copy of the string, freed by CleanUpString on dispose.
            _ptr = (sbyte*)Marshal.StringToHGlobalAnsi(_from_object).ToPointer();
            *_to_object = _ptr;
        }

        private unsafe void _clean_up_impl()
        {
            NativeRuntime.CleanUpString(_ptr);
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual unsafe void Dispose(bool disposing)
        {
            if (disposing)
            {
                NativeRuntime.CleanUpString(_ptr);
            }
            else
            {
                _clean_up_impl();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    internal class UnicodeStringMarshaler : context_node_base, IDisposable
    {
        private IntPtr _ip;

        ///
        /// Copies the String _from_object to a new internally bound pointer at *_to_object.
        ///
        public unsafe UnicodeStringMarshaler(char** _to_object, String _from_object)
        {
            // Allocates unmanaged UTF-16 memory for the string. The caller's char pointer stays
            // valid only until this object is disposed.
            IntPtr ip = Marshal.StringToHGlobalUni(_from_object);
            this._ip = ip;
            *_to_object = (char*)_ip.ToPointer();
        }

        private void _clean_up_impl()
        {
            // Zeroing the pointer after freeing makes repeated Dispose calls harmless.
            if (_ip != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(_ip);
                _ip = IntPtr.Zero;
            }
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool disposing)
        {
            _clean_up_impl();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}

namespace b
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
        private const String formatString = "\n{0}: {1}\n--- Start of primary exception ---\n{2}\n--- End of primary exception ---\n\n--- Start of nested exception ---\n{3}\n--- End of nested exception ---\n";

        private System.Exception _nestedException;

        protected ModuleLoadExceptionHandlerException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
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

        /// <summary>
        /// The message gets a blank line before the primary and nested sections; a null part prints
        /// as empty text.
        /// </summary>
        public override String ToString()
        {
            // Generate a custom ToString() implementation which
            // produces readable output on the exception and it's
            // nested up-call exception.
            String exceptionToStringValue = InnerException != null ? InnerException.ToString() : String.Empty;
            String stackTraceString = NestedException != null ? NestedException.ToString() : String.Empty;
            Object[] parameters = new Object[4];
            parameters[0] = GetType();
            parameters[1] = Message != null ? Message : String.Empty;
            parameters[2] = exceptionToStringValue != null ? exceptionToStringValue : String.Empty;
            parameters[3] = stackTraceString != null ? stackTraceString : String.Empty;
            return String.Format(formatString, parameters);
        }

        [SecurityCritical]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            // The nested exception is stored under the same key the serialization constructor
            // reads back.
            info.AddValue("NestedException", NestedException, typeof(System.Exception));
        }
    }

    /// <summary>
    /// Handlers are kept on a stack, so at unload the enumerator runs them newest first.
    /// </summary>
    internal class ModuleUninitializer : Stack
    {
        private static Object @lock;

        internal static ModuleUninitializer _ModuleUninitializer;

        [SecuritySafeCritical]
        internal void AddHandler(EventHandler handler)
        {
            bool lockTaken = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                Monitor.Enter(@lock, ref lockTaken);
                // PrepareDelegate readies the handler ahead of time so it can run during domain
                // unload or process exit.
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
            _ModuleUninitializer = new ModuleUninitializer();
        }

        [SecuritySafeCritical]
        private ModuleUninitializer()
        {
            EventHandler handler = new EventHandler(SingletonDomainUnload);
            // The same handler is attached to both DomainUnload and ProcessExit, so the registered
            // handlers run on whichever fires.
            AppDomain.CurrentDomain.DomainUnload += handler;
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
                // The lock is shared with AddHandler, so no handler can be pushed while the stack
                // is being walked.
                Monitor.Enter(@lock, ref lockTaken);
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
