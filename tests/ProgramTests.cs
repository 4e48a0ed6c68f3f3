using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using Xunit;

/// <summary>
/// Runs the launcher's jobs through Program's own private members, or as a second mono process where
/// the program runs the job as one.
/// </summary>
public class ProgramTests {
  const string Marker = "RENBERIX-Seoryudam-launcher-v1";
  static readonly string Data = NewFolder();
  static readonly string InstallDir = Path.Combine(Data, "Programs", "RENBERIX", "Seoryudam");
  static readonly Type Program;
  static readonly string BuiltExe;

  static ProgramTests() {
    // Mono reads the per-user data folder from XDG_DATA_HOME, and Program fixes its paths when it is
    // first touched, so the variable is set before that.
    Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
    Program = Assembly.Load("Seoryudam").GetType("Program");
    BuiltExe = Program.Assembly.Location;
  }
  static string NewFolder() {
    string path = Path.Combine(Path.GetTempPath(), "seoryudam-test-" + Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(path);
    return path;
  }
  static object Call(string name, params object[] args) {
    try { return Program.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args); }
    catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
  }
  static string PlaceInstall(string folder) {
    Directory.CreateDirectory(folder);
    string exe = Path.Combine(folder, "Seoryudam.exe");
    File.Copy(BuiltExe, exe, true);
    File.WriteAllText(Path.Combine(folder, "launcher.txt"), Marker);
    return exe;
  }
  static void WaitFor(Func<bool> done) {
    for (int i = 0; i < 300 && !done(); i++) Thread.Sleep(100);
    Assert.True(done());
  }
  /// <summary>
  /// Starts a program as a user with a fresh HOME would, with its data and temp folders under it.
  /// </summary>
  static Process StartMono(string home, string arguments) {
    ProcessStartInfo start = new ProcessStartInfo("mono", arguments) { UseShellExecute = false };
    start.EnvironmentVariables["HOME"] = home;
    start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(home, ".local", "share");
    start.EnvironmentVariables["TMPDIR"] = Directory.CreateDirectory(Path.Combine(home, "tmp")).FullName;
    return Process.Start(start);
  }

  [Fact]
  public void SelfTestWritesTheReportAndNamesAFoundBrowser() {
    string report = Path.Combine(Data, "report.txt");
    Assert.Equal(0, Call("Main", new object[] { new[] { "--self-test", report } }));
    Assert.Equal("launcher=0.11.0\r\nurl=https://papers-app.example/\r\nbrowser=default-browser\r\ninstalls=0\r\nlaunches=0\r\n", File.ReadAllText(report));
    string edge = Path.Combine(Data, "Microsoft", "Edge", "Application", "msedge.exe");
    Directory.CreateDirectory(Path.GetDirectoryName(edge));
    File.WriteAllText(edge, "");
    try {
      Assert.Equal(0, Call("Main", new object[] { new[] { "--self-test", report } }));
      Assert.Contains("\r\nbrowser=Edge-or-Chrome\r\n", File.ReadAllText(report));
    }
    finally { Directory.Delete(Path.Combine(Data, "Microsoft"), true); }
    Assert.False(Directory.Exists(InstallDir));
  }

  [Fact]
  public void InstallCopiesTheExeAndItsMarkerAndCanRunAgain() {
    try {
      for (int run = 0; run < 2; run++) {
        // Mono refuses COM activation, so the shortcut step ends the install here once the exe and
        // the marker are in place.
        Exception e = Record.Exception(() => Call("Install", false));
        Assert.True(e == null || e is NotImplementedException, e?.ToString());
        Assert.Equal(File.ReadAllBytes(BuiltExe), File.ReadAllBytes(Path.Combine(InstallDir, "Seoryudam.exe")));
        Assert.Equal(Marker, File.ReadAllText(Path.Combine(InstallDir, "launcher.txt")));
      }
    }
    finally { Directory.Delete(Path.Combine(Data, "Programs"), true); }
  }

  [Fact]
  public void InstallRefusesAFolderItCannotVouchFor() {
    string other = Path.Combine(InstallDir, "other.txt");
    Directory.CreateDirectory(InstallDir);
    File.WriteAllText(other, "someone else's");
    try {
      Assert.Equal("설치 위치에 다른 파일이 있어 덮어쓰기를 중단했습니다.", Assert.Throws<Exception>(() => Call("Install", false)).Message);
      Assert.Equal("someone else's", File.ReadAllText(other));
      Assert.False(File.Exists(Path.Combine(InstallDir, "Seoryudam.exe")));
      File.Delete(other);
      File.WriteAllText(Path.Combine(InstallDir, "launcher.txt"), Marker);
      Assert.Equal("기존 설치 상태를 확인하지 못했습니다.", Assert.Throws<Exception>(() => Call("Install", false)).Message);
    }
    finally { Directory.Delete(Path.Combine(Data, "Programs"), true); }
  }

  [Fact]
  public void RemoveInstalledRefusesToRunOutsideItsTempCopy() {
    string installed = PlaceInstall(InstallDir);
    try {
      Assert.Equal("제거 경로를 확인하지 못했습니다.", Assert.Throws<Exception>(() => Call("RemoveInstalled", "1")).Message);
      Assert.True(File.Exists(installed));
      Assert.Equal(Marker, File.ReadAllText(Path.Combine(InstallDir, "launcher.txt")));
    }
    finally { Directory.Delete(Path.Combine(Data, "Programs"), true); }
  }

  [Fact]
  public void RemoveInstalledFromTheTempCopyKeepsOnlyOthersFiles() {
    string home = NewFolder();
    string folder = Path.Combine(home, ".local", "share", "Programs", "RENBERIX", "Seoryudam");
    string marker = Path.Combine(folder, "launcher.txt");
    string other = Path.Combine(folder, "other.txt");
    string installed = PlaceInstall(folder);
    File.WriteAllText(other, "someone else's");
    RunRemover(home, () => !File.Exists(installed) && !File.Exists(marker));
    Assert.True(File.Exists(other));
    File.Delete(other);
    PlaceInstall(folder);
    RunRemover(home, () => !Directory.Exists(folder));
  }
  /// <summary>
  /// Runs the remove step as BeginUninstall starts it, from a copy in the temp folder, with the id of
  /// a process that has ended. It ends on its closing message box, so it is stopped once done.
  /// </summary>
  static void RunRemover(string home, Func<bool> done) {
    int ended;
    using (Process gone = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false })) {
      gone.WaitForExit();
      ended = gone.Id;
    }
    string copy = Path.Combine(home, "tmp", "Seoryudam-Uninstall-" + Guid.NewGuid().ToString("N") + ".exe");
    Directory.CreateDirectory(Path.GetDirectoryName(copy));
    File.Copy(BuiltExe, copy);
    using (Process remover = StartMono(home, "\"" + copy + "\" --remove-installed " + ended)) {
      try {
        WaitFor(done);
        // A moment more, in which the remover would touch what it must leave.
        remover.WaitForExit(1000);
      }
      finally { if (!remover.HasExited) remover.Kill(); }
    }
  }

  [Fact]
  public void LauncherOpensTheSiteInEdgeAsAnAppWindow() {
    string home = NewFolder();
    string share = Path.Combine(home, ".local", "share");
    string installed = PlaceInstall(Path.Combine(share, "Programs", "RENBERIX", "Seoryudam"));
    string stub = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "browser");
    foreach (string browser in new[] { "Microsoft/Edge/Application/msedge.exe", "Google/Chrome/Application/chrome.exe" }) {
      string path = Path.Combine(share, browser);
      Directory.CreateDirectory(Path.GetDirectoryName(path));
      File.Copy(stub, path);
    }
    using (Process launcher = StartMono(home, "\"" + installed + "\"")) {
      try {
        Assert.True(launcher.WaitForExit(60000));
        Assert.Equal(0, launcher.ExitCode);
      }
      finally { if (!launcher.HasExited) launcher.Kill(); }
    }
    string log = Path.Combine(home, "browser.log");
    WaitFor(() => File.Exists(log) && File.ReadAllText(log).EndsWith("\n"));
    Assert.Equal(new[] { "msedge.exe --app=https://papers-app.example/" }, File.ReadAllLines(log));
  }
}
