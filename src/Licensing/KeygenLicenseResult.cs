/*
 * Outcomes of checking a license file, from Valid through missing-file, signature, product, policy
 * and date failures.
 */
using System.Text.Json;
namespace TechKit.Licensing;
internal enum KeygenLicenseResult
{
    Valid,
    MissingFile,
    UnreadableFile,
    InvalidFile,
    InvalidSignature,
    VerificationUnavailable,
    WrongProduct,
    WrongPolicy,
    NotYetValid,
    FileExpired,
    LicenseExpired
}
