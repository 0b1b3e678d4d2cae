/*
 * Redirects game web requests that the configured rules do not allow to a local HTTP listener,
 * which answers each request with an empty 200 response. Load reads open and block rules from an
 * XML file beside the plugin assembly, starts the listener and its serving thread, then installs a
 * Harmony prefix on UnityWebRequest.SendWebRequest. Before each request is sent, the prefix checks
 * its URL against the shared static rule lists and, if the URL is blocked, rewrites it to the
 * listener's path. Unload removes the patch, closes the listener, which ends the serving thread,
 * and clears the shared state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using UnityEngine.Networking;

namespace WebRequestBlocker;

[BepInPlugin(GUID, Name, Version)]
internal class Plugin : BasePlugin {
  internal const string GUID = "Gartaria.WebRequestBlocker";
  internal const string Name = nameof(WebRequestBlocker);
  internal const string Version = "1.1.1";
  internal static Plugin Instance { get; private set; }

  public override void Load() {
    Instance = this;
    Hooks.InstallHooks();
  }

  public override bool Unload() {
    Hooks.UninstallHooks();
    return false;
  }

  private static class Hooks {
    private static readonly Harmony Harmony = new($"{typeof(Hooks).FullName}-{Guid.NewGuid()}");
    private static ManualLogSource Log;
    private static HttpListener Listener;
    /// <summary>
    /// The prefix reads these rule lists. LoadXml fills them before the patch is installed, and
    /// UninstallHooks clears them only after unpatching.
    /// </summary>
    private static List<MatchOption> OpenList;
    private static List<MatchOption> BlockList;

    private enum MatchType {
      Url,
      Prefix,
      Suffix,
      Regex
    }

    private struct MatchOption {
      public MatchType Type;
      public string Pattern;
      public MatchOption(MatchType type, string pattern) {
        Type = type;
        Pattern = pattern;
      }
    }

    public static void InstallHooks() {
      LoadXml();
      Listener = new HttpListener();
      // The Harmony id includes a fresh GUID, so the listener path differs on each load. Its '+'
      // is replaced, since HttpListener decodes a '+' in the request path to a space.
      Listener.Prefixes.Add($"http://localhost:31257/{Harmony.Id.Replace('+', '.')}/");
      Listener.Start();
      new Thread(RunFakeHttpServer).Start();
      // Patches the parameterless overload with a prefix, so it runs before the request goes out
      // and can still change its url.
      Harmony.Patch(AccessTools.Method(typeof(UnityWebRequest), nameof(UnityWebRequest.SendWebRequest), Type.EmptyTypes),
        new HarmonyMethod(AccessTools.Method(typeof(Hooks), nameof(SendWebRequest))));
    }

    public static void UninstallHooks() {
      Harmony.UnpatchSelf();
      Listener.Close();
      Listener = null;
      OpenList = null;
      BlockList = null;
      Log = null;
    }

    private static void LoadXml() {
      Log = null;
      OpenList = new List<MatchOption>();
      BlockList = new List<MatchOption>();

      try {
        var xmlDoc = new XmlDocument();
        // The config file has the plugin DLL's base name with an .xml extension. A missing or
        // malformed file, or a missing Configuration root, throws into the empty catch below,
        // which leaves the lists empty or only partly filled.
        xmlDoc.Load(Path.ChangeExtension(Assembly.GetExecutingAssembly().Location, ".xml"));
        var config = xmlDoc.SelectSingleNode("Configuration");

        // Logging is on only when enable parses as true, in any letter case. An absent or
        // unparseable value keeps Log null, so every Log?. call is skipped.
        if (bool.TryParse(config.SelectSingleNode("LogOutput")?.Attributes?["enable"]?.InnerText, out var enabled) &&
            enabled) {
          Log = Instance.Log;
        }

        foreach (XmlNode node in config.SelectNodes("Open")) {
          AddNode(OpenList, node);
        }

        foreach (XmlNode node in config.SelectNodes("Block")) {
          AddNode(BlockList, node);
        }
      }
      catch {
      }

      if (Log != null) {
        Log.LogInfo($"{nameof(LoadXml)}: ----------");
        Log.LogInfo($"{nameof(LoadXml)}: {nameof(OpenList)}.{nameof(OpenList.Count)} = {OpenList.Count}");
        foreach (var item in OpenList) Log.LogInfo($"{nameof(LoadXml)}: {item.Type}, {item.Pattern}");
        Log.LogInfo($"{nameof(LoadXml)}: ----------");
        Log.LogInfo($"{nameof(LoadXml)}: ----------");
        Log.LogInfo($"{nameof(LoadXml)}: {nameof(BlockList)}.{nameof(BlockList.Count)} = {BlockList.Count}");
        foreach (var item in BlockList) Log.LogInfo($"{nameof(LoadXml)}: {item.Type}, {item.Pattern}");
        Log.LogInfo($"{nameof(LoadXml)}: ----------");
      }
    }

    /// <summary>
    /// Each non-empty attribute on an element becomes its own rule. For example, &lt;Open
    /// prefix="a" suffix="b"/&gt; adds two rules, and a URL matching either one passes.
    /// </summary>
    private static void AddNode(List<MatchOption> list, XmlNode node) {
      var attributes = node.Attributes;
      if (attributes == null || attributes.Count == 0) return;
      var url = attributes["url"]?.InnerText;
      if (!string.IsNullOrEmpty(url)) list.Add(new MatchOption(MatchType.Url, url));
      var prefix = attributes["prefix"]?.InnerText;
      if (!string.IsNullOrEmpty(prefix)) list.Add(new MatchOption(MatchType.Prefix, prefix));
      var suffix = attributes["suffix"]?.InnerText;
      if (!string.IsNullOrEmpty(suffix)) list.Add(new MatchOption(MatchType.Suffix, suffix));
      var regex = attributes["regex"]?.InnerText;
      if (!string.IsNullOrEmpty(regex)) list.Add(new MatchOption(MatchType.Regex, $"^{regex}$"));
    }

    private static bool IsMatch(string url, MatchOption item) {
      switch (item.Type) {
        case MatchType.Url:
          return url.Equals(item.Pattern, StringComparison.OrdinalIgnoreCase);
        case MatchType.Prefix:
          return url.StartsWith(item.Pattern, StringComparison.OrdinalIgnoreCase);
        case MatchType.Suffix:
          return url.EndsWith(item.Pattern, StringComparison.OrdinalIgnoreCase);
        case MatchType.Regex:
          return Regex.IsMatch(url, item.Pattern, RegexOptions.IgnoreCase);
        default:
          return false;
      }
    }

    private static void SendWebRequest(UnityWebRequest __instance) {
      var url = __instance.url;
      Log?.LogInfo($"{nameof(SendWebRequest)}: Request - {url}");

      // Open rules take precedence over block rules, so a URL that matches both is let through.
      if (OpenList.Any(item => IsMatch(url, item))) return;
      // An empty block list blocks every URL that is not opened; otherwise only matching URLs are
      // blocked. With no rules at all, for example when the config file is missing, every request
      // is redirected.
      if (BlockList.Count > 0 && !BlockList.Any(item => IsMatch(url, item))) return;

      Log?.LogInfo($"{nameof(SendWebRequest)}: Block - {url}");
      // The listener has exactly one prefix, so this is its URL. The request then receives the
      // local server's empty 200 reply instead of reaching its original host.
      __instance.url = Listener.Prefixes.FirstOrDefault();
    }

    private static void RunFakeHttpServer() {
      // Only checked between requests; GetContext blocks until one arrives and throws once the
      // listener is closed, which ends the thread.
      try {
        while (Listener != null) {
          using (var response = Listener.GetContext().Response) {
            response.StatusCode = (int)HttpStatusCode.OK;
            response.StatusDescription = "Status OK";
          }
          // Requests are served one at a time, with this pause between them.
          Thread.Sleep(100);
        }
      }
      catch {
      }
    }
  }
}
