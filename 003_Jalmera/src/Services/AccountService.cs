/*
 * Async contracts for the account and subscription features, where every method takes a
 * CancellationToken so a caller can abandon a slow request.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Jalmera.Services;

// Cuenta de la máquina por un lado y portal de pago de la suscripción por el otro.
public interface IAccountService
{
    Task BeginRegistrationAsync(CancellationToken cancellationToken);
    Task SignInAsync(CancellationToken cancellationToken);
    /// <summary>
    /// The profile is nullable, so callers must handle a null result.
    /// </summary>
    Task<AccountProfile?> GetProfileAsync(CancellationToken cancellationToken);
}

public interface IPaymentPortal
{
    Task OpenPaymentMethodEditorAsync(BillingIdentity billing, CancellationToken cancellationToken);
    Task<bool> IsApplePaySupportedAsync(CancellationToken cancellationToken);
    Task OpenApplePayAsync(CancellationToken cancellationToken);
    Task RetryRejectedPaymentAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Returns a SubscriptionSnapshot, a point-in-time view of the subscription.
    /// </summary>
    Task<SubscriptionSnapshot> GetSubscriptionAsync(CancellationToken cancellationToken);
    Task OpenSubscriptionManagementAsync(CancellationToken cancellationToken);
    Task<IReadOnlyList<InvoiceReference>> GetInvoicesAsync(CancellationToken cancellationToken);
    /// <summary>
    /// The caller receives a Stream and is responsible for disposing of it.
    /// </summary>
    Task<Stream> DownloadInvoiceAsync(string id, CancellationToken cancellationToken);
}
