/*
 * Status levels a scan setup check can report, with Unknown as the default.
 */
namespace TechKit.App.ScanSetup;

public enum ScanSetupStatus { Unknown, Ok, Warning, Error, Info }
