using Microsoft.AspNetCore.Components;

namespace TeldaRex.App.Components.Pages;

public partial class AssistantPage { }
