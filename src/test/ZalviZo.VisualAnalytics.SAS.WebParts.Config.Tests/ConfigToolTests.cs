/*
 * Drives the config tool end to end by launching it with `dotnet` against a fresh temporary folder
 * seeded with a minimal web.config, then checking the exit codes, console output and the rewritten
 * XML. `Run` is the only way the tests reach the tool. `Configure` adds a full set of required
 * switches, while `Load` and `Settings` read back the result. Each test starts from the same
 * seeded file, so the order in which tests run does not matter. Some tests call the tool several
 * times in a row, and each call works on what the previous call left behind.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

namespace Config.Tests {
  // Runs the built SasWebParts_Config.dll as its users do, in a fresh folder holding its own web.config.
  public class ConfigToolTests {
    const string Plain = "<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration><configSections /><appSettings /></configuration>";
    /// <summary>
    /// xUnit builds a new instance of the class for every test, so each test gets its own temporary
    /// folder and its own copy of web.config.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("sasconfig").FullName;
    string WebConfig => Path.Combine(dir, "web.config");

    public ConfigToolTests() {
      File.WriteAllText(WebConfig, Plain);
    }

    (int code, string output) Run(params string[] args) {
      // Only standard output is redirected, so the assertions see only what the tool writes there.
      ProcessStartInfo info = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true };
      // The tool's dll is expected to be copied next to the test assembly; it runs in `dir`, so
      // any relative paths the tool uses resolve there.
      info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "SasWebParts_Config.dll"));
      foreach (string arg in args) info.ArgumentList.Add(arg);
      using (Process process = Process.Start(info)) {
        // Output is read to the end before `WaitForExit`, because a child process blocked on a
        // full output pipe would otherwise never exit.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
      }
    }

    (int code, string output) Configure(params string[] extra) {
      // Extra switches are appended after these defaults, so `Configure("/sasport", "9000")`
      // passes all five required settings plus the port.
      string[] args = { "/sitedir", dir, "/sasserver", "meta1", "/trustedpassword", "mypass1", "/serviceurl", "http://svc/", "/impersonationid", "imp1" };
      return Run(args.Concat(extra).ToArray());
    }

    static XmlDocument Load(string path) {
      XmlDocument doc = new XmlDocument();
      doc.Load(path);
      return doc;
    }

    static XmlElement Settings(string path) {
      return Load(path).SelectSingleNode("/configuration/sasWebParts") as XmlElement;
    }

    [Fact]
    public void HelpAndSwitchErrorsPrintUsageAndExit2() {
      var help = Run("/?");
      Assert.Equal(2, help.code);
      Assert.Contains("Usage:", help.output);
      var unknown = Run("/bogus");
      Assert.Equal(2, unknown.code);
      Assert.Contains("Unrecognized command-line switch", unknown.output);
      var dangling = Run("/sitedir", dir, "/sasserver");
      Assert.Equal(2, dangling.code);
      Assert.Contains("must be followed by an appropriate argument", dangling.output);
    }

    [Fact]
    public void ConfigureWritesSettingsAfterBackupAndRerunReplacesThem() {
      Assert.Equal(0, Configure().code);
      string[] backups = Directory.GetFiles(dir, "web.config_*.bak");
      Assert.Single(backups);
      // The backup name carries a seconds-resolution timestamp, and the backup holds the untouched
      // original text.
      Assert.Matches(@"web\.config_\d{4}_\d{2}_\d{2}_\d{2}_\d{2}_\d{2}\.bak$", backups[0]);
      Assert.Equal(Plain, File.ReadAllText(backups[0]));
      XmlDocument doc = Load(WebConfig);
      XmlElement section = doc.SelectSingleNode("/configuration/configSections/section[@name='sasWebParts']") as XmlElement;
      Assert.StartsWith("SAS.WebParts.Configuration, SAS.WebParts", section.GetAttribute("type"));
      Assert.Equal("false", section.GetAttribute("requirePermission"));
      XmlElement settings = Settings(WebConfig);
      Assert.Equal("meta1", settings.GetAttribute("sasServer"));
      // No port or trusted user was passed, so these values are the tool's defaults.
      Assert.Equal("8561", settings.GetAttribute("sasPort"));
      Assert.Equal("sastrust@saspw", settings.GetAttribute("trustedUser"));
      Assert.Equal("http://svc/", settings.GetAttribute("serviceUrl"));
      Assert.Equal("imp1", settings.GetAttribute("impersonationId"));

      Assert.Equal(0, Configure("/sasport", "9000").code);
      doc = Load(WebConfig);
      // A second run must replace both the section declaration and the settings element rather
      // than add copies.
      Assert.Single(doc.SelectNodes("/configuration/configSections/section[@name='sasWebParts']"));
      Assert.Single(doc.SelectNodes("/configuration/sasWebParts"));
      Assert.Equal("9000", Settings(WebConfig).GetAttribute("sasPort"));

      // A backup that cannot be written (its name is taken by a folder) stops the run before web.config is touched.
      foreach (string backup in Directory.GetFiles(dir, "*.bak")) File.Delete(backup);
      // Folders are created under every backup name the tool could pick within the next 30
      // seconds, so the tool cannot write its backup file during that window.
      for (int s = 0; s < 30; s++) Directory.CreateDirectory(Path.Combine(dir, DateTime.Now.AddSeconds(s).ToString("'web.config_'yyyy_MM_dd_HH_mm_ss'.bak'")));
      byte[] configured = File.ReadAllBytes(WebConfig);
      var noBackup = Configure("/sasport", "9001");
      // Exit code 5 is the backup failure; the byte-for-byte comparison below shows web.config was
      // never opened for writing.
      Assert.Equal(5, noBackup.code);
      Assert.DoesNotContain("Backup of original file created", noBackup.output);
      Assert.Equal(configured, File.ReadAllBytes(WebConfig));
    }

    [Fact]
    public void TrustedPasswordIsEncodedUnlessEncryptionIsOff() {
      Configure();
      // With encryption on by default, the stored value is the `{sas001}`-prefixed encoding of the
      // password passed by `Configure`; passing `/encryptpassword false` stores it as plain text.
      Assert.Equal("{sas001}bXlwYXNzMQ==", Settings(WebConfig).GetAttribute("trustedPassword"));
      Configure("/encryptpassword", "false");
      Assert.Equal("mypass1", Settings(WebConfig).GetAttribute("trustedPassword"));
    }

    [Fact]
    public void MissingRequiredSettingExits3AndNamesIt() {
      // Each call leaves out exactly one of the three required settings, so each failure message
      // must name the one that is missing.
      var noServer = Run("/sitedir", dir, "/trustedpassword", "p", "/serviceurl", "u");
      Assert.Equal(3, noServer.code);
      Assert.Contains("SAS Metadata Server was not provided", noServer.output);
      var noPassword = Run("/sitedir", dir, "/sasserver", "m", "/serviceurl", "u");
      Assert.Equal(3, noPassword.code);
      Assert.Contains("trusted password was not provided", noPassword.output);
      var noUrl = Run("/sitedir", dir, "/sasserver", "m", "/trustedpassword", "p");
      Assert.Equal(3, noUrl.code);
      Assert.Contains("SAS Web Parts Service was not provided", noUrl.output);
      // None of the three failed runs may change the file.
      Assert.Equal(Plain, File.ReadAllText(WebConfig));
    }

    [Fact]
    public void SiteIsFoundByWssPortOrSiteDirElseExit4() {
      // `Path.Combine` returns its second argument unchanged when that argument is rooted;
      // otherwise the path is nested inside the temporary folder. Either way, this is where the
      // tool is expected to look for port 8080.
      string site = Path.Combine(dir, @"C:\Inetpub\wwwroot\wss\VirtualDirectories\8080");
      Directory.CreateDirectory(site);
      File.WriteAllText(Path.Combine(site, "web.config"), Plain);
      string[] settings = { "/sasserver", "m", "/trustedpassword", "p", "/serviceurl", "u" };
      Assert.Equal(0, Run(new[] { "/wssport", "8080" }.Concat(settings).ToArray()).code);
      Assert.Equal("m", Settings(Path.Combine(site, "web.config")).GetAttribute("sasServer"));
      // A port with no matching folder fails with exit code 4, and so does a site folder that has
      // no web.config.
      var otherPort = Run(new[] { "/wssport", "8081" }.Concat(settings).ToArray());
      Assert.Equal(4, otherPort.code);
      Assert.Contains("Unable to locate SharePoint site diretory", otherPort.output);
      string empty = Directory.CreateDirectory(Path.Combine(dir, "empty")).FullName;
      var noFile = Run(new[] { "/sitedir", empty }.Concat(settings).ToArray());
      Assert.Equal(4, noFile.code);
      Assert.Contains("Unable to locate web.config file", noFile.output);
    }

    [Fact]
    public void UnconfigRemovesOnlyTheSasEntries() {
      Configure();
      // Unconfig removes only the `sasWebParts` entries and keeps the containers `Configure` wrote
      // into.
      Assert.Equal(0, Run("/unconfig", "/sitedir", dir).code);
      XmlDocument doc = Load(WebConfig);
      Assert.Null(doc.SelectSingleNode("//section[@name='sasWebParts']"));
      Assert.Null(doc.SelectSingleNode("//sasWebParts"));
      Assert.NotNull(doc.SelectSingleNode("/configuration/configSections"));
      Assert.NotNull(doc.SelectSingleNode("/configuration/appSettings"));
    }

    [Fact]
    public void ReconfigKeepsStoredValuesNotGiven() {
      Configure("/sasport", "9000");
      string storedPassword = Settings(WebConfig).GetAttribute("trustedPassword");
      // Reconfig takes any setting not given on the command line from the stored element, and it
      // keeps the stored password value exactly as it was written.
      Assert.Equal(0, Run("/reconfig", "/sitedir", dir, "/sasserver", "meta2").code);
      XmlElement settings = Settings(WebConfig);
      Assert.Equal("meta2", settings.GetAttribute("sasServer"));
      Assert.Equal("9000", settings.GetAttribute("sasPort"));
      Assert.Equal("sastrust@saspw", settings.GetAttribute("trustedUser"));
      Assert.Equal(storedPassword, settings.GetAttribute("trustedPassword"));
      Assert.Equal("http://svc/", settings.GetAttribute("serviceUrl"));
      Assert.Equal("imp1", settings.GetAttribute("impersonationId"));

      // Stored settings without a password are rewritten without one.
      File.WriteAllText(WebConfig, File.ReadAllText(WebConfig).Replace("trustedPassword=\"" + storedPassword + "\"", ""));
      Assert.Equal(0, Run("/reconfig", "/sitedir", dir, "/sasport", "9001").code);
      Assert.Equal("9001", Settings(WebConfig).GetAttribute("sasPort"));
      Assert.Equal("meta2", Settings(WebConfig).GetAttribute("sasServer"));
    }

    [Fact]
    public void ReconfigWithoutStoredSettingsExits3AndLeavesWebConfig() {
      // With no stored settings to start from, reconfig fails with exit code 3 and leaves the
      // seeded file unchanged.
      var result = Run("/reconfig", "/sitedir", dir);
      Assert.Equal(3, result.code);
      Assert.Contains("Unable to find existing configuration.", result.output);
      Assert.Equal(Plain, File.ReadAllText(WebConfig));
    }

    [Fact]
    public void PreviewChangesOnlyThePreviewFile() {
      Configure();
      byte[] original = File.ReadAllBytes(WebConfig);
      string preview = WebConfig + ".preview";
      // Preview writes its result to web.config.preview, which is built from the current
      // web.config, and leaves web.config itself untouched.
      Assert.Equal(0, Run("/preview", "/sitedir", dir, "/sasserver", "meta2", "/trustedpassword", "p", "/serviceurl", "u").code);
      Assert.Equal(original, File.ReadAllBytes(WebConfig));
      Assert.Single(Load(preview).SelectNodes("//section[@name='sasWebParts']"));
      Assert.Equal("meta2", Settings(preview).GetAttribute("sasServer"));
      // Running preview with unconfig starts from the configured web.config, so the preview file
      // shows the SAS entries removed.
      Assert.Equal(0, Run("/preview", "/unconfig", "/sitedir", dir).code);
      Assert.Equal(original, File.ReadAllBytes(WebConfig));
      Assert.Null(Load(preview).SelectSingleNode("//section[@name='sasWebParts']"));
      Assert.Null(Settings(preview));
    }

    [Fact]
    public void DebugFlagDumpsArgumentsThenDoesTheJob() {
      Configure();
      // The C# literal is a backslash followed by `debug`. Because `args[1]` is `/sitedir`, the
      // dump numbers the tool's own arguments from zero, with the debug switch as `args[0]`.
      var result = Run("\\debug", "/sitedir", dir, "/unconfig");
      Assert.Equal(0, result.code);
      Assert.Contains("args[1]: /sitedir", result.output);
      Assert.Null(Settings(WebConfig));
    }
  }
}
