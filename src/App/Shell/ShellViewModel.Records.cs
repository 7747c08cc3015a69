/*
 * Declares private, data-only records nested in ShellViewModel that carry update plans, update
 * results and sync comparisons between methods.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using Microsoft.Win32;
using System.Management;
using TechKit.App.Customers;
using Path = System.IO.Path;

namespace TechKit.App.Shell;

public sealed partial class ShellViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Being a record, two items with equal Key, Title and Detail compare equal.
    /// </summary>
    private sealed record MenuSyncItem(
        string Key,
        string Title,
        string Detail);

    /// <summary>
    /// Pairs the files to copy with a count of skipped volatile files.
    /// </summary>
    private sealed record MissingToolFilePlan(
        IReadOnlyList<string> FilesToCopy,
        int SkippedVolatileFiles);

    /// <summary>
    /// Keeps tool, script and config file lists separate from the exe flag.
    /// </summary>
    private sealed record TechKitUpdatePlan(
        string SourceRoot,
        string DestinationRoot,
        bool CopyExe,
        IReadOnlyList<string> ToolFiles,
        IReadOnlyList<string> ScriptFiles,
        IReadOnlyList<string> ConfigFiles);

    /// <summary>
    /// Per-category copy counts and flags, plus the customer sync outcome.
    /// </summary>
    private sealed record TechKitUpdateResult(
        bool ExeCopied,
        int ToolFilesCopied,
        int ScriptFilesCopied,
        int ConfigFilesCopied,
        bool LicenseCopied,
        CustomerSync Customers);

    /// <summary>
    /// Record equality compares these lists by reference, not by their contents.
    /// </summary>
    private sealed record ToolkitSyncComparison(
        IReadOnlyList<string> ReferencedPortablePaths,
        IReadOnlyList<string> CopyFromOther,
        IReadOnlyList<string> CopyToOther,
        IReadOnlyList<string> OwnedFolderCopyToOther,
        IReadOnlyList<string> MissingBoth,
        IReadOnlyList<MenuSyncItem> MenuOnlyInCurrent,
        IReadOnlyList<MenuSyncItem> MenuOnlyInOther,
        string ConfigCompareWarning);
}
