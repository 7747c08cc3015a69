/*
 * Immutable record that holds licensing keys, product and policy identifiers, and service
 * endpoints.
 */
using System;

namespace TechKit.Licensing;

/// <summary>
/// Omitted optional policy and account IDs default to Guid.Empty, and the environment defaults to
/// "sandbox".
/// </summary>
internal sealed record KeygenSettings(
    string PublicKey,
    string EntitlementPublicKey,
    Guid ProductId,
    Guid PolicyId,
    Guid TrialPolicyId,
    Uri ServiceUrl,
    Uri CheckoutUrl,
    Guid DesktopPolicyId = default,
    Guid UsbPolicyId = default,
    string Environment = "sandbox",
    Guid AccountId = default)
{
}
