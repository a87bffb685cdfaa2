using System;
using System.Runtime.InteropServices;

namespace PELLELIO.IxdeRo
{
	#region Marshaller
	/// <summary>
	/// Unmanaged Temporary Data Holder
	/// </summary>
	public class _UMGD : IDisposable
	{
		private string _string;
		private IntPtr _ptr;

		private _UMGD()
		{ }

		/// <summary>
		/// Keeps only the string; a native copy is made when a pointer cast is applied.
		/// </summary>
		public _UMGD(string @string)
		{
			_string = @string;
		}

		// Unicode C++ string automatic type casting operator
		public static unsafe implicit operator char*(_UMGD _this)
		{
			if (_this._string != null)
			{
				// Every cast allocates a fresh HGlobal copy and overwrites _ptr, so only the
				// buffer from the last cast is freed on Dispose.
				_this._ptr = Marshal.StringToHGlobalUni(_this._string);
				return (char*)_this._ptr.ToPointer();
			}

			return null;
		}

		// ANSI C++ string automatic type cast operator
		public static unsafe implicit operator sbyte*(_UMGD _this)
		{
			if (_this._string != null)
			{
				_this._ptr = Marshal.StringToHGlobalAnsi(_this._string);
				return (sbyte*)_this._ptr.ToPointer();
			}

			return null;
		}

		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)]bool disposing)
		{
			if (disposing)
			{
				// Freeing is tied to _string being non-null, because that is the only case in
				// which a cast has allocated _ptr.
				if (_string != null)
					Marshal.FreeHGlobal(_ptr);
				_ptr = IntPtr.Zero;
			}
		}

		#region IDisposable Members
		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion
	} //</c#1.0>
	#endregion
}
