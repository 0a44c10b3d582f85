// Stand-in for the CMS host's sign-in (EPiServer.Security): the host sets the signed-in editor.
using System.Security.Principal;

namespace EPiServer.Security;

public static class PrincipalInfo
{
    public static IPrincipal CurrentPrincipal { get; set; }
}
