/*
 * Runs a sync end to end: Roslyn compiles a small library with a portable PDB, the program is run
 * on it, and the files written under out/ are checked. Each test instance gets its own temp root,
 * which Dispose removes. Compile must come before Run, because Run passes only the assembly name
 * and the symbols folder. One test maps the sources to a stub source server through Source Link.
 * The other gives no Source Link and expects a refusal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Loader;
using System.Text;
using System.Text.Json;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Emit;
using Xunit;

namespace SymSync.Tests
{
    public class SyncTests : IDisposable
    {
        private readonly string _root = Directory.CreateTempSubdirectory("symsync").FullName;

        public void Dispose()
        {
            Directory.Delete(_root, true);
        }

        private string Write(string path, string text)
        {
            string full = Path.Combine(_root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            File.WriteAllText(full, text);
            return full;
        }

        // Compiles two sources in two folders into bin/<name>.dll, puts its portable PDB in symbols/
        // and lets Assembly.Load find the assembly.
        private string[] Compile(string name, string sourceLink)
        {
            string[] files =
            {
                Write("src/A/One.cs", "namespace Lib { public class One { } }\n"),
                Write("src/B/Two.cs", "namespace Lib { public class Two { } }\n")
            };
            List<SyntaxTree> trees = new List<SyntaxTree>();
            foreach (string file in files)
                trees.Add(CSharpSyntaxTree.ParseText(File.ReadAllText(file), path: file, encoding: Encoding.UTF8));

            CSharpCompilation compilation = CSharpCompilation.Create(name, trees,
                new[] { MetadataReference.CreateFromFile(typeof(object).Assembly.Location) },
                new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
            string dll = Path.Combine(Directory.CreateDirectory(Path.Combine(_root, "bin")).FullName, name + ".dll");
            string pdb = Path.Combine(Directory.CreateDirectory(Path.Combine(_root, "symbols")).FullName, name + ".pdb");

            using (FileStream peStream = File.Create(dll))
            using (FileStream pdbStream = File.Create(pdb))
            using (MemoryStream linkStream = sourceLink == null ? null : new MemoryStream(Encoding.UTF8.GetBytes(sourceLink)))
            {
                EmitResult result = compilation.Emit(peStream, pdbStream, sourceLinkStream: linkStream,
                    options: new EmitOptions(debugInformationFormat: DebugInformationFormat.PortablePdb, pdbFilePath: Path.Combine(_root, "obj", name + ".pdb")));
                Assert.True(result.Success);
            }

            // The handler stays on the default context after the test ends; the name check keeps
            // it from answering for other assemblies.
            AssemblyLoadContext.Default.Resolving += (context, asm) => asm.Name == name ? context.LoadFromAssemblyPath(dll) : null;
            return files;
        }

        // Runs the program from the empty folder out/.
        private string Run(string name)
        {
            string old = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(Directory.CreateDirectory(Path.Combine(_root, "out")).FullName);
            try
            {
                // Passes home/ (never created here), the symbols/ folder and the assembly name.
                return ProgramTests.Run("-t", Path.Combine(_root, "home"), "-s", Path.Combine(_root, "symbols"), "-a", name);
            }
            finally
            {
                Directory.SetCurrentDirectory(old);
            }
        }

        [Fact]
        public void SyncDownloadsEverySourceFile()
        {
            string src = Path.Combine(_root, "src");
            string served = Directory.CreateDirectory(Path.Combine(_root, "served")).FullName;

            using (SourceServer server = new SourceServer(served))
            {
                // The Source Link JSON maps every file under src/ to the server URL. For example,
                // src/A/One.cs maps to the server URL followed by A/One.cs.
                string link = JsonSerializer.Serialize(new
                {
                    documents = new Dictionary<string, string> { { src + "/*", server.Url + "*" } }
                });
                string[] files = Compile("SyncLib", link);
                foreach (string file in files)
                    Write(Path.Combine("served", Path.GetRelativePath(src, file)), File.ReadAllText(file) + "// served\n");

                Run("SyncLib");

                foreach (string file in files)
                {
                    Assert.Equal(File.ReadAllBytes(Path.Combine(served, Path.GetRelativePath(src, file))),
                        File.ReadAllBytes(Path.Combine(_root, "out", file.Substring(Path.GetPathRoot(file).Length))));
                }
            }
        }

        [Fact]
        public void SyncRefusesSymbolsWithoutSourceServer()
        {
            Compile("PlainLib", null);

            string output = Run("PlainLib");

            Assert.Contains("ERROR: the symbol of module PlainLib don't support source server.", output);
            // Along with the error, nothing at all may be written to out/.
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(_root, "out")));
        }
    }
}
