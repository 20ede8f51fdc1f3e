/*
 * Wraps one dbghelp symbol session keyed by a process id. The constructor initializes the session,
 * Dispose cleans it up, and the properties read or change its home folders and the library-wide
 * options. LoadModule hands the session to a new SymbolModule for an assembly's file.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Reflection;
using log4net;

namespace SymSync
{
    /// <summary>
    /// Bit values are passed straight to SymSetOptions, so they must keep the library's numbers;
    /// combine them with |.
    /// </summary>
    [Flags]
    public enum SymbolOption : uint
    {
        SYMOPT_CASE_INSENSITIVE = 0x00000001,
        SYMOPT_UNDNAME = 0x00000002,
        SYMOPT_DEFERRED_LOADS = 0x00000004,
        SYMOPT_NO_CPP = 0x00000008,
        SYMOPT_LOAD_LINES = 0x00000010,
        SYMOPT_OMAP_FIND_NEAREST = 0x00000020,
        SYMOPT_LOAD_ANYTHING = 0x00000040,
        SYMOPT_IGNORE_CVREC = 0x00000080,
        SYMOPT_NO_UNQUALIFIED_LOADS = 0x00000100,
        SYMOPT_FAIL_CRITICAL_ERRORS = 0x00000200,
        SYMOPT_EXACT_SYMBOLS = 0x00000400,
        SYMOPT_ALLOW_ABSOLUTE_SYMBOLS = 0x00000800,
        SYMOPT_IGNORE_NT_SYMPATH = 0x00001000,
        SYMOPT_INCLUDE_32BIT_MODULES = 0x00002000,
        SYMOPT_PUBLICS_ONLY = 0x00004000,
        SYMOPT_NO_PUBLICS = 0x00008000,
        SYMOPT_AUTO_PUBLICS = 0x00010000,
        SYMOPT_NO_IMAGE_SEARCH = 0x00020000,
        SYMOPT_SECURE = 0x00040000,
        SYMOPT_NO_PROMPTS = 0x00080000,
        SYMOPT_OVERWRITE = 0x00100000,
        SYMOPT_IGNORE_IMAGEDIR = 0x00200000,
        SYMOPT_FLAT_DIRECTORY = 0x00400000,
        SYMOPT_FAVOR_COMPRESSED = 0x00800000,
        SYMOPT_ALLOW_ZERO_ADDRESS = 0x01000000,
        SYMOPT_DISABLE_SYMSRV_AUTODETECT = 0x02000000,
        SYMOPT_DEBUG = 0x80000000,
    };

    public delegate bool IdleCallback();

    public class SymbolEngine : IDisposable
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly int _id;

        /// <summary>
        /// Uses the current process and an empty search path.
        /// </summary>
        public SymbolEngine()
            : this(Process.GetCurrentProcess().Id, string.Empty)
        {

        }

        public SymbolEngine(int id, string searchPath)
        {
            _id = id;
            // Throws Win32Exception if initialization fails, so a constructed engine always has a
            // live session.
            Win32.Check(DbgHelp.SymInitializeW(id, searchPath, true));
        }

        public void Dispose()
        {
            Win32.Check(DbgHelp.SymCleanup(_id));
        }

        #region Properties

        /// <summary>
        /// Reads a home folder into a MAX_PATH buffer; a zero result throws.
        /// </summary>
        private string GetFolderPath(DbgHelp.FolderType type)
        {
            StringBuilder sb = new StringBuilder(Win32.MAX_PATH);
            Win32.Check(DbgHelp.SymGetHomeDirectory(type, sb, sb.Capacity));
            return sb.ToString();
        }

        public int Id
        {
            get { return _id; }
        }

        /// <summary>
        /// Static because SymGetOptions and SymSetOptions take no session, so the value applies to
        /// the library as a whole.
        /// </summary>
        public static SymbolOption Options
        {
            get { return (SymbolOption)DbgHelp.SymGetOptions(); }
            set { DbgHelp.SymSetOptions((uint)value); }
        }

        public string BasePath
        {
            get { return GetFolderPath(DbgHelp.FolderType.Base); }
            // Throws if the library rejects the folder.
            set { Win32.Check(DbgHelp.SymSetHomeDirectoryW(_id, value)); }
        }

        public string SymbolPath
        {
            get { return GetFolderPath(DbgHelp.FolderType.Symbol); }
        }


        public string SourcePath
        {
            get { return GetFolderPath(DbgHelp.FolderType.Source); }
        }

        #endregion

        public SymbolModule LoadModule(Assembly asm)
        {
            // Loads the module by the assembly's file path on disk.
            return new SymbolModule(this, asm.Location);
        }
    }
}
