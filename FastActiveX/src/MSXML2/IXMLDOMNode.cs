/*
 * Declares, as a type-equivalent COM interface, the node members this program calls: appendChild,
 * which returns a node, and the text property, read and written as a BSTR. IXMLDOMElement extends
 * it.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace MSXML2
{
	[ComImport]
	[Guid("2933BF80-7B36-11D2-B20E-00C04F983E60")]
	[TypeIdentifier]
	public interface IXMLDOMNode
	{
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(16)]
		[return: MarshalAs(UnmanagedType.Interface)]
		IXMLDOMNode appendChild([In][MarshalAs(UnmanagedType.Interface)] IXMLDOMNode newChild);

		[DispId(24)]
		string text
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(24)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get; [MethodImpl(MethodImplOptions.InternalCall)][DispId(24)]
			[param: In]
			[param: MarshalAs(UnmanagedType.BStr)]
			set;
		}
	}
}
