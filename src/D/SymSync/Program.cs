/*
 * Command-line entry point that loads a named assembly, reads its symbols through a SymbolEngine
 * and downloads every source file listed for it. Parse fills the option fields and requires an
 * assembly. Main then creates the engine with the given symbol path, optionally resets its home
 * folder and loads the assembly's module, stopping unless the symbols are source-indexed. Each
 * file is queued as an asynchronous download, and the program waits for all downloads before the
 * engine is disposed.
 */
using System;
using System.Reflection;
using log4net;

namespace SymSync
{
    class Program
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Set by -t; when it is null, the engine keeps its default home folder.
        /// </summary>
        private string _base;
        private Assembly _asm = null;
        /// <summary>
        /// Set by -s and passed as the search path when the engine is created; it stays null if the
        /// option is absent.
        /// </summary>
        private string _srv = null;
        /// <summary>
        /// Minutes from -i; 0 means DownloadTask.DefaultTimeout is used.
        /// </summary>
        private int _timeout = 0;

        private void ShowCopyright()
        {
            Console.WriteLine("M$ Source Server Sync Robot - v1.0.0 - RalvoTro");
            Console.WriteLine("Copyleft (C) 2008           All rights reserved");
            Console.WriteLine();
        }

        private void ShowUsage()
        {
            Console.WriteLine("[Usage]");
            Console.WriteLine();
            Console.WriteLine("\t-h or -?\tshow this help screen");
            Console.WriteLine("\t-a <name>\tload and download assembly sources");
            Console.WriteLine("\t-t <path>\tbase path of symbol engine");
            Console.WriteLine("\t-s <path>\tsymbol path of target module");
            Console.WriteLine("\t-i <minutes>\tconnection timeout for download");
            Console.WriteLine();

            Console.WriteLine("[Example]");
            Console.WriteLine();
            Console.WriteLine("  SymSync -t D:\\Data\\Symbols -s D:\\Data\\Symbols -a mscorlib");
            Console.WriteLine("  SymSync -t D:\\Data\\Symbols -s D:\\Data\\Symbols -a \"System.Xml, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089\"");
        }

        /// <summary>
        /// Returns false when help was shown or no assembly was loaded, and Main then exits.
        /// Arguments that do not start with - or / are skipped, and only the second character picks
        /// the option, so -abc is read as -a. An option with a missing value is skipped with a
        /// warning, except -a, which is skipped silently.
        /// </summary>
        private bool Parse(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i][0] == '-' || args[i][0] == '/')
                {
                    switch (args[i][1])
                    {
                        case '?':
                        case 'h':
                            ShowUsage();
                            return false;
                        case 'a':
                            //a assembly name
                            if (args.Length >= i + 2)
                            {
                                // Accepts a simple or full display name, as in the usage examples;
                                // a load failure throws out of Parse.
                                AssemblyName name = new AssemblyName(args[++i]);
                                _asm = Assembly.Load(name);

                                _logger.DebugFormat("Load assembly <{0}>", _asm);
                            }
                            break;
                        case 't':
                            //t base path of engine
                            if (args.Length >= i + 2)
                            {
                                _base = args[++i];
                            }
                            else
                            {
                                Console.WriteLine("WARN: parameter -t need a path name as base path");
                            }
                            break;
                        case 's':
                            //s symbol path
                            if (args.Length >= i + 2)
                            {
                                _srv = args[++i];
                            }
                            else
                            {
                                Console.WriteLine("WARN: parameter -s need a uri as server uri");
                            }
                            break;
                        case 'i':
                            //i download connection timeout
                            if (args.Length >= i + 2)
                            {
                                // Int32.Parse throws on a value that is not a number.
                                _timeout = Int32.Parse(args[++i]);
                            }
                            else
                            {
                                Console.WriteLine("WARN: parameter -i need time value as connection timeout");
                            }
                            break;
                        default:
                            Console.WriteLine("WARN: Unknown parameter - {0}", args[i]);
                            break;
                    }
                }
            }

            // -a is the only required option.
            if (_asm == null)
            {
                ShowUsage();
                return false;
            }
            return true;
        }

        static void Main(string[] args)
        {
            Program prog = new Program();

            prog.ShowCopyright();

            if (!prog.Parse(args))
                return;

            // Added to the library-wide options before the engine is created, so it also covers
            // initialization and the module load.
            SymbolEngine.Options |= SymbolOption.SYMOPT_DEBUG;

            // The current process id serves as the session value for every symbol call.
            using (SymbolEngine engine = new SymbolEngine(System.Diagnostics.Process.GetCurrentProcess().Id, prog._srv))
            {
                if(prog._base != null)
                {
                    engine.BasePath = prog._base;
                    _logger.InfoFormat("Reset symbol engine base path to {0}", prog._base);
                }

                _logger.InfoFormat("Load symbol engine from {0}", engine.BasePath);
                _logger.DebugFormat("-> Symbol path: {0}", engine.SymbolPath);
                _logger.DebugFormat("-> Source path: {0}", engine.SourcePath);

                using (SymbolModule module = engine.LoadModule(prog._asm))
                {
                    // A symbol type other than PDB only produces a hint; the check below decides
                    // whether to continue.
                    if (module.SymbolType != SymbolType.Pdb)
                    {
                        _logger.InfoFormat("Download .pdb symbol first.");
                    }
                    else
                    {
                        _logger.DebugFormat("Module {0} was loaded from {1} with .pdb symbol at {2}", 
                            module.Name, module.LoadedImageName, module.LoadedPdbName);
                    }

                    if (!module.HasSourceServer)
                    {
                        Console.WriteLine("ERROR: the symbol of module {0} don't support source server.", module.Name);
                        // No download has started yet, so there is nothing for the final wait to
                        // wait on.
                        return;
                    }

                    foreach (string file in module.SourceFiles)
                    {
                        _logger.InfoFormat("Begin to download file {0}", file);

                        // For example, -i 5 gives five minutes per download, while 0 or no -i
                        // gives 15 minutes.
                        TimeSpan timeout = prog._timeout == 0 ?
                            DownloadTask.DefaultTimeout :
                            new TimeSpan(0, prog._timeout, 0);

                        // Returns as soon as the request is issued; a file whose location cannot
                        // be resolved returns false and is skipped.
                        module.DownloadSourceFile(file, timeout);
                    }
                }

                // Runs after the module is disposed but before the engine is, keeping the process
                // alive until the shared counter reaches zero.
                DownloadTask.WaitAllDownloadingTasks();
            }
        }
    }
}
