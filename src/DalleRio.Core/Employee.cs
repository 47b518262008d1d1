namespace DalleRio.Core;

/// <summary>
/// A record, so two employees with equal fields compare equal, including Sections and
/// HasEmergencyPassword.
/// </summary>
public sealed record Employee(
    long Id,
    string Name,
    // An employee card is a barcode too. Unique per store.
    string Barcode,
    bool Active)
{
    // What this employee may take, ringing alone (no supervisor) or supervise.
    // Defaults to Cashier.
    public ShopSection Sections { get; init; } = ShopSection.Cashier;

    // Whether this employee has an emergency password set. Lets the admin panel
    // show "password set" and only resend a new one when asked.
    public bool HasEmergencyPassword { get; init; }
}
