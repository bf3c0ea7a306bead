/*
 * Drives add-in setup: startup picks the product and an uninstall flag from the executable's file
 * name and arguments, then opens the main window. Engine matches found Revit folders to the years
 * a product supports and turns the authorization reply into a Reply. Install checks the package
 * SHA256 against the reply and confirms product.json matches both the product table and the
 * embedded manifest template. It then screens every zip path, stages the chosen year folders in a
 * temp folder, moves them under the version folder and writes one manifest per year, undoing its
 * changes on failure. Uninstall removes only manifests it owns, then deletes the installed
 * folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows;
using System.Xml;
using System.Xml.Linq;

namespace QuasaVel.Setup
{
  /// <summary>
  /// Target of the product.json deserialization. The field names must match the JSON keys, and
  /// minRevit maps a year string to a minimum build string.
  /// </summary>
  public sealed class ProductInfo {
    public string product, name, version, dll, addinId, manifestName;
    public Dictionary<string, string> minRevit;
  }

  public partial class App : Application
  {
    protected override void OnStartup(StartupEventArgs e)
    {
      base.OnStartup(e);
      // Any bad argument or unknown product lands in the catch below, so the window is never shown
      // in that case.
      try { bool uninstall; string product = Engine.SelectProduct(Assembly.GetExecutingAssembly().Location, e.Args, out uninstall); new MainWindow(product, uninstall).Show(); }
      catch (Exception ex) { try { Service.Log("Startup error: " + ex.Message); } catch { } MessageBox.Show(ex.Message + "\nLog: " + Service.LogPath, "QuasaVel Setup", MessageBoxButton.OK, MessageBoxImage.Error); Shutdown(1); }
    }
  }

  /// <summary>
  /// A bare new Reply() means "unreachable or invalid answer", because State defaults to Error and
  /// Message to a generic retry text. ParseResponse relies on this for every rejection path.
  /// </summary>
  public sealed class Reply {
    public State State = State.Error;
    public string Reason, Message = "Could not reach QuasaVel. Please try again.", Version, Pkg, Sha256;
  }

  /// <summary>
  /// Years starts empty rather than null, so callers can read Years even on an error result.
  /// </summary>
  public sealed class Result { public State State; public string Message, Version; public int[] Years = new int[0]; }

  public sealed class Product {
    public readonly string Key, Name, Dll, ManifestName, AddInId, FullClassName, Folder, TemplateResource;
    public Product(string key, string name, string dll, string manifestName, string addInId, string fullClassName, string folder, string templateResource)
    {
      Key = key; Name = name; Dll = dll; ManifestName = manifestName; AddInId = addInId; FullClassName = fullClassName; Folder = folder; TemplateResource = templateResource;
    }
  }

  public static class Engine
  {
  public const string SetupVersion = "0.0.0";
  public static readonly int[] SupportedYears = new int[] { 2022, 2023, 2024, 2025, 2026 };
  /// <summary>
  /// lvcoord and lvsolver share the same dll, manifest and add-in id, and differ only in display
  /// name. ToDictionary throws at type load if two entries share a Key.
  /// </summary>
  public static readonly Dictionary<string, Product> Products = new[] { new Product("lvcoord", "LV Coordinator", "QuasaVel.ClashManager.dll", "QuasaVel.ClashManager.addin", "580C028F-ED18-46CE-9A0B-0CC21FDABCC3", "QuasaVel.ClashManager.App", "clashmanager", "Manifest"),
    new Product("lvsolver", "Smart Clash Solver", "QuasaVel.ClashManager.dll", "QuasaVel.ClashManager.addin", "580C028F-ED18-46CE-9A0B-0CC21FDABCC3", "QuasaVel.ClashManager.App", "clashmanager", "Manifest"),
    new Product("lvstudio", "LV Studio", "LvStudio.dll", "LvStudio.addin", "4719D571-643E-4B3B-B307-1C6FDC442D98", "QuasaVel.LvStudio.App", "lv-studio", "LvStudioManifest"),
    new Product("lvmodel", "LV Modeling", "LvModeling.dll", "LvModeling.addin", "5D8D5093-F9FB-4FC4-9CF9-C03766FEF648", "QuasaVel.LvModeling.App", "lv-modeling", "LvModelingManifest") }.ToDictionary(p => p.Key);
  /// <summary>
  /// Each access builds a new serializer, so no instance is shared between calls.
  /// </summary>
  public static JavaScriptSerializer Json { get { return new JavaScriptSerializer(); } }
  /// <summary>
  /// Found is the text shown for detected years. Advice is set only when CanInstall is false.
  /// </summary>
  public sealed class Route { public bool CanInstall; public int[] Usable; public string Found, Advice; }
  public static int[] ProductYears(string product)
  {
    // Only these two products cover every supported year. Any other key, known or not, gets just
    // 2026.
    if (product == "lvcoord" || product == "lvsolver") return SupportedYears;
    return new[] { 2026 };
  }
  public static string YearSpan(int[] years)
  {
    if (years.Length == 1) return years[0].ToString();
    // This assumes a non-empty array, because Min on an empty sequence throws. For example,
    // {2022,...,2026} gives "2022 to 2026".
    return years.Min() + " to " + years.Max();
  }

  public static Dictionary<int, string> FindRevit(IEnumerable<KeyValuePair<int, string>> candidates, Func<string, bool> fileExists)
  {
    var found = new Dictionary<int, string>();
    foreach (var c in candidates)
    {
      // The first valid candidate for a year wins, later duplicates are ignored, and years outside
      // SupportedYears are dropped.
      if (found.ContainsKey(c.Key) || !SupportedYears.Contains(c.Key) || string.IsNullOrWhiteSpace(c.Value)) continue;
      string input = c.Value.Trim().Trim('"');
      try {
        // The value is tried both as the install folder itself and as a parent holding "Revit
        // <year>". The first folder containing RevitAPI.dll is kept, with any trailing backslash
        // removed.
        foreach (string folder in new[] { input, Path.Combine(input, "Revit " + c.Key) })
        {
          if (fileExists(Path.Combine(folder, "RevitAPI.dll"))) { found[c.Key] = folder.TrimEnd('\\'); break; }
        }
      } catch (ArgumentException) { continue; } catch (NotSupportedException) { continue; }
    }
    return found;
  }
  public static int YearFromName(string name)
  {
    // Accepts "Revit 2024", "Autodesk Revit 2024" or a bare "2024". Anything else, including null,
    // yields 0.
    var m = Regex.Match(name ?? "", @"^(?:Autodesk )?Revit (20\d\d)$|^(20\d\d)$");
    return m.Success ? int.Parse(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value) : 0;
  }
  public static Route Plan(string product, IEnumerable<int> found)
  {
    var required = ProductYears(product);
    var all = found.OrderBy(y => y).ToArray();
    // For example, found {2024, 2021} with lvstudio (requires {2026}) gives Usable empty, Found
    // "2021 / 2024" and CanInstall false, so Advice is filled in.
    var usable = all.Intersect(required).ToArray();
    var r = new Route { CanInstall = usable.Length > 0, Usable = usable, Found = all.Length == 0 ? "No Revit found on this PC." : string.Join(" / ", all) };
    if (!r.CanInstall) r.Advice = Products[product].Name + " installs on Revit " + YearSpan(required) + ", which is not on this PC" + (all.Length == 0 ? "" : " (found Revit " + string.Join(", ", all) + ")") + ". You can still ask for access now and install once Revit " + YearSpan(required) + " is installed.";
    return r;
  }

  public static Reply ParseResponse(string json)
  {
    try
    {
      // This throws on malformed JSON, and the catch turns that into the default Reply.
      var data = Json.Deserialize<Dictionary<string, object>>(json);
      Func<string, string> Get = key => data.ContainsKey(key) ? data[key] as string : null;
      // "authorized" must be a real boolean; a string "true" is rejected.
      if (data == null || !data.ContainsKey("authorized") || !(data["authorized"] is bool)) return new Reply();
      if ((bool)data["authorized"])
      {
        var version = Get("version");
        var pkg = Get("pkg");
        var hash = Get("sha256");
        // An approval is accepted only if the version passes SafeVersion, pkg is non-blank and
        // sha256 is exactly 64 hex characters.
        if (!SafeVersion(version) || string.IsNullOrWhiteSpace(pkg) || !Regex.IsMatch(hash ?? "", "^[0-9a-fA-F]{64}$")) return new Reply();
        return new Reply { State = State.Install, Version = version, Pkg = pkg, Sha256 = hash };
      }
      string reason = Get("reason");
      // Refusals are accepted only for these three reasons. If the message is missing, the reason
      // text is shown instead.
      if (reason != "pending" && reason != "revoked" && reason != "not-entitled") return new Reply();
      return new Reply { State = State.NotAuthorized, Reason = reason, Message = Get("message") ?? reason };
    }
    catch { return new Reply(); }
  }

  public static Reply ReadCheck(Func<string> read)
  {
    // read() is inside the try, so failures while fetching the text also become the default error
    // Reply.
    try { return ParseResponse(read()); } catch { return new Reply(); }
  }

  public static bool SafeVersion(string version)
  {
    // Accepts "1.4.0" or "1.4.0-beta.2" but not "1.4". Install uses the version as a folder name
    // under root, and this pattern admits no path separators.
    return Regex.IsMatch(version ?? "", @"^\d+\.\d+\.\d+(?:[-+][A-Za-z0-9.-]+)?$");
  }

  public static string Hash(byte[] bytes)
  {
    // Produces lowercase hex with no dashes. Install compares it case-insensitively against the
    // reply's hash.
    using (var sha = System.Security.Cryptography.SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
  }

  public static string ProductFromFileName(string fileName)
  {
    // Spaces and underscores are dropped from both sides. So a file named "LV_Studio Setup.exe"
    // becomes "LVStudioSetup.exe" and matches "LVStudio".
    string compact = Path.GetFileName(fileName).Replace(" ", "").Replace("_", "");
    var match = Products.Values.FirstOrDefault(p => compact.IndexOf(p.Name.Replace(" ", ""), StringComparison.OrdinalIgnoreCase) >= 0);
    // Products are tried in dictionary order and the first match wins. A name matching none falls
    // back to lvcoord.
    return match == null ? "lvcoord" : match.Key;
  }

  public static string SelectProduct(string fileName, string[] args, out bool uninstall)
  {
    string product = ProductFromFileName(fileName);
    uninstall = false;
    bool explicitProduct = false;
    for (int i = 0; i < args.Length; i++)
    {
      // The first /product wins; later ones consume their value but are ignored. A trailing
      // /product with no value falls to the usage error below.
      if (args[i].Equals("/product", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length) { string requested = args[++i]; if (!explicitProduct) { product = requested; explicitProduct = true; } }
      else if (args[i].Equals("/uninstall", StringComparison.OrdinalIgnoreCase)) uninstall = true;
      else if (args[i].Equals("/norevit", StringComparison.OrdinalIgnoreCase)) Service.NoRevit = true;
      else throw new ArgumentException("Usage: QuasaVel Setup.exe [/product lvcoord|lvsolver|lvstudio|lvmodel] [/uninstall] [/norevit]");
    }
    // The key is validated only here, after the file-name default may have been overridden.
    if (!Products.ContainsKey(product)) throw new ArgumentException("Unknown product: " + product);
    return product;
  }

  public static bool MeetsMinimum(string detected, string minimum)
  {
    Version required;
    // A bad minimum is a package fault and throws. An unreadable detected build only counts as not
    // meeting the minimum.
    if (!Version.TryParse(minimum, out required)) throw new InvalidDataException("Package has an invalid minimum Revit build.");
    Version actual;
    if (!Version.TryParse(detected, out actual)) return false;
    return new Version(actual.Major, actual.Minor, Math.Max(0, actual.Build), Math.Max(0, actual.Revision)) >= new Version(required.Major, required.Minor, Math.Max(0, required.Build), Math.Max(0, required.Revision));
  }

  public static string Template(string product = "lvcoord")
  {
    // The resource name comes from the product's TemplateResource and must exist in this assembly.
    using (Stream s = typeof(Engine).Assembly.GetManifestResourceStream(Products[product].TemplateResource)) using (StreamReader r = new StreamReader(s)) return r.ReadToEnd();
  }
  public static string TemplateId(string template)
  {
    XDocument doc = XDocument.Parse(template);
    // The template's id is read from AddInId, or from ClientId if there is none. If neither
    // exists, First throws InvalidOperationException, which Uninstall catches.
    var element = doc.Descendants("AddInId").FirstOrDefault() ?? doc.Descendants("ClientId").First();
    return (string)element;
  }
  public static string Manifest(string template, string assembly)
  {
    XDocument doc = XDocument.Parse(template);
    // Single throws unless the template has exactly one Assembly element.
    doc.Descendants("Assembly").Single().Value = assembly;
    return doc.ToString();
  }
  public static ProductInfo ReadProduct(ZipArchive zip, string product, string version, string template)
  {
    ZipArchiveEntry entry = zip.GetEntry("product.json") ?? throw new InvalidDataException("Package is missing product.json.");
    ProductInfo meta;
    using (StreamReader r = new StreamReader(entry.Open())) meta = Json.Deserialize<ProductInfo>(r.ReadToEnd());
    var expected = Products[product];
    Guid addin;
    // The package must match the authorized product, name, version, dll and manifest name. Its
    // add-in id must equal both the product table's id and the template's id, so the written
    // manifest always carries the id the package declared.
    if (meta == null || meta.product != product || meta.name != expected.Name || !SafeVersion(meta.version) || meta.version != version || meta.dll != expected.Dll || meta.manifestName != expected.ManifestName || !Guid.TryParse(meta.addinId, out addin) || addin != Guid.Parse(expected.AddInId) || addin != Guid.Parse(TemplateId(template))) throw new InvalidDataException("Package identity does not match the authorized release.");
    return meta;
  }
  public static Result Install(byte[] bytes, string hash, string product, string version, IEnumerable<int> installedYears, string root, string addins, string template, Action<int, string> progress = null, IDictionary<int, string> revitVersions = null)
  {
    string staging = null, versionFolder = null;
    bool created = false;
    var touched = new List<string>();
    var backups = new Dictionary<string, byte[]>();
    var aside = new Dictionary<string, string>();
    try
    {
      if (progress != null) progress(65, "Verifying SHA256");
      // The hash check runs before the archive is opened, so a tampered download is never parsed.
      if (!string.Equals(Hash(bytes), hash, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Package SHA256 does not match. Nothing was installed.");
      using (ZipArchive zip = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read))
      {
        ProductInfo meta = ReadProduct(zip, product, version, template);
        // A year is kept only if it is installed, supported, and has "<year>/<dll>" in the
        // package.
        int[] years = installedYears.Intersect(SupportedYears).Where(y => zip.GetEntry(y + "/" + meta.dll) != null).ToArray();
        if (years.Length == 0) throw new InvalidDataException("This release has no build for the Revit years installed on this PC.");
        var skipped = new List<string>();
        years = years.Where(year => {
          string minVersion;
          // Years with no minimum in product.json pass. A year with a minimum but no detected
          // build fails MeetsMinimum and is skipped.
          if (meta.minRevit == null || !meta.minRevit.TryGetValue(year.ToString(), out minVersion)) return true;
          string detected = null;
          if (revitVersions != null) revitVersions.TryGetValue(year, out detected);
          if (MeetsMinimum(detected, minVersion)) return true;
          // For example, minimum "24.2.0" for 2024 adds "Revit 2024 needs update 2024.2 or later
          // ...". The skipped text is later returned as the success message too.
          var required = Version.Parse(minVersion); skipped.Add("Revit " + year + " needs update " + year + "." + required.Minor + " or later for " + Products[product].Name + "; skipped.");
          return false;
        }).ToArray();
        string skippedText = string.Join(" ", skipped);
        if (years.Length == 0) throw new InvalidDataException(skippedText + " No compatible Revit build remains. Nothing was installed.");
        foreach (ZipArchiveEntry entry in zip.Entries)
        {
          string[] parts = entry.FullName.Split('/');
          // Every entry is screened, not only those extracted. This rejects backslashes, drive
          // colons, dot segments, absolute names, and entries whose Unix mode bits (upper 16 bits
          // of ExternalAttributes) mark a symbolic link.
          if (entry.FullName.Contains("\\") || entry.FullName.Contains(":") || parts.Any(p => p == ".." || p == ".") || entry.FullName.StartsWith("/") || ((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000) throw new InvalidDataException("Package contains an unsafe path.");
          // Only product.json and folders named after supported years may appear at the top level.
          if (entry.FullName != "product.json" && !SupportedYears.Any(y => parts[0] == y.ToString())) throw new InvalidDataException("Package contains an unexpected top-level entry.");
        }
        staging = Path.Combine(Path.GetTempPath(), "LVSetup_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        if (progress != null) progress(75, "Extracting authorized release");
        foreach (ZipArchiveEntry entry in zip.Entries.Where(e => years.Any(y => e.FullName.StartsWith(y + "/", StringComparison.Ordinal))))
        {
          string target = Path.GetFullPath(Path.Combine(staging, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
          // This second check, on the resolved full path, keeps each extracted file inside staging
          // even if a name slips past the screening above.
          if (!target.StartsWith(staging + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Unsafe path.");
          if (entry.FullName.EndsWith("/")) Directory.CreateDirectory(target);
          else { Directory.CreateDirectory(Path.GetDirectoryName(target)); entry.ExtractToFile(target); }
        }
        versionFolder = Path.Combine(root, version);
        if (Directory.Exists(versionFolder))
        {
          foreach (string file in Directory.GetFiles(staging, "*", SearchOption.AllDirectories))
          {
            // Each staged file maps to the same relative path under the existing version folder. A
            // year folder with any missing or differing file is moved aside so it can be replaced
            // whole; it is deleted once the install succeeds and moved back on rollback.
            string current = Path.Combine(versionFolder, file.Substring(staging.Length + 1));
            string yearFolder = Path.Combine(versionFolder, file.Substring(staging.Length + 1).Split(Path.DirectorySeparatorChar)[0]);
            // The move fails when the folder is in use, for example by Revit. That aborts the
            // install, and rollback moves back any year folder already set aside.
            if (Directory.Exists(yearFolder) && (!File.Exists(current) || Hash(File.ReadAllBytes(file)) != Hash(File.ReadAllBytes(current)))) { string marker = Path.Combine(versionFolder, "~delete-" + Guid.NewGuid().ToString("N")); try { Directory.Move(yearFolder, marker); aside[yearFolder] = marker; } catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { throw new IOException("Files of this version are in use. Close Revit, then install again."); } }
          }
          // Keep the installed version's other Revit folders; replace only this Revit year when needed.
          foreach (int year in years) { string destination = Path.Combine(versionFolder, year.ToString()); if (!Directory.Exists(destination)) { Directory.Move(Path.Combine(staging, year.ToString()), destination); touched.Add(destination); } }
        }
        else
        {
          Directory.CreateDirectory(root);
          // On a fresh version, the whole staging folder becomes the version folder. created
          // marks it for deletion on rollback, and staging no longer exists for the finally block.
          Directory.Move(staging, versionFolder);
          created = true;
        }
        if (progress != null) progress(90, "Writing Revit manifests");
        foreach (int year in years)
        {
          string manifestPath = Path.Combine(addins, year.ToString(), meta.manifestName);
          // The prior bytes, or null if there was no file, are recorded before writing, so
          // rollback can restore or delete each manifest.
          backups[manifestPath] = File.Exists(manifestPath) ? File.ReadAllBytes(manifestPath) : null;
          Directory.CreateDirectory(Path.GetDirectoryName(manifestPath));
          // The Assembly path is absolute and points at this version's year folder. It is written
          // as UTF-8 without a BOM.
          File.WriteAllText(manifestPath, Manifest(template, Path.GetFullPath(Path.Combine(versionFolder, year.ToString(), meta.dll))), new UTF8Encoding(false));
        }
        if (progress != null) progress(100, "Installation complete");
        foreach (string marker in aside.Values) TryDelete(marker);
        return new Result { State = State.Success, Version = version, Years = years, Message = skippedText };
      }
    }
    catch (Exception ex)
    {
      // Rollback restores manifests first, then removes a newly created version folder, then
      // removes the year folders added to an existing version and moves back the ones set aside.
      // The error is returned, not thrown.
      foreach (KeyValuePair<string, byte[]> backup in backups) { if (backup.Value == null) File.Delete(backup.Key); else File.WriteAllBytes(backup.Key, backup.Value); }
      if (created && Directory.Exists(versionFolder)) Directory.Delete(versionFolder, true);
      foreach (string p in touched) Directory.Delete(p, true);
      foreach (KeyValuePair<string, string> moved in aside) Directory.Move(moved.Value, moved.Key);
      return new Result { State = State.Error, Message = ex.Message };
    }
    finally { if (staging != null && Directory.Exists(staging)) Directory.Delete(staging, true); }
  }

  public static bool Uninstall(string root, string addins, string template, string product = "lvcoord")
  {
    // The trailing separator makes the prefix test match only paths inside root, not sibling
    // folders that share its name as a prefix.
    string expected = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
    foreach (int year in SupportedYears)
    {
      string manifest = Path.Combine(addins, year.ToString(), Products[product].ManifestName);
      if (!File.Exists(manifest)) continue;
      bool owned=false;
      // A manifest is deleted only if its Assembly lies under root and its id matches both the
      // product and the template. Unreadable or odd manifests are left alone.
      try { XDocument doc = XDocument.Load(manifest); string assembly = (string)doc.Descendants("Assembly").FirstOrDefault(); Guid manifestAddInId; owned = assembly != null && Path.GetFullPath(assembly).StartsWith(expected, StringComparison.OrdinalIgnoreCase) && Guid.TryParse(TemplateId(doc.ToString()), out manifestAddInId) && manifestAddInId == Guid.Parse(Products[product].AddInId) && manifestAddInId == Guid.Parse(TemplateId(template)); } catch (XmlException) { } catch (InvalidOperationException) { } catch (ArgumentException) { }
      if (owned) File.Delete(manifest);
    }
    bool failed = false;
    if (Directory.Exists(root))
    {
      // Each version's year folders are listed before the version folder itself, so children are
      // removed before their parent.
      foreach (string folder in Directory.GetDirectories(root).SelectMany(v => Directory.GetDirectories(v).Concat(new[] { v })).ToArray()) {
        failed |= !TryDelete(folder);
      }
    }
    // Root itself is deleted only when every folder inside it was removed.
    if (!failed && Directory.Exists(root)) {
      try { Directory.Delete(root, true); }
      catch (IOException) { failed = true; }
      catch (UnauthorizedAccessException) { failed = true; }
    }
    return !failed;
  }

  private static bool TryDelete(string folder)
  {
    if (!Directory.Exists(folder)) return true;
    // The folder is first renamed to a unique sibling. If that move fails, the folder stays whole
    // rather than being left partly deleted.
    string marker = Path.Combine(Path.GetDirectoryName(folder), "~delete-" + Guid.NewGuid().ToString("N"));
    try { Directory.Move(folder, marker); Directory.Delete(marker, true); return true; }
    catch (IOException) { return false; }
    catch (UnauthorizedAccessException) { return false; }
  }
  }
}
