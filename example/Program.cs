// Does the loader's and the game's part: loads the plug-in, sends each URL given, then unloads it.
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using UnityEngine.Networking;

// The loader knows the plug-in only by its attribute, so it creates the class through reflection.
var type = Assembly.Load("WebRequestBlocker").GetTypes().Single(t => t.GetCustomAttribute<BepInPlugin>() != null);
var plugin = (BasePlugin)Activator.CreateInstance(type);
plugin.Load();
foreach (var url in args) {
  var request = new UnityWebRequest(url);
  request.SendWebRequest();
  Console.WriteLine($"{url} -> {request.url}: {request.responseCode}");
}
Console.WriteLine($"Unload: {plugin.Unload()}");
