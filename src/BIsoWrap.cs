/*
 * Wraps a handle to a native ISO-record object and exposes its exports as instance methods, each
 * passing that handle. A wrapper opens a file, or starts from an empty name to build buffers from
 * fields, and Dispose closes it. Reading works on a current record: SetCurRecord first, then field
 * names, texts or the ISO buffer. The separators are mirrored in managed fields so that one
 * wrapper can hand them to another.
 */
using System;
using System.Runtime.InteropServices;

namespace CaltaTro
{
	public class BIsoWrap: IDisposable
	{
		/// <summary>
		/// Native handle returned by BISO_Create; every call below passes it, and only Dispose
		/// releases it.
		/// </summary>
		readonly IntPtr _isoObj;
		/// <summary>
		/// Managed copies of the separators, changed only by SetSeparator; CopySeparatorsTo sends
		/// these values, so a wrapper never given SetSeparator hands on these initial ones.
		/// </summary>
		char _fieldSeparator = '\x1E';
		char _recordSeparator = '\x1D';

		[DllImport(@"dlls\BVINITI2.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr BISO_Create(string lpcsFileName);
		[DllImport(@"dlls\BVINITI2.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern void BISO_Close(IntPtr isoObj);
		[DllImport(@"dlls\BVINITI2.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int BISO_GetErrorCode(IntPtr isoObj);
		[DllImport(@"dlls\BVINITI2.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int BISO_GetErrorText(IntPtr isoObj, [MarshalAs(UnmanagedType.BStr)] out string strOut);
		[DllImport(@"dlls\BVINITI2.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int BISO_GetRecordCount(IntPtr isoObj);
		[DllImport(@"dlls\BVINITI2.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int BISO_GetFieldCount(IntPtr isoObj);
		[DllImport(@"dlls\BVINITI2.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern int BISO_GetCurRecord(IntPtr isoObj);
		[DllImport(@"dlls\BVINITI2.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern void BISO_SetCurRecord(IntPtr isoObj, int nRecord);
		[DllImport(@"dlls\BVINITI2.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern void BISO_GetFieldName(IntPtr isoObj, int nIndex, [MarshalAs(UnmanagedType.BStr)] out string strOut);
		/// <summary>
		/// Unlike the other text exports, field text comes back as a raw pointer that GetFieldText
		/// converts itself.
		/// </summary>
		[DllImport(@"dlls\BVINITI2.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern void BISO_GetFieldText(IntPtr isoObj, int nIndex, ref IntPtr strOut);
		[DllImport(@"dlls\BVINITI2.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern void BISO_GetIsoBuffer(IntPtr isoObj, [MarshalAs(UnmanagedType.BStr)] out string strOut);
		[DllImport(@"dlls\BVINITI2.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern void BISO_RemoveFieldArray(IntPtr isoObj);
		[DllImport(@"dlls\BVINITI2.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern void BISO_AddField(IntPtr isoObj, string lpcsFldName, string lpcsFldText);
		[DllImport(@"dlls\BVINITI2.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern void BISO_GetOrigIsoBuffer(IntPtr isoObj, [MarshalAs(UnmanagedType.BStr)] out string strOut);
		[DllImport(@"dlls\BVINITI2.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern void BISO_SetSeparator(IntPtr isoObj, char fldSep, char recSep);
		
		public BIsoWrap(string fileName)
		{
			_isoObj = BISO_Create(fileName);
		}

		/// <summary>
		/// An empty file name gives an object with no file behind it; a native error at creation is
		/// thrown at once.
		/// </summary>
		public BIsoWrap()
		{
			_isoObj = BISO_Create("");
			CheckError();
		}

		public string GetFieldName(int nIndex)
		{
			string result;
			BISO_GetFieldName(_isoObj, nIndex, out result);
			return result;
		}

		public string GetFieldText(int nIndex)
		{
			var result = IntPtr.Zero;
			BISO_GetFieldText(_isoObj, nIndex, ref result);
			// A zero pointer maps to null; otherwise the memory is read as a BSTR.
			return result == IntPtr.Zero ? null : Marshal.PtrToStringBSTR(result);
		}

		public string GetIsoBuffer()
		{
			string result;
			BISO_GetIsoBuffer(_isoObj, out result);
			return result;
		}

		public void AddField(string lpcsFldName, string lpcsFldText)
		{
			BISO_AddField(_isoObj, lpcsFldName, lpcsFldText);
		}

		public void Dispose()
		{
			BISO_Close(_isoObj);
		}

		/// <summary>
		/// Moves the native cursor, so later field reads and GetIsoBuffer refer to this record;
		/// throws if the native side reports an error.
		/// </summary>
		internal void SetCurRecord(int index)
		{
			BISO_SetCurRecord(_isoObj, index);
			CheckError();
		}

		public int GetRecordCount()
		{
			return BISO_GetRecordCount(_isoObj);
		}

		public decimal GetFieldCount()
		{
			return BISO_GetFieldCount(_isoObj);
		}

		internal void SetSeparator(char fieldSeparator, char recordSeparator)
		{
			_fieldSeparator = fieldSeparator;
			_recordSeparator = recordSeparator;
			BISO_SetSeparator(_isoObj, fieldSeparator, recordSeparator);
		}

		/// <summary>
		/// Gives another native object the separators of this one.
		/// </summary>
		internal void CopySeparatorsTo(BIsoWrap other)
		{
			other.SetSeparator(_fieldSeparator, _recordSeparator);
		}

		/// <summary>
		/// Error code 0 means success; any other code becomes an Exception carrying the native
		/// error text.
		/// </summary>
		void CheckError()
		{
			if (BISO_GetErrorCode(_isoObj) == 0) return;
			string strError; 
			BISO_GetErrorText(_isoObj, out strError);
			throw new Exception(strError);
		}
	}
}
