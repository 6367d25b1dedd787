// Stand-in for the WinRT namespaces Windows.Security.Credentials and
// Windows.Security.Credentials.UI. CloudClient.ArtifactContent.cs only names them in a using and calls none of
// their members, so the namespaces are declared here empty; the real ones come from the Windows SDK.
namespace Windows.Security.Credentials { }
namespace Windows.Security.Credentials.UI { }
