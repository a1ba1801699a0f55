namespace Jalmera.Services.Kira;

// The workshop's Cloud Kira subscription as the server reports it. The bill
// lives server-side; the app only renders the answer.
public sealed record KiraSubscription(
    string State,                 // trialing | active | past_due | canceled | expired
    bool AccessOpen,              // the only question the app really asks
    string AccessStatus,          // "" once open; otherwise why (trial_expired, past_due, ...)
    DateTimeOffset? AccessUntil,  // end of the current paid/grace period, when there is one
    DateTimeOffset? PeriodEnd,    // Stripe's next renewal
    DateTimeOffset? EndsAt,       // set while cancel-at-period-end is pending
    DateTimeOffset? EndedAt,      // set once Stripe cancels
    string Email,
    string Workshop,
    bool Exempt,
    bool CanManage,               // may open Checkout/Portal
    string Environment,
    decimal Amount,
    string Currency);
