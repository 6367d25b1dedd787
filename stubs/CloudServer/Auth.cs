// Stand-in for the sign-in service (GoTrue-shaped auth/v1) of the cloud backend: accounts with
// mail confirmation, password and email-code sign-in, refresh-token rotation, sign-out, password
// recovery, and a plain Google sign-in (authorize redirects with a one-time code bound to the PKCE
// challenge). Mails are not sent: their codes go to an outbox that tests read (Outbox, LastCode,
// or GET /stand-in/v1/outbox?email=).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Misavex.StandIn {
sealed class Account {
  internal string Id, Email, Password, Name, CreatedAt, ConfirmedAt;
  internal Dictionary<string,object> Meta = new Dictionary<string,object>();
  internal List<string> Providers = new List<string>();
}
sealed class AuthSession { internal string Id, Account, Refresh; internal bool Ended; }
sealed class AccessToken { internal AuthSession Session; internal DateTime Expires; }
/// <summary>A mail the stand-in would have sent: kind is signup, email or recovery.</summary>
public sealed class Mail { public string To, Kind, Code, SentAt; }

public sealed partial class CloudServer {
  readonly Dictionary<string,Account> accounts = new Dictionary<string,Account>(StringComparer.OrdinalIgnoreCase);
  readonly Dictionary<string,AccessToken> access = new Dictionary<string,AccessToken>();
  readonly Dictionary<string,AuthSession> refresh = new Dictionary<string,AuthSession>();
  readonly HashSet<string> spentRefresh = new HashSet<string>();
  readonly Dictionary<string,Tuple<string,DateTime>> codes = new Dictionary<string,Tuple<string,DateTime>>();
  readonly Dictionary<string,Tuple<string,string,DateTime>> googleCodes = new Dictionary<string,Tuple<string,string,DateTime>>();
  readonly List<Mail> outbox = new List<Mail>();
  /// <summary>Lifetime of an access token, sent as expires_in.</summary>
  public int AccessSeconds = 3600;
  /// <summary>The Google account a plain authorize signs in when the request names none (login_hint).</summary>
  public string GoogleEmail = "google.user@example.com";

  public Mail[] Outbox { get { lock (gate) return outbox.ToArray(); } }
  /// <summary>The newest code mailed to email, optionally of one kind; null when none.</summary>
  public string LastCode(string email, string kind = null) {
    lock (gate) return outbox.Where(m => string.Equals(m.To, email, StringComparison.OrdinalIgnoreCase) && (kind == null || m.Kind == kind)).Select(m => m.Code).LastOrDefault();
  }
  /// <summary>Makes every access token issued so far expired, as after an hour offline.</summary>
  public void ExpireAccessTokens() { lock (gate) foreach (var token in access.Values) token.Expires = DateTime.UtcNow.AddSeconds(-1); }

  internal Account TokenAccount(string token) {
    AccessToken found;
    if (token == null || !access.TryGetValue(token, out found) || found.Session.Ended || found.Expires <= DateTime.UtcNow) return null;
    return accounts.Values.FirstOrDefault(a => a.Id == found.Session.Account);
  }

  Account Find(string email) { Account account; return email != null && accounts.TryGetValue(email.Trim(), out account) ? account : null; }

  static string Email(Dictionary<string,object> body) {
    string email = (J.S(body, "email") ?? "").Trim();
    try { var address = new System.Net.Mail.MailAddress(email); if (address.Address != email) throw new FormatException(); }
    catch (FormatException) { throw HttpError.Auth(400, "email_address_invalid", "Unable to validate email address: invalid format"); }
    catch (ArgumentException) { throw HttpError.Auth(400, "email_address_invalid", "Unable to validate email address: invalid format"); }
    return email;
  }

  /// <summary>The captcha check: no proof, or a non-empty token, passes; an empty token fails.</summary>
  static void Captcha(Dictionary<string,object> body) {
    var security = J.M(body, "gotrue_meta_security");
    if (security != null && string.IsNullOrEmpty(J.S(security, "captcha_token"))) throw HttpError.Auth(400, "captcha_failed", "captcha protection: request disallowed");
  }

  static void Password(string password) {
    if (password == null || password.Length < 6) throw HttpError.Auth(422, "weak_password", "Password should be at least 6 characters.");
  }

  void MailCode(string email, string kind) {
    string code = Digits();
    codes[email.ToLowerInvariant() + "|" + kind] = Tuple.Create(code, DateTime.UtcNow.AddHours(1));
    outbox.Add(new Mail { To = email, Kind = kind, Code = code, SentAt = J.Now() });
  }
  static string Digits() {
    var data = new byte[4]; using (var random = RandomNumberGenerator.Create()) random.GetBytes(data);
    return (BitConverter.ToUInt32(data, 0) % 1000000).ToString("D6");
  }
  /// <summary>Spends the code of that kind; a wrong or expired one is otp_expired, as GoTrue says.</summary>
  void SpendCode(string email, string kind, string code) {
    Tuple<string,DateTime> stored; string key = email.ToLowerInvariant() + "|" + kind;
    if (!codes.TryGetValue(key, out stored) || stored.Item1 != (code ?? "").Trim() || stored.Item2 < DateTime.UtcNow) throw HttpError.Auth(403, "otp_expired", "Token has expired or is invalid");
    codes.Remove(key);
  }

  Dictionary<string,object> User(Account account) {
    // identity_id is a new random GUID on every reply, whereas GoTrue returns the same id for an
    // identity each time.
    return new Dictionary<string,object> {
      { "id", account.Id }, { "aud", "authenticated" }, { "role", "authenticated" }, { "email", account.Email },
      { "email_confirmed_at", account.ConfirmedAt }, { "confirmed_at", account.ConfirmedAt }, { "created_at", account.CreatedAt },
      { "user_metadata", account.Meta },
      { "app_metadata", new Dictionary<string,object> { { "provider", account.Providers.FirstOrDefault() ?? "email" }, { "providers", account.Providers.ToArray() } } },
      { "identities", account.Providers.Select(p => new Dictionary<string,object> { { "provider", p }, { "user_id", account.Id }, { "identity_id", Guid.NewGuid().ToString() } }).ToArray() }
    };
  }

  /// <summary>A new session: access and refresh tokens, GoTrue's token reply.</summary>
  Dictionary<string,object> Issue(Account account, AuthSession session = null) {
    if (session == null) session = new AuthSession { Id = Guid.NewGuid().ToString(), Account = account.Id };
    // Access tokens are random strings looked up in the access table, not the signed JWTs that
    // GoTrue issues, so no claims can be read out of them.
    string token = "at_" + J.Token(); access[token] = new AccessToken { Session = session, Expires = DateTime.UtcNow.AddSeconds(AccessSeconds) };
    session.Refresh = "rt_" + J.Token(); refresh[session.Refresh] = session;
    return new Dictionary<string,object> {
      { "access_token", token }, { "token_type", "bearer" }, { "expires_in", AccessSeconds },
      { "expires_at", DateTimeOffset.UtcNow.ToUnixTimeSeconds() + AccessSeconds }, { "refresh_token", session.Refresh }, { "user", User(account) }
    };
  }

  Reply AuthRoute(Call call, string route) {
    string name = route.Split('?')[0];
    if (name == "user" && call.Method == "GET") {
      var account = TokenAccount(call.Bearer);
      if (account == null) throw HttpError.Auth(401, "bad_jwt", "invalid JWT: unable to parse or verify signature, token is expired");
      return Reply.Json(User(account));
    }
    var body = call.Json;
    switch (name) {
      case "signup": {
        Captcha(body); string email = Email(body); string password = J.S(body, "password"); Password(password);
        var account = Find(email);
        if (account != null && account.ConfirmedAt != null) throw HttpError.Auth(422, "user_already_exists", "User already registered");
        if (account == null) accounts[email] = account = new Account { Id = Guid.NewGuid().ToString(), Email = email, CreatedAt = J.Now() };
        account.Password = password; account.Meta = J.M(body, "data") ?? new Dictionary<string,object>(); account.Name = J.S(account.Meta, "name");
        if (!account.Providers.Contains("email")) account.Providers.Add("email");
        MailCode(email, "signup");
        // Confirmation is required: the reply is the user alone, without a session.
        var user = User(account); user["confirmation_sent_at"] = J.Now(); return Reply.Json(user);
      }
      case "resend": {
        Captcha(body); string email = Email(body); var account = Find(email);
        // The body's type field is not read, and only signup confirmations are resent; GoTrue's
        // resend takes a type, which can also ask for an email-change code.
        if (account != null && account.ConfirmedAt == null) MailCode(account.Email, "signup");
        return Reply.Json(new Dictionary<string,object>());
      }
      case "otp": {
        Captcha(body); string email = Email(body); var account = Find(email);
        // The body's create_user flag is not read, so an unknown address is always refused here;
        // GoTrue creates the user when create_user is true.
        if (account == null) throw HttpError.Auth(422, "signup_disabled", "Signups not allowed for otp");
        MailCode(account.Email, "email");
        return Reply.Json(new Dictionary<string,object>());
      }
      case "recover": {
        Captcha(body); string email = Email(body); var account = Find(email);
        if (account != null) MailCode(account.Email, "recovery");
        return Reply.Json(new Dictionary<string,object>());
      }
      case "verify": {
        string email = Email(body); string type = J.S(body, "type"); var account = Find(email);
        if (account == null || (type != "signup" && type != "email" && type != "recovery" && type != "magiclink")) throw HttpError.Auth(403, "otp_expired", "Token has expired or is invalid");
        SpendCode(account.Email, type == "magiclink" ? "email" : type, J.S(body, "token"));
        if (account.ConfirmedAt == null) account.ConfirmedAt = J.Now();
        return Reply.Json(Issue(account));
      }
      case "token": return Reply.Json(Grant(call.Param("grant_type"), body));
      case "user": {
        if (call.Method != "PUT") break;
        var account = TokenAccount(call.Bearer);
        if (account == null) throw HttpError.Auth(401, "bad_jwt", "invalid JWT: unable to parse or verify signature, token is expired");
        // Only the password is read; GoTrue also applies email and data (user_metadata) changes
        // from this body, and this stub ignores them.
        string password = J.S(body, "password");
        if (password != null) {
          Password(password);
          if (password == account.Password) throw HttpError.Auth(422, "same_password", "New password should be different from the old password.");
          account.Password = password;
        }
        return Reply.Json(User(account));
      }
      case "logout": {
        AccessToken token;
        // The scope parameter is not read, so every logout ends only the bearer's session;
        // GoTrue's logout defaults to global scope and ends all of the user's sessions.
        if (call.Bearer == null || !access.TryGetValue(call.Bearer, out token)) throw HttpError.Auth(401, "bad_jwt", "invalid JWT");
        // scope=local ends this session only: its access tokens and its refresh token.
        token.Session.Ended = true; refresh.Remove(token.Session.Refresh ?? "");
        return Reply.Empty();
      }
    }
    throw new HttpError(404, new Dictionary<string,object> { { "code", 404 }, { "error_code", "not_found" }, { "msg", "unknown route " + name } });
  }

  Dictionary<string,object> Grant(string type, Dictionary<string,object> body) {
    if (type == "password") {
      Captcha(body); var account = Find(J.S(body, "email"));
      if (account == null || account.Password == null || account.Password != J.S(body, "password")) throw HttpError.Auth(400, "invalid_credentials", "Invalid login credentials");
      if (account.ConfirmedAt == null) throw HttpError.Auth(400, "email_not_confirmed", "Email not confirmed");
      return Issue(account);
    }
    if (type == "refresh_token") {
      string token = J.S(body, "refresh_token") ?? ""; AuthSession session;
      if (spentRefresh.Contains(token)) throw HttpError.Auth(400, "refresh_token_already_used", "Invalid Refresh Token: Already Used");
      if (!refresh.TryGetValue(token, out session) || session.Ended) throw HttpError.Auth(400, "refresh_token_not_found", "Invalid Refresh Token: Refresh Token Not Found");
      // Rotation: the old refresh token is spent and the session gets a new pair.
      refresh.Remove(token); spentRefresh.Add(token);
      var account = accounts.Values.First(a => a.Id == session.Account);
      return Issue(account, session);
    }
    if (type == "pkce") {
      string code = J.S(body, "auth_code") ?? ""; Tuple<string,string,DateTime> stored;
      if (!googleCodes.TryGetValue(code, out stored)) throw HttpError.Auth(404, "flow_state_not_found", "invalid flow state, no valid flow state found");
      googleCodes.Remove(code);
      if (stored.Item3 < DateTime.UtcNow || Challenge(J.S(body, "code_verifier") ?? "") != stored.Item2) throw HttpError.Auth(400, "bad_code_verifier", "code challenge does not match previously saved code verifier");
      return Issue(accounts.Values.First(a => a.Id == stored.Item1));
    }
    throw HttpError.Auth(400, "unsupported_grant_type", "unsupported grant type");
  }

  static string Challenge(string verifier) {
    using (var sha = SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
  }

  /// <summary>
  /// Google's consent step, stood in for: the named (login_hint) or default Google account is
  /// signed in at once, created confirmed when new, and the browser goes back to redirect_to with a
  /// one-time code that only the matching code_verifier can exchange.
  /// </summary>
  Reply Authorize(Call call) {
    string redirect = call.Param("redirect_to"), challenge = call.Param("code_challenge");
    // Only the s256 method is accepted; GoTrue also accepts plain code challenges.
    if (call.Param("provider") != "google" || string.IsNullOrEmpty(redirect) || string.IsNullOrEmpty(challenge) || !string.Equals(call.Param("code_challenge_method"), "s256", StringComparison.OrdinalIgnoreCase))
      throw HttpError.Auth(400, "validation_failed", "provider, redirect_to and an s256 code_challenge are required");
    string email = call.Param("login_hint") ?? GoogleEmail;
    var account = Find(email);
    if (account == null) accounts[email] = account = new Account { Id = Guid.NewGuid().ToString(), Email = email, CreatedAt = J.Now(), Name = email.Split('@')[0] };
    if (account.ConfirmedAt == null) account.ConfirmedAt = J.Now();
    if (!account.Providers.Contains("google")) account.Providers.Add("google");
    string code = Guid.NewGuid().ToString();
    googleCodes[code] = Tuple.Create(account.Id, challenge, DateTime.UtcNow.AddMinutes(5));
    var reply = Reply.Empty(302); reply.Headers["Location"] = redirect + (redirect.Contains("?") ? "&" : "?") + "code=" + Uri.EscapeDataString(code);
    return reply;
  }
}
}
