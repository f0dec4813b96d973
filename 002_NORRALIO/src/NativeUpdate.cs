/*
 * Checks downloaded update-manifest bytes and turns them into a NativeUpdateManifest. Parse first
 * scans the characters to require a single flat JSON object, with no nested object or array and
 * nothing but whitespace after the closing brace. It then decodes the JSON through the JSON-to-XML
 * reader and requires exactly six known fields with the right types and values. The download URL
 * is rebuilt from the version and must match the manifest exactly. NativeUpdateReady pairs an
 * accepted manifest with a file path.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.Serialization.Json;
using System.Xml;

internal sealed class NativeUpdateManifest {
  /// <summary>
  /// 16 KiB cap, also used below for the reader's string and array quotas.
  /// </summary>
  internal const int MaximumManifestBytes = 16 * 1024;
  /// <summary>
  /// 100 MiB, the upper bound that sizeBytes may declare.
  /// </summary>
  internal const long MaximumInstallerBytes = 100L * 1024 * 1024;
  // The manifest is intentionally fixed: renderer text cannot move these values.
  internal const string ManifestUrl =
    "https://posodobitve.cyrenex.si/downloads/norralio/latest.json";
  internal string VersionText;
  internal string Url;
  internal string Sha256;
  internal Version Version;
  internal long SizeBytes;
  internal static Version ParseVersion(string value) {
    if (value == null || !Regex.IsMatch(value,
        @"\A(0|[1-9][0-9]{0,3})\.(0|[1-9][0-9]{0,3})\.(0|[1-9][0-9]{0,3})\z"))
      throw new InvalidDataException("Neveljavna različica posodobitve.");
    return new Version(value);
  }
  internal static NativeUpdateManifest Parse(byte[] bytes) {
    if (bytes == null || bytes.Length == 0 ||
        bytes.Length > MaximumManifestBytes)
      throw new InvalidDataException("Neveljaven opis posodobitve.");
    var text = new UTF8Encoding(false, true).GetString(bytes);
    // Small state machine: started after the first '{', complete after a top-level '}', and
    // inString with escaped tracking so that braces and quotes inside string values are ignored.
    var started = false;
    var complete = false;
    var inString = false;
    var escaped = false;
    foreach (var c in text) {
      if (!started) {
        if (Char.IsWhiteSpace(c)) continue;
        if (c != '{') throw new InvalidDataException("Opis mora biti objekt JSON.");
        started = true; continue;
      }
      if (complete) {
        if (!Char.IsWhiteSpace(c)) throw new InvalidDataException("Več korenov JSON ni dovoljeno.");
        continue;
      }
      if (inString) {
        // The character after a backslash is skipped, so \" does not end the string.
        if (escaped) { escaped = false; }
        else if (c == '\\') { escaped = true; }
        else if (c == '"') { inString = false; }
        continue;
      }
      if (c == '"') { inString = true; continue; }
      // This object protocol deliberately has no nested value.
      if (c == '{' || c == '[' || c == ']')
        throw new InvalidDataException("Gnezdena polja niso dovoljena.");
      // Because nesting is refused, any '}' outside a string closes the root. For {"a":"}"}, only
      // the final brace sets complete.
      if (c == '}') complete = true;
    }
    // Also rejects input that is only whitespace and an object left open or ending inside a
    // string.
    if (!started || !complete || inString)
      throw new InvalidDataException("Nepopoln opis posodobitve.");
    // Decode real JSON escapes before semantic validation; raw string matching
    // would let the same value have different meanings in two readers.
    var quotas = new XmlDictionaryReaderQuotas {
      MaxDepth = 2, MaxStringContentLength = MaximumManifestBytes,
      MaxArrayLength = MaximumManifestBytes, MaxNameTableCharCount = 1024 };
    // A null XmlResolver keeps the document from resolving any external resources.
    var document = new XmlDocument { XmlResolver = null };
    using (var reader = JsonReaderWriterFactory.CreateJsonReader(bytes, quotas))
      document.Load(reader);
    var root = document.DocumentElement;
    // Six children that are each allowed and distinct, checked below, must be exactly the six
    // allowed names, so the values[...] lookups after the loop always find their keys.
    if (root == null || root.GetAttribute("type") != "object"
        || root.ChildNodes.Count != 6)
      throw new InvalidDataException("Neveljaven opis posodobitve.");
    var values = new System.Collections.Generic.Dictionary<string,string>(
      StringComparer.Ordinal);
    foreach (XmlNode node in root.ChildNodes) {
      var field = node as XmlElement;
      if (field == null || values.ContainsKey(field.Name)
          || field.ChildNodes.Count != 1
          || field.FirstChild.NodeType != XmlNodeType.Text)
        throw new InvalidDataException("Neveljavna polja posodobitve.");
      // schemaVersion and sizeBytes must be JSON numbers and the rest JSON strings, judged by the
      // type attribute the reader writes.
      var numeric = field.Name == "schemaVersion" || field.Name == "sizeBytes";
      var allowed = field.Name == "schemaVersion" || field.Name == "product"
        || field.Name == "version" || field.Name == "url"
        || field.Name == "sha256" || field.Name == "sizeBytes";
      if (!allowed) throw new InvalidDataException("Neznano polje posodobitve.");
      if (field.GetAttribute("type") != (numeric ? "number" : "string"))
        throw new InvalidDataException("Neveljaven tip polja posodobitve.");
      values.Add(field.Name, field.InnerText);
    }
    // Compared as text, so a schemaVersion written as 1.0 is rejected.
    if (values["schemaVersion"] != "1"
        || values["product"] != "NORRALIO") throw new InvalidDataException(
      "Posodobitev ni za NORRALIO.");
    var version = ParseVersion(values["version"]);
    var url = "https://posodobitve.cyrenex.si/downloads/norralio/"
      + "NORRALIO-Namestitev-" + values["version"] + ".exe";
    if (!string.Equals(values["url"], url, StringComparison.Ordinal))
      throw new InvalidDataException("Neveljaven naslov posodobitve.");
    if (!Regex.IsMatch(values["sha256"], @"\A[a-fA-F0-9]{64}\z"))
      throw new InvalidDataException("Neveljavna kontrolna vsota posodobitve.");
    long size;
    // The regex allows one to nine digits without a leading zero, and TryParse then yields a value
    // that must lie between 2 bytes and the installer maximum.
    if (!Regex.IsMatch(values["sizeBytes"], @"\A[1-9][0-9]{0,8}\z") ||
        !long.TryParse(values["sizeBytes"], NumberStyles.None,
        CultureInfo.InvariantCulture, out size) || size < 2 ||
        size > MaximumInstallerBytes)
      throw new InvalidDataException("Neveljavna velikost posodobitve.");
    return new NativeUpdateManifest { Version = version,
      VersionText = values["version"], Url = url,
      Sha256 = values["sha256"].ToUpperInvariant(), SizeBytes = size };
  }
}

/// <summary>
/// Holds an accepted manifest together with a file path for that update.
/// </summary>
internal sealed class NativeUpdateReady {
  internal NativeUpdateManifest Manifest;
  internal string FilePath;
}
