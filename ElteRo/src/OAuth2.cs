/*
 * Runs an OAuth2 authorization-code sign-in with PKCE against the server at rootUrl and keeps the
 * resulting tokens. Reading AccessToken or TokenType calls EnsureValidToken, which calls SignIn
 * while no code is held. SignIn shows a WaitForLogin dialog while Authorize, on a worker task,
 * binds a loopback listener, opens the browser at the authorize URL and reads the redirect's code
 * and state. Authorize then calls GetTokenFromCode, which posts that code to /oauth/token. The
 * token request reuses the verifier and redirect URL the authorize request was built from, via
 * shared fields. Only members marked DataMember are persisted by SaveToFile and LoadFromFile.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ElteRo
{
  [DataContract]
  class OAuth2
  {
    /// <summary>
    /// These constants are sent in both the authorize query and the token request.
    /// </summary>
    private const string ClientId = "revit-exporter";
    private const string RequestedScope = "profile scenes";

    /// <summary>
    /// Both getters call GenerateChallenge when their field is absent, and it sets both fields
    /// together, so the challenge always matches the verifier.
    /// </summary>
    private string CodeChallenge
    {
      get
      {
        if (codeChallenge == null)
        {
          GenerateChallenge();
        }
        return codeChallenge;
      }
    }
    private string CodeVerifier
    {
      get
      {
        if (codeVerifier == null)
        {
          GenerateChallenge();
        }
        return codeVerifier;
      }
    }

    /// <summary>
    /// The endpoint paths are appended to this base URL.
    /// </summary>
    [DataMember(Name = "rootUrl")]
    public readonly string rootUrl;

    // saved state
    [DataMember(Name = "accessToken")]
    private string accessToken;
    [DataMember(Name = "refreshToken")]
    private string refreshToken;
    [DataMember(Name = "tokenType")]
    private string tokenType;
    /// <summary>
    /// Local time at which the access token lapses. The default value counts as expired in
    /// EnsureValidToken.
    /// </summary>
    [DataMember(Name = "expires")]
    private DateTime expires;

    // temporary state
    private string codeChallenge;
    private string codeVerifier;
    private string code;
    private string redirectUrl;

    /// <summary>
    /// The getter may block, showing the sign-in dialog and making network requests.
    /// </summary>
    public string AccessToken
    {
      get
      {
        EnsureValidToken();
        return accessToken;
      }
    }

    public string TokenType
    {
      get
      {
        EnsureValidToken();
        return tokenType;
      }
    }

    /// <summary>
    /// If the access token is absent or is close to expiration, then get a new one from the OAuth server.
    /// </summary>
    private void EnsureValidToken()
    {
      // A token is renewed 30 minutes early. For example, if it expires at 10:20 and the time is
      // 10:00, the 10:30 threshold is later, so it is renewed.
      bool needsToken = accessToken == null || expires < DateTime.Now.AddMinutes(30);
      if (needsToken)
      {
        if (code == null)
        {
          SignIn();
        }
        // The code is exchanged only when one exists but no token has been obtained yet.
        if (code != null && accessToken == null)
        {
          // Runs the async exchange on the thread pool and blocks the caller until it finishes.
          Task.Run(async () => await GetTokenFromCode()).Wait();
        }
      }
    }

    // constructor for creating a new OAUth2 object, doesn't create a valid token, needs to go through SignIn() logic
    public OAuth2(string rootUrl)
    {
      this.rootUrl = rootUrl;
      // Each new instance gets a fresh verifier and challenge pair.
      GenerateChallenge();
    }

    // generates PKCE code challenge and verifier (see https://www.oauth.com/oauth2-servers/pkce/)
    private void GenerateChallenge()
    {
      // The verifier is 32 random bytes in Base64Url. The challenge is the Base64Url of the
      // SHA-256 of its UTF-8 bytes, which is the S256 method named in the authorize request.
      codeVerifier = Util.Base64UrlEncode(Util.RandomBytes(32));
      using (var sha256 = SHA256.Create())
      {
        byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(codeVerifier));
        codeChallenge = Util.Base64UrlEncode(hash);
      }
    }

    [DataContract]
    private class JsonTokenResponse
    {
      [DataMember(Name = "access_token")]
      public readonly string accessToken;

      [DataMember(Name = "refresh_token")]
      public readonly string refreshToken;

      [DataMember(Name = "token_type")]
      public readonly string tokenType;

      /// <summary>
      /// Lifetime in seconds, which GetTokenFromCode converts into an absolute expiry.
      /// </summary>
      [DataMember(Name = "expires_in")]
      public readonly int expiresIn;
    }

    // load credentials and rootUrl from a JSON file
    static public OAuth2 LoadFromFile(string filename)
    {
      using (FileStream inputStream = File.OpenRead(filename))
      {
        OAuth2 oAuth2 = JsonUtil.JsonFromStream<OAuth2>(inputStream);
        return oAuth2;
      }
    }

    // save credentials and rootUrl to a JSON file
    public void SaveToFile(string filename)
    {
      // File.Create overwrites any existing file.
      using (FileStream outputStream = File.Create(filename))
      {
        JsonUtil.JsonToStream(outputStream, this);
      }
    }

    private HttpListener TryBindListenerOnFreePort()
    {
      // Tries ports upward from 49215 until Start succeeds, closing each failed listener. The
      // bound prefix becomes redirectUrl, which both the authorize and token requests send.
      var port = 49215;
      while (port < 65535)
      {
        var listener = new HttpListener();
        var redirectPrefix = $"http://127.0.0.1:{port}/";
        listener.Prefixes.Add(redirectPrefix);
        try
        {
          listener.Start();
          redirectUrl = redirectPrefix;
          return listener;
        }
        catch
        {
          // port is in use, try another one
          listener.Close();
          port++;
        }
      }
      throw new Exception("Could not find a free TCP port");
    }

    // request an access token, an explicit refresh token, and a replacement refresh token from
    // the OAuth2 server using an authorization code
    private async Task GetTokenFromCode()
    {
      using (var client = new HttpClient())
      {
        FormUrlEncodedContent content = new FormUrlEncodedContent(new[]
          {
              new KeyValuePair<string, string>("grant_type", "authorization_code"),
                new KeyValuePair<string, string>("code", code),
                new KeyValuePair<string, string>("code_verifier", CodeVerifier),
                new KeyValuePair<string, string>("client_id", ClientId),
                new KeyValuePair<string, string>("redirect_uri", redirectUrl),
                new KeyValuePair<string, string>("scope", RequestedScope)
            });
        content.Headers.ContentType = MediaTypeHeaderValue.Parse("application/x-www-form-urlencoded");

        Logger.Info("Attempting to get OAuth2 token");
        try
        {
          using (var response = await client.PostAsync(rootUrl + "/oauth/token", content))
          {
            Logger.Info($"Got OAuth2 token response {response.StatusCode}");
            // Only a successful JSON response updates the tokens. Any other response is logged,
            // and the tokens stay unchanged without an exception.
            if (response.IsSuccessStatusCode
              && response.Content != null
              && response.Content.Headers.ContentType.MediaType == "application/json")
            {
              var jsonTokenResponse = JsonUtil.JsonFromStream<JsonTokenResponse>(await response.Content.ReadAsStreamAsync());
              accessToken = jsonTokenResponse.accessToken;
              refreshToken = jsonTokenResponse.refreshToken;
              tokenType = jsonTokenResponse.tokenType;
              // Uses the local clock, so expires_in 3600 means one hour from now.
              expires = DateTime.Now.AddSeconds(jsonTokenResponse.expiresIn);
              Logger.Info("OAuth2 tokens received");
            }
            else
            {
              Logger.Info("Response content: " + await response.Content.ReadAsStringAsync());
            }
          }
        }
        catch (Exception ex)
        {
          Logger.Exception("/oauth/token request error", ex);
          // Network errors are logged and then rethrown to the caller.
          throw;
        }
      }
    }

    // check the validity of the current access token by calling an endpoint that provides
    // information about the token
    private bool CurrentTokenValid()
    {
      // Without a token, the answer is false without any request.
      if (accessToken == null)
      {
        return false;
      }
      const string endpoint = "/oauth/whoami";
      var url = $"{rootUrl}{endpoint}";

      Logger.Info("checking if access token is valid");
      using (var httpClient = new HttpClient())
      {
        httpClient.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Bearer", accessToken);

        var task = Task.Run(() => httpClient.GetAsync(url));
        task.Wait(20);

        // Result blocks until the response arrives, and any status other than 200 OK counts as
        // invalid.
        using (var response = task.Result)
        {
          if (response.StatusCode == HttpStatusCode.OK)
          {
            return true;
          }
        }
        return false;
      }
    }

    public bool SignIn()
    {
      // A token within 30 minutes of expiry is renewed by signing in again, as in
      // EnsureValidToken.
      if (expires >= DateTime.Now.AddMinutes(30) && CurrentTokenValid())
      {
        return true;
      }

      var window = new WaitForLogin();

      var cancellationTokenSource = new CancellationTokenSource();
      var cancellationToken = cancellationTokenSource.Token;
      // Authorize runs on the thread pool, and the dialog's Cancel button reaches it through the
      // token.
      Task authenticateTask = Task.Run(() => Authorize(cancellationToken), cancellationToken);

      Action taskFinished = () =>
      {
        // Runs on the UI thread via Invoke, closing the dialog with OK once the task completes.
        window.DialogResult = DialogResult.OK;
        window.Close();
      };
      // Invoke needs the window's handle, so the continuation is attached once the window loads.
      window.Load += (sender, e) => authenticateTask.ContinueWith(x => window.Invoke(taskFinished));

      var result = window.ShowDialog();
      if (result == DialogResult.Cancel)
      {
        // Authorize observes this at its ThrowIfCancellationRequested points and while waiting for
        // the redirect.
        cancellationTokenSource.Cancel();
        return false;
      }
      if (authenticateTask.Exception != null)
      {
        // A failed Authorize surfaces as the task's AggregateException.
        throw authenticateTask.Exception;
      }
      else
      {
        return true;
      }
    }

    // the OAuth2 authorization code grant with PKCE, sign in in the browser and get an access token
    public async Task Authorize(CancellationToken cancel)
    {
      try
      {
        Logger.Info("Attempting OAuth2 sign in");
        using (var listener = TryBindListenerOnFreePort())
        {
          // A random value that the redirect must echo back unchanged for the code to be accepted.
          var state = Util.Base64UrlEncode(Util.RandomBytes(16));

          var queryArgs = new System.Collections.Generic.Dictionary<string, string>
                  {
                      { "client_id", ClientId },
                      { "response_type", "code" }, // auth code grant
                      { "redirect_uri", redirectUrl },
                      { "scope", RequestedScope },
                      { "code_challenge", CodeChallenge },
                      { "code_challenge_method", "S256" }, // generated by GenerateChallenge()
                      { "state", state }
                  };

          var url = new StringBuilder(1024);
          url.Append(rootUrl);
          url.Append('/');
          url.Append("authorize?");
          url.Append(string.Join("&", queryArgs
                      .Select(kvp =>
                          $"{WebUtility.UrlEncode(kvp.Key)}={WebUtility.UrlEncode(kvp.Value)}")));

          Logger.Info("authorize Url = " + url.ToString());

          cancel.ThrowIfCancellationRequested(); // in case the user closed the wait window
          // Opens the authorize URL in the default browser through the shell.
          Process.Start(new ProcessStartInfo(url.ToString()) { UseShellExecute = true });

          var contextTask = listener.GetContextAsync();
          // Waits for the browser redirect, and throws OperationCanceledException if the dialog is
          // cancelled first.
          Task.WaitAny(new[] { contextTask }, cancel);
          cancel.ThrowIfCancellationRequested();
          HttpListenerContext httpContext = contextTask.Result;
          HttpListenerResponse httpResponse = httpContext.Response;
          System.Collections.Specialized.NameValueCollection returnedParams = httpContext.Request.QueryString;

          code = returnedParams.Get("code");
          var message = "Login failed.";
          try
          {
            if (code == null)
            {
              var error = returnedParams.Get("error") ?? "unknown";
              var errorDescription = returnedParams.Get("error_description") ?? "";
              Logger.Error("OAuth2 authorize error " + error + ":" + errorDescription);
            }
            else
            {
              message = "Login successful.";
            }
            // A state mismatch overrides success and clears the code, so no token exchange
            // follows.
            if (returnedParams.Get("state") != state)
            {
              message = "State parameter mismatch, login failed";
              code = null;
            }
          }
          finally
          {
            // The finally block always sends the browser an HTML page and stops the listener, even
            // if the checks above throw. The message is HTML-encoded before it goes into the
            // template.
            message = WebUtility.HtmlEncode(message);
            var responseString = Env.OauthResponseTemplate.Replace("{message}", message);
            var buffer = Encoding.UTF8.GetBytes(responseString);
            httpResponse.ContentLength64 = buffer.Length;
            httpResponse.ContentType = "text/html";
            httpResponse.ContentEncoding = Encoding.UTF8;
            httpResponse.OutputStream.Write(buffer, 0, buffer.Length);
            httpResponse.Close();
            listener.Stop();
          }
        }
        cancel.ThrowIfCancellationRequested();
        if (code != null)
        {
          await GetTokenFromCode();
        }
      }
      catch (Exception ex)
      {
        Logger.Exception("Error during OAuth2 sign in", ex);
        throw;
      }

      // Reached when the code was null or the exchange returned no token.
      if (accessToken == null)
      {
        throw new Exception("Could not create access token");
      }
    }
  }
}
