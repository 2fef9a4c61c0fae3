/*
 * Turns player identifiers into comparable ban keys and keeps only the entry elements of a panel
 * XML feed. NetworkBanIdentity maps raw identifiers to lower-case "provider:id" keys.
 * PanelFeedParser reads the XML under fixed limits and rebuilds the entries without namespaces.
 * PanelFeedParseReport carries counts and a code as JSON.
 */
namespace CylaLix.Protocol;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Newtonsoft.Json;

public static class NetworkBanIdentity
{
  public static string Normalize(string? value)
  {
    var raw = (value ?? "").Trim();
    if (raw.Length == 0) return "";
    // Only the first underscore splits, and it needs text on both sides: "Steam_ABC" becomes
    // "steam:abc", while "_abc" or "steam_" fall through.
    var separator = raw.IndexOf('_');
    if (separator > 0 && separator < raw.Length - 1)
    {
      var provider = raw.Substring(0, separator).Trim().ToLowerInvariant();
      var id = raw.Substring(separator + 1).Trim().ToLowerInvariant();
      if (provider == "steam" || provider == "eos" || provider == "xbl" || provider == "psn" || provider == "local")
      {
        return provider + ":" + id;
      }
    }
    // A bare value of 15 to 20 digits gets a "steam:" prefix; anything else is only lower-cased.
    var allDigits = raw.Length >= 15 && raw.Length <= 20;
    for (var index = 0; index < raw.Length && allDigits; index++)
    {
      allDigits = char.IsDigit(raw[index]);
    }
    return allDigits ? "steam:" + raw : raw.ToLowerInvariant();
  }

  public static HashSet<string> CandidateKeys(params string[] values)
  {
    // Ignores case and drops empty keys, so blank inputs add nothing and duplicates collapse.
    var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    foreach (var value in values)
    {
      var key = Normalize(value);
      if (key.Length > 0) result.Add(key);
    }
    return result;
  }
}

public static class PanelFeedParser
{
  public const int MaxCharacters = 262144;

  public static XDocument Normalize(string xml)
  {
    // DTDs are refused, nothing external is resolved, and input over MaxCharacters throws.
    using var reader = XmlReader.Create(new StringReader(xml), new XmlReaderSettings
    {
      DtdProcessing = DtdProcessing.Prohibit,
      XmlResolver = null,
      MaxCharactersInDocument = MaxCharacters
    });
    var source = XDocument.Load(reader);
    // Descendants finds "entry" at any depth, so an entry inside another entry shows up in its
    // parent's copy and again on its own.
    return new XDocument(
      new XElement("cylalix", source.Descendants()
        .Where(x => x.Name.LocalName == "entry")
        .Select(WithoutNamespaces)));
  }

  private static XElement WithoutNamespaces(XElement element)
  {
    return new XElement(element.Name.LocalName,
      element.Attributes().Where(a => !a.IsNamespaceDeclaration),
      element.Nodes().Select(n => n is XElement child ? WithoutNamespaces(child) : n));
  }
}

public sealed class PanelFeedParseReport
{
  [JsonProperty("found")] public int Found { get; set; }
  [JsonProperty("parsed")] public int Parsed { get; set; }
  [JsonProperty("nonEmpty")] public bool NonEmpty { get; set; }
  [JsonProperty("code")] public string Code { get; set; } = "";
}
