/*
 * Gives temporary unmanaged string copies a shared lifetime. Each marshaller allocates its copy in
 * the constructor, writes the pointer to the caller's variable, and is then added to a
 * marshal_context's clean-up list. Disposing the context disposes the listed objects in insertion
 * order, and that frees the copies.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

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
        /// Holds the marshallers added by the bridge's Narrow and Wide; entries that are not
        /// IDisposable are kept but skipped at cleanup.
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
            // Goes in insertion order; an exception from one entry leaves the later entries
            // undisposed. The list is not emptied afterwards.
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
            // Only the true path cleans up; with false nothing is freed.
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
        /// <summary>
        /// The narrow copy handed to the caller, released through NativeRuntime.CleanUpString.
        /// </summary>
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
            // Both branches release the same pointer.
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
        /// <summary>
        /// Reset to IntPtr.Zero after freeing, so a second cleanup frees nothing;
        /// StringToHGlobalUni gives IntPtr.Zero for a null string, so a null input also leaves
        /// nothing to free.
        /// </summary>
        private IntPtr _ip;

        ///
        /// Copies the String _from_object to a new internally bound pointer at *_to_object.
        ///
        public unsafe UnicodeStringMarshaler(char** _to_object, String _from_object)
        {
            this._ip = Marshal.StringToHGlobalUni(_from_object);
            *_to_object = (char*)_ip.ToPointer();
        }

        private void _clean_up_impl()
        {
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
