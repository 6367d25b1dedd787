// Stand-in for the outside verification service that the cloud program's sign-in surface opens
// before a password sign-in, a registration and each mailed code (src/SecuritySurface.cs,
// CaptchaRequest; its address is verification_url in cloud-config.json). It runs no challenge: a
// plain page at /stand-in/v1/verify with one button, which posts the message CaptchaRequest.Read
// accepts to the program's browser: the request id and action from the page's fragment and a
// token issued with the page. The auth routes accept any non-empty token (Auth.cs, Captcha).
using System.Text;

namespace Misavex.StandIn {
public sealed partial class CloudServer {
  /// <summary>The path of the verification page, for verification_url.</summary>
  public const string VerificationPath = "/stand-in/v1/verify";

  /// <summary>GET /stand-in/v1/verify: the page, with a fresh token.</summary>
  static Reply VerificationPage() {
    string page = "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Verification (stand-in)</title></head>"
      + "<body style=\"font-family:sans-serif;text-align:center;padding-top:48px\">"
      + "<p>Stand-in verification: no challenge is run.</p>"
      + "<button id=\"verify\" style=\"font-size:16px;padding:8px 24px\">Verify</button>"
      + "<script>"
      + "var fragment = new URLSearchParams(location.hash.substring(1));"
      + "document.getElementById('verify').onclick = function () {"
      + " window.chrome.webview.postMessage({ type: 'doto-turnstile', version: 1, requestId: fragment.get('request'),"
      + " action: fragment.get('action'), event: 'success', token: '" + J.Token() + "' });"
      + "};"
      + "</script></body></html>";
    return new Reply { ContentType = "text/html; charset=utf-8", Body = Encoding.UTF8.GetBytes(page) };
  }
}
}
