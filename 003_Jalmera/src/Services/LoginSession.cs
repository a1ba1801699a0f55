namespace Jalmera.Services;

/// <summary>What the account page shows beside the sign-in block: the
/// account's e-mail state and its editable profile. Activation requires a
/// verified, non-blank e-mail.</summary>
public sealed record AccountProfile(string Email, bool EmailVerified,
    string Company, string DisplayName, string Phone)
{
    /// <summary>
    /// Both conditions must hold, so a verified flag on a blank or whitespace e-mail still blocks
    /// activation.
    /// </summary>
    public bool CanActivate => EmailVerified && !string.IsNullOrWhiteSpace(Email);
}

/// <summary>The billing name/address used for invoicing. Kept separate from
/// the account profile because these can differ from the shop's display
/// name (a company versus its owner, for example).</summary>
public sealed record BillingIdentity(string Name, string Address);

/// <summary>Plan state of the activated shop. Pure data — the page formats
/// it.</summary>
public sealed record SubscriptionSnapshot(string Plan,
    DateTimeOffset? Renewal);

/// <summary>
/// Plain carriers for an invoice row and the update state; an empty Error string is how a snapshot
/// without a failure can be built.
/// </summary>
public sealed record InvoiceReference(string Id, string Description);
public sealed record UpdateSnapshot(UpdateStatus Status, string Version,
    string Error);
