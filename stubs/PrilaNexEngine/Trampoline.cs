// Part of the native engine stand-in: a native entry point the runtime does not know as a
// delegate's. Under Mono a delegate whose native signature Mono cannot build in the engine's
// direction (a StringBuilder buffer) is given through a small jump in executable memory to the
// entry of a delegate that takes the buffer as a pointer (x86-64: mov rax, target; jmp rax).
using System;
using System.Runtime.InteropServices;

namespace PrilaNex.Engine
{
    internal static class Trampoline
    {
        [DllImport("libc", SetLastError = true)]
        static extern IntPtr mmap(IntPtr addr, UIntPtr length, int prot, int flags, int fd, IntPtr offset);

        const int PROT_READ = 1, PROT_WRITE = 2, PROT_EXEC = 4, MAP_PRIVATE = 2, MAP_ANONYMOUS = 0x20;

        public static IntPtr JumpTo(IntPtr target)
        {
            if (IntPtr.Size != 8)
                throw new PlatformNotSupportedException("The stand-in's jump is x86-64 code");
            IntPtr code = mmap(IntPtr.Zero, new UIntPtr(16), PROT_READ | PROT_WRITE | PROT_EXEC, MAP_PRIVATE | MAP_ANONYMOUS, -1, IntPtr.Zero);
            if (code == new IntPtr(-1))
                throw new InvalidOperationException("No executable memory for the engine's entry point");
            Marshal.WriteByte(code, 0, 0x48);
            Marshal.WriteByte(code, 1, 0xB8);
            Marshal.WriteInt64(code, 2, target.ToInt64());
            Marshal.WriteByte(code, 10, 0xFF);
            Marshal.WriteByte(code, 11, 0xE0);
            return code;
        }
    }
}
