/*
 * Adds, replaces or removes a web-parts settings block in a site's web.config from the command
 * line. Main runs ParseArgs, ValidateParams and ValidatePaths in that order, then backs up the
 * file or redirects all work to a ".preview" copy. After that it either strips the settings
 * (UnconfigWebConfig) or rebuilds them: ReadExistingConfig (reconfig only) fills unset fields,
 * UnconfigWebConfig removes the old block, and UpdateWebConfig appends a fresh one. All methods
 * share their inputs through static fields, so this call order matters.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.XPath;

namespace Config {
  class Program {
    /// <summary>
    /// Used both as the name attribute of the section declaration and as the element name of the
    /// settings block, so the two always match.
    /// </summary>
    const string c_sectionDeclName = "sasWebParts";
    const string c_sectionDeclType = "SAS.WebParts.Configuration, SAS.WebParts, Version=5.1.0.0, Culture=neutral, PublicKeyToken= be58efc3b934219b";

    static string filename = "web.config";
    static string fullPath;
    /// <summary>
    /// The {0} placeholder is filled with wssPort in ValidatePaths, e.g. port 80 gives
    /// ...\VirtualDirectories\80; a /sitedir value without {0} is used unchanged.
    /// </summary>
    static string siteDir = @"C:\Inetpub\wwwroot\wss\VirtualDirectories\{0}";
    static int wssPort = 80;

    static string sasServer;
    /// <summary>
    /// -1 marks "not given on the command line"; ReadExistingConfig and ValidateParams replace it
    /// with a stored value or sasPortDefault.
    /// </summary>
    static int sasPort = -1;
    static int sasPortDefault = 8561;
    static string trustedUser;
    static string trustedUserDefault = "sastrust@saspw";
    static string trustedPassword;
    /// <summary>
    /// Cleared by ReadExistingConfig when a stored password is reused, so the stored value is
    /// written back as-is rather than encoded a second time.
    /// </summary>
    static bool encryptpassword = true;
    static bool preview = false;
    static bool unconfig = false;
    static bool reconfig = false;
    static string impersonationId;
    static string serviceUrl;


    /// <summary>
    /// Exit codes: 0 success, 2 bad arguments or help, 3 missing parameters or no existing block to
    /// reconfigure, 4 site directory or file not found, 5 backup failed.
    /// </summary>
    static int Main(string[] args) {
      if (!ParseArgs(args)) {
        PrintHelp();
        return 2;
      }
      if (!ValidateParams()) {
        return 3;
      }
      if (!ValidatePaths()) {
        return 4;
      }
      if (preview == false) {
        DateTime now = DateTime.Now;
        // Name is the config path plus a timestamp with month, day, hour, minute and second
        // zero-padded to two digits, e.g. web.config_YYYY_MM_DD_hh_mm_ss.bak.
        string backupPath = string.Format("{0}_{1}_{2}_{3}_{4}_{5}_{6}.bak", fullPath, now.Year.ToString(), now.Month.ToString("D2"), now.Day.ToString("D2"), now.Hour.ToString("D2"), now.Minute.ToString("D2"), now.Second.ToString("D2"));
        try {
          // A backup from the same second would make File.Copy fail, so it is removed first.
          if (File.Exists(backupPath)) {
            Console.WriteLine("Deleting existing backup file.");
            File.Delete(backupPath);
          }
          File.Copy(fullPath, backupPath);
        } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) {
          Console.WriteLine(string.Format("Error: Enable to create backup of {0}.", fullPath));
          Console.WriteLine(string.Format("         Attempted backup name: {0}", backupPath));
          Console.WriteLine(string.Format("         Details: {0}", ex.Message));
          return 5;
        }
        Console.WriteLine("Backup of original file created:");
        Console.WriteLine(string.Format("     {0}", backupPath));
      } else {
        // The preview copy overwrites any earlier one, and from here on fullPath points at it, so
        // every later read and write touches only the copy.
        File.Copy(fullPath, fullPath + ".preview", true);
        fullPath += ".preview";
      }

      // Unconfigure takes priority over reconfigure when both switches are given.
      if (unconfig) {
        UnconfigWebConfig();
        return 0;
      }
      if (reconfig) {
        // Must run before UnconfigWebConfig, which deletes the block this reads from.
        if (!ReadExistingConfig()) return 3;
      }
      // Removing any existing declaration and block first keeps UpdateWebConfig from adding a
      // duplicate.
      UnconfigWebConfig();
      UpdateWebConfig();

      return 0;
    }

    /// <summary>
    /// On an IOException the error is printed and an empty document is returned rather than
    /// throwing.
    /// </summary>
    private static XmlDocument GetConfigXmlDoc() {
      XmlDocument xmlDoc = new XmlDocument();
      // No resolver means no external DTD or entity is fetched while loading.
      xmlDoc.XmlResolver = null;
      try {
        using (FileStream fs = new FileStream(fullPath, FileMode.Open, FileAccess.Read)) {
          xmlDoc.Load(fs);
        }
      } catch (IOException ex) {
        Console.WriteLine(string.Format("Error: Unable to open {0}.", fullPath));
        Console.WriteLine(string.Format("         Details: {0}", ex.Message));
      }
      return xmlDoc;
    }

    private static void UnconfigWebConfig() {
      XmlDocument xmlDoc = GetConfigXmlDoc();
      Console.WriteLine("Unconfiguring......");
      // remove config class reference 
      try {
        XmlElement element = xmlDoc.SelectSingleNode("/configuration/configSections/section[@name=\"sasWebParts\"]") as XmlElement;
        if (element != null) element.ParentNode.RemoveChild(element);
        Console.WriteLine("  Removed <section name=\"sasWebParts\"> element.");
      } catch (XPathException) {
        Console.WriteLine("  Unable to locate <section name=\"sasWebParts\"> element.");
      }

      // remove config section
      try {
        XmlElement element = xmlDoc.SelectSingleNode("/configuration/sasWebParts") as XmlElement;
        if (element != null) element.ParentNode.RemoveChild(element);
        Console.WriteLine("  Removed <sasWebParts> element.");
      } catch (XPathException) {
        Console.WriteLine("  Unable to locate <sasWebParts> element.");
      }
      // FileMode.Create truncates the file, so the saved document fully replaces the previous
      // content.
      using (FileStream fs = new FileStream(fullPath, FileMode.Create, FileAccess.Write)) {
        xmlDoc.Save(fs);
      }
      Console.WriteLine("Unconfigure complete.");
    }

    private static void UpdateWebConfig() {
      Console.WriteLine("Updating......");
      XmlDocument xmlDoc = GetConfigXmlDoc();

      // The declaration goes under the existing configSections element, which is expected to be
      // present.
      XmlElement sectionElement = xmlDoc.SelectSingleNode("/configuration/configSections") as XmlElement;

      XmlElement childElement = xmlDoc.CreateElement("section");
      XmlAttribute attribute = xmlDoc.CreateAttribute("name");
      attribute.Value = c_sectionDeclName;
      childElement.Attributes.Append(attribute);
      attribute = xmlDoc.CreateAttribute("type");
      attribute.Value = c_sectionDeclType;
      childElement.Attributes.Append(attribute);
      attribute = xmlDoc.CreateAttribute("requirePermission");
      // requirePermission is written as false on the declaration.
      attribute.Value = "false";
      childElement.Attributes.Append(attribute);
      sectionElement.AppendChild(childElement);

      XmlElement rootElement = xmlDoc.SelectSingleNode("/configuration") as XmlElement;
      XmlElement newElement = xmlDoc.CreateElement(c_sectionDeclName);

      Console.WriteLine(string.Format("  sasServer=\"{0}\"", sasServer));
      attribute = xmlDoc.CreateAttribute("sasServer");
      attribute.Value = sasServer;
      newElement.Attributes.Append(attribute);

      Console.WriteLine(string.Format("  sasPort=\"{0}\"", sasPort));
      attribute = xmlDoc.CreateAttribute("sasPort");
      attribute.Value = Convert.ToString(sasPort);
      newElement.Attributes.Append(attribute);

      Console.WriteLine(string.Format("  trustedUser=\"{0}\"", trustedUser));
      attribute = xmlDoc.CreateAttribute("trustedUser");
      attribute.Value = trustedUser;
      newElement.Attributes.Append(attribute);

      // The password is masked on the console but not in the file.
      Console.WriteLine("  trustedPassword=\"********\"");
      attribute = xmlDoc.CreateAttribute("trustedPassword");
      // With encryption on, the value is "{sas001}" followed by the Base64 of the password's UTF-8
      // bytes; with it off, or with no password, the raw value is stored.
      attribute.Value = encryptpassword && trustedPassword != null ? string.Format("{{sas001}}{0}", Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(trustedPassword))) : trustedPassword;
      newElement.Attributes.Append(attribute);

      Console.WriteLine(string.Format("  serviceUrl=\"{0}\"", serviceUrl));
      attribute = xmlDoc.CreateAttribute("serviceUrl");
      attribute.Value = serviceUrl;
      newElement.Attributes.Append(attribute);

      // impersonationId is written only when set, unlike the other attributes.
      if (!String.IsNullOrEmpty(impersonationId)) {
        Console.WriteLine(string.Format("  impersonationId=\"{0}\"", impersonationId));
        attribute = xmlDoc.CreateAttribute("impersonationId");
        attribute.Value = impersonationId;
        newElement.Attributes.Append(attribute);
      }

      rootElement.AppendChild(newElement);

      if (preview) {
        Console.WriteLine("Preview mode is set.  Original web.config file will not be modified.");
      }
      using (FileStream fs = new FileStream(fullPath, FileMode.Create, FileAccess.Write)) {
        xmlDoc.Save(fs);
        Console.WriteLine("Creating file with changes:");
        Console.WriteLine(string.Format("     {0}", fullPath));
      }

      Console.WriteLine("Update complete.");
    }

    /// <summary>
    /// Returns false to make Main print help: on /help or /?, an unknown switch, a bare token not
    /// preceded by a switch, or a switch missing its value. Value switches advance past both the
    /// switch and its value, so a value is never parsed as a switch.
    /// </summary>
    private static bool ParseArgs(string[] args) {
      int i = 0;
      try {
        // Only as the first argument: the remaining arguments are echoed and parsing starts at
        // index 1.
        if (args.Length > 0 && args[i].Equals("\\debug")) {
          Console.WriteLine("Debug flag detected; dumping args:");
          i = 1;
          for (int j = 1; j < args.Length; j++) {
            Console.WriteLine(string.Format("\targs[{0}]: {1}", j, args[j]));
          }
        }
        while (i < args.Length) {
          string arg = args[i];
          if (arg.StartsWith("/") || arg.StartsWith("-")) {
            // Accepts either / or - as the prefix and ignores case, so -SasPort and /sasport are
            // the same.
            arg = arg.Substring(1).ToLowerInvariant();
            switch (arg) {
            case "help":
              return false;
            case "?":
              return false;
            case "p":
            case "preview":
              i += 1;
              preview = true;
              break;
            case "u":
            case "unconfig":
            case "unconfigure":
              i += 1;
              unconfig = true;
              break;
            case "r":
            case "reconfig":
            case "reconfigure":
              i += 1;
              reconfig = true;
              break;
            case "encryptpassword":
            case "encrypt":
              i += 1;
              // Convert.ToBoolean takes "true" or "false" in any letter case.
              encryptpassword = Convert.ToBoolean(args[i++]);
              break;
            case "sitedir":
              i += 1;
              siteDir = args[i++];
              break;
            case "wssport":
              i += 1;
              wssPort = Convert.ToInt32(args[i++]);
              break;
            case "sasserver":
              i += 1;
              sasServer = args[i++];
              break;
            case "sasport":
              i += 1;
              sasPort = Convert.ToInt32(args[i++]);
              break;
            case "trusteduser":
              i += 1;
              trustedUser = args[i++];
              break;
            case "trustedpassword":
              i += 1;
              trustedPassword = args[i++];
              break;
            case "impersonationid":
              i += 1;
              impersonationId = args[i++];
              break;
            case "serviceurl":
              i += 1;
              serviceUrl = args[i++];
              break;
            // A lone "/" or "-" is skipped.
            case "":
              i += 1;
              break;
            default:
              Console.WriteLine(string.Format("Error: Unrecognized command-line switch: {0}", arg));
              return false;
            }
          } else {
            return false;
          }
        }
      } catch (IndexOutOfRangeException) {
        Console.WriteLine("Error: Incorrect use of command-line switch.");
        Console.WriteLine(string.Format("\t{0} must be followed by an appropriate argument.", args[args.Length - 1]));
        return false;
      }
      return true;
    }

    /// <summary>
    /// Command-line values win: each field is taken from the existing block only when still unset,
    /// then defaults fill sasPort and trustedUser. For example, reconfiguring with no /sasport and
    /// no stored sasPort yields 8561.
    /// </summary>
    private static bool ReadExistingConfig() {
      XmlDocument xmlDoc = new XmlDocument();
      xmlDoc.XmlResolver = null;
      // Unlike GetConfigXmlDoc, read errors here are not caught.
      using (FileStream fs = new FileStream(fullPath, FileMode.Open, FileAccess.Read)) {
        xmlDoc.Load(fs);
      }

      XmlElement element = xmlDoc.SelectSingleNode("/configuration/sasWebParts") as XmlElement;
      if (element == null) {
        Console.WriteLine("Unable to find existing configuration.");
        return false;
      }

      Console.WriteLine("Reading existing configuration...");
      XmlAttribute attrib;

      if (String.IsNullOrEmpty(sasServer)) {
        attrib = element.Attributes["sasServer"];
        if (attrib != null) {
          sasServer = attrib.Value;
          Console.WriteLine(string.Format("  Existing sasServer setting found: {0}", attrib.Value));
        }
      }

      if (sasPort == -1) {
        attrib = element.Attributes["sasPort"];
        if (attrib != null) {
          sasPort = Convert.ToInt32(attrib.Value);
          Console.WriteLine(string.Format("  Existing sasPort setting found: {0}", attrib.Value));
        }
      }

      // Runs after the stored lookup, so the default applies only when neither the command line
      // nor the file supplied a port.
      if (sasPort == -1) {
        sasPort = sasPortDefault;
        Console.WriteLine(string.Format("  Existing sasPort setting not found.  Using default: {0}", sasPort));
      }

      if (String.IsNullOrEmpty(trustedUser)) {
        attrib = element.Attributes["trustedUser"];
        if (attrib != null) {
          trustedUser = attrib.Value;
          Console.WriteLine(string.Format("  Existing trustedUser setting found: {0}", attrib.Value));
        }
      }

      if (String.IsNullOrEmpty(trustedUser)) {
        trustedUser = trustedUserDefault;
        Console.WriteLine(string.Format("  Existing trustedUser setting not found.  Using default: {0}", trustedUserDefault));
      }

      if (String.IsNullOrEmpty(trustedPassword)) {
        attrib = element.Attributes["trustedPassword"];
        if (attrib != null) {
          encryptpassword = false;
          trustedPassword = attrib.Value;
          Console.WriteLine("  Existing trustedPassword found.");
        }
      }

      if (String.IsNullOrEmpty(impersonationId)) {
        attrib = element.Attributes["impersonationId"];
        if (attrib != null) {
          impersonationId = attrib.Value;
          Console.WriteLine(string.Format("  Existing impersonationId setting found: {0}", attrib.Value));
        }
      }

      if (String.IsNullOrEmpty(serviceUrl)) {
        attrib = element.Attributes["serviceUrl"];
        if (attrib != null) {
          serviceUrl = attrib.Value;
          Console.WriteLine(string.Format("  Existing serviceUrl setting found: {0}", attrib.Value));
        }
      }

      return true;
    }

    /// <summary>
    /// Must run before any file access, because it is the only place fullPath is set.
    /// </summary>
    private static bool ValidatePaths() {
      // A custom /sitedir without a placeholder is kept as given, so wssport has no effect then.
      if (siteDir.Contains("{0}")) {
        siteDir = string.Format(siteDir, wssPort);
      }
      fullPath = Path.Combine(siteDir, filename);

      Console.WriteLine("Confirming location of SharePoint site.");
      if (!Directory.Exists(siteDir)) {
        Console.WriteLine("Error: Unable to locate SharePoint site diretory.");
        Console.WriteLine(string.Format("   {0} does not exist.  Use /sitedir to specify location of web.config file.", siteDir));
        return false;
      }
      if (!File.Exists(fullPath)) {
        Console.WriteLine("Error: Unable to locate web.config file.");
        Console.WriteLine(string.Format("   {0} does not exist.  Use /sitedir to specify location of web.config file.", fullPath));
        return false;
      }
      Console.WriteLine(string.Format("web.config file found: {0}", fullPath));
      return true;
    }

    private static bool ValidateParams() {
      // These modes skip the required-value checks: unconfigure needs none, and reconfigure gets
      // values from the existing file.
      if (unconfig || reconfig) {
        return true;
      }

      if (String.IsNullOrEmpty(sasServer)) {
        Console.WriteLine("Error: Name of the SAS Metadata Server was not provided.");
        Console.WriteLine("   Use /sasserver to specify the name of SAS Metadata Server.");
        return false;
      }

      if (String.IsNullOrEmpty(trustedPassword)) {
        Console.WriteLine("Error: SAS trusted password was not provided.");
        Console.WriteLine(string.Format("   Use /trustedpassword to specify the password for the {0} user ID.", trustedUser));
        return false;
      }

      if (String.IsNullOrEmpty(serviceUrl)) {
        Console.WriteLine("Error: The URL of the SAS Web Parts Service was not provided.");
        Console.WriteLine("   Use /serviceurl to specify the location of that service.");
        return false;
      }

      // Defaults are applied only after all required checks pass; in reconfigure mode
      // ReadExistingConfig applies them instead.
      if (sasPort == -1) {
        sasPort = sasPortDefault;
        Console.WriteLine(string.Format("  sasport not specified.  Using default: {0}", sasPort));
      }

      if (String.IsNullOrEmpty(trustedUser)) {
        trustedUser = trustedUserDefault;
        Console.WriteLine(string.Format("  trusteduser not specified.  Using default: {0}", trustedUserDefault));
      }

      return true;
    }

    /// <summary>
    /// Printed defaults come from the current fields, so switches parsed before /help show up; e.g.
    /// "/wssport 8080 /help" shows the site directory for 8080.
    /// </summary>
    private static void PrintHelp() {
      Console.WriteLine("Usage:");
      Console.WriteLine(@"SasWebParts_Config.exe [/wssport ^<portNumber^>][/sitedir ^<directory^>]");
      Console.WriteLine(@"          [/help]");
      Console.WriteLine();
      Console.WriteLine("Options:");
      Console.WriteLine(@" /sasserver");
      Console.WriteLine(@"   Specifies name of the SAS Metadata Server. (Required)");
      Console.WriteLine(@" /sasport");
      Console.WriteLine(@"   Specifies port of the SAS Metadata Server. (Optional)");
      Console.WriteLine(string.Format("   Default value: {0}", sasPortDefault));
      Console.WriteLine(@" /trusteduser");
      Console.WriteLine(@"   Specifies user ID of trusted user defined in SAS Metadata Server. (Optional)");
      Console.WriteLine(string.Format("   Default value: {0}", trustedUserDefault));
      Console.WriteLine(@" /trustedpassword");
      Console.WriteLine(@"   Specifies password for trusted user. (Required)");
      Console.WriteLine(@" /encryptpassword");
      Console.WriteLine(@"   Determines whether or not the trusted user password will be encrypted.  (Optional)");
      Console.WriteLine(string.Format("   Default value: {0}", encryptpassword));
      Console.WriteLine(@" /serviceurl");
      Console.WriteLine(@"   Specifies the URL of the SAS Web Parts Service. (Required)");
      Console.WriteLine(@" /impersonationid");
      Console.WriteLine(@"   Specifies user ID used to access content from SAS. (Optional)");
      Console.WriteLine(@"   See install and config doc for more details.");
      Console.WriteLine(@" /wssport");
      Console.WriteLine(@"   Specifies port on which the SharePoint server is running. (Optional)");
      Console.WriteLine(string.Format("   Default value: {0}", wssPort));
      Console.WriteLine(@" /sitedir");
      Console.WriteLine(@"   Specifies dir of SAS Web Parts installation on SharePoint server. (Optional)");
      Console.WriteLine(@"   (Note:  sitedir and wssport are mutually exclusive.)");
      Console.WriteLine(string.Format("   Default value: {0}", string.Format(siteDir, wssPort)));
      Console.WriteLine(@" /unconfig");
      Console.WriteLine(@"   Remove SAS Web Parts config settings from web.config file. (Optional)");
      Console.WriteLine(@" /reconfig");
      Console.WriteLine(@"   Use existing settings from web.config unless otherwise specified. (Optional)");
      Console.WriteLine(@" /preview");
      Console.WriteLine(@"   Make changes to copy of the web.config without altering original. (Optional)");
      Console.WriteLine(@"   (New file: web.config.preview located in the directory with original.)");
      Console.WriteLine(@" /help or /?");
      Console.WriteLine(@"   Show this information.");
      Console.WriteLine();
    }

  }
}
