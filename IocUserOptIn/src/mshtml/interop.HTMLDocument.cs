/*
 * Declares local COM interop views of the MSHTML document and element interfaces, matched to the
 * real interfaces by GUID through TypeIdentifier type equivalence. Reading body from
 * IHTMLDocument2 or documentElement from IHTMLDocument3 returns an IHTMLElement that exposes
 * nothing here. Getting scroll sizes therefore needs a cast to IHTMLElement2, which the runtime
 * resolves with QueryInterface.
 */
namespace mshtml
{

    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    [ComImport, Guid("3050F485-98B5-11CF-BB82-00AA00BDCE0B"), TypeIdentifier()]
    public interface IHTMLDocument3
    {
        [DispId(1075)]
        IHTMLElement documentElement { [MethodImpl(MethodImplOptions.InternalCall), DispId(1075)] [return: MarshalAs(UnmanagedType.Interface)] get; }
    }

    [ComImport, Guid("3050F434-98B5-11CF-BB82-00AA00BDCE0B"), TypeIdentifier()]
    public interface IHTMLElement2
    {
        [DispId(-2147417055)]
        int scrollHeight { [MethodImpl(MethodImplOptions.InternalCall), DispId(-2147417055)] get; }

        [DispId(-2147417054)]
        int scrollWidth { [MethodImpl(MethodImplOptions.InternalCall), DispId(-2147417054)] get; }
    }

    [ComImport, Guid("332C4425-26CB-11D0-B483-00C04FD90119"), TypeIdentifier()]
    public interface IHTMLDocument2 : IHTMLDocument
    {
        [DispId(1004)]
        IHTMLElement body { [MethodImpl(MethodImplOptions.InternalCall), DispId(1004)] [return: MarshalAs(UnmanagedType.Interface)] get; }
    }

    /// <summary>
    /// Declares no members, so it only serves as a return type and as the source object for a cast
    /// to IHTMLElement2.
    /// </summary>
    [ComImport, Guid("3050F1FF-98B5-11CF-BB82-00AA00BDCE0B"), TypeIdentifier()]
    public interface IHTMLElement
    {
    }

    [ComImport, Guid("626FC520-A41E-11CF-A731-00A0C9082637"), TypeIdentifier()]
    public interface IHTMLDocument
    {
    }
}
