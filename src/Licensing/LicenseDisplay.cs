/*
 * Turns a license into a short state label and one detail sentence. Cases are checked in priority
 * order: clock problem, rejection, no grant, trial, then the paid path. Dates are shown as local
 * calendar dates. The now argument is used only to decide whether a paid period has ended.
 */
namespace TechKit.Licensing;

internal readonly record struct LicenseDisplay(string State, string Detail) {
    internal static LicenseDisplay From(ITechnicianLicense license, DateTimeOffset now) {
        string Date(DateTimeOffset value) => value.ToLocalTime().ToString("d MMM yyyy");
        if (license.ClockNeedsCheck) {
            return new LicenseDisplay("Check clock", "Check the date and time on this PC.");
        }
        if (license.IsRejected) {
            return new LicenseDisplay("Licence needs attention", "Open the licence window to check your activation.");
        }
        LicenseGrant? grant = license.Grant;
        if (grant is null) {
            return new LicenseDisplay("Not activated", "No active licence on this copy.");
        }
        // Only a grant of kind "trial" is handled here; every other non-null grant kind follows
        // the paid path below.
        if (grant.Kind == "trial") {
            return license.CanRun
                ? new LicenseDisplay("30-day trial", $"Trial ends {Date(grant.ExpiresAt)}.")
                : new LicenseDisplay("Trial expired", $"Trial ended {Date(grant.ExpiresAt)}.");
        }
        // Prefixed to the paid-path details. It is empty when the grant has no licence end date.
        string paidThrough = grant.LicenceEndsAt is { } licenceEndsAt
            ? $"Paid through {Date(licenceEndsAt)}. "
            : "";
        if (!license.CanRun) {
            // For example, a licence ending 1 March, checked on 2 March by a copy that cannot run,
            // shows "Licence expired". If the end date is still ahead or missing, a refresh is
            // asked for instead.
            if (grant.LicenceEndsAt is { } endsAt && endsAt <= now) {
                return new LicenseDisplay("Licence expired", $"Paid period ended {Date(endsAt)}.");
            }
            // The advice follows the first refresh route available: check-in, then key entry,
            // otherwise the installed copy.
            string action = license.CanCheckIn
                ? "Connect and choose Check now to refresh this copy."
                : license.CanActivate
                    ? "Enter your licence key to refresh this installation."
                    : "Check the licence on your installed copy and refresh this USB.";
            return new LicenseDisplay("Refresh required", paidThrough + action);
        }
        return new LicenseDisplay(
            license.Edition == "TechKit" ? "Licensed" : $"{license.Edition} licensed",
            paidThrough + $"Offline access until {Date(grant.ExpiresAt)}.");
    }
}
