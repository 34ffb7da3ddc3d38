/*
 * Redirects failed assembly loads for registered names to an architecture-specific subfolder of
 * the application. RegisterDll records a lower-cased simple name and, on its first call, attaches
 * AssemblyResolve to the current AppDomain. After that, when the runtime can't resolve an assembly
 * whose simple name was registered, the handler asks Windows for the processor architecture
 * through GetSystemInfo. It picks the x86, x64 or ia64 folder next to the entry assembly and loads
 * the DLL from there. Unregistered names, or an unlisted architecture, return null, leaving the
 * load unresolved by this handler.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Reflection;

namespace LorriNo.Core.Internal
{
    public class AnyCpuLoaderHelper
    {
        private class NativeMethods
        {
            internal enum PROCESSOR_ARCHITECTURE : ushort
            {
                PROCESSOR_ARCHITECTURE_INTEL,
                PROCESSOR_ARCHITECTURE_IA64 = 6,
                PROCESSOR_ARCHITECTURE_AMD64 = 9
            };

            /// <summary>
            /// Field order and sizes follow the Windows SYSTEM_INFO layout so the structure
            /// marshals correctly. The unnamed reserved field keeps the later offsets in place.
            /// </summary>
            internal struct SYSTEM_INFO
            {
                public ushort processorArchitecture;
                ushort reserved;
                public uint pageSize;
                public IntPtr minimumApplicationAddress;
                public IntPtr maximumApplicationAddress;
                public IntPtr activeProcessorMask;
                public uint numberOfProcessors;
                public uint processorType;
                public uint allocationGranularity;
                public ushort processorLevel;
                public ushort processorRevision;
            };

            [DllImport("kernel32.dll")]
            internal static extern void GetSystemInfo(out SYSTEM_INFO lpSystemInfo);
        }


        /// <summary>
        /// Guards the event subscription so that repeated registrations attach the handler only
        /// once.
        /// </summary>
        private static bool _initalized = false;
        /// <summary>
        /// Only the keys matter; the values stay null.
        /// </summary>
        private static Dictionary<string, object> _dlls = new Dictionary<string, object>();

        /// <summary>
        /// When running on a 64 bit system, the CLR won't load native DLLs
        /// that where built explicitly for x86. This function loads the DLL
        /// of the correct architecture that corresponds to the current process.
        /// </summary>
        /// <param name="name">The name of the DLL to load.</param>
        public static void RegisterDll(string name)
        {
            if (!_initalized)
            {
                AppDomain.CurrentDomain.AssemblyResolve += AssemblyResolve;
                _initalized = true;
            }

            // This uses indexer assignment, so registering the same name twice, in any letter
            // case, is harmless.
            _dlls[name.ToLowerInvariant()] = null;
        }

        private static Assembly AssemblyResolve(object sender, ResolveEventArgs args)
        {
            // args.Name is a full display name such as "Foo, Version=..., Culture=neutral", and
            // the simple name is the text before the first comma. No comma (-1) or an empty name
            // (0) gives up.
            int commaIndex = args.Name.IndexOf(',');
            
            if (commaIndex < 1) return null;

            string lowerName = args.Name.Substring(0, commaIndex).ToLowerInvariant();

            if (_dlls.ContainsKey(lowerName))
            {
                NativeMethods.SYSTEM_INFO info;

                // GetSystemInfo reports the architecture the process runs under, so a 32-bit
                // process on 64-bit Windows gets the x86 folder.
                NativeMethods.GetSystemInfo(out info);

                string architectureFolder;

                switch((NativeMethods.PROCESSOR_ARCHITECTURE)info.processorArchitecture)
                {
                    case NativeMethods.PROCESSOR_ARCHITECTURE.PROCESSOR_ARCHITECTURE_INTEL:
                        architectureFolder = "x86";
                        break;
                    case NativeMethods.PROCESSOR_ARCHITECTURE.PROCESSOR_ARCHITECTURE_AMD64:
                        architectureFolder = "x64";
                        break;
                    case NativeMethods.PROCESSOR_ARCHITECTURE.PROCESSOR_ARCHITECTURE_IA64:
                        architectureFolder = "ia64";
                        break;
                    default:
					return null;
                }

                string assemblyLocation = System.IO.Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);

				// For "foo" on x64, the path becomes "<entry assembly folder>\x64\foo.dll".
				string absoluteDllName = System.IO.Path.Combine(assemblyLocation, architectureFolder + "\\" + lowerName + ".dll");

                // LoadFile loads that exact file and throws if it isn't there, instead of
                // returning null.
                return Assembly.LoadFile(absoluteDllName);
            }

            return null;
        }
    }
}
