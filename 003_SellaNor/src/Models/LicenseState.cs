/*
 * Six license states, numbered 0 to 5; Licensed is the default zero.
 */
namespace SellaNor.Models;

public enum LicenseState
{
    Licensed,
    Trial,
    TrialExpired,
    Expired,
    Invalid,
    WrongMachine
}
