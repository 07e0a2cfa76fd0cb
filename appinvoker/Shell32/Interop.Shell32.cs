/*
 * Declares the minimal COM interfaces needed to resolve a shortcut. Shell opens a folder by path,
 * Folder finds an item by name, FolderItem exposes that item's link object, and ShellLinkObject
 * gives the link's target path. Each member carries the dispatch id and marshaling the call relies
 * on.
 */
namespace Shell32
{
    [System.Runtime.InteropServices.ComImport, System.Runtime.InteropServices.TypeIdentifier, System.Runtime.InteropServices.Guid("286E6F1B-7113-4355-9562-96B7E9D64C54")]
    public interface Shell
    {
        /// <summary>
        /// The directory is marshaled as a VARIANT; getShortcut passes a plain directory string.
        /// </summary>
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
        [System.Runtime.InteropServices.DispId(0x60020002)]
        Shell32.Folder NameSpace([System.Runtime.InteropServices.In, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] object vDir);
    }

    [System.Runtime.InteropServices.ComImport, System.Runtime.InteropServices.TypeIdentifier, System.Runtime.InteropServices.Guid("317EE249-F12E-11D2-B1E4-00C04F8EEB3E")]
    public interface ShellLinkObject
    {
        /// <summary>
        /// Target path as a BSTR; a null value is treated as unresolved by checkLinks.
        /// </summary>
        string Path { [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
        [System.Runtime.InteropServices.DispId(0x60020000)] get; }
    }

    [System.Runtime.InteropServices.ComImport, System.Reflection.DefaultMember("Title"), System.Runtime.InteropServices.TypeIdentifier, System.Runtime.InteropServices.Guid("BBCBDE60-C3FF-11CE-8350-444553540000")]
    public interface Folder
    {
        /// <summary>
        /// getShortcut checks the returned item for null before reading its link.
        /// </summary>
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
        [System.Runtime.InteropServices.DispId(0x60020005)]
        Shell32.FolderItem ParseName([System.Runtime.InteropServices.In, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string bName);
    }

    [System.Runtime.InteropServices.Guid("FAC32C80-CBE4-11CE-8350-444553540000"), System.Runtime.InteropServices.TypeIdentifier, System.Reflection.DefaultMember("Name"), System.Runtime.InteropServices.ComImport]
    public interface FolderItem
    {
        /// <summary>
        /// Marshaled as IDispatch, so getShortcut casts it to ShellLinkObject.
        /// </summary>
        object GetLink { [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.IDispatch)]
        [System.Runtime.InteropServices.DispId(0x60020005)] get; }
    }

    
}
