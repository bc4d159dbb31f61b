using Microsoft.AspNetCore.Authorization;

namespace EvdeLia.Components.Layout;

[Authorize]
public partial class NavMenu
{
}
