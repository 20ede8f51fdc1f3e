/*
 * Lays out simple classes as flat unmanaged buffers, so they can be passed to native calls and
 * read back by reflection. Field sizes come from the field types or from the SizeOfArray and
 * LengthOfString attributes. Fields are placed back to back, with no padding, in the order
 * GetFields returns them. An instance allocates such a buffer from the global heap, converts
 * implicitly to its pointer and lets the caller write primitive values at byte offsets. Generate
 * then builds a new T from the buffer contents. SizeOf and Generate walk the fields the same way,
 * so the two must agree on every type's size.
 */
using System;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Text;

namespace SymSync
{
    /// <summary>
    /// Gives the element count of a primitive field laid out as a fixed array; SizeOf counts the
    /// element size times this count.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    class SizeOfArrayAttribute : Attribute
    {
        private readonly int _size;

        public SizeOfArrayAttribute(int size)
        {
            _size = size;
        }

        public int Size
        {
            get { return _size; }
        }
    }

    /// <summary>
    /// Gives the byte length of a fixed single-byte text field; the text ends at its first zero
    /// byte.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    class LengthOfStringAttribute : SizeOfArrayAttribute
    {
        public LengthOfStringAttribute(int size)
            : base(size)
        {
        }
    }

    class DynamicStructure<T> : IDisposable
    {
        /// <summary>
        /// Allocated in the constructor and freed only by Dispose, so an instance must be disposed
        /// once and not used afterward.
        /// </summary>
        private readonly IntPtr _ptr;

        public DynamicStructure()
        {
            _ptr = Allocate<T>();
        }

        public static IntPtr Allocate<T0>()
        {
            return Marshal.AllocHGlobal(SizeOf<T0>());
        }

        public void Dispose()
        {
            Marshal.FreeHGlobal(_ptr);
        }

        public static implicit operator IntPtr(DynamicStructure<T> buf)
        {
            return buf._ptr;
        }

        public int Size
        {
            get { return SizeOf<T>(); }
        }

        /// <summary>
        /// Sums the field sizes; for example, an int, a bool and a LengthOfString(32) string give 4
        /// + 4 + 32 = 40 bytes. Any field type not handled below throws.
        /// </summary>
        public static int SizeOf<T0>()
        {
            int size = 0;

            foreach (FieldInfo fi in typeof(T0).GetFields())
            {
                if (fi.IsDefined(typeof(LengthOfStringAttribute), true) && fi.FieldType == typeof(string))
                {
                    LengthOfStringAttribute length = (LengthOfStringAttribute)
                        fi.GetCustomAttributes(typeof(LengthOfStringAttribute), true)[0];

                    size += length.Size;
                }
                else if (fi.IsDefined(typeof(SizeOfArrayAttribute), true) && fi.FieldType.IsPrimitive)
                {
                    SizeOfArrayAttribute length = (SizeOfArrayAttribute)
                        fi.GetCustomAttributes(typeof(SizeOfArrayAttribute), true)[0];

                    size += Marshal.SizeOf(fi.FieldType) * length.Size;
                }
                else if (fi.FieldType == typeof(bool))
                {
                    // A bool takes four bytes, a Win32 BOOL, to match how Read and Generate treat
                    // it.
                    size += Marshal.SizeOf(typeof(Int32));
                }
                else if (fi.FieldType.IsPrimitive)
                {
                    size += Marshal.SizeOf(fi.FieldType);
                }
                else if (fi.FieldType == typeof(Guid))
                {
                    size += Marshal.SizeOf(typeof(Guid));
                }
                else
                {
                    throw new InvalidOperationException("only support simple structure");
                }
            }

            return size;
        }

        /// <summary>
        /// Reads one value of the given type at ptr plus off. Unsigned types reuse the signed
        /// readers and keep the same bits. A bool is a 32-bit value where any non-zero value is
        /// true, and a Guid is built from its 16 raw bytes in order.
        /// </summary>
        public static object Read(IntPtr ptr, int off, Type type)
        {
            if (type == typeof(sbyte))
                return (sbyte)Marshal.ReadByte(ptr, off);
            else if (type == typeof(byte))
                return Marshal.ReadByte(ptr, off);
            else if (type == typeof(short))
                return Marshal.ReadInt16(ptr, off);
            else if (type == typeof(ushort))
                return (ushort)Marshal.ReadInt16(ptr, off);
            else if (type == typeof(int))
                return Marshal.ReadInt32(ptr, off);
            else if (type == typeof(uint))
                return (uint)Marshal.ReadInt32(ptr, off);
            else if (type == typeof(long))
                return Marshal.ReadInt64(ptr, off);
            else if (type == typeof(ulong))
                return (ulong)Marshal.ReadInt64(ptr, off);
            else if (type == typeof(IntPtr))
                return Marshal.ReadIntPtr(ptr, off);
            else if (type == typeof(bool))
                return 0 != Marshal.ReadInt32(ptr, off);
            else if (type == typeof(Guid))
            {
                byte[] buf = new byte[16];

                for (int i = 0; i < buf.Length; i++)
                    buf[i] = Marshal.ReadByte(ptr, off + i);

                return new Guid(buf);
            }
            else
                throw new InvalidOperationException("only support simple structure");
        }

        /// <summary>
        /// Reads count consecutive values into a new array, advancing off by each element's
        /// marshalled size; a count of zero gives an empty array.
        /// </summary>
        public static object Read(IntPtr ptr, int off, Type type, int count)
        {
            Array arr = Array.CreateInstance(type, count);

            for (int i = 0; i < count; i++)
            {
                arr.SetValue(Read(ptr, off, type), i);

                off += Marshal.SizeOf(type);
            }

            return arr;
        }

        /// <summary>
        /// Writes a value at off in this instance's buffer. Signed and unsigned types of the same
        /// width share one writer, and any type not listed throws.
        /// </summary>
        public void Write<V>(int off, V value)
        {
            if (typeof(V) == typeof(IntPtr))
                Marshal.WriteIntPtr(_ptr, off, (IntPtr)Convert.ChangeType(value, typeof(IntPtr)));
            else if (typeof(V) == typeof(sbyte) || typeof(V) == typeof(byte))
                Marshal.WriteByte(_ptr, off, Convert.ToByte(value));
            else if (typeof(V) == typeof(short) || typeof(V) == typeof(ushort))
                Marshal.WriteInt16(_ptr, off, Convert.ToInt16(value));
            else if (typeof(V) == typeof(int) || typeof(V) == typeof(uint))
                Marshal.WriteInt32(_ptr, off, Convert.ToInt32(value));
            else if (typeof(V) == typeof(long) || typeof(V) == typeof(ulong))
                Marshal.WriteInt64(_ptr, off, Convert.ToInt64(value));
            else
                throw new InvalidOperationException("only support simple structure");
        }

        public T Generate()
        {
            return Generate<T>(_ptr);
        }

        public static T0 Generate<T0>(IntPtr ptr)
        {
            // T0 needs a public parameterless constructor.
            T0 v = (T0)Activator.CreateInstance(typeof(T0));

            int off = 0;

            foreach (FieldInfo fi in typeof(T0).GetFields())
            {
                if (fi.IsDefined(typeof(LengthOfStringAttribute), true) && fi.FieldType == typeof(string))
                {
                    LengthOfStringAttribute length = (LengthOfStringAttribute)
                        fi.GetCustomAttributes(typeof(LengthOfStringAttribute), true)[0];

                    byte[] buf = new byte[length.Size];
                    // Copies the whole fixed field, then decodes ASCII up to the first zero byte;
                    // for example, the bytes 'a', 'b', 0 give "ab". If there is no zero byte, end
                    // is -1 and GetString throws.
                    Marshal.Copy(new IntPtr(ptr.ToInt64() + off), buf, 0, buf.Length);
                    int end = Array.FindIndex<byte>(buf, delegate(byte b)
                    {
                        return b == 0;
                    });
                    string s = Encoding.ASCII.GetString(buf, 0, end);
                    fi.SetValue(v, s);

                    off += length.Size;
                }
                else if (fi.IsDefined(typeof(SizeOfArrayAttribute), true) && fi.FieldType.IsPrimitive)
                {
                    SizeOfArrayAttribute length = (SizeOfArrayAttribute)
                        fi.GetCustomAttributes(typeof(SizeOfArrayAttribute), true)[0];

                    fi.SetValue(v, Read(ptr, off, fi.FieldType, length.Size));

                    off += Marshal.SizeOf(fi.FieldType) * length.Size;
                }
                else if (fi.FieldType.IsPrimitive || fi.FieldType == typeof(IntPtr) || fi.FieldType == typeof(Guid))
                {
                    // A bool is primitive, so it lands here. It is read as a 32-bit value and
                    // advances off by its marshalled size of 4, matching SizeOf.
                    fi.SetValue(v, Read(ptr, off, fi.FieldType));

                    off += Marshal.SizeOf(fi.FieldType);
                }
                else
                {
                    throw new InvalidOperationException("only support simple structure");
                }
            }

            return v;
        }
    }
}
