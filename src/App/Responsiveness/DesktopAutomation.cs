/*
 * Measures how quickly Notepad, Edge and Explorer become ready and respond on this desktop, and
 * later closes only the windows a run opened, using Win32 calls and UI Automation. Run checks for
 * an MTA thread and hands the request to RunCore. RunCore routes it to cleanup, a focus switch,
 * three repeat interactions, or a launch that polls new top-level windows until UIA shows the
 * run's sample content. A claimed window is stored as an OwnedWindow (handle, process id, process
 * start ticks, kind, marker) and written to the run folder. Later repeat, switch and cleanup
 * requests must pass Validate against that identity before they act on the window.
 */
using System; using System.Collections.Generic; using System.Diagnostics; using System.Globalization; using System.IO; using System.Linq; using System.Management; using System.Runtime.InteropServices; using System.Text; using System.Text.Json; using System.Threading; using System.Windows.Automation; using System.Windows.Automation.Text; namespace TechKit.App.Responsiveness; public static class DesktopAutomation
{
 /// <summary>
 /// The callback returns true to keep enumerating; Windows and CloseRunBrowser return true on every
 /// path so the whole top-level list is visited.
 /// </summary>
 [DllImport("user32.dll")] private static extern bool EnumWindows(EnumCallback callback,nint data); private delegate bool EnumCallback(nint window,nint data);
 [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint window); [DllImport("user32.dll")] private static extern bool IsWindow(nint window);
 [DllImport("user32.dll",SetLastError=true)] private static extern bool PostMessage(nint window,uint message,nint wParam,nint lParam);
 [DllImport("user32.dll")] private static extern bool IsIconic(nint window);
 [StructLayout(LayoutKind.Sequential)] private struct WindowRect {public int Left,Top,Right,Bottom;}
 [DllImport("user32.dll")] private static extern bool GetWindowRect(nint window,out WindowRect rect); [DllImport("user32.dll")] private static extern nint GetWindow(nint window,uint command);
 [DllImport("user32.dll",CharSet=CharSet.Unicode)] private static extern int GetWindowTextLength(nint window);
 [DllImport("user32.dll",CharSet=CharSet.Unicode)] private static extern int GetClassName(nint window,StringBuilder className,int length);
 /// <summary>
 /// Mirrors the GUITHREADINFO layout; Size must be set to the marshalled struct size before calling
 /// GetGUIThreadInfo, as HasWindowKeyboardFocus does.
 /// </summary>
 [StructLayout(LayoutKind.Sequential)] private struct GuiThreadInfo { public uint Size,Flags; public nint Active,Focus,Capture,MenuOwner,MoveSize,Caret; public WindowRect CaretRect; }
 [DllImport("user32.dll")] private static extern bool GetGUIThreadInfo(uint thread,ref GuiThreadInfo info); [DllImport("user32.dll")] private static extern nint GetAncestor(nint window,uint flag);
 [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(nint window,int attribute,out int value,int size);
 [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint window,out int pid);
 [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint window); [DllImport("user32.dll")] private static extern bool ShowWindowAsync(nint window,int command);
 [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
 /// <summary>
 /// Returns one allocated argv block with count entries, argv[0] being the program;
 /// HasExactProfileArgument frees it with LocalFree in a finally block.
 /// </summary>
 [DllImport("shell32.dll",SetLastError=true,CharSet=CharSet.Unicode)] private static extern nint CommandLineToArgvW(string commandLine,out int count);
 [DllImport("kernel32.dll")] private static extern nint LocalFree(nint memory);

 /// <summary>Runs COM/UIA work only on a dedicated, windowless MTA worker so the UI thread stays responsive.</summary>
 public static WorkerResponse Run(WorkerRequest request) { if(Thread.CurrentThread.GetApartmentState()!=ApartmentState.MTA) throw new InvalidOperationException("Desktop automation requires a windowless MTA worker thread; WPF startup/UI threads can introduce focus-call delays."); var response=RunCore(request); return response with{Result=response.Result with{Method=response.Result.Method+" UIA client: windowless MTA worker (v2)."}}; }

 /// <summary>
 /// The checks run in a fixed order: the operation name first, then an id starting with "switch.",
 /// then a ".repeat" suffix, and only then a launch. The kind is the id text before its first dot,
 /// so "edge.repeat" gives kind "edge".
 /// </summary>
 private static WorkerResponse RunCore(WorkerRequest request)
 {
  // Edge cleanup works from the run profile alone, so it needs no request.Window and can find
  // windows the launch never recorded.
  if(request.Operation=="cleanup-edge") return CloseRunBrowser(request);
  // Cleanup reports Completed only when a window was supplied and Close both validated it and
  // issued a close request; in every other case the window is reported as left open.
  if(request.Operation=="cleanup") { bool closed=request.Window!=null&&Close(request.Window); return new WorkerResponse(new Measurement(request.Id,closed?"Completed":"Left open",null,closed?"Validated owned-window close request; no process termination.":$"Window {request.Window?.Kind} ({request.Window?.Handle}) left open because safe ownership/close could not be verified. Close it manually after checking its contents."),null,null); }
  if(request.Id.StartsWith("switch.",StringComparison.Ordinal)) return Switch(request);
  // Trials 0, 1 and 2 reuse the already-open window. The first trial that is not completed ends
  // the loop, and that trial is returned with the timings gathered so far. Trials of 12, 15 and 10
  // ms give a total of 37 ms, and all three values are kept in TrialsMilliseconds.
  string kind=request.Id.Split('.')[0]; if(request.Id.EndsWith(".repeat",StringComparison.Ordinal)) { var trials=new List<double>(); for(int i=0;i<3;i++) { var one=Interact(request,kind,i); if(!DesktopResults.Completed(one.Result))return one with{Result=one.Result with{TrialsMilliseconds=trials}}; trials.Add(one.Result.Milliseconds!.Value); } return new WorkerResponse(new Measurement(request.Id,"Completed",trials.Sum(),"Sum of three already-loaded interactions: "+(kind=="edge"?"InvokePattern button → incremented local document acknowledgement.":kind=="notepad"?"TextPattern caret at character positions 1,2,3 → verified selected range; no edits.":"Alternate small-00/01/00 selection → SelectionItemPattern.IsSelected acknowledgement."),TrialsMilliseconds:trials),request.Window,null); }
  // runFolderName is the last segment of Root; for Notepad it serves as both the sample file name
  // and the ownership marker.
  string runFolderName=Path.GetFileName(request.Root),sampleRoot=Path.Combine(request.Root,"samples"); ProcessStartInfo start; string marker,executable;
  if(kind=="notepad") {
   // Any visible, unowned, titled Notepad window stops the launch, so the run's document is never
   // confused with tabs the user already has open.
   if(HasVisibleAppWindow("notepad",out _))return Unsupported(request.Id,"Notepad already open; existing tabs/documents are left untouched.");
   // The marker is the run folder name. The window title and the owned tab name (name + ".txt")
   // must contain it before the window is claimed.
   executable=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),"System32","notepad.exe"); string document=Path.Combine(sampleRoot,runFolderName+".txt"); if(!File.Exists(document))return Unsupported(request.Id,"Owned text sample was not prepared before baseline."); start=new(executable){UseShellExecute=false};start.ArgumentList.Add(document); marker=runFolderName;
  }
  else if(kind=="edge") {
   // The 32-bit Program Files folder is searched before the native one. A profile directory under
   // Root keeps the run apart from the user's browser, and its path becomes the marker that
   // HasProfileCommandLine looks for on an Edge process command line.
   executable=new[]{Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)}.Select(p=>Path.Combine(p,"Microsoft","Edge","Application","msedge.exe")).FirstOrDefault(File.Exists)??""; if(executable.Length==0)return Unsupported(request.Id,"Microsoft Edge installation not found."); start=new(executable){UseShellExecute=false}; foreach(string argument in new[]{"--user-data-dir="+Path.Combine(request.Root,"edge-profile"),"--no-first-run","--no-default-browser-check","--disable-background-networking","--disable-background-mode","--disable-component-update","--disable-sync","--disable-extensions","--new-window",new Uri(Path.Combine(sampleRoot,"sample.html")).AbsoluteUri})start.ArgumentList.Add(argument); marker=Path.Combine(request.Root,"edge-profile");
  }
  else if(kind=="explorer") {
   // "/n," asks for a new Explorer window on sampleRoot; the marker is the folder path that
   // ExplorerFolder compares with the shell window's location.
   executable=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),"explorer.exe"); start=new(executable){UseShellExecute=false}; start.ArgumentList.Add("/n,");start.ArgumentList.Add(sampleRoot);marker=sampleRoot;
  } else return Unsupported(request.Id,"Unknown task.");
  // For Notepad and Explorer this is the first check that the executable exists; the Edge path was
  // already confirmed by its search.
  if(!File.Exists(executable))return Unsupported(request.Id,"Application unavailable.");
  // Handles that already exist are recorded before the launch, so only windows created afterwards
  // are considered. The stopwatch starts before Process.Start, so the measured time includes
  // process creation.
  var existing=Windows().Select(w=>w.ToInt64()).ToHashSet(); var launchTime=DateTime.Now; var clock=Stopwatch.StartNew(); var started=Process.Start(start);
  try
  {
   // Record startup facts immediately, even if the process later exits or the run is interrupted.
   File.WriteAllText(Path.Combine(request.Root,"launch-"+kind+".json"),JsonSerializer.Serialize(new AppLaunch(kind,started?.Id,executable)));
   // owned is assigned once a candidate passes the identity checks, before its content is
   // confirmed. On timeout the last such candidate is returned so cleanup can still close it.
   OwnedWindow? owned=null;
   // The UIA check itself may need several seconds on a slow virtualized Windows image.
   while(clock.Elapsed<DesktopTimeouts.InitialReadiness)
   {
    // Each pass looks at new handles only. Outside Explorer, the owning process must have started
    // no earlier than one second before launchTime, and its name must match the kind. Explorer
    // windows may belong to an older process because the start-time check is skipped for that
    // kind.
    foreach(nint handle in Windows().Where(h=>!existing.Contains(h.ToInt64())))
   { try{ GetWindowThreadProcessId(handle,out int pid);using Process process=Process.GetProcessById(pid); if(kind!="explorer"&&process.StartTime<launchTime.AddSeconds(-1))continue; string expected=kind=="edge"?"msedge":kind; if(!process.ProcessName.Equals(expected,StringComparison.OrdinalIgnoreCase))continue;
         // Edge is deliberately served by a dedicated profile for this run: a window that does not
         // belong to the launched process must carry the exact run profile on its command line,
         // not merely a matching process name or inherited profile value, and later serve our
         // unique marker. This is narrower than accepting all Edge windows.
         if(kind=="edge"&&(started is null||pid!=started.Id)&&!HasProfileCommandLine(pid,marker))continue;
         // An Explorer window is claimed and persisted as soon as its shell folder is the sample
         // folder. It counts as ready only when UIA exposes small-00.bin with a
         // SelectionItemPattern.
         if(kind=="explorer"){if(!ExplorerFolder(handle,sampleRoot))continue;owned=new OwnedWindow(handle.ToInt64(),pid,process.StartTime.ToUniversalTime().Ticks,kind,sampleRoot);PersistOwnership(request.Root,owned);var view=AutomationElement.FromHandle(handle);if(view.FindFirst(TreeScope.Descendants,new PropertyCondition(AutomationElement.NameProperty,"small-00.bin")) is not {} file||!file.TryGetCurrentPattern(SelectionItemPattern.Pattern,out _))continue;}
         else {var element=AutomationElement.FromHandle(handle);if(kind=="notepad"&&!element.Current.Name.Contains(Path.GetFileName(request.Root),StringComparison.Ordinal))continue;owned=new OwnedWindow(handle.ToInt64(),pid,process.StartTime.ToUniversalTime().Ticks,kind,marker);PersistOwnership(request.Root,owned);if(kind=="notepad"&&!OwnNotepadDocument(element,marker))continue;if(kind=="edge"&&!HasText(element,"TechKit desktop-v1 readiness webpage"))continue;if(kind=="notepad"&&!HasText(element,"TechKit desktop-v1 readiness document"))continue;}
         // The elapsed time runs from just before the launch to the pass in which every check
         // held, so it includes polling delay of up to one 75 ms sleep.
         clock.Stop(); return new WorkerResponse(new Measurement(request.Id,"Completed",clock.Elapsed.TotalMilliseconds,kind=="explorer"?"Launch request → exact shell folder + expected selectable file (UIA).":kind=="notepad"?"Launch request → selected run-named tab and complete unchanged sample text (UIA); restored tabs untouched.":"Launch request → rendered local-page marker exposed by UIA TextPattern in the run profile."),owned,AppVersion(executable,process));
     // A window whose process exits at once, or runs elevated, cannot be read; polling goes on.
     }catch(ArgumentException){}catch(InvalidOperationException){}catch(System.ComponentModel.Win32Exception){}
     }
    // Sets the polling interval; the total wait is bounded by DesktopTimeouts.InitialReadiness in
    // the loop condition.
    Thread.Sleep(75);
   }
   // Without a ready window only the launcher file version is reported, because no ready process
   // is passed.
   return new WorkerResponse(new Measurement(request.Id,"Incomplete",null,$"No supported content-readiness proof within {DesktopTimeouts.InitialReadiness.TotalSeconds:0}s; first-run/session restoration/provider differences may be involved."),owned,AppVersion(executable,null));
  }
  finally { started?.Dispose(); }
 }
 /// <summary>
 /// Combines the launched file's version with the version of the main module of the process that
 /// owns the ready window. It gives "launcher=X; ready-window process=Unavailable" when that
 /// process cannot be read.
 /// </summary>
 private static string AppVersion(string executable,Process? readyProcess)
 {
  // FileVersion can be null for files without version data; "Unavailable" stands in for it.
  string launcherVersion=FileVersionInfo.GetVersionInfo(executable).FileVersion??"Unavailable";
  string readyVersion="Unavailable";
  try{readyVersion=readyProcess?.MainModule?.FileVersionInfo.FileVersion??readyVersion;}
  catch{} // the worker is not elevated and may not have permission to inspect that process module
  return "launcher="+launcherVersion+"; ready-window process="+readyVersion;
 }

 /// <summary>
 /// Performs one repeat trial in the window recorded at launch. The trial number chooses the
 /// expected acknowledgement, so each trial must differ from the one before it.
 /// </summary>
 private static WorkerResponse Interact(WorkerRequest r,string kind,int trial)
 {
  // The window is validated again before every trial. The stopwatch starts only after the UIA root
  // is obtained, so the lookup time is excluded.
  if(r.Window is null||!Validate(r.Window))return Unsupported(r.Id,"No verified test-owned initial window; repeat unavailable."); var root=AutomationElement.FromHandle(new nint(r.Window.Handle)); var timer=Stopwatch.StartNew();
  // Done reads the stopwatch when it is called, so the time recorded is the moment the
  // acknowledgement was seen.
  WorkerResponse Done() {
   // All repeat interactions intentionally use the same lower-level acknowledgement shape.
   // Their method labels differ so summaries can distinguish the application being measured.
   return new WorkerResponse(new Measurement(r.Id,"Completed",timer.Elapsed.TotalMilliseconds,kind=="edge"?"Already-loaded page: InvokePattern local button → changed document text.":kind=="notepad"?"Already-loaded document: TextPattern caret selection → verified selected range; no text entry.":"Already-loaded folder: SelectionItemPattern.Select → IsSelected acknowledgement."),r.Window,null); }
  if(kind=="edge")
  {
   // After the button is invoked, the page must show "TechKit interaction complete N", where N is
   // trial+1. Trials 0, 1 and 2 therefore expect 1, 2 and 3 in the same loaded page.
   if(root.FindFirst(TreeScope.Descendants,new PropertyCondition(AutomationElement.NameProperty,"Run local check"))is not{} button||!button.TryGetCurrentPattern(InvokePattern.Pattern,out object? pattern))return Unsupported(r.Id,"Local page button not exposed through supported UIA InvokePattern.");
   ((InvokePattern)pattern!).Invoke();var expected="TechKit interaction complete "+(trial+1); while(timer.Elapsed<DesktopTimeouts.InteractionReadiness){if(HasText(root,expected))return Done();Thread.Sleep(50);}
  }
  else if(kind=="notepad")
  {
   // ValuePattern is not always supported for robust editors. TextPattern gives a stable,
   // deterministic range inside the unchanged standard text field and never replaces the text.
   if(TextElement(root,"TechKit desktop-v1 readiness document")is not{} text||!text.TryGetCurrentPattern(TextPattern.Pattern,out object? pattern))return Unsupported(r.Id,"No owned text provider.");var range=((TextPattern)pattern!).DocumentRange.Clone();range.MoveEndpointByRange(TextPatternRangeEndpoint.End,range,TextPatternRangeEndpoint.Start);range.Move(TextUnit.Character,trial+1);range.Select();var selections=((TextPattern)pattern!).GetSelection();if(selections.Length>0&&selections[0].CompareEndpoints(TextPatternRangeEndpoint.Start,range,TextPatternRangeEndpoint.Start)==0)return Done();
  }
  else if(kind=="explorer")
  {
   // Trial 1 selects small-01.bin while trials 0 and 2 select small-00.bin, so each trial changes
   // the selection. Success is read from IsSelected right after Select, with no polling.
   var item=root.FindFirst(TreeScope.Descendants,new PropertyCondition(AutomationElement.NameProperty,trial==1?"small-01.bin":"small-00.bin"));if(item is not null&&item.TryGetCurrentPattern(SelectionItemPattern.Pattern,out object? pattern)){((SelectionItemPattern)pattern!).Select();if(((SelectionItemPattern)pattern!).Current.IsSelected)return Done();}
  } return new WorkerResponse(new Measurement(r.Id,"Incomplete",null,"Repeat interaction readiness could not be verified."),r.Window,null);
 }
 /// <summary>
 /// Measures how long foreground activation and keyboard focus take for a validated owned window,
 /// choosing a control to focus for each kind of window.
 /// </summary>
 private static WorkerResponse Switch(WorkerRequest r)
 {
  // Notepad focuses its marker text element and Edge its page button. Explorer takes the first
  // keyboard-focusable descendant. A minimized window is restored first, and the result is
  // Completed only when the foreground handle is the owned window and its GUI thread reports focus
  // inside it. Notepad must also still hold the owned, unchanged document.
  if(r.Window is null||!Validate(r.Window))return Unsupported(r.Id,"Verified test-owned window unavailable."); var root=AutomationElement.FromHandle(new nint(r.Window.Handle)); AutomationElement? control=r.Window.Kind=="notepad"?TextElement(root,"TechKit desktop-v1 readiness document"):r.Window.Kind=="edge"?root.FindFirst(TreeScope.Descendants,new PropertyCondition(AutomationElement.NameProperty,"Run local check")):root.FindFirst(TreeScope.Descendants,new PropertyCondition(AutomationElement.IsKeyboardFocusableProperty,true)); if(control is null)return Unsupported(r.Id,"No focusable control.");var timer=Stopwatch.StartNew();
  // Actual foreground activation is required: UIA SetFocus alone does not make xperf show
  // a target window/process transition or prove that Windows considered the window active.
  if(IsIconic(new nint(r.Window.Handle)))ShowWindowAsync(new nint(r.Window.Handle),9/*SW_RESTORE*/);control.SetFocus();if(!SetForegroundWindow(new nint(r.Window.Handle)))return Unsupported(r.Id,"Windows foreground policy denied activation.");while(timer.Elapsed<DesktopTimeouts.SwitchReadiness){nint foreground=GetForegroundWindow();if(foreground.ToInt64()==r.Window.Handle&&HasWindowKeyboardFocus(new nint(r.Window.Handle))) { if(r.Window.Kind!="notepad"||OwnNotepadDocument(root,r.Window.Marker))return new WorkerResponse(new Measurement(r.Id,"Completed",timer.Elapsed.TotalMilliseconds,"Activate verified test content → foreground HWND and GUI-thread keyboard-focus HWND inside that window; UIA SetFocus targets the test control."),r.Window,null); }Thread.Sleep(50);}nint finalForeground=GetForegroundWindow(); return new WorkerResponse(new Measurement(r.Id,"Incomplete",null,$"Foreground/focus acknowledgement unavailable; foreground HWND={finalForeground.ToInt64()}, expected HWND={r.Window.Handle}."),r.Window,null);
 }
 /// <summary>
 /// Focus counts when the focus handle is the window itself, its direct parent, or its root
 /// ancestor; the root check covers controls nested several levels deep.
 /// </summary>
 private static bool HasWindowKeyboardFocus(nint window){uint thread=GetWindowThreadProcessId(window,out _);var info=new GuiThreadInfo{Size=(uint)Marshal.SizeOf<GuiThreadInfo>()};return GetGUIThreadInfo(thread,ref info)&&info.Focus!=IntPtr.Zero&&(info.Focus==window||GetAncestor(info.Focus,2/*GA_PARENT*/)==window||GetAncestor(info.Focus,3/*GA_ROOT*/)==window);}
 /// <summary>
 /// Returns the first enabled, on-screen descendant with a TextPattern whose document text contains
 /// the token, or null.
 /// </summary>
 private static AutomationElement? TextElement(AutomationElement root,string token)
 {
  var hasTextPattern=new PropertyCondition(AutomationElement.IsTextPatternAvailableProperty,true);
  // FindAll with a TextPattern-availability condition narrows the candidates before the pattern is
  // requested for each one.
  foreach(AutomationElement candidate in root.FindAll(TreeScope.Descendants,hasTextPattern))
   {
    // The TextPattern is requested again even though the condition matched, because the property
    // and the live pattern are read separately.
    if(candidate.Current.IsOffscreen||!candidate.Current.IsEnabled||!candidate.TryGetCurrentPattern(TextPattern.Pattern,out object? pattern))continue;
    // A modern document editor can wrap one long owned marker across several visual lines, so
    // search the provider text rather than a single visual line.
    if(((TextPattern)pattern!).DocumentRange.GetText(8192).Contains(token,StringComparison.Ordinal))return candidate;
   }
  // Only the first 8192 characters of each provider are searched, so a token placed after that
  // point is not found.
  return null;
 }
 /// <summary>
 /// HasText reports only whether TextElement finds a match; callers that need the element call
 /// TextElement directly.
 /// </summary>
 private static bool HasText(AutomationElement root,string token)=>TextElement(root,token)!=null;
 /// <summary>
 /// Confirms that a Notepad window shows this run's document: the title contains the marker, a
 /// selected owned tab exists when tabs are present, and the text equals the sample exactly.
 /// </summary>
 private static bool OwnNotepadDocument(AutomationElement root,string marker)
 {
  // A restored/persisted Notepad tab paths is not proof of this run's document. Require either the
  // only window/new document state or an explicitly selected owned tab, plus the unchanged marker.
  if(!root.Current.Name.Contains(marker,StringComparison.Ordinal))return false; var tabs=root.FindAll(TreeScope.Descendants,new PropertyCondition(AutomationElement.ControlTypeProperty,ControlType.TabItem)); if(tabs.Count>0&&SelectedOwnedTab(root,marker)is null)return false;
  // The whole provider text, up to 8192 characters, must match the sample, so any edit or extra
  // content makes the document unowned.
  if(TextElement(root,"TechKit desktop-v1 readiness document")is not{} text||!text.TryGetCurrentPattern(TextPattern.Pattern,out object? pattern))return false; return IsUnchangedTestDocument(((TextPattern)pattern!).DocumentRange.GetText(8192));
 }
 /// <summary>
 /// CRLF and lone CR become LF and trailing newlines are trimmed before the strings are compared.
 /// "a\r\nb\r\n" therefore equals a sample of "a\nb\n". Only CRLF is normalized on the expected
 /// side.
 /// </summary>
 public static bool IsUnchangedTestDocument(string text)=>text.Replace("\r\n","\n").Replace('\r','\n').TrimEnd('\n')==DesktopWorkload.TextContent.Replace("\r\n","\n").TrimEnd('\n');
 /// <summary>
 /// Returns the first tab whose name starts with marker + ".txt" and whose SelectionItemPattern
 /// reports it selected, or null.
 /// </summary>
 private static AutomationElement? SelectedOwnedTab(AutomationElement root,string marker)
 {
  foreach(AutomationElement tab in root.FindAll(TreeScope.Descendants,new PropertyCondition(AutomationElement.ControlTypeProperty,ControlType.TabItem)))
   if(tab.Current.Name.StartsWith(marker+".txt",StringComparison.Ordinal)&&tab.TryGetCurrentPattern(SelectionItemPattern.Pattern,out object? pattern)&&((SelectionItemPattern)pattern!).Current.IsSelected)return tab; return null;
 }
 /// <summary>
 /// Only windows that pass the Windows() filter are checked. A match must also belong to a process
 /// with this name, have no owner and have a non-empty title. details describes the first match for
 /// diagnostics.
 /// </summary>
 private static bool HasVisibleAppWindow(string name,out string? details){details=null;foreach(nint window in Windows()){try{GetWindowThreadProcessId(window,out int pid);using Process process=Process.GetProcessById(pid);if(process.ProcessName.Equals(name,StringComparison.OrdinalIgnoreCase)&&GetWindow(window,4/*GW_OWNER*/)==IntPtr.Zero&&GetWindowTextLength(window)>0){var className=new StringBuilder(256);GetClassName(window,className,className.Capacity);WindowRect rect;GetWindowRect(window,out rect);int cloaked;DwmGetWindowAttribute(window,14/*CLOAKED*/,out cloaked,4);details=$"Existing window class={className}, size={rect.Right-rect.Left}x{rect.Bottom-rect.Top}, minimized={IsIconic(window)}, cloak={cloaked}.";return true;}}catch(ArgumentException){}catch(InvalidOperationException){}} return false; }
 public static bool HasProfileCommandLine(int pid,string profile)=>HasProfileCommandLine(pid,profile,out _);
 /// <summary>
 /// Reads the process command line through WMI with a two-second timeout. The first row returned
 /// decides the result, and no rows leave the default reason and return false.
 /// </summary>
 public static bool HasProfileCommandLine(int pid,string profile,out string? unavailableReason)
 {
  unavailableReason="The local process metadata query returned no profile information.";
  // Any failure, including a timeout or access error, returns false with the exception type and
  // message in unavailableReason.
  try{using var search=new ManagementObjectSearcher(@"root\cimv2",$"SELECT CommandLine FROM Win32_Process WHERE ProcessId={pid}");search.Options.Timeout=TimeSpan.FromSeconds(2);using var result=search.Get();foreach(ManagementObject process in result){using(process){bool found=HasExactProfileArgument(process["CommandLine"] as string??"",profile);unavailableReason=found?null:"Process metadata did not contain the exact, unambiguous run profile argument.";return found;}}}
  catch(Exception failure){unavailableReason="Local process metadata unavailable: "+failure.GetType().Name+": "+failure.Message;}return false;
 }
 /// Reject quoted near-misses, prefix siblings, and duplicate profile options.
 public static bool HasExactProfileArgument(string commandLine,string profile)
 {
  // Index 0 is the program and is skipped. Both "--user-data-dir=value" (16 characters are
  // stripped) and "--user-data-dir value" are accepted. A second profile option in either form
  // returns false. Both paths are made absolute and have a trailing separator trimmed, so
  // "C:\run\edge-profile\" matches "C:\run\edge-profile" regardless of case. An ArgumentException,
  // such as one raised for an empty value by GetFullPath, gives false.
  nint argv=CommandLineToArgvW(commandLine,out int count);if(argv==IntPtr.Zero)return false;try{string expected=Path.TrimEndingDirectorySeparator(Path.GetFullPath(profile));string? actual=null;for(int i=1;i<count;i++){string value=Marshal.PtrToStringUni(Marshal.ReadIntPtr(argv,i*IntPtr.Size))??"";string? candidate=value.StartsWith("--user-data-dir=",StringComparison.OrdinalIgnoreCase)?value[16..]:value.Equals("--user-data-dir",StringComparison.OrdinalIgnoreCase)&&i+1<count?Marshal.PtrToStringUni(Marshal.ReadIntPtr(argv,++i*IntPtr.Size)):null;if(candidate is null)continue;if(actual is not null)return false;actual=Path.TrimEndingDirectorySeparator(Path.GetFullPath(candidate));}return actual is not null&&actual.Equals(expected,StringComparison.OrdinalIgnoreCase);}
  catch(ArgumentException){return false;}finally{LocalFree(argv);}
 }
 /// <summary>
 /// An unsupported result carries no window and no version, so nothing is recorded for later
 /// cleanup.
 /// </summary>
 private static WorkerResponse Unsupported(string id,string method)=>new(new Measurement(id,"Unsupported",null,method),null,null);
 /// <summary>
 /// Lists top-level windows that have a visible, non-empty frame, are not cloaked, and are their
 /// own root; the launch and Notepad checks look only at these.
 /// </summary>
 private static List<nint> Windows()
 {
  var windows=new List<nint>();
  EnumWindows((h,_)=>
  {
   // Windows can own an invisible/zero-size helper surface in addition to the real visible frame.
   // Require the complete visible desktop state before considering owner/ready UIA candidates.
   if(!IsWindowVisible(h)||!GetWindowRect(h,out var rect)||rect.Right<=rect.Left||rect.Bottom<=rect.Top)return true;
   // DWMWA_CLOAKED bit 1 means the window's app cloaked it and bit 2 means the shell did. Windows
   // that are not minimized and are hidden by their own app, but not by the shell, are skipped.
   if(!IsIconic(h)&&DwmGetWindowAttribute(h,14/*DWMWA_CLOAKED*/,out int c,4)==0&&(c&1)!=0&&(c&2)==0)return true;
   // A handle whose root ancestor is a different window is not a top-level frame and is excluded.
   nint root=GetAncestor(h,3/*GA_ROOT*/);if(root!=IntPtr.Zero&&root!=h)return true;
   // Windows may retain an obsolete Alt-Tab X bitmap after a child window/process ends.
   // Empty windows 0,0 (and zero-size invisible frames) are also stale helper/ghost surfaces.
   // These must not be claimed as a newly launched Run task.
   windows.Add(h);return true;
  },IntPtr.Zero);
  return windows;
 }
 /// <summary>
 /// Walks the Shell.Application window collection for an entry with the same HWND whose folder path
 /// equals expected, ignoring case. Every COM object is released, but binding errors from the
 /// dynamic calls reach the caller.
 /// </summary>
 private static bool ExplorerFolder(nint handle,string expected)
 {
  object? shell=null,windows=null;
  try
  {
   shell=Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application")!);
   windows=((dynamic)shell!).Windows();
   foreach(dynamic window in (dynamic)windows!)
   {
    try{if((long)window.HWND==handle.ToInt64()&&string.Equals((string)window.Document.Folder.Self.Path,expected,StringComparison.OrdinalIgnoreCase))return true;}
    finally{if(Marshal.IsComObject(window))Marshal.FinalReleaseComObject(window);}
   }
   return false;
  }
  finally{if(windows is not null)Marshal.FinalReleaseComObject(windows);if(shell is not null)Marshal.FinalReleaseComObject(shell);}
 }
 /// <summary>
 /// Writes the ownership record only if no file exists for that handle, so the first claim of a
 /// handle is kept.
 /// </summary>
 private static void PersistOwnership(string root,OwnedWindow window){string path=Path.Combine(root,$"window-{window.Handle}.json");if(!File.Exists(path))File.WriteAllText(path,JsonSerializer.Serialize(window));}
 /// <summary>
 /// The current process id and start time of the handle must equal the recorded ones, which rejects
 /// a reused handle or process id. Then a content check for each kind must pass; Edge accepts
 /// either the readiness text or the interaction text. Any exception gives false.
 /// </summary>
 private static bool Validate(OwnedWindow w)
 {
  try{GetWindowThreadProcessId(new nint(w.Handle),out int pid);using var p=Process.GetProcessById(pid);if(pid!=w.Pid||p.StartTime.ToUniversalTime().Ticks!=w.StartTicks)return false;var e=AutomationElement.FromHandle(new nint(w.Handle));return w.Kind=="explorer"?ExplorerFolder(new nint(w.Handle),w.Marker):w.Kind=="notepad"?OwnNotepadDocument(e,w.Marker):w.Kind=="edge"&&HasProfileCommandLine(pid,w.Marker)&&(HasText(e,"TechKit desktop-v1 readiness webpage")||HasText(e,"TechKit interaction complete"));}
  catch{return false;}
 }
 /// <summary>
 /// Notepad windows with tabs close only the selected owned tab's CloseButton, leaving other tabs
 /// open. Other windows use WindowPattern.Close. True means the request was issued, not that the
 /// window is gone.
 /// </summary>
 private static bool Close(OwnedWindow w){if(!Validate(w))return false;var e=AutomationElement.FromHandle(new nint(w.Handle));if(w.Kind=="notepad"&&e.FindAll(TreeScope.Descendants,new PropertyCondition(AutomationElement.ControlTypeProperty,ControlType.TabItem)).Count>0){var close=SelectedOwnedTab(e,w.Marker)?.FindFirst(TreeScope.Descendants,new PropertyCondition(AutomationElement.AutomationIdProperty,"CloseButton"));if(close is null||!close.TryGetCurrentPattern(InvokePattern.Pattern,out object? pattern))return false;((InvokePattern)pattern!).Invoke();return true;}if(e.TryGetCurrentPattern(WindowPattern.Pattern,out object? p)){((WindowPattern)p!).Close();return true;}return false;}

 /// <summary>Returns this run's validated dedicated Edge profile path.</summary>
 internal static string OwnedBrowserProfile(string root)
 {
  // The run folder name must be "TechKit-Desktop-" followed by a 32-digit GUID in "N" format.
  string path=Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));string name=Path.GetFileName(path);string guidText=name.StartsWith("TechKit-Desktop-",StringComparison.Ordinal)?name["TechKit-Desktop-".Length..]:"";
  // Ownership also needs Root not to be a reparse point and its .owner file to hold that same GUID
  // text. An existing profile directory must not be a link. Every refusal is an exception, not a
  // false return.
  if(!Guid.TryParseExact(guidText,"N",out _)||(File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0||File.ReadAllText(Path.Combine(path,".owner"))!=guidText)throw new IOException("Browser cleanup refused: run ownership not established.");string profile=Path.Combine(path,"edge-profile");if(Directory.Exists(profile)&&(File.GetAttributes(profile)&FileAttributes.ReparsePoint)!=0)throw new IOException("Browser cleanup refused: linked profile.");return profile;
 }
 /// <summary>
 /// Closes every visible Edge window whose process command line carries this run's profile by
 /// posting WM_CLOSE. No process is ever terminated, and the result reports how many windows
 /// closed.
 /// </summary>
 private static WorkerResponse CloseRunBrowser(WorkerRequest request)
 {
  // Candidates are visible windows whose class starts with Chrome_WidgetWin_. The profile is
  // checked once per process id and start time through the cache. The window's process id and
  // start time are read again just before WM_CLOSE is posted, so a window whose process changed is
  // skipped.
  string profile=OwnedBrowserProfile(request.Root);var candidates=new List<nint>();EnumWindows((h,_)=>{if(IsWindowVisible(h)){var name=new StringBuilder(256);GetClassName(h,name,name.Capacity);if(name.ToString().StartsWith("Chrome_WidgetWin_",StringComparison.Ordinal))candidates.Add(h);}return true;},IntPtr.Zero);bool StillOpen(OwnedWindow window){return IsWindow(new nint(window.Handle))&&GetWindowThreadProcessId(new nint(window.Handle),out int pid)!=0&&pid==window.Pid;}var verifiedProcesses=new Dictionary<(int Pid,long StartTicks),bool>();var owned=new List<OwnedWindow>();var errors=new List<string>();foreach(nint window in candidates){try{GetWindowThreadProcessId(window,out int pid);using var process=Process.GetProcessById(pid);if(!process.ProcessName.Equals("msedge",StringComparison.OrdinalIgnoreCase))continue;long startTicks=process.StartTime.ToUniversalTime().Ticks;if(!verifiedProcesses.TryGetValue((pid,startTicks),out bool profileOwned))verifiedProcesses[(pid,startTicks)]=profileOwned=HasProfileCommandLine(pid,profile);if(!profileOwned)continue;GetWindowThreadProcessId(window,out int currentPid);if(currentPid!=pid||process.HasExited||process.StartTime.ToUniversalTime().Ticks!=startTicks)continue;if(PostMessage(window,0x0010/*WM_CLOSE*/,IntPtr.Zero,IntPtr.Zero))owned.Add(new OwnedWindow(window.ToInt64(),pid,startTicks,"edge",profile));else errors.Add($"Close request for owned Edge window {window} failed (Win32 {Marshal.GetLastWin32Error()}).");}catch(ArgumentException){}catch(InvalidOperationException){}catch(Exception failure){errors.Add("Edge cleanup metadata unavailable: "+failure.Message);}}
  // Waits up to three seconds, checking every 50 ms; a window counts as open while its handle
  // exists and still belongs to the same process id.
  var wait=Stopwatch.StartNew();while(wait.Elapsed<TimeSpan.FromSeconds(3)&&owned.Any(StillOpen))Thread.Sleep(50);int openCount=owned.Count(StillOpen);
  // Completed requires at least one window closed, none still open, and no errors. No owned
  // windows gives Unverified, even when errors were recorded. For example, two close requests with
  // one window still open report "1 window(s) closed, 1 still open" with the status Left open.
  return new WorkerResponse(new Measurement(request.Id,openCount==0&&owned.Count>0&&errors.Count==0?"Completed":owned.Count==0?"Unverified":"Left open",null,$"Dedicated Edge profile cleanup: {owned.Count-openCount} window(s) closed, {openCount} still open. "+"Exact run profile and live window/process identity required; no browser process terminated. "+(owned.Count==0?"No safely identifiable test window found; it may already be closed or ownership may be unavailable. ":"")+string.Join(" ",errors),null,null),null,null);
 }
}
