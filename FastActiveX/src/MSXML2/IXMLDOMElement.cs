/*
 * Declares, as a type-equivalent COM interface, the element members this program uses. These are
 * appending a child, reading and writing the text as a BSTR, reading the element's serialized xml,
 * and setting an attribute. appendChild and text are redeclared with new so they repeat the base
 * interface's members on this one.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace MSXML2
{
	[ComImport]
	[Guid("2933BF86-7B36-11D2-B20E-00C04F983E60")]
	[TypeIdentifier]
	public interface IXMLDOMElement : IXMLDOMNode
	{
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(16)]
		[return: MarshalAs(UnmanagedType.Interface)]
		new IXMLDOMNode appendChild([In][MarshalAs(UnmanagedType.Interface)] IXMLDOMNode newChild);

		[DispId(24)]
		new string text
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(24)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(24)]
			[param: In]
			[param: MarshalAs(UnmanagedType.BStr)]
			set;
		}

		[DispId(27)]
		string xml
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(27)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
		}

		/// <summary>
		/// The value is marshaled as a VARIANT, so a string, number or other automation-compatible
		/// object can be passed.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(100)]
		void setAttribute([In][MarshalAs(UnmanagedType.BStr)] string name, [In][MarshalAs(UnmanagedType.Struct)] object value);
	}
}
