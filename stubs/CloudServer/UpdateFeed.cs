// Stand-in for the update server that the cloud program's update check (src/DesktopUpdate.cs)
// reads, which is not in the repository: it serves /windows/x64/latest.json, the envelope of one
// release's manifest signed with the stand-in's own key pair (UpdateKey below), and the release's
// full installer under the name DesktopUpdate asks for. The public half of that key is the one in
// src/Resources/FlowySpace.UpdateSettings.json; the real product's key is not in the repository.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Misavex.StandIn {
public sealed partial class CloudServer {
  /// <summary>
  /// The stand-in's 2048-bit RSA signing key, private half included. It signs for this stand-in
  /// only and guards nothing.
  /// </summary>
  const string UpdateKey = "<RSAKeyValue><Modulus>kDPOBU3vA1eCEoha8qtAyv66Zm1j6D+qLueU0ohHWiBs3LYLmqdKPxcBaSLavguOHWzOy1bcytOrtijEuHjifVzCSe3Ng7rEszj/ElF6XJpq4FfpEcenOH8HrQ+Gob9zCJKnvfDsTzYPfJOPuJP5DUnbbVGcBv+AalQz7wBZsDnnjqJTEdNMsOsDNLsw/8HnVQhmgZIBsCFGGM43CkrRa+HtlYL2zFXL1UgzpZhXbTsTc78ExQKp9El/NTRSOitddEUe6h3TybcmHmqZcIQeD8oC8wyoNmoMklcHgfL1Il4VadYE6jND/jiA3MEFZFl4lPx8X7A3RiDxxKBKTRfnMw==</Modulus><Exponent>AQAB</Exponent><P>ulYdKXyElG+8RCbzn9VjPegXiIfO1zjAM8YV+cbQ3mmqDBgs29/RFvpk3kF+d8Ye1pzEB8y9NZCMhxqn8JBmodT312QwLGiJlLr9hckrcvD2Eo9rLJrs3TYFnDQTvJTxqIEJYl+eJUyNdGK6JL02UHnNar2rSHEdgjTZg6Fss1E=</P><Q>xh0gkzVaIhifGpHjNQ3Q+BNNYeSETQKAErudu1Kc8qLQLg3zzio/WGndAOIhCwKjXb7iL9+yZq1bnyPPd9H6K+lb1io2LWQ/kCEgCwYJByTv6w+JPVEAjSYKzMO9P0yafpMDMZof6QkE6Rt3nD+AqdQsVVwEe6fnNfQY4ljdKUM=</Q><DP>o80Nh6mxNndezZ5cLZY8zm/XOCsCdgmqVBj+unq+o7XJSSZ7ULHYsVVeFE8IqKud8lUOsjiV3595GU8icIPP5NU9Jbgp7O/cecVDFjd4nWsbNcejlCuAqxlRJzZUX0Ojh9ge8r5RXEKGWthq/97g/y+DlyCykFT3dr2UtHTUBHE=</DP><DQ>fjBvX1TMZItqTHJAVrrGMD2bPI9h9etxyHzYq0ijz6kFEVCxys/+KULFEpr2kRzNEhlT2UqTR/OEOImGzLtirjWl2XRprd/83ME8t8jQV0yfxQnQUM4Xm9BvcJ39HSSeA6GAl0ekq7qi9hgYx91rBsGuu3AxKtJ341Xnw8T2miE=</DQ><InverseQ>IMz4qFMo6l+YbZiS2IUuaxEzlkOvs44rkZOovhMvugZQ1/2gXg+lqOzaXcmC9+OAWRjE1e8NAfqF6hZD2TTvm02Klh6jOoxplV+s1l22ro77lhh46TFnEsS2aLuF3Lpyjg1Plw4wYHUMOm1b8D8NOEFnKK0CGtqt34/8V+Bu4BY=</InverseQ><D>Rsem0CO4tcM2LTKQsZwtaXYuuCfpag4V0oAJJG2P2EUiKhORDpAeeWkpYBmjlLTHRNorhtNT/Jp5JihMpt9vDGmDVBZNUeNSuUW4rZ0gmmORIh0EYZ3GDo0Lj36Xbr0yEXsqqqie1SKL53HmkYrQLB2cfsQX+bdfqNE7zIw3ea+1rFRrGx5Ktg4LhmRIcht6ea0tMqBwwvXNfrWcIkXX8PxNrtZpJtI01aVtxX4FodVSa9mAkhdcG7Ecob+IaEsczwl7wrEER4nrREfbfJJCwl2R3/0mVhlm5Y00NEkItzBT8/e0X9KoS+eAZOGdieDQarqE/zcpUXMRM8De2WYZAQ==</D></RSAKeyValue>";
  byte[] updateFeed; string updatePackage, updateFileName;

  /// <summary>
  /// Publishes the release: the file at path is the full installer of version. Its SHA-256 and
  /// size go into the manifest, which is signed now (RSA, SHA-256, PKCS#1 v1.5 over the UTF-8
  /// payload); the file itself is served as it stands on disk when it is asked for.
  /// </summary>
  public void PublishRelease(string version, string path) {
    var bytes = File.ReadAllBytes(path); string sha256;
    using (var sha = SHA256.Create()) sha256 = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
    var manifest = new Dictionary<string,object> { { "schema", 1 }, { "product", "FlowySpace" }, { "channel", "stable" }, { "architecture", "x64" }, { "version", version }, { "sha256", sha256 }, { "size", bytes.LongLength } };
    var payload = Encoding.UTF8.GetBytes(J.Write(manifest)); byte[] signature;
    using (var rsa = new RSACryptoServiceProvider()) { rsa.FromXmlString(UpdateKey); signature = rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1); }
    var feed = Encoding.UTF8.GetBytes(J.Write(new Dictionary<string,object> { { "payload", Convert.ToBase64String(payload) }, { "signature", Convert.ToBase64String(signature) } }));
    lock (gate) { updateFeed = feed; updatePackage = Path.GetFullPath(path); updateFileName = "FlowySpace-Setup-" + version + "-x64.exe"; }
  }

  /// <summary>GET /windows/x64/latest.json and /windows/x64/FlowySpace-Setup-VERSION-x64.exe of the published release.</summary>
  Reply UpdateRoute(Call call) {
    if (call.Method == "GET" && updateFeed != null) {
      if (call.Path == "/windows/x64/latest.json") return new Reply { Body = updateFeed };
      if (call.Path == "/windows/x64/" + updateFileName) return new Reply { ContentType = "application/octet-stream", Body = File.ReadAllBytes(updatePackage) };
    }
    throw new HttpError(404, new Dictionary<string,object> { { "message", "not found: " + call.Path } });
  }
}
}
