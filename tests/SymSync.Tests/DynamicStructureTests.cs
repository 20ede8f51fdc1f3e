/*
 * Checks that DynamicStructure<IMAGEHLP_MODULE64> turns raw bytes at fixed offsets into the
 * matching module-info fields. The buffer is zeroed, chosen fields are written at their offsets,
 * and the result of Generate is compared field by field.
 */
using System;
using System.Text;
using Xunit;

namespace SymSync.Tests
{
    public class DynamicStructureTests
    {
        private static void WriteString(DynamicStructure<IMAGEHLP_MODULE64> buffer, int off, string s)
        {
            // Writes the ASCII bytes with no terminator; the earlier zero fill supplies it.
            foreach (byte b in Encoding.ASCII.GetBytes(s))
                buffer.Write(off++, b);
        }

        [Fact]
        public void GenerateReadsModuleInfo()
        {
            Guid sig = Guid.NewGuid();

            using (DynamicStructure<IMAGEHLP_MODULE64> buffer = new DynamicStructure<IMAGEHLP_MODULE64>())
            {
                Assert.Equal(1672, buffer.Size);
                // Zeroes every byte first, so unwritten strings read back as empty and unwritten
                // flags as false.
                for (int i = 0; i < buffer.Size; i++)
                    buffer.Write(i, (byte)0);

                // Each offset pairs with one asserted field below, in the same order. For example,
                // 8 is BaseOfImage and 1624 starts the 16 GUID bytes of PdbSig70.
                buffer.Write(8, 0x123456789aUL);
                buffer.Write(16, 4096u);
                buffer.Write(32, 3u);
                WriteString(buffer, 36, "Lib1");
                WriteString(buffer, 68, "/bin/Lib1.dll");
                WriteString(buffer, 580, "/sym/Lib1.pdb");
                byte[] guid = sig.ToByteArray();
                for (int i = 0; i < guid.Length; i++)
                    buffer.Write(1624 + i, guid[i]);
                buffer.Write(1640, 7u);
                buffer.Write(1652, 1);
                buffer.Write(1664, 1);

                IMAGEHLP_MODULE64 info = buffer.Generate();

                Assert.Equal(0x123456789aUL, info.BaseOfImage);
                Assert.Equal(4096u, info.ImageSize);
                Assert.Equal(3u, info.SymType);
                Assert.Equal("Lib1", info.ModuleName);
                Assert.Equal("/bin/Lib1.dll", info.ImageName);
                // LoadedImageName is never written, so the zero fill must make it come back empty.
                Assert.Equal("", info.LoadedImageName);
                Assert.Equal("/sym/Lib1.pdb", info.LoadedPdbName);
                Assert.Equal(sig, info.PdbSig70);
                Assert.Equal(7u, info.PdbAge);
                Assert.True(info.LineNumbers);
                Assert.True(info.SourceIndexed);
                Assert.False(info.TypeInfo);
                Assert.False(info.Publics);
            }
        }
    }
}
