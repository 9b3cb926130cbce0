using System;
using System.Runtime.InteropServices;

namespace ERPConnect
{
	/// <summary>
	/// The native memory functions <see cref="ByteBuffer"/> uses: libc on Unix, the process heap on Windows.
	/// </summary>
	internal static class ByteBufferNativeMethods
	{
		[DllImport("libc", CallingConvention = CallingConvention.Cdecl)]
		internal static extern unsafe void* malloc(UIntPtr size);

		[DllImport("libc", CallingConvention = CallingConvention.Cdecl)]
		internal static extern unsafe void free(void* start);

		[DllImport("kernel32.dll")]
		internal static extern IntPtr GetProcessHeap();

		[DllImport("kernel32.dll", SetLastError = true)]
		internal static extern unsafe void* HeapAlloc(IntPtr heap, uint flags, UIntPtr size);

		[DllImport("kernel32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		internal static extern unsafe bool HeapFree(IntPtr heap, uint flags, void* start);
	}
}
