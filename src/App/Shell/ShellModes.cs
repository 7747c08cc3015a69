/*
 * Windows power mode choices and the places evidence can be collected from.
 */
namespace TechKit.App.Shell;

internal enum WindowsPowerMode { BestPowerEfficiency, Balanced, BestPerformance }

public enum EvidenceCollectionMode { ThisWindows, SafeMode, BlueScreen, OfflineWindows }
