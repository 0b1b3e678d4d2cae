// Stand-in for the Unity engine's UnityWebRequest: sends a plain GET and keeps the status code.
using System.Net.Http;

namespace UnityEngine.Networking;

public class UnityWebRequest {
  private static readonly HttpClient Client = new();

  public UnityWebRequest(string url) {
    this.url = url;
  }

  public string url { get; set; }
  public long responseCode { get; private set; }

  public void SendWebRequest() {
    try {
      using var response = Client.GetAsync(url).GetAwaiter().GetResult();
      responseCode = (long)response.StatusCode;
    }
    catch (HttpRequestException) {
      // Unity reports a failed connection as response code 0.
    }
  }
}
