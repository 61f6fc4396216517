using System;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Windows.Resources;
using System.Text;
using System.Collections.Generic;
using System.Runtime.InteropServices.ComTypes;

namespace MiroNex
{
    public static class Program
    {
        // Nhãn hiển thị hợp lệ (chỉ là display/title, KHÔNG phải tên file/folder thật).
        public const string BrandDisplayName = "MITETEC Online";
        // Tên file exe CHUẨN bắt buộc cho distribution duy nhất.
        public const string CanonicalExeName = "MITETEC Online.exe";
        // Tên legacy GIỮ tương thích song song với tên cũ cho runtime/server/setup/shortcut cũ.
        public const string LegacyCompatibleExeName = "MITETEC_Launcher.exe";
        // Tên setup exe tích hợp/đồng bộ.
        public const string SetupExeName = "MITETEC_Online_Setup.exe";
        // Tên icon file chuẩn bắt buộc.
        public const string IconFileName = "mitetec_icon.ico";

        /// <summary>
        /// Keeps a second Exit handler from being attached.
        /// </summary>
        private static bool _cleanupRegistered = false;
        private static string _deferredDeletePath = null;

        [DllImport("shell32.dll")]
        private static extern void SHChangeNotify(int wEventId, int uFlags, IntPtr dwItem1, IntPtr dwItem2);

        /// <summary>
        /// Idle setup watchdog: Phát hiện file cài đặt tạm/hợp lệ ưu tiên, tiến hành standardize folder vật lý, 
        /// đăng ký Registry, trích xuất icon, chống tạo Desktop shortcut trùng lặp và đồng bộ vòng đời dọn dẹp hoàn chỉnh.
        /// </summary>
        public static void EnsureStandardSetupAndShortcuts(string preferredInstallRoot = null, Action<string> log = null)
        {
            // Every step is best effort: helpers swallow their own failures, and anything else is
            // logged as "[SETUP WARN]" instead of thrown.
            try
            {
                // ProcessPath can be null, so MainModule is tried next. Without a usable path the
                // method does nothing.
                string? currentExe = Environment.ProcessPath;
                if (string.IsNullOrWhiteSpace(currentExe) || !File.Exists(currentExe))
                {
                    try { currentExe = Process.GetCurrentProcess().MainModule?.FileName; } catch { }
                }

                if (string.IsNullOrWhiteSpace(currentExe) || !File.Exists(currentExe)) return;

                // Falls back to the base directory when the exe path has no directory part.
                string currentExeDir = (Path.GetDirectoryName(currentExe) ?? AppDomain.CurrentDomain.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

                // Nhận diện mode chạy trực tiếp trên máy DEV/SERVER/Visual Studio repo.
                // Trong mode này chỉ copy exe khi thư mục cài chưa có canonical exe.
                bool serverOrDevDir = File.Exists(Path.Combine(currentExeDir, "MITETEC_WebServer.exe")) ||
                                      File.Exists(Path.Combine(currentExeDir, "CAP_NHAT_MANIFEST.ps1")) ||
                                      File.Exists(Path.Combine(currentExeDir, "MiroNex.csproj"));

                // 1. Giải quyết thư mục gốc CÀI ĐẶT CỐ ĐỊNH/ỔN ĐỊNH.
                string standardInstallRoot = ResolveFixedInstallRoot(preferredInstallRoot, currentExeDir, serverOrDevDir);
                Directory.CreateDirectory(standardInstallRoot);

                // 2. Ghi launcher.env cấu hình.
                LauncherSettings.Current.WritePublicEnv(Path.Combine(standardInstallRoot, "launcher.env"));

                // 3. Trích xuất embedded icon ra đĩa.
                string standardIconPath = Path.Combine(standardInstallRoot, IconFileName);
                ExtractEmbeddedIconToDisk(standardIconPath);

                // Đồng bộ exe hiện tại sang tên chuẩn và tên legacy trong thư mục cài:
                // 1. Nếu MITETEC Online.exe tồn tại trong thư mục cài -> shortcut trỏ tới nó.
                // 2. Nếu không -> shortcut trỏ tới exe hiện tại.
                string canonicalExePath = Path.Combine(standardInstallRoot, CanonicalExeName);
                string legacyExePath = Path.Combine(standardInstallRoot, LegacyCompatibleExeName);

                // Trên máy DEV/SERVER/Visual Studio repo chỉ copy khi chưa có canonical exe.
                if (!serverOrDevDir)
                {
                    SyncExecutableFile(currentExe, canonicalExePath);
                    SyncExecutableFile(currentExe, legacyExePath);
                }
                else if (!File.Exists(canonicalExePath))
                {
                    SyncExecutableFile(currentExe, canonicalExePath);
                    SyncExecutableFile(currentExe, legacyExePath);
                }

                // If the copy was skipped or failed and no canonical exe exists, the shortcuts and
                // registry point at the running exe and its folder.
                string targetExePath = File.Exists(canonicalExePath) ? canonicalExePath : currentExe;
                string workingDirPath = File.Exists(canonicalExePath) ? standardInstallRoot : currentExeDir;

                // 4. Ghi / Cập nhật REG_SZ LauncherInstallRoot & LauncherExePath dưới HKCU
                try
                {
                    // ResolveFixedInstallRoot reads these values back on later runs. A registry
                    // failure is ignored and setup continues.
                    using (RegistryKey? key = Registry.CurrentUser.CreateSubKey(@"Software\SAMP"))
                    {
                        key?.SetValue("LauncherInstallRoot", standardInstallRoot, RegistryValueKind.String);
                        key?.SetValue("LauncherExePath", targetExePath, RegistryValueKind.String);
                    }
                }
                catch { }

                // 5. Ghi hoặc Cập nhật Desktop Shortcut
                string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                if (!string.IsNullOrWhiteSpace(desktopPath) && Directory.Exists(desktopPath))
                {
                    string desktopShortcutPath = Path.Combine(desktopPath, "MITETEC Online.lnk");
                    
                    // Cleanup trùng lặp ngồi trên Desktop (dọn dẹp triệt để MiroNex_vX.exe và legacy shortcuts cũ)
                    CleanupDuplicateDesktopShortcutsAndSuffixedFiles(desktopPath, currentExe, log);

                    CreateShellShortcut(
                        shortcutPath: desktopShortcutPath,
                        targetExePath: targetExePath,
                        workingDirectory: workingDirPath,
                        iconPath: standardIconPath,
                        description: "MITETEC Online - Official PC Launcher"
                    );
                }

                // 6. Cập nhật Windows Start Menu Shortcut trùng khớp
                string startMenuPath = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                if (!string.IsNullOrWhiteSpace(startMenuPath) && Directory.Exists(startMenuPath))
                {
                    string startShortcutPath = Path.Combine(startMenuPath, "MITETEC Online.lnk");
                    CreateShellShortcut(
                        shortcutPath: startShortcutPath,
                        targetExePath: targetExePath,
                        workingDirectory: workingDirPath,
                        iconPath: standardIconPath,
                        description: "MITETEC Online - Official PC Launcher"
                    );
                }

                // 7. Báo Shell Explorer làm mới icon
                try { SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero); } catch { }

                log?.Invoke($"[SETUP & SHORTCUT] Da dong bo '{BrandDisplayName}' tai '{standardInstallRoot}' va tao Shortcut Desktop/Start Menu.");
            }
            catch (Exception ex)
            {
                log?.Invoke("[SETUP WARN]: " + ex.Message);
            }
        }

        /// <summary>
        /// ResolveFixedInstallRoot: chọn thư mục cài ổn định, tránh folder tạm.
        /// Thứ tự ưu tiên:
        /// 1. Folder do launcher/setup cung cấp.
        /// 2. LauncherInstallRoot lưu trong Registry (ghi từ lần cài ổn định trước đó).
        /// 3. Nếu EXE hiện tại không nằm trong folder tạm và không phải DEV/SERVER -> giữ nguyên thư mục hiện tại.
        /// 4. Cuối cùng mới fallback drive scan listing.
        /// </summary>
        private static string ResolveFixedInstallRoot(string preferredRoot, string currentExeDir, bool isServerOrDevDir)
        {
            // 1. Launcher/setup có thể cung cấp folder ổn định trước câu hỏi giữ cấu hình file gốc (C/D)
            if (!string.IsNullOrWhiteSpace(preferredRoot) && !IsTransientUserFolder(preferredRoot))
            {
                string candidate = preferredRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                // A root ending in "bin" is replaced by its parent, e.g. "D:\Game\bin" becomes
                // "D:\Game". A root that cannot be created falls through to the registry.
                if (string.Equals(Path.GetFileName(candidate), "bin", StringComparison.OrdinalIgnoreCase))
                {
                    var parent = Directory.GetParent(candidate)?.FullName;
                    if (!string.IsNullOrWhiteSpace(parent)) candidate = parent;
                }
                try { Directory.CreateDirectory(candidate); return candidate; } catch { }
            }

            // 2. Registry: ghi nhận từ các launcher cũ.
            try
            {
                using (RegistryKey? key = Registry.CurrentUser.OpenSubKey(@"Software\SAMP"))
                {
                    string? reg = key?.GetValue("LauncherInstallRoot") as string;
                    // The stored value is used as written, without the "bin" normalization applied
                    // to the other sources.
                    if (!string.IsNullOrWhiteSpace(reg) && !IsTransientUserFolder(reg))
                    {
                        Directory.CreateDirectory(reg);
                        return reg;
                    }
                }
            }
            catch { }

            // 3. Không phải folder tạm và không phải DEV/SERVER -> dùng folder chứa EXE đang chạy.
            if (!isServerOrDevDir && !IsTransientUserFolder(currentExeDir))
            {
                string normalizedCurrentDir = currentExeDir;
                if (string.Equals(Path.GetFileName(normalizedCurrentDir), "bin", StringComparison.OrdinalIgnoreCase))
                {
                    var parent = Directory.GetParent(normalizedCurrentDir)?.FullName;
                    if (!string.IsNullOrWhiteSpace(parent)) normalizedCurrentDir = parent;
                }
                return normalizedCurrentDir;
            }

            // 4. Cấu trúc quét phân vùng ổ đĩa (fallback)
            string[] priorityDrives = new[] { "D", "E", "C" };
            foreach (var driveLetter in priorityDrives)
            {
                try
                {
                    var di = new DriveInfo(driveLetter);
                    // 512L keeps the product in long: 512 MiB = 536,870,912 bytes must be free.
                    // Drives are tried D, then E, then C, and the first fixed, ready one wins.
                    if (di.IsReady && di.DriveType == DriveType.Fixed && di.AvailableFreeSpace > (512L * 1024 * 1024))
                    {
                        string root = Path.Combine(di.RootDirectory.FullName, "MITETEC ONLINE");
                        Directory.CreateDirectory(root);
                        return root;
                    }
                }
                catch { }
            }

            // This is the last resort, %LOCALAPPDATA%\Programs\MITETEC Online. It is not wrapped
            // in try, so a failure here reaches the caller's catch, which logs a warning and skips
            // every later setup step.
            string safeRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", BrandDisplayName);
            Directory.CreateDirectory(safeRoot);
            return safeRoot;
        }

        private static bool IsTransientUserFolder(string folderPath)
        {
            // Empty input counts as transient, so callers never pick it.
            if (string.IsNullOrWhiteSpace(folderPath)) return true;
            string normalized = folderPath.Replace('/', '\\').TrimEnd('\\');

            // Thư mục nằm trên Desktop được coi là tạm
            string desktopDir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory).TrimEnd('\\');
            // This is a prefix match, so everything under the Desktop counts as temporary.
            if (!string.IsNullOrEmpty(desktopDir) && normalized.StartsWith(desktopDir, StringComparison.OrdinalIgnoreCase)) return true;

            // These are plain substring tests anywhere in the path, so "\Temp" also matches
            // folders such as "\Templates" or "D:\TempGames".
            if (normalized.IndexOf(@"\Downloads", StringComparison.OrdinalIgnoreCase) >= 0 ||
                normalized.IndexOf(@"\Temp", StringComparison.OrdinalIgnoreCase) >= 0 ||
                normalized.IndexOf(@"\INetCache", StringComparison.OrdinalIgnoreCase) >= 0 ||
                normalized.IndexOf(@"\.gemini\", StringComparison.OrdinalIgnoreCase) >= 0) 
                return true;

            return false;
        }

        /// <summary>
        /// Xác thực và Trích xuất mitetec_icon.ico trực tiếp từ Resource Stream của setup + launcher.
        /// </summary>
        public static void ExtractEmbeddedIconToDisk(string destinationIconPath)
        {
            try
            {
                string? destDir = Path.GetDirectoryName(destinationIconPath);
                if (!string.IsNullOrEmpty(destDir)) Directory.CreateDirectory(destDir);

                StreamResourceInfo? sri = Application.GetResourceStream(new Uri("pack://application:,,,/mitetec_icon.ico", UriKind.Absolute));
                // Without the resource no icon reaches the disk, and the shortcuts then fall back
                // to the exe's own icon.
                if (sri?.Stream == null) return;

                using (Stream src = sri.Stream)
                {
                    if (File.Exists(destinationIconPath))
                    {
                        var existing = new FileInfo(destinationIconPath);
                        // Only length is compared. An existing file of equal size above 1024 bytes
                        // is kept even if its content differs, and a file of 1024 bytes or less is
                        // always rewritten.
                        if (existing.Length == src.Length && existing.Length > 1024) return;
                        // Dropping read-only lets FileMode.Create overwrite the file.
                        try { File.SetAttributes(destinationIconPath, FileAttributes.Normal); } catch { }
                    }
                    using (var dest = new FileStream(destinationIconPath, FileMode.Create, FileAccess.Write, FileShare.Read))
                    {
                        src.CopyTo(dest);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Chỉ copy EXE khi bản nguồn mới/hợp lệ hơn để tránh phình size/copy lại mỗi lần boot.
        /// </summary>
        private static void SyncExecutableFile(string sourceExe, string targetExe)
        {
            try
            {
                // Copying a file onto itself would fail, so an identical full path returns early.
                if (string.Equals(Path.GetFullPath(sourceExe), Path.GetFullPath(targetExe), StringComparison.OrdinalIgnoreCase)) return;
                var src = new FileInfo(sourceExe);
                // Sources under 1 MiB (1,048,576 bytes) are never copied.
                if (!src.Exists || src.Length < (1024L * 1024)) return;
                if (File.Exists(targetExe))
                {
                    var dst = new FileInfo(targetExe);
                    // && binds tighter than ||, so the copy is skipped when the target is more
                    // than 2 s newer, or when it has the same length and its time is within 2 s.
                    // Example: source 10:00:00 and target 10:00:01 with equal size skips; target
                    // 10:00:05 skips at any size; target 09:00:00 is copied.
                    if (dst.LastWriteTimeUtc > src.LastWriteTimeUtc.AddSeconds(2) || dst.Length == src.Length && Math.Abs((dst.LastWriteTimeUtc - src.LastWriteTimeUtc).TotalSeconds) < 2) return;
                    // File.Copy with overwrite throws on a read-only target, so the attribute is
                    // reset first.
                    try { File.SetAttributes(targetExe, FileAttributes.Normal); } catch { }
                }
                File.Copy(sourceExe, targetExe, true);
            }
            catch { }
        }

        /// <summary>
        /// Tạo Shell Shortcut trực tiếp bằng IShellLinkW COM interface mà không cần PowerShell.
        /// </summary>
        private static void CreateShellShortcut(string shortcutPath, string targetExePath, string workingDirectory, string iconPath, string description)
        {
            try
            {
                string? dir = Path.GetDirectoryName(shortcutPath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

                // The cast queries the COM object for IShellLinkW. The IPersistFile cast below
                // relies on the same object supporting both.
                var shellLink = (IShellLinkW)new ShellLink();
                shellLink.SetPath(targetExePath);
                shellLink.SetWorkingDirectory(workingDirectory);
                shellLink.SetDescription(description);

                // Without an icon file on disk, the first icon (index 0) of the target exe is
                // used.
                if (!string.IsNullOrWhiteSpace(iconPath) && File.Exists(iconPath))
                {
                    shellLink.SetIconLocation(iconPath, 0);
                }
                else
                {
                    shellLink.SetIconLocation(targetExePath, 0);
                }

                var persistFile = (IPersistFile)shellLink;
                persistFile.Save(shortcutPath, false);
            }
            catch { }
        }

        /// <summary>
        /// Quét trắng Desktop dọn dẹp mọi rác shortcut / file exe cũ trùng lặp legacy bị legacy identity.
        /// Tự động cấu trúc giải phóng file an toàn hệ điều hành qua cơ chế auto-delete process on exit.
        /// </summary>
        private static void CleanupDuplicateDesktopShortcutsAndSuffixedFiles(string desktopDir, string currentExePath, Action<string>? log)
        {
            try
            {
                // Quét dẹp .lnk
                foreach (string lnkFile in Directory.GetFiles(desktopDir, "*.lnk", SearchOption.TopDirectoryOnly))
                {
                    string baseName = Path.GetFileNameWithoutExtension(lnkFile);
                    // Ordinal and case-sensitive: only the exact "MITETEC Online" shortcut
                    // survives. Another casing or a suffix such as "MITETEC Online (2)" matches
                    // the prefixes below and is deleted.
                    if (string.Equals(baseName, BrandDisplayName, StringComparison.Ordinal)) continue;

                    if (baseName.StartsWith("MITETEC_Launcher", StringComparison.OrdinalIgnoreCase) ||
                        baseName.StartsWith("MiroNex", StringComparison.OrdinalIgnoreCase) ||
                        baseName.StartsWith("MITETEC_Online", StringComparison.OrdinalIgnoreCase) ||
                        baseName.StartsWith(BrandDisplayName, StringComparison.OrdinalIgnoreCase) ||
                        baseName.StartsWith("MITETEC ONLINE", StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            File.SetAttributes(lnkFile, FileAttributes.Normal);
                            File.Delete(lnkFile);
                            log?.Invoke($"[DESKTOP CLEANUP] Da xoa shortcut cu/trung: {Path.GetFileName(lnkFile)}");
                        }
                        catch { }
                    }
                }

                // Quét dẹp .exe rác trùng dạng MiroNex_vX.exe ngoài Desktop
                foreach (string exeFile in Directory.GetFiles(desktopDir, "*.exe", SearchOption.TopDirectoryOnly))
                {
                    string exeName = Path.GetFileName(exeFile);
                    // The canonical "MITETEC Online.exe" does not match. Only names with " ("
                    // after the brand, such as "MITETEC Online (1).exe", are picked up.
                    bool isSuffixedVariant = exeName.StartsWith("MITETEC_Launcher", StringComparison.OrdinalIgnoreCase) ||
                                             exeName.StartsWith("MiroNex", StringComparison.OrdinalIgnoreCase) ||
                                             exeName.StartsWith("MITETEC_Online_Setup", StringComparison.OrdinalIgnoreCase) ||
                                             exeName.StartsWith("MITETEC Online (", StringComparison.OrdinalIgnoreCase);

                    if (isSuffixedVariant)
                    {
                        // Nếu chính nó là file exe đang chạy thì hẹn xoá khi ứng dụng thoát
                        if (string.Equals(Path.GetFullPath(exeFile), Path.GetFullPath(currentExePath), StringComparison.OrdinalIgnoreCase))
                        {
                            RegisterDeferredCleanupOnExit(exeFile);
                        }
                        else
                        {
                            try
                            {
                                File.SetAttributes(exeFile, FileAttributes.Normal);
                                File.Delete(exeFile);
                                log?.Invoke($"[DESKTOP CLEANUP] Da don file cai dat trung lap ngoai Desktop: {exeName}");
                            }
                            catch { }
                        }
                    }
                }
            }
            catch { }
        }

        private static void RegisterDeferredCleanupOnExit(string exePathToDeleteOnExit)
        {
            try
            {
                _deferredDeletePath = exePathToDeleteOnExit;
                // The path is stored before the guard so a later call changes what the single
                // handler deletes. With no Application.Current nothing is hooked and the flag
                // stays false, so a later call can still register.
                if (_cleanupRegistered || Application.Current == null) return;
                _cleanupRegistered = true;
                Application.Current.Exit += (_, __) =>
                {
                    try
                    {
                        if (string.IsNullOrWhiteSpace(_deferredDeletePath) || !File.Exists(_deferredDeletePath)) return;
                        // ping -n 2 sends two echoes about a second apart, giving the exiting
                        // process time to release its file before del runs.
                        var startInfo = new ProcessStartInfo
                        {
                            FileName = "cmd.exe",
                            Arguments = "/C ping 127.0.0.1 -n 2 > nul & del /F /Q \"%DEFERRED_DELETE_PATH%\"",
                            CreateNoWindow = true,
                            UseShellExecute = false,
                            WindowStyle = ProcessWindowStyle.Hidden
                        };
                        // cmd expands %DEFERRED_DELETE_PATH% from this child's environment rather
                        // than from text spliced into Arguments. The value is read when the exit
                        // handler runs, so the last path registered wins.
                        startInfo.Environment["DEFERRED_DELETE_PATH"] = _deferredDeletePath;
                        Process.Start(startInfo);
                    }
                    catch { }
                };
            }
            catch { }
        }

        /// <summary>
        /// The GUID must match the shell's registered link class, because [ComImport] makes new
        /// ShellLink() create that COM object.
        /// </summary>
        [ComImport]
        [Guid("00021401-0000-0000-C000-000000000046")]
        private class ShellLink { }

        /// <summary>
        /// Methods must stay in exactly this order. Calls go by vtable slot, so reordering or
        /// dropping an entry invokes the wrong native method.
        /// </summary>
        [ComImport]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        [Guid("000214F9-0000-0000-C000-000000000046")]
        private interface IShellLinkW
        {
            void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cchMaxPath, IntPtr pfd, int fFlags);
            void GetIDList(out IntPtr ppidl);
            void SetIDList(IntPtr pidl);
            void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszName, int cchMaxName);
            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
            void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDir, int cchMaxPath);
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
            void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszArgs, int cchMaxPath);
            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
            void GetHotkey(out short pwHotkey);
            void SetHotkey(short wHotkey);
            void GetShowCmd(out int piShowCmd);
            void SetShowCmd(int iShowCmd);
            void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszIconPath, int cchIconPath, out int piIcon);
            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, int dwReserved);
            void Resolve(IntPtr hwnd, int fFlags);
            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
        }
    }
}
