/*
 * Immutable snapshot of internet status, transport name and Kira status.
 */
using Jalmera.Voice;

namespace Jalmera.Services;

public sealed record ConnectionSnapshot(IntegrationStatus Internet,
    string Transport, IntegrationStatus Kira);
