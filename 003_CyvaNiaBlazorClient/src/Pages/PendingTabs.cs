using Microsoft.AspNetCore.Components;

namespace CyvaNiaBlazorClient.Pages;

// Interim: bare components for the Workspace tabs whose pages are not in the build yet. Until a
// page's own issue brings it in (and deletes its entry here), its tab opens empty.

public class Checklists : ComponentBase { }
