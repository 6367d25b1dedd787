using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Misavex.Cloud;
using Misavex.StandIn;
using Xunit;
namespace Misavex.Tests {
    // Signing in as the sign-in surface does: through the verification page at the configured
    // verification_url (CaptchaRequest, the page served by the stand-in), and the account's
    // language read as the sign-in completes. A sign-in selects the account's cached language, so
    // these run with the other tests that switch it.
    [Collection("UiText language")]
    public class SignInVerificationTests : StandInTests {
        [Fact] public async Task PasswordSignInThroughTheConfiguredVerificationPage() {
            var first = await SignedUp(false);
            await first.SignOutAsync(false); Close(first);
            var client = Open();
            var request = new CaptchaRequest("signin", Mail, client.VerificationPage);
            // The panel opens the configured page, which the stand-in serves; another host is refused.
            Assert.True(request.Allows(request.Address.AbsoluteUri));
            Assert.False(request.Allows(request.Address.AbsoluteUri.Replace("127.0.0.1", "localhost")));
            string page;
            using (var browser = new HttpClient()) page = await browser.GetStringAsync(request.Address);
            // The message the page's button posts: its fragment's request and action, its token.
            string token = Regex.Match(page, "token: '([^']+)'").Groups[1].Value;
            string message = Json.Write(new { type = "doto-turnstile", version = 1, requestId = request.Id, action = request.Action, @event = "success", token });
            using (var proof = request.Read(request.Address.AbsoluteUri, message)) {
                Assert.NotNull(proof);
                await client.SignIn(Mail, Password, false, proof);
            }
            Assert.Equal(Mail, client.Current.email);
            // The page's address keeps to the client's rule: https, or plain http on this machine.
            string config = Path.Combine(dir, "plain-verification.json");
            File.WriteAllText(config, "{\"project_ref\":\"PROJECT_REF\",\"url\":\"" + server.BaseUrl + "\",\"publishable_key\":\"sb_publishable_test\",\"verification_url\":\"http://verify.example/\"}", Encoding.UTF8);
            Assert.Throws<InvalidOperationException>(() => new CloudClient(config, Path.Combine(dir, "other")));
        }

        [Fact] public async Task PasswordSignInReadsTheAccountsLanguageAndPutsItInUse() {
            UiText.Initialize(); string previous = UiText.Preference;
            try {
                var first = await SignedUp(false);
                await first.SaveUiLanguage("en-US", (await first.ReadUiLanguage()).version);
                await first.SignOutAsync(false); Close(first);
                // Another device, whose cache holds no language yet.
                var client = Open("laptop");
                await client.SignIn(Mail, Password, false);
                Assert.Equal("en-US", client.UiPreferences?.language);
                Assert.Equal("en-US", UiText.Preference);
            } finally { UiText.Select(previous); }
        }
    }
}
