/*
 * Names three hold entry kinds, with Direct at zero as the default.
 */
using System.Threading.Tasks;

namespace brilaRen.Shared;
public enum HoldEntryKind
{
    Direct,
    Parallel,
    Teardrop
}
