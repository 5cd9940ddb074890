/*
 * Declares a COM interop view of a firewall profile that exposes only its authorized-applications
 * collection.
 */
namespace NetFwTypeLib
{

    using System;
    using System.Runtime.InteropServices;

    [ComImport, Guid("174A0DDA-E9F9-449D-993B-21AB667CA456"), TypeIdentifier, ComVisible(false)]
    public interface INetFwProfile
    {
        INetFwAuthorizedApplications AuthorizedApplications
        {
            // The getter is called through COM dispatch ID 10 and returns a COM interface pointer.
            [DispId(10)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
    }

}
