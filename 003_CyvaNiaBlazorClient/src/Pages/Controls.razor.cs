using Microsoft.AspNetCore.Components;

namespace CyvaNiaBlazorClient.Pages;

public partial class Controls : ComponentBase
{
}
