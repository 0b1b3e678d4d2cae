/*
 * Tests the blocking plug-in end to end through Run, which writes or deletes the XML settings file
 * beside the plug-in's assembly, loads the plug-in, sends requests and unloads it. A request
 * counts as blocked when its url comes back rewritten to the local server's address. Captured
 * console output lets tests check the log.
 */
using System;
using System.IO;
using UnityEngine.Networking;
using Xunit;

namespace WebRequestBlocker.Tests;

// One class, so the tests run one at a time: the plug-in has a fixed port and a static Harmony.
public class PluginTests {
  private const string Local = "http://localhost:31257/";
  private const string Away = "http://127.0.0.1:1/";
  /// <summary>
  /// The assembly's path with its extension swapped, so a path ending Plugin.dll gives Plugin.xml.
  /// </summary>
  private static readonly string Settings = Path.ChangeExtension(typeof(Plugin).Assembly.Location, ".xml");

  private static string Config(string rules) => $"<Configuration>{rules}</Configuration>";

  private static UnityWebRequest Send(string url) {
    var request = new UnityWebRequest(url);
    request.SendWebRequest();
    return request;
  }

  /// <summary>
  /// Only a rewrite produces this prefix, because every Away URL starts with 127.0.0.1.
  /// </summary>
  private static bool Blocked(string url) => Send(url).url.StartsWith(Local);

  // Loads the plug-in with the given settings file (none when null), runs the check, unloads, and
  // returns what was logged.
  private static string Run(string xml, Action check) {
    if (xml == null) File.Delete(Settings);
    else File.WriteAllText(Settings, xml);
    var output = new StringWriter();
    // Redirected before the plug-in is created, so everything it logs from Load onward ends up in
    // output.
    Console.SetOut(output);
    var plugin = new Plugin();
    plugin.Load();
    try {
      check();
    }
    finally {
      // Unload sits in finally so that the hook and the server on the fixed port go away even when
      // the check fails.
      Assert.False(plugin.Unload());
    }
    return output.ToString();
  }

  [Fact]
  public void BlockedRequestGetsTheLocalServersReply() {
    Run(Config("<Block suffix=\".json\" />"), () => {
      var blocked = Send(Away + "data.json");
      Assert.StartsWith(Local, blocked.url);
      Assert.Equal(200, blocked.responseCode);
      Assert.Equal(Away + "page.html", Send(Away + "page.html").url);
    });
  }

  [Fact]
  public void UnloadRemovesTheHookAndStopsTheServer() {
    // The server thread is still waiting for a request when this Unload closes the listener.
    Run(Config("<Block suffix=\".json\" />"), () => { });
    string server = null;
    for (var load = 0; load < 2; load++) {
      // Each pass captures the server URL while loaded. After Unload, the same URL passes
      // unchanged and the server gives code 0, the stub's value for a failed connection. A second
      // pass shows that reloading works.
      Run(Config("<Block suffix=\".json\" />"), () => server = Send(Away + "data.json").url);
      Assert.Equal(Away + "data.json", Send(Away + "data.json").url);
      Assert.Equal(0, Send(server).responseCode);
    }
  }

  [Fact]
  public void RulesMatchTheWholeUrlIgnoringCase() {
    // These rules need the match to cover the whole URL, in any case. So x.json?y misses the
    // suffix, r12/x misses the regex, and so does a URL that only contains r12 after a query.
    Run(Config($"<Block url=\"{Away}Exact\" prefix=\"{Away}PRE/\" /><Block suffix=\".JSON\" />" +
        "<Block regex=\"http://127\\.0\\.0\\.1:1/r\\d+\" />"), () => {
      Assert.True(Blocked(Away + "exact"));
      Assert.False(Blocked(Away + "exact/x"));
      Assert.True(Blocked(Away + "pre/x"));
      Assert.True(Blocked(Away + "x.json"));
      Assert.False(Blocked(Away + "x.json?y"));
      Assert.True(Blocked(Away + "R12"));
      Assert.False(Blocked(Away + "r12/x"));
      Assert.False(Blocked(Away + "x?" + Away + "r12"));
    });
  }

  [Fact]
  public void OpenRulesWinAndNoBlockRuleBlocksTheRest() {
    const string open = $"<Open prefix=\"{Away}open/\" />";
    // The Open rule wins even though the .json Block rule also matches.
    Run(Config(open + "<Block suffix=\".json\" />"), () => Assert.False(Blocked(Away + "open/x.json")));
    Run(Config(open), () => {
      Assert.False(Blocked(Away + "open/x"));
      Assert.True(Blocked(Away + "x"));
    });
  }

  [Fact]
  public void MissingOrBrokenSettingsLogNothingAndBlockEverything() {
    // Null deletes the settings file, and the second string is left unclosed, so it cannot be
    // parsed.
    foreach (var xml in new[] { null, "<Configuration><LogOutput enable=\"true\" />" }) {
      Assert.Empty(Run(xml, () => Assert.True(Blocked(Away + "x"))));
    }
  }

  [Fact]
  public void LoggingPrintsRulesRequestsAndBlocksOnlyWhenOn() {
    var on = Run(Config("<LogOutput enable=\"true\" /><Block suffix=\".json\" />"), () => Blocked(Away + "x.json"));
    // The expected log line is the stub's console format, the plug-in's name, then the rule's kind
    // and value.
    Assert.Contains("[Info   :WebRequestBlocker] LoadXml: Suffix, .json", on);
    Assert.Contains($"SendWebRequest: Request - {Away}x.json", on);
    Assert.Contains($"SendWebRequest: Block - {Away}x.json", on);
    Assert.Empty(Run(Config("<LogOutput enable=\"false\" /><Block suffix=\".json\" />"), () => Blocked(Away + "x.json")));
  }
}
