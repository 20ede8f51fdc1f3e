/*
 * Declares the P/Invoke bindings into dbghelp.dll that the symbol engine and module wrappers call,
 * plus the enums passed to or read back from them. Every function except SymGetOptions,
 * SymSetOptions and SymGetHomeDirectory takes the session value given to SymInitializeW as its
 * first argument, so SymInitializeW must run before them and SymCleanup ends the session.
 * Module-level calls also take the base address returned by SymLoadModuleExW. Calls declared with
 * SetLastError let the Check helpers report the Win32 error after a false or zero result.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace SymSync
{
    /// <summary>
    /// Symbol type is one of a set of standard symbol type values.
    /// </summary>
    public enum SymbolType : uint
    {
        /// <summary>
        /// Values count up from zero in declaration order, so Pdb is 3 and Virtual is 8.
        /// SymbolModule casts the raw SymType field straight to this enum, so the order must not
        /// change.
        /// </summary>
        None = 0,
        Coff,
        Cv,
        Pdb,
        Export,
        Deferred,
        Sym,
        Dia,
        Virtual
    };

    /// <summary>
    /// Access routines to the Debug Help Library.
    /// </summary>
    static class DbgHelp
    {
        public const string DBGHELP = "dbghelp.dll";
        /// <summary>
        /// Selects which home folder SymGetHomeDirectory reports: Base is 0, Symbol is 1 and Source
        /// is 2.
        /// </summary>
        public enum FolderType : uint
        {
            Base = 0,
            Symbol,
            Source
        }

        /// <summary>
        /// fInvadeProcess is marshalled as a 32-bit Win32 BOOL; true asks the library to load
        /// symbols for the modules already in the process.
        /// </summary>
        [DllImport(DBGHELP, SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool SymInitializeW(int hProcess, string UserSearchPath, [MarshalAs(UnmanagedType.Bool)] bool fInvadeProcess);

        [DllImport(DBGHELP, SetLastError = true)]
        public static extern bool SymCleanup(int hProcess);

        [DllImport(DBGHELP, CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern uint SymGetOptions();

        [DllImport(DBGHELP, CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern uint SymSetOptions(uint SymOptions);

        /// <summary>
        /// Returns the base address the module was loaded at, or zero on failure.
        /// </summary>
        [DllImport(DBGHELP, SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern ulong SymLoadModuleExW(int hProcess, IntPtr hFile, string ImageName, string ModuleName, ulong BaseOfDll, uint DllSize, IntPtr Data, uint Flags);

        [DllImport(DBGHELP, SetLastError = true)]
        public static extern bool SymUnloadModule64(int hProcess, ulong BaseOfDll);

        /// <summary>
        /// Called once per source file; returning true keeps the enumeration going.
        /// </summary>
        public delegate bool SymEnumSourceFilesProc(ref SOURCEFILE pSourceFile, IntPtr UserContext);

        /// <summary>
        /// Field order and types must mirror the native record the callback receives by ref.
        /// FileName points to a wide string owned by the library, which SymbolModule copies into a
        /// managed string inside the callback.
        /// </summary>
        public struct SOURCEFILE
        {
             public ulong ModBase;
             public IntPtr FileName;
        } 

        [DllImport(DBGHELP, CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool SymEnumSourceFilesW(int hProcess, ulong ModBase, string Mask, SymEnumSourceFilesProc EnumSymbolsCallback, IntPtr UserContext);

        /// <summary>
        /// ModuleInfo points to an unmanaged buffer whose first field must already hold the buffer
        /// size; SymbolModule fills and decodes it through DynamicStructure.
        /// </summary>
        [DllImport(DBGHELP, SetLastError = true)]
        public static extern bool SymGetModuleInfo64(int hProcess, ulong dwAddr, IntPtr ModuleInfo);

        /// <summary>
        /// Writes the folder path into dir, up to size characters, and returns zero on failure.
        /// </summary>
        [DllImport(DBGHELP, SetLastError = true)]
        public static extern IntPtr SymGetHomeDirectory(FolderType type, StringBuilder dir, int size);

        [DllImport(DBGHELP, SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern IntPtr SymSetHomeDirectoryW(int hProcess, string dir);

        /// <summary>
        /// FilePath receives the resolved location of the source file, at most Size characters.
        /// </summary>
        [DllImport(DBGHELP, SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool SymGetSourceFileW(int hProcess, ulong Base, string Params, string FileSpec, StringBuilder FilePath, int Size);

        [DllImport(DBGHELP, SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool SymGetSourceFileTokenW(int hProcess, ulong Base, string FileSpec, out IntPtr Token, out uint Size);

        [DllImport(DBGHELP, SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool SymGetSourceFileFromToken(int hProcess, IntPtr Token, string Params, StringBuilder FilePath, int Size);
    }
}
