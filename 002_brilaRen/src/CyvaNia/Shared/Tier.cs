/*
 * Lists the account tiers, with Free at zero as the default value.
 */
namespace CyvaNia.Shared;

public enum Tier
{
    Free,
    Trial,
    Premium,
    Paid,
    Training
}
