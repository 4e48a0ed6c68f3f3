/*
 * A single executable acts as installer, launcher or uninstaller, depending on its arguments and
 * on whether it is running from the per-user install folder. With no arguments and started from
 * anywhere else, it shows a dialog that copies itself into that folder, writes a marker file,
 * creates shortcuts and an uninstall registry entry under the current user, and then opens the
 * fixed site. Started from the install folder, it opens the site in an app-mode browser window or
 * in the default browser. Uninstalling takes two processes: the installed copy copies itself to
 * the temp folder and starts that copy with its own process id, and the copy waits for it to exit
 * before deleting anything. Any exception reaching Main is shown in a message box and gives exit
 * code 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Reflection;
using System.Text;
using Microsoft.Win32;
using System.Drawing;
using System.Windows.Forms;

static class Program {
  /// <summary>
  /// The only URL this program opens; the self-test also checks it.
  /// </summary>
  const string Site = "https://papers-app.example/";
  static readonly string InstallDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs\\RENBERIX\\Seoryudam");
  static readonly string InstalledExe = Path.Combine(InstallDir, "Seoryudam.exe");
  static readonly string CurrentExe = Assembly.GetExecutingAssembly().Location;
  static readonly string StartLink = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "서류담.lnk");
  static readonly string DesktopLink = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "서류담.lnk");
  const string RegistryPath = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\RENBERIX.Seoryudam";
  /// <summary>
  /// Install and RemoveInstalled touch the install folder only when launcher.txt holds exactly this
  /// text, so a folder with any other content is never overwritten or removed.
  /// </summary>
  const string Marker = "RENBERIX-Seoryudam-launcher-v1";
  /// <summary>
  /// An empty or null side never matches, so a shortcut with no target is never treated as one of
  /// ours. Both paths are made absolute, lose one trailing separator and are compared ignoring
  /// case, so "C:\A\B\" equals "c:\a\b".
  /// </summary>
  static bool SamePath(string a, string b) {
    if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
    string left = Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar);
    string right = Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar);
    return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
  }

  /// <summary>
  /// Needs a single-threaded apartment for the WinForms dialog and for the WScript.Shell COM object
  /// used for shortcuts.
  /// </summary>
  [STAThread]
  static int Main(string[] args) {
    Application.EnableVisualStyles();
    Application.SetCompatibleTextRenderingDefault(false);
    try {
      // Checks that Site parses as a plain https URL on the expected host, then writes a key=value
      // report to the path in args[1]. Only the browser line varies, based on FindBrowser. It
      // installs and launches nothing.
      if (args.Length == 2 && args[0] == "--self-test") {
        Uri start = new Uri(Site);
        if (start.Scheme != "https" || start.Host != "papers-app.example"
          || start.Query != "" || start.UserInfo != "") throw new Exception("Invalid fixed launch URL");
        File.WriteAllText(args[1],
          "launcher=0.11.0\r\nurl=" + Site + "\r\nbrowser=" + (FindBrowser() == null ? "default-browser" : "Edge-or-Chrome") + "\r\ninstalls=0\r\nlaunches=0\r\n", new UTF8Encoding(false));
        return 0;
      }
      // --uninstall is honoured only by the installed copy; from anywhere else, one argument falls
      // through to the unsupported-option error.
      if (args.Length == 1 && args[0] == "--uninstall" && SamePath(CurrentExe, InstalledExe)) { BeginUninstall(); return 0; }
      // This is the path taken by the temp copy that BeginUninstall starts; RemoveInstalled checks
      // its own location itself.
      if (args.Length == 2 && args[0] == "--remove-installed") { RemoveInstalled(args[1]); return 0; }
      if (args.Length != 0) throw new Exception("지원하지 않는 실행 옵션입니다.");
      // The running location decides the role. Because the installer only runs when the paths
      // differ, Install never copies the exe onto itself.
      if (SamePath(CurrentExe, InstalledExe)) Launch(); else ShowInstaller();
      return 0;
    } catch (Exception e) {
      MessageBox.Show(e.Message, "서류담", MessageBoxButtons.OK, MessageBoxIcon.Warning);
      return 1;
    }
  }
  /// <summary>
  /// Looks for Edge under all three roots before trying Chrome, and returns the first file that
  /// exists. Returns null when neither is found.
  /// </summary>
  static string FindBrowser() {
    string[] roots = {
      Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
      Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
      Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
    };
    foreach (string r in roots) {
      string p = Path.Combine(r, "Microsoft\\Edge\\Application\\msedge.exe");
      if (File.Exists(p)) return p;
    }
    foreach (string r in roots) {
      string p = Path.Combine(r, "Google\\Chrome\\Application\\chrome.exe");
      if (File.Exists(p)) return p;
    }
    return null;
  }
  static void Launch() {
    string browser = FindBrowser();
    // With no known browser, shell execution hands the URL to the default handler. Otherwise the
    // browser is started directly with --app=, so the site opens in its own window.
    if (browser == null) {
      Process.Start(new ProcessStartInfo(Site) { UseShellExecute = true });
      return;
    }
    Process.Start(new ProcessStartInfo(browser, "--app=" + Site) { UseShellExecute = false });
  }
  static void ShowInstaller() {
    Form f = new Form();
    f.Text = "서류담 설치 · RENBERIX";
    f.ClientSize = new Size(520, 370);
    f.StartPosition = FormStartPosition.CenterScreen;
    f.FormBorderStyle = FormBorderStyle.FixedDialog;
    f.MaximizeBox = false;
    f.MinimizeBox = false;
    f.Font = new Font("Malgun Gothic", 10f);
    f.BackColor = Color.White;
    f.AutoScaleMode = AutoScaleMode.Dpi;
    // If the icon cannot be extracted, the form keeps its default icon.
    try { f.Icon = Icon.ExtractAssociatedIcon(CurrentExe); } catch {}
    Label title = new Label();
    title.Text = "서류담을 PC에서 바로 여세요";
    title.Location = new Point(28, 26);
    title.Size = new Size(470, 40);
    title.Font = new Font("Malgun Gothic", 16f, FontStyle.Bold);
    Label body = new Label();
    body.Text = "압축을 풀지 않고 설치 파일 하나로 시작합니다.\r\n\r\n시작 메뉴에 실행기를 설치하고 Edge 또는 Chrome에서\r\n서류담을 엽니다. 인터넷과 사이트 접근 권한이 필요합니다.\r\n\r\n앱의 ‘앱 설치·업데이트’에서 새 버전을 적용할 수 있어요.\r\n서류는 기존처럼 내 Google Drive에 보관합니다.\r\n\r\n개발용 · 코드 서명 없는 테스트 설치 파일 (0.11.0)";
    body.Location = new Point(28, 78);
    body.Size = new Size(470, 214);
    CheckBox desktop = new CheckBox();
    desktop.Text = "바탕 화면에도 바로가기 만들기";
    desktop.Checked = true;
    desktop.Location = new Point(28, 298);
    desktop.Size = new Size(290, 30);
    Button install = new Button();
    install.Text = "설치하고 열기";
    install.Location = new Point(332, 298);
    install.Size = new Size(160, 44);
    install.BackColor = Color.FromArgb(23, 43, 69); install.ForeColor = Color.White; install.FlatStyle = FlatStyle.Flat;
    // The button is disabled so a second click cannot start a parallel install, and re-enabled on
    // failure so the user can retry. Launch runs only after Install succeeds; closing the form
    // ends Application.Run and therefore Main.
    install.Click += delegate {
      install.Enabled = false;
      try { Install(desktop.Checked); Launch(); f.Close(); }
      catch (Exception e) { install.Enabled = true; MessageBox.Show(f, e.Message, "설치를 완료하지 못했어요", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    };
    f.Controls.AddRange(new Control[] { title, body, desktop, install });
    f.AcceptButton = install;
    Application.Run(f);
  }
  static void Install(bool desktop) {
    string marker = Path.Combine(InstallDir, "launcher.txt");
    // An existing folder, even an empty one, must carry the matching marker. The next check then
    // requires the exe whenever the folder has any entries.
    if (Directory.Exists(InstallDir)) {
      if (!File.Exists(marker) || File.ReadAllText(marker) != Marker)
        throw new Exception("설치 위치에 다른 파일이 있어 덮어쓰기를 중단했습니다.");
    }
    if (Directory.Exists(InstallDir) && Directory.GetFileSystemEntries(InstallDir).Length != 0 && !File.Exists(InstalledExe))
      throw new Exception("기존 설치 상태를 확인하지 못했습니다.");
    Directory.CreateDirectory(InstallDir);
    // Overwrite is allowed, so reinstalling over our own install replaces the exe. The marker is
    // written after the copy.
    File.Copy(CurrentExe, InstalledExe, true);
    File.WriteAllText(marker, Marker, new UTF8Encoding(false));
    CreateShortcut(StartLink);
    if (desktop) CreateShortcut(DesktopLink);
    // Per-user uninstall entry. The quoted exe path keeps paths with spaces intact, and the
    // --uninstall argument routes back to BeginUninstall.
    using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RegistryPath)) {
      k.SetValue("DisplayName", "서류담 · RENBERIX (웹앱 실행기)");
      k.SetValue("DisplayVersion", "0.11.0");
      k.SetValue("Publisher", "RENBERIX");
      k.SetValue("InstallLocation", InstallDir);
      k.SetValue("DisplayIcon", InstalledExe);
      k.SetValue("UninstallString", "\"" + InstalledExe + "\" --uninstall");
      k.SetValue("NoModify", 1);
      k.SetValue("NoRepair", 1);
    }
  }
  /// <summary>
  /// Uses late-bound WScript.Shell; its CreateShortcut opens an existing .lnk or starts a new one.
  /// An existing file whose target is not our exe aborts the install rather than being overwritten.
  /// The finally block releases both COM objects even when that exception is thrown.
  /// </summary>
  static void CreateShortcut(string path) {
    Type shellType = Type.GetTypeFromProgID("WScript.Shell");
    object shell = Activator.CreateInstance(shellType);
    object link = null;
    try {
      link = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { path });
      Type linkType = link.GetType();
      if (File.Exists(path)) {
        string existing = Convert.ToString(linkType.InvokeMember("TargetPath", BindingFlags.GetProperty, null, link, null));
        if (!SamePath(existing, InstalledExe)) throw new Exception("같은 이름의 다른 바로가기가 있어 설치를 중단했습니다.");
      }
      linkType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { InstalledExe });
      linkType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { InstallDir });
      linkType.InvokeMember("Description", BindingFlags.SetProperty, null, link, new object[] { "서류담 · RENBERIX" });
      linkType.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
    }
    finally {
      if (link != null) Marshal.FinalReleaseComObject(link);
      Marshal.FinalReleaseComObject(shell);
    }
  }
  /// <summary>
  /// The installed exe is running and cannot delete itself, so a copy under a fresh GUID name in
  /// temp takes over, given this process id. This method then returns so Main exits.
  /// </summary>
  static void BeginUninstall() {
    DialogResult r = MessageBox.Show("PC 실행기와 바로가기만 제거합니다.\r\nGoogle Drive의 서류와 브라우저 데이터는 유지합니다.", "서류담 제거", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
    if (r != DialogResult.OK) return;
    // Copy does not overwrite, so a name collision fails instead of replacing a file.
    string temp = Path.Combine(Path.GetTempPath(), "Seoryudam-Uninstall-" + Guid.NewGuid().ToString("N") + ".exe");
    File.Copy(CurrentExe, temp, false);
    Process.Start(new ProcessStartInfo(temp, "--remove-installed " + Process.GetCurrentProcess().Id) { UseShellExecute = false });
  }
  /// <summary>
  /// Proceeds only when running directly in the temp root under the uninstall prefix, with a
  /// matching marker. The SHA-256 comparison then requires the installed exe to be byte-identical
  /// to this copy.
  /// </summary>
  static void RemoveInstalled(string parentId) {
    string tempRoot = Path.GetFullPath(Path.GetTempPath());
    if (!SamePath(Path.GetDirectoryName(CurrentExe), tempRoot)
      || !Path.GetFileName(CurrentExe).StartsWith("Seoryudam-Uninstall-", StringComparison.Ordinal)
      || !File.Exists(Path.Combine(InstallDir, "launcher.txt"))
      || File.ReadAllText(Path.Combine(InstallDir, "launcher.txt")) != Marker)
      throw new Exception("제거 경로를 확인하지 못했습니다.");
    int id;
    if (!int.TryParse(parentId, out id)) throw new Exception("제거 프로세스를 확인하지 못했습니다.");
    using (SHA256 hasher = SHA256.Create()) {
      byte[] current = hasher.ComputeHash(File.ReadAllBytes(CurrentExe));
      byte[] installed = hasher.ComputeHash(File.ReadAllBytes(InstalledExe));
      if (Convert.ToBase64String(current) != Convert.ToBase64String(installed))
        throw new Exception("기존 실행기가 변경되어 제거를 중단했습니다.");
    }
    // Waits up to 15 seconds for the parent. GetProcessById throws ArgumentException when that id
    // is no longer running, which is treated as already exited.
    try {
      using (Process parent = Process.GetProcessById(id)) {
        parent.WaitForExit(15000);
        if (!parent.HasExited) throw new Exception("서류담 설치 창을 닫은 뒤 다시 제거해 주세요.");
      }
    } catch (ArgumentException) {}
    // Shortcuts are deleted only if they point at our exe. Passing false makes a missing registry
    // key not an error. Deleting the folder is non-recursive and only happens when it is empty, so
    // unrelated files survive.
    DeleteOwnShortcut(StartLink);
    DeleteOwnShortcut(DesktopLink);
    Registry.CurrentUser.DeleteSubKey(RegistryPath, false);
    File.Delete(InstalledExe);
    File.Delete(Path.Combine(InstallDir, "launcher.txt"));
    if (Directory.GetFileSystemEntries(InstallDir).Length == 0) Directory.Delete(InstallDir, false);
    MessageBox.Show("PC 실행기를 제거했습니다. Drive 서류와 브라우저 데이터는 유지했습니다.", "서류담");
  }
  /// <summary>
  /// A missing file returns before any COM object is created; an existing one is deleted only when
  /// its target is our exe.
  /// </summary>
  static void DeleteOwnShortcut(string path) {
    if (!File.Exists(path)) return;
    Type shellType = Type.GetTypeFromProgID("WScript.Shell");
    object shell = Activator.CreateInstance(shellType);
    object link = null;
    try {
      link = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { path });
      string target = Convert.ToString(link.GetType().InvokeMember("TargetPath", BindingFlags.GetProperty, null, link, null));
      if (SamePath(target, InstalledExe)) File.Delete(path);
    }
    finally {
      if (link != null) Marshal.FinalReleaseComObject(link);
      Marshal.FinalReleaseComObject(shell);
    }
  }
}
