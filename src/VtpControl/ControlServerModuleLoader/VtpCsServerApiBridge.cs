/*
 * Turns the module-facing api into calls through the server's native function table, each passing
 * mNativeApi as its first argument. Text arguments are copied into unmanaged buffers, narrow ANSI
 * by Narrow and UTF-16 by Wide, that a marshal_context owns and frees when its using block ends,
 * after the native call has returned. Lists come back in native vectors the server fills; they are
 * copied into managed arrays, and the vectors are destroyed even if the copy throws. GetPortForApp
 * and IsValidNetAdapter keep managed handler chains, and the first handler added to either
 * registers one native callback for that event with the server.
 */
using System;
using System.Runtime.InteropServices;
using msclr.interop;

namespace VtpControl.ControlServerModuleLoader
{
    internal unsafe partial class VtpCsServerApiBridge
    {
        /// <summary>
        /// The delegates over raise_GetPortForApp and raise_IsValidNetAdapter whose function pointers
        /// the server holds; kept here so they are not collected.
        /// </summary>
        private GetPortForAppDelegate mGetPortForAppCallback;
        /// <summary>
        /// Stays null until the first handler is added to IsValidNetAdapter; once it is set, later
        /// adds skip registration.
        /// </summary>
        private IsValidNetAdapterDelegate mIsValidNetAdapterCallback;

        /// <summary>
        /// The first handler added hands the server the callback that raises this event.
        /// </summary>
        public event GetPortForAppDelegate GetPortForApp
        {
            // Delegate.Combine appends value to the chain, so adding the same handler twice makes
            // it run twice.
            add
            {
                _GetPortForAppDelegate = (GetPortForAppDelegate)Delegate.Combine(_GetPortForAppDelegate, value);
                // The null check limits registration to one per bridge, however many handlers are
                // added later.
                if (mGetPortForAppCallback == null)
                {
                    mGetPortForAppCallback = new GetPortForAppDelegate(raise_GetPortForApp);
                    mNativeApi->SetGetPortForAppCallback(mNativeApi, Marshal.GetFunctionPointerForDelegate(mGetPortForAppCallback));
                }
            }
            // Removing only edits the managed chain; the function pointer already given to the
            // server stays registered, even when the chain becomes empty.
            remove
            {
                _GetPortForAppDelegate = (GetPortForAppDelegate)Delegate.Remove(_GetPortForAppDelegate, value);
            }
        }

        /// <summary>
        /// Follows the same pattern as GetPortForApp: only the first add registers
        /// raise_IsValidNetAdapter with the server, and removes change only the managed chain.
        /// </summary>
        public event IsValidNetAdapterDelegate IsValidNetAdapter
        {
            add
            {
                _IsValidNetAdapterDelegate = (IsValidNetAdapterDelegate)Delegate.Combine(_IsValidNetAdapterDelegate, value);
                if (mIsValidNetAdapterCallback == null)
                {
                    mIsValidNetAdapterCallback = new IsValidNetAdapterDelegate(raise_IsValidNetAdapter);
                    mNativeApi->SetIsValidNetAdapterCallback(mNativeApi, Marshal.GetFunctionPointerForDelegate(mIsValidNetAdapterCallback));
                }
            }
            remove
            {
                _IsValidNetAdapterDelegate = (IsValidNetAdapterDelegate)Delegate.Remove(_IsValidNetAdapterDelegate, value);
            }
        }

        public void GetServerVersion(out uint major, out uint minor, out uint build, out uint patchlevel)
        {
            // Locals give the native call plain addresses to write to; the four values are copied
            // to the out parameters afterwards.
            uint nativeMajor, nativeMinor, nativeBuild, nativePatchlevel;
            mNativeApi->GetServerVersion(mNativeApi, &nativeMajor, &nativeMinor, &nativeBuild, &nativePatchlevel);
            major = nativeMajor;
            minor = nativeMinor;
            build = nativeBuild;
            patchlevel = nativePatchlevel;
        }

        /// <summary>
        /// The server fills a local vector, which is copied into the managed list and then destroyed.
        /// </summary>
        public int GetListOfInstalledApplications(out VtpApplicationInfoManaged[] appList)
        {
            // The vector lives on this method's stack and is passed by address for the server to
            // fill.
            std.VtpApplicationInfoVector vector = new std.VtpApplicationInfoVector();
            // The server's status is returned as is; the vector is converted whatever that status
            // is.
            int result = mNativeApi->GetListOfInstalledApplications(mNativeApi, &vector);
            try
            {
                using (VtpApplicationInfoListManaged list = new VtpApplicationInfoListManaged(&vector))
                {
                    appList = list.ToArray();
                }
            }
            finally
            {
                // Runs after the managed copies exist and also when building the array throws, so
                // the vector's native storage is released on both paths.
                NativeRuntime.DestroyApplicationInfoVector(&vector);
            }
            return result;
        }

        public int StartExecutable(String appId, String programOptions, out VAppProcessInformationManaged processInformation)
        {
            // The managed record exists before the call because its Native() record is the
            // destination the server writes the started process's information into.
            processInformation = new VAppProcessInformationManaged();
            // The app id goes narrow and the options go wide; both buffers live until the context
            // is disposed, which is after the server returns its status.
            using (marshal_context context = new marshal_context())
            {
                return mNativeApi->StartExecutable(mNativeApi, Narrow(context, appId), Wide(context, programOptions), processInformation.Native());
            }
        }

        public int StopAllExecutables(String appid)
        {
            using (marshal_context context = new marshal_context())
            {
                return mNativeApi->StopAllExecutables(mNativeApi, Narrow(context, appid));
            }
        }

        public int GetProcessInformationList(String appid, out VAppProcessInformationManaged[] appList)
        {
            std.VAppProcessInformationVector vector = new std.VAppProcessInformationVector();
            int result;
            // The context ends right after the call, since the app id buffer is only needed during
            // it; the vector is read afterwards.
            using (marshal_context context = new marshal_context())
            {
                result = mNativeApi->GetProcessInformationList(mNativeApi, Narrow(context, appid), &vector);
            }
            try
            {
                using (VtpApplicationProcessInfoListManaged list = new VtpApplicationProcessInfoListManaged(&vector))
                {
                    appList = list.ToArray();
                }
            }
            finally
            {
                NativeRuntime.DestroyProcessInformationVector(&vector);
            }
            return result;
        }

        public void LogErrorMessage(String component, String msg, params Object[] parameters)
        {
            // The four log methods differ only in which native function they hand to Log.
            Log(mNativeApi->LogErrorMessage, component, msg, parameters);
        }

        public void LogWarningMessage(String component, String msg, params Object[] parameters)
        {
            Log(mNativeApi->LogWarningMessage, component, msg, parameters);
        }

        public void LogInfoMessage(String component, String msg, params Object[] parameters)
        {
            Log(mNativeApi->LogInfoMessage, component, msg, parameters);
        }

        public void LogDebugMessage(String component, String msg, params Object[] parameters)
        {
            Log(mNativeApi->LogDebugMessage, component, msg, parameters);
        }

        public int SetThreadClientId(Guid clientId)
        {
            // The Guid is passed to the server by value.
            return mNativeApi->SetThreadClientId(mNativeApi, clientId);
        }

        public int ActivateApplication(String appId)
        {
            using (marshal_context context = new marshal_context())
            {
                return mNativeApi->ActivateApplication(mNativeApi, Narrow(context, appId));
            }
        }

        public int DeactivateApplication(String appId)
        {
            using (marshal_context context = new marshal_context())
            {
                return mNativeApi->DeactivateApplication(mNativeApi, Narrow(context, appId));
            }
        }

        /// <summary>
        /// The text the server gives back stays the server's.
        /// </summary>
        public int LoadRemoteCoreFullConfig(ref String fullConfig)
        {
            // Starts null; if the server does not set it, new String on a null char pointer gives
            // an empty string.
            char* config = null;
            int result = mNativeApi->LoadRemoteCoreFullConfig(mNativeApi, &config);
            fullConfig = new String(config);
            return result;
        }

        public int SaveRemoteCoreFullConfig(String fullConfig)
        {
            using (marshal_context context = new marshal_context())
            {
                return mNativeApi->SaveRemoteCoreFullConfig(mNativeApi, Wide(context, fullConfig));
            }
        }

        public int LoadRemoteCoreFlags(ref uint flags)
        {
            // The current value goes in, so a server that leaves it untouched hands back the
            // caller's value unchanged.
            uint nativeFlags = flags;
            int result = mNativeApi->LoadRemoteCoreFlags(mNativeApi, &nativeFlags);
            flags = nativeFlags;
            return result;
        }

        public int SaveRemoteCoreFlags(uint flags)
        {
            return mNativeApi->SaveRemoteCoreFlags(mNativeApi, flags);
        }

        public bool IsVn8800Device()
        {
            // Any nonzero byte counts as true, for example 1 or 255.
            return mNativeApi->IsVn8800Device(mNativeApi) != 0;
        }

        /// <summary>
        /// Formats the message and hands it to the server with its component.
        /// </summary>
        private void Log(delegate* unmanaged<IVtpCsServerNativeApi*, sbyte*, char*, void> function, String component, String msg, Object[] parameters)
        {
            using (marshal_context context = new marshal_context())
            {
                function(mNativeApi, Narrow(context, component), Wide(context, String.Format(msg, parameters)));
            }
        }

        /// <summary>
        /// A narrow copy of text that lives as long as the context.
        /// </summary>
        private static sbyte* Narrow(marshal_context context, String text)
        {
            sbyte* result;
            // The handle writes its new pointer into result through its address and is listed on
            // the context, which frees the copy on disposal, so the pointer is only good inside
            // the context's using block. A null text gives a null pointer.
            context._clean_up_list.AddLast(new NativeBufferHandle(&result, text));
            return result;
        }

        /// <summary>
        /// A wide copy of text that lives as long as the context.
        /// </summary>
        private static char* Wide(marshal_context context, String text)
        {
            char* result;
            // Same scheme as Narrow with a UTF-16 copy; a null text gives a null pointer.
            context._clean_up_list.AddLast(new UnicodeStringMarshaler(&result, text));
            return result;
        }
    }
}
