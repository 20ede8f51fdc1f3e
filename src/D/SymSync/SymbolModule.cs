/*
 * Loads the symbols of one image file into a SymbolEngine session and exposes its module record,
 * source file list and source downloads. The constructor maps the file with LoadLibrary, registers
 * it with the session at the mapped base and decodes the module record once, so every info
 * property reads that snapshot. SourceFiles enumerates the file names from the symbols, and
 * DownloadSourceFile resolves one name to a location and starts a DownloadTask for it. Dispose
 * unloads the symbols and then frees the mapping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Reflection;
using log4net;

namespace SymSync
{
    public class SymbolModule : IDisposable
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly SymbolEngine _engine;
        private readonly IntPtr _mod;
        private readonly ulong _addr;
        private readonly IMAGEHLP_MODULE64 _info;
        private int _runningTasks = 0;

        public SymbolModule(SymbolEngine engine, string filename)
        {
            _engine = engine;
            // The mapped base becomes BaseOfDll below, so the symbols line up with the image in
            // memory.
            _mod = Win32.LoadLibrary(filename);

            //Note: Exploring module from memory
            _addr = DbgHelp.SymLoadModuleExW(_engine.Id, IntPtr.Zero,
                    filename, string.Empty, (ulong)_mod.ToInt64(), 0, IntPtr.Zero, 0);

            // A zero address means the load failed.
            Win32.Check(0ul != _addr);

            _logger.InfoFormat("Load symbol for module {0} at 0x{1:x}", Path.GetFileName(filename), _addr);

            using (DynamicStructure<IMAGEHLP_MODULE64> buffer = new DynamicStructure<IMAGEHLP_MODULE64>())
            {
                // SizeOfStruct must hold the buffer size before the query, which is 1672 for this
                // layout.
                buffer.Write(0, (ulong)buffer.Size);

                Win32.Check(DbgHelp.SymGetModuleInfo64(_engine.Id, _addr, buffer));

                _info = buffer.Generate();
            }
        }

        public void Dispose()
        {
            // Symbols are unloaded before the library is freed, the reverse of construction.
            Win32.Check(DbgHelp.SymUnloadModule64(_engine.Id, _addr));
            Win32.Check(Win32.FreeLibrary(_mod));
        }

        #region Image info

        public IntPtr BaseAddress
        {
            get { return _mod; }
        }

        public string Name
        {
            get { return _info.ModuleName; }
        }

        public string ImageName
        {
            get { return _info.ImageName; }
        }

        public uint ImageSize
        {
            get { return _info.ImageSize; }
        }

        public string LoadedImageName
        {
            get { return _info.LoadedImageName; }
        }

        public string LoadedPdbName
        {
            get { return _info.LoadedPdbName; }
        }

        #endregion

        #region Symbol info

        public SymbolType SymbolType
        {
            // The raw value is cast to the enum; for example, 3 is Pdb.
            get { return (SymbolType)_info.SymType; }
        }

        public bool HasSourceServer
        {
            // True when the symbols are source-indexed; Program requires this before downloading.
            get { return _info.SourceIndexed; }
        }

        public bool HasLineNumbers
        {
            get { return _info.LineNumbers; }
        }

        public bool HasTypeInfo
        {
            get { return _info.TypeInfo; }
        }

        public bool HasPublicSymbols
        {
            get { return _info.Publics; }
        }

        public bool HasGlobalSymbols
        {
            get { return _info.GlobalSymbols; }
        }

        #endregion

        public IEnumerable<string> SourceFiles
        {
            get
            {
                // Built fresh on each access by enumerating with an empty mask. The callback
                // copies each wide-string name and returns true to continue.
                List<string> files = new List<string>();
                Win32.Check(DbgHelp.SymEnumSourceFilesW(_engine.Id, _addr, string.Empty, delegate(ref DbgHelp.SOURCEFILE pSourceFile, IntPtr UserContext)
                {
                    files.Add(Marshal.PtrToStringUni(pSourceFile.FileName));
                    return true;
                }, IntPtr.Zero));

                return files;
            }
        }

        /// <summary>
        /// Returns true once a download has started, not when it finishes, and false when the
        /// library cannot resolve the path. The resolved text is parsed as a Uri, which throws if
        /// it is not a valid one.
        /// </summary>
        public bool DownloadSourceFile(string path, TimeSpan timeout)
        {
            StringBuilder url = new StringBuilder(1024);

            if (DbgHelp.SymGetSourceFileW(_engine.Id, _addr, string.Empty, path, url, url.Capacity))
            {
                new DownloadTask(new Uri(url.ToString()), path, timeout).Start();

                return true;
            }

            return false;
        }

        /// <summary>
        /// Waits on the counter shared by all DownloadTask instances, not only this module's
        /// downloads.
        /// </summary>
        public void WaitForDownloadingFiles()
        {
            DownloadTask.WaitAllDownloadingTasks();
        }
    }
}
