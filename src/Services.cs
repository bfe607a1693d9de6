/*
 * Lists Windows services worth reviewing, changes their start type through sc.exe while saving the
 * earlier setting under the current user's registry, and can put that setting back.
 * ServiceManager.Load builds the entries that SetStart and Restore act on, and the backup value
 * SetStart writes is the one Restore reads and then deletes. CleanupManager.Categories builds
 * groups of disposable files, Measure fills in their size and count, and Clean deletes them.
 * Measure and Clean walk folders through the same recursive helper. InstalledApp only holds fields
 * describing an installed program.
 */
namespace SpeedDoctor {
	using System;
	using System.Collections.Generic;
	using System.Drawing;
	using System.IO;
	using System.Linq;
	using System.Runtime.InteropServices;
	using System.Windows.Forms;
	using System.ServiceProcess;
	using Microsoft.Win32;

	internal static class ServiceManager
	{
		/// <summary>
		/// Each value under this key is named after a service and holds "start|delayed", for
		/// example "2|1" for Automatic (delayed); Load, SetStart and Restore all share it.
		/// </summary>
		private const string BackupKey =
			@"Software\PCSpeedDoctor\ServiceBackup";

		/// <summary>
		/// Each row is service name, title, description, advice. Load looks rows up by the first
		/// element, ignoring case.
		/// </summary>
		private static readonly string[][] Curated = new[]
		{
			new[]{ "DiagTrack", "Telemetry (usage data to Microsoft)",
				"Sends usage and diagnostic data to Microsoft in the background. Uses internet and CPU.",
				"Safe to turn off" },
			new[]{ "dmwappushservice", "Telemetry message router",
				"Helps deliver telemetry and device-management messages.",
				"Safe to turn off" },
			new[]{ "SysMain", "SysMain (Superfetch)",
				"Preloads apps you use into RAM. On PCs with little RAM or a hard disk it can cause 100% disk use.",
				"Turn off if disk is often at 100%" },
			new[]{ "WSearch", "Windows Search indexing",
				"Builds a search index of your files. Uses disk, CPU and RAM in the background.",
				"Set to Manual on slow PCs (search gets slower)" },
			new[]{ "WerSvc", "Windows Error Reporting",
				"Collects and sends crash reports to Microsoft.",
				"Safe to set to Manual" },
			new[]{ "MapsBroker", "Downloaded Maps Manager",
				"Updates offline maps in the background using internet.",
				"Safe to turn off" },
			new[]{ "lfsvc", "Location (Geolocation)",
				"Lets apps find your location.",
				"Turn off if you don't need location" },
			new[]{ "RetailDemo", "Retail Demo",
				"Shop demo mode. Never needed on a home or office PC.",
				"Safe to turn off" },
			new[]{ "Fax", "Fax",
				"Send and receive faxes.",
				"Safe to turn off" },
			new[]{ "Spooler", "Print Spooler",
				"Needed only for printing.",
				"Turn off only if you never print" },
			new[]{ "RemoteRegistry", "Remote Registry",
				"Lets other computers change your settings over the network.",
				"Safe to turn off" },
			new[]{ "XblAuthManager", "Xbox Live sign-in",
				"Xbox account sign-in for games.",
				"Turn off if you don't play Xbox / Game Pass games" },
			new[]{ "XblGameSave", "Xbox cloud game saves",
				"Syncs game saves to Xbox Live.",
				"Turn off if you don't play Xbox / Game Pass games" },
			new[]{ "XboxNetApiSvc", "Xbox Live networking",
				"Online networking for Xbox games.",
				"Turn off if you don't play Xbox / Game Pass games" },
			new[]{ "XboxGipSvc", "Xbox accessories",
				"Supports Xbox controllers and accessories.",
				"Turn off if you don't use Xbox controllers" },
			new[]{ "PhoneSvc", "Phone Service",
				"Telephony support for apps.",
				"Safe to set to Manual" },
			new[]{ "wisvc", "Windows Insider Service",
				"Only used for Windows preview (Insider) builds.",
				"Safe to turn off" },
			new[]{ "WpcMonSvc", "Parental Controls",
				"Only needed for Microsoft Family Safety.",
				"Turn off if you don't use Family Safety" },
			new[]{ "TrkWks", "Distributed Link Tracking",
				"Tracks files moved between network drives.",
				"Safe to set to Manual" },
			new[]{ "PcaSvc", "Program Compatibility Assistant",
				"Watches old programs for compatibility problems.",
				"Safe to set to Manual" },
			new[]{ "edgeupdate", "Microsoft Edge Updater",
				"Checks for Edge updates in the background.",
				"Safe to set to Manual" },
			new[]{ "edgeupdatem", "Microsoft Edge Updater (2)",
				"Checks for Edge updates in the background.",
				"Safe to set to Manual" },
			new[]{ "MicrosoftEdgeElevationService", "Microsoft Edge Elevation",
				"Helper for Edge updates.",
				"Safe to set to Manual" }
		};

		/// <summary>
		/// Curated services are always listed. Any other service is kept only if its executable
		/// resolves, lies outside the Windows folder, and the second string from
		/// ProcessScanner.FileInfoOf does not contain "Microsoft". A service that throws anywhere
		/// in its iteration is silently left out.
		/// </summary>
		public static List<SvcEntry> Load()
		{
			var list = new List<SvcEntry>();
			// ToDictionary throws on a repeated name, so Curated must keep its first elements
			// unique ignoring case.
			var curated = Curated.ToDictionary(
				c => c[0], c => c, StringComparer.OrdinalIgnoreCase);
			var winDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
			var backups = BackupNames();
			foreach (var ctl in ServiceController.GetServices())
			using (ctl)
			{
				try
				{
					var name = ctl.ServiceName;
					var e = new SvcEntry();
					e.Name = name;
					// If the service's registry key is missing, ReadStart returns early and leaves
					// Start and Delayed unchanged.
					ReadStart(e);
					e.Status = ctl.Status == ServiceControllerStatus.Running ? "Running"
						: ctl.Status == ServiceControllerStatus.Stopped ? "Stopped" : ctl.Status.ToString();
					e.HasBackup = backups.Contains(name);
					string[] cur;
					if (curated.TryGetValue(name, out cur))
					{
						e.Title = cur[1]; e.Desc = cur[2]; e.Advice = cur[3];
						// A service already on Manual (3) gets no Manual advice. For example,
						// WSearch with Start 3 has "Set to Manual..." replaced, while "Safe to
						// turn off" has no "Manual" and stays.
						if (e.Start == 3 && e.Advice.Contains("Manual"))
							e.Advice = "OK - already starts only when needed";
						e.Group = "Optional Windows services";
						list.Add(e);
						continue;
					}
					var img = ImagePath(name);
					var exe = PathHelp.ExtractExe(img);
					// The prefix test is case-insensitive, so "c:\windows\..." and
					// "C:\Windows\..." both count as inside the Windows folder.
					if (exe == null || exe.StartsWith(winDir, StringComparison.OrdinalIgnoreCase)) continue;
					var fi = ProcessScanner.FileInfoOf(exe);
					if (fi[1].IndexOf("Microsoft", StringComparison.OrdinalIgnoreCase) >= 0) continue;
					e.Title = ctl.DisplayName;
					e.Desc = (fi[1].Length > 0 ? "By " + fi[1] + ". " : "") + (fi[0].Length > 0 ? fi[0] : Path.GetFileName(exe));
					var text = e.Title + " " + e.Desc + " " + name;
					// The checks run in order, so text that matches both a keep word such as
					// "driver" and a word such as "update" gets the Keep advice.
					if (PathHelp.HasAny(text, "defender", "antivirus", "anti-virus", "security", "firewall", "vpn", "driver",
						"audio", "nvidia", "amd", "radeon", "intel", "realtek", "bluetooth", "graphics", "display", "touch", "synaptics", "elan", "dolby", "waves",
						"backup", "license", "licensing", "printer", "hp ", "epson", "canon", "brother"))
						e.Advice = "Keep - hardware, security or licence";
					else if (PathHelp.HasAny(text, "update", "updater", "telemetry", "crash", "helper", "elevation", "maintenance", "installer"))
						e.Advice = "Safe to set to Manual";
					else
						e.Advice = "Set to Manual if you rarely use this program";
					// This is the same Manual check as for curated services, applied after the
					// keyword advice is chosen.
					if (e.Start == 3 && e.Advice.Contains("Manual")) e.Advice = "OK - already starts only when needed";
					e.Group = "Installed by other programs";
					list.Add(e);
				}
				catch { }
			}
			return list;
		}

		/// <summary>
		/// Returns null when the service key is missing. A missing ImagePath value becomes an empty
		/// string through Convert.ToString.
		/// </summary>
		static string ImagePath(string name)
		{
			using (var k = Registry.LocalMachine.OpenSubKey(
				@"SYSTEM\CurrentControlSet\Services\" + name))
			return k == null ? null : Convert.ToString(k.GetValue("ImagePath"));
		}

		static void ReadStart(SvcEntry e)
		{
			using (var k = Registry.LocalMachine.OpenSubKey(
				@"SYSTEM\CurrentControlSet\Services\" + e.Name))
			{
				if (k == null) return;
				// A missing Start value reads as 3 (Manual). Delayed is true only when
				// DelayedAutostart is exactly 1.
				e.Start = Convert.ToInt32(k.GetValue("Start", 3));
				e.Delayed = Convert.ToInt32(k.GetValue("DelayedAutostart", 0)) == 1;
			}
		}

		/// <summary>
		/// Only 2, 3 and 4 get their own labels. Any other value, such as 0 or 1, reads as
		/// "System".
		/// </summary>
		public static string StartText(SvcEntry e)
		{
			switch (e.Start)
			{
				case 2: return e.Delayed ? "Automatic (delayed)" : "Automatic";
				case 3: return "Manual";
				case 4: return "Off (disabled)";
				default: return "System";
			}
		}

		/// <summary>
		/// Returns an empty set when the backup key does not exist yet, so Load marks no entry as
		/// backed up.
		/// </summary>
		static HashSet<string> BackupNames()
		{
			var s = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			using (var k = Registry.CurrentUser.OpenSubKey(BackupKey))
				if (k != null)
					foreach (var v in k.GetValueNames()) s.Add(v);
			return s;
		}

		static void Sc(string args)
		{
			string o;
			int c = Shell.Run("sc.exe", args, out o, 30000);
			// Any nonzero exit code throws. The message is sc.exe's own output, or the code when
			// that output is empty.
			if (c != 0) throw new Exception(o.Length > 0 ? o : "sc.exe failed with code " + c);
		}

		/// <summary>
		/// Any start value other than 4 is applied as "demand" (Manual). Only 4 also tries to stop
		/// the service now.
		/// </summary>
		public static string SetStart(SvcEntry e, int start)
		{
			using (var b = Registry.CurrentUser.CreateSubKey(BackupKey))
				if (b.GetValue(e.Name) == null) b.SetValue(e.Name, e.Start + "|" + (e.Delayed ? 1 : 0));
			Sc("config \"" + e.Name + "\" start= " + (start == 4 ? "disabled" : "demand"));
			string note = "";
			if (start == 4)
			{
				try
				{
					using (var ctl = new ServiceController(e.Name))
						if (ctl.Status != ServiceControllerStatus.Stopped && ctl.CanStop)
						{
							// If stopping fails or times out, the new start type still stands and
							// the error text is only added to the returned message.
							ctl.Stop(); ctl.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(20));
						}
				}
				catch (Exception ex) { note = " (It will stop after a restart: " + ex.Message + ")"; }
			}
			return (e.Title ?? e.Name) + (start == 4 ? " is now turned off." : " now starts only when needed.") + note;
		}

		public static string Restore(SvcEntry e)
		{
			// The backup is read from the same key that SetStart writes.
			string v;
			using (var k = Registry.CurrentUser.OpenSubKey(BackupKey))
				v = k == null ? null : Convert.ToString(k.GetValue(e.Name));
			if (string.IsNullOrEmpty(v))
				return "There is no saved original setting for " + (e.Title ?? e.Name) + ".";
			// int.Parse throws on malformed data. A value without "|" counts as not delayed.
			var a = v.Split('|');
			int start = int.Parse(a[0]);
			bool delayed = a.Length > 1 && a[1] == "1";
			// For example, "2|1" maps to delayed-auto and "3|0" to demand. Start values 0 or 1
			// give null, and the backup is then kept.
			string s = start == 4 ? "disabled" : start == 2 ? (delayed ? "delayed-auto" : "auto") : start == 3 ? "demand" : null;
			if (s == null) return "Cannot restore this service type.";
			Sc("config \"" + e.Name + "\" start= " + s);
			// This runs only after Sc succeeded, because Sc throws on failure, so a failed restore
			// leaves the backup for another try.
			using (var k = Registry.CurrentUser.CreateSubKey(BackupKey)) k.DeleteValue(e.Name, false);
			// Only services restored to Automatic are started again. Start errors are ignored and
			// the restore still reports success.
			if (start == 2)
				try { using (var ctl = new ServiceController(e.Name)) { if (ctl.Status == ServiceControllerStatus.Stopped) ctl.Start(); } } catch { }
			return (e.Title ?? e.Name) + " is back to its original setting.";
		}
	}

	/// <summary>
	/// Describes one group of files. Recycle, WinUpdate and DeliveryOpt switch Measure and Clean to
	/// special handling. Measure sets Size and Count.
	/// </summary>
	internal class JunkCategory
	{
		public string Name;

		public string Desc;

		public bool Recycle;

		public bool WinUpdate;

		public bool DeliveryOpt;

		public List<string> Dirs = new List<string>();

		public List<string> Files = new List<string>();

		public bool DefaultOn = true;

		public long Size;

		public int Count;
	}

	internal static class CleanupManager
	{
		static string Env(string v)
		{
			return Environment.ExpandEnvironmentVariables(v);
		}

		/// <summary>
		/// Folders are listed whether or not they exist, because Walk returns quietly for missing
		/// ones. Thumbnail cache files are the only ones looked up on disk here.
		/// </summary>
		public static List<JunkCategory> Categories()
		{
			var list = new List<JunkCategory>();
			var c = new JunkCategory { Name = "Temporary files (your account)", Desc = "Leftovers from apps and installers" };
			c.Dirs.Add(Path.GetTempPath());
			list.Add(c);
			c = new JunkCategory { Name = "Windows temporary files", Desc = "Leftovers from Windows and setups" };
			c.Dirs.Add(Env(@"%WINDIR%\Temp"));
			list.Add(c);
			list.Add(new JunkCategory { Name = "Recycle Bin", Desc = "Files you already deleted", Recycle = true });
			c = new JunkCategory { Name = "Windows Update leftovers", Desc = "Downloaded update files that are already installed", WinUpdate = true };
			c.Dirs.Add(Env(@"%WINDIR%\SoftwareDistribution\Download"));
			list.Add(c);
			c = new JunkCategory { Name = "Delivery Optimization cache", Desc = "Update copies Windows keeps to share with other PCs", DeliveryOpt = true };
			c.Dirs.Add(Env(@"%WINDIR%\SoftwareDistribution\DeliveryOptimization"));
			c.Dirs.Add(Env(@"%WINDIR%\ServiceProfiles\NetworkService\AppData\Local\Microsoft\Windows\DeliveryOptimization\Cache"));
			list.Add(c);
			c = new JunkCategory { Name = "Crash dumps and error reports", Desc = "Reports saved after programs crashed" };
			c.Dirs.Add(Env(@"%LOCALAPPDATA%\CrashDumps"));
			c.Dirs.Add(Env(@"%PROGRAMDATA%\Microsoft\Windows\WER\ReportArchive"));
			c.Dirs.Add(Env(@"%PROGRAMDATA%\Microsoft\Windows\WER\ReportQueue"));
			c.Dirs.Add(Env(@"%WINDIR%\Minidump"));
			c.Files.Add(Env(@"%WINDIR%\MEMORY.DMP"));
			list.Add(c);
			c = new JunkCategory { Name = "Thumbnail cache", Desc = "Picture previews - Windows rebuilds them when needed" };
			try
			{
				var tdir = Env(@"%LOCALAPPDATA%\Microsoft\Windows\Explorer");
				if (Directory.Exists(tdir)) c.Files.AddRange(Directory.GetFiles(tdir, "thumbcache_*.db"));
			}
			catch { }
			list.Add(c);
			c = new JunkCategory { Name = "Web browser cache", Desc = "Chrome, Edge, Brave and Firefox cache. Logins, passwords and history are NOT touched." };
			foreach (var ud in new[]{ @"%LOCALAPPDATA%\Google\Chrome\User Data",
				@"%LOCALAPPDATA%\Microsoft\Edge\User Data",
				@"%LOCALAPPDATA%\BraveSoftware\Brave-Browser\User Data" })
			{
				try
				{
					var udir = Env(ud);
					if (!Directory.Exists(udir)) continue;
					// Every direct subfolder of a browser's User Data folder is treated as a
					// profile and gets all four cache paths.
					foreach (var prof in Directory.GetDirectories(udir))
						foreach (var sub in new[]{ "Cache", "Code Cache", "GPUCache", @"Service Worker\CacheStorage" })
							c.Dirs.Add(Path.Combine(prof, sub));
				}
				catch { }
			}
			try
			{
				var ff = Env(@"%LOCALAPPDATA%\Mozilla\Firefox\Profiles");
				if (Directory.Exists(ff))
					foreach (var prof in Directory.GetDirectories(ff)) c.Dirs.Add(Path.Combine(prof, "cache2"));
			}
			catch { }
			list.Add(c);
			return list;
		}

		/// <summary>
		/// Size and Count are reset first, so repeated calls do not add up. The Recycle Bin is
		/// measured through the shell and never walked.
		/// </summary>
		public static void Measure(JunkCategory c)
		{
			c.Size = 0; c.Count = 0;
			if (c.Recycle)
			{
				try
				{
					var q = new Native.SHQUERYRBINFO();
					// The structure's size must be filled in before the call; a return value of 0
					// means success.
					q.cbSize = Marshal.SizeOf(typeof(Native.SHQUERYRBINFO));
					if (Native.SHQueryRecycleBin(null, ref q) == 0)
					{
						c.Size = q.i64Size;
						c.Count = (int)q.i64NumItems;
					}
				}
				catch { }
				return;
			}
			// Folder totals come from Walk, which skips linked subfolders below the root.
			foreach (var d in c.Dirs) Walk(d, 0, (f, len) =>
			{
				c.Size += len; c.Count++;
			});
			foreach (var file in c.Files)
			{
				try
				{
					var fi = new FileInfo(file);
					if (fi.Exists) { c.Size += fi.Length; c.Count++; }
				}
				catch { }
			}
		}

		/// <summary>
		/// minAgeHours applies only to files found in Dirs, not to Files or the Recycle Bin. For
		/// example, with 24 at 10:00 the cutoff is 10:00 the day before, and a file written after
		/// that is kept. The result counts only files whose deletion succeeded.
		/// </summary>
		public static long Clean(JunkCategory c, int minAgeHours = 0)
		{
			long freed = 0;
			if (c.Recycle)
			{
				// The bin is measured again so that freed reflects its current size, and it counts
				// only when the empty call returns 0.
				Measure(c);
				if (c.Count > 0 && Native.SHEmptyRecycleBin(IntPtr.Zero, null, 0x7) == 0) freed = c.Size;
				return freed;
			}
			if (c.DeliveryOpt)
			{
				int ec;
				// The exit code is ignored, and the cache folders are still walked and deleted
				// below.
				Shell.PowerShell("Delete-DeliveryOptimizationCache -Force -ErrorAction SilentlyContinue", out ec);
			}
			ServiceController wu = null;
			bool wuStopped = false;
			if (c.WinUpdate)
			{
				// The Windows Update service is stopped so it lets go of files in its download
				// folder. It is started again in the finally block once it has stopped, even if
				// that took longer than the wait here, but only if this code was the one that
				// stopped it.
				try
				{
					wu = new ServiceController("wuauserv");
					if (wu.Status == ServiceControllerStatus.Running)
					{
						wu.Stop();
						wuStopped = true;
						wu.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
					}
				}
				catch { }
			}
			try
			{
				var cutoff = DateTime.Now.AddHours(-minAgeHours);
				foreach (var d in c.Dirs)
				{
					Walk(d, 0, (f, len) =>
					{
						try
						{
							if (minAgeHours > 0 && File.GetLastWriteTime(f) > cutoff) return;
							// Clearing attributes such as read-only lets File.Delete succeed on
							// those files.
							File.SetAttributes(f, FileAttributes.Normal);
							File.Delete(f);
							freed += len;
						}
						catch { }
					});
					// With isRoot true the cleaned folder itself is kept; only its empty
					// subfolders are removed.
					RemoveEmptyDirs(d, true);
				}
				foreach (var file in c.Files)
				{
					try
					{
						var fi = new FileInfo(file);
						if (!fi.Exists) continue;
						var len = fi.Length;
						fi.Attributes = FileAttributes.Normal;
						fi.Delete();
						freed += len;
					}
					catch { }
				}
			}
			finally
			{
				if (wu != null)
				{
					if (wuStopped) { try { wu.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30)); wu.Start(); } catch { } }
					wu.Dispose();
				}
			}
			return freed;
		}

		/// <summary>Walk a directory tree, reparse-safe.</summary>
		static void Walk(string dir, int depth, Action<string, long> onFile)
		{
			// Depth is capped at 40 levels. The root itself is followed even if it is a link, but
			// linked folders below it are skipped.
			if (depth > 40) return;
			try
			{
				var di = new DirectoryInfo(dir);
				if (!di.Exists) return;
				if (depth > 0 && (di.Attributes & FileAttributes.ReparsePoint) != 0) return;
				foreach (var f in di.EnumerateFiles())
				{
					// f.Length is read here, so a file that vanishes or cannot be read is skipped
					// without stopping the rest.
					try { onFile(f.FullName, f.Length); }
					catch { }
				}
				foreach (var sub in di.EnumerateDirectories()) Walk(sub.FullName, depth + 1, onFile);
			}
			catch { }
		}

		/// <summary>
		/// Subfolders are handled first, so a parent emptied by removing its children is deleted in
		/// the same pass. Linked subfolders are never entered or deleted.
		/// </summary>
		static void RemoveEmptyDirs(string dir, bool isRoot)
		{
			try
			{
				var di = new DirectoryInfo(dir);
				if (!di.Exists || (!isRoot && (di.Attributes & FileAttributes.ReparsePoint) != 0)) return;
				foreach (var sub in di.GetDirectories()) RemoveEmptyDirs(sub.FullName, false);
				if (!isRoot && di.GetFileSystemInfos().Length == 0) di.Delete();
			}
			catch { }
		}
	}

	internal class InstalledApp
	{
		public string Name;

		public string Publisher;

		public string Version;

		public string Uninstall;

		public string Hint;

		public string PackageFullName;

		public string Location;

		public long SizeBytes;

		public DateTime Installed;

		public bool IsStoreApp;
	}
}
