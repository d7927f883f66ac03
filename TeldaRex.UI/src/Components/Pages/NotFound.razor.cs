using TeldaRex.App.Components.Layout;
using Microsoft.AspNetCore.Components;

namespace TeldaRex.App.Components.Pages;

[Layout(typeof(MainLayout))]
[Route("/not-found")]
public partial class NotFound : ComponentBase
{
}
