/*
 * Describes the module record that SymbolModule fills through SymGetModuleInfo64 and decodes with
 * DynamicStructure, so the field order, types and fixed lengths define its byte layout. Summed in
 * field order, with each bool as four bytes, the record comes to 1672 bytes, and SizeOfStruct
 * holds that size before the call.
 */
using System;
using System.Runtime.InteropServices;

namespace SymSync
{
    class IMAGEHLP_MODULE64
    {
        public ulong SizeOfStruct;
        public ulong BaseOfImage;
        public UInt32 ImageSize;
        public UInt32 TimeDateStamp;
        public UInt32 CheckSum;
        public UInt32 NumSyms;
        public UInt32 SymType;
        [LengthOfString(32)]
        public string ModuleName;
        [LengthOfString(256)]
        public string ImageName;
        [LengthOfString(256)]
        public string LoadedImageName;
        [LengthOfString(256)]
        public string LoadedPdbName;
        public UInt32 CVSig;
        [LengthOfString(3 * Win32.MAX_PATH)]
        public string CVData;
        public UInt32 PdbSig;
        public Guid PdbSig70;
        public UInt32 PdbAge;
        public bool PdbUnmatched;
        public bool DbgUnmatched;
        public bool LineNumbers;
        public bool GlobalSymbols;
        public bool TypeInfo;
        public bool SourceIndexed;
        public bool Publics;
    }
}
