/*
 * Manages the single stored server connection and a cached, logged-in session for it. SetServer
 * encrypts the password with DES and upserts the record under a fixed id, then LoadConfig reads it
 * back, decrypts the password and logs in. Login takes two steps: GeLoginToken fetches the login
 * page to collect cookies and an XSRF token, and Authenticate posts the form credentials with them
 * and follows the redirect to get a session cookie. GetConnectionConfiguration returns the cached
 * result, loading it first when nothing usable is cached, and TestServer runs the same two steps
 * for unsaved values.
 */
using QdcCatalogService.DataAccess;
using QdcCatalogService.Model;
using Garvovex.ServiceUtils.Http.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

namespace QdcCatalogService.QdcProxy
{
    public class QdcConnectionService : IQdcConnectionService
    {
        /// <summary>
        /// May be null; LoadConfig then yields an empty configuration instead of reading storage.
        /// </summary>
        private readonly ISessionProvider _sessionProvider;
        /// <summary>
        /// Cached result of LoadConfig, replaced as a whole on every load and set to null by
        /// ResetConnectionConfiguration; shared by all calls on this instance.
        /// </summary>
        private QdcConnectionConfiguration _configuration;

        /// <summary>
        /// Fixed key of the one stored server record, so SetServer overwrites the same row that
        /// LoadConfig reads.
        /// </summary>
        private static readonly Guid _id = Guid.Parse("0ac0bcce-28ab-472b-a0ee-e0cdc1aca786");

        /// <summary>
        /// DES key and IV, eight bytes each as DES requires, shared by Crypt and Decrypt; changing
        /// them leaves passwords already stored undecryptable, and Decrypt would then return the
        /// stored Base64 text as the password.
        /// </summary>
        private byte[] key = { 0x11, 0x22, 0x33, 0x44, 0x55, 0x66, 0x77, 0x88 };
        private byte[] iv = { 1, 2, 3, 4, 5, 6, 7, 8 };

        public QdcConnectionService(ISessionProvider sessionProvider)
        {
            _sessionProvider = sessionProvider;
        }

        /// <summary>
        /// Reloads when nothing is cached, when no server address is known or when the cookie is
        /// null. A failed login stores an empty cookie rather than null, so it stays cached until
        /// ResetConnectionConfiguration; a missing server record leaves Server null, so every call
        /// reads storage again.
        /// </summary>
        public async Task<QdcConnectionConfiguration> GetConnectionConfiguration()
        {
            if (_configuration == null ||
                _configuration.Server == null ||
                _configuration.Cookie == null)
            {
                await LoadConfig();
            }

            return _configuration;
        }

        /// <summary>
        /// The next GetConnectionConfiguration call reloads from storage and logs in again.
        /// </summary>
        public void ResetConnectionConfiguration()
        {
            _configuration = null;
        }

        /// <summary>
        /// Upserts the server record under the fixed id with the password encrypted, saves, then
        /// reloads so the cached configuration and session match the new settings at once.
        /// </summary>
        public async Task SetServer(string url, string user, string password, string certPath)
        {
            var encrypted = Crypt(password);
            using (var uow = _sessionProvider.CreateUnitOfWork())
            {

                // An existing record is updated in place so its Id stays the fixed key; Insert is
                // used only for the first save.
                var server = await uow.QdcServer.GetById(_id);
                if (server == null)
                {
                    uow.QdcServer.Insert(new QdcServer() { Id = _id, Url = url, User = user, Password = encrypted, CertPath = certPath });
                }
                else
                {
                    server.Url = url;
                    server.User = user;
                    server.Password = encrypted;
                    server.CertPath = certPath;
                    uow.QdcServer.Update(server);
                }

                await uow.SaveChangesAsync();
            }

            // Runs after the unit of work is disposed, so LoadConfig reads the saved record; the
            // two login steps catch their own errors, so a failed login ends in an empty cookie
            // rather than an exception.
            await LoadConfig();
        }

        /// <summary>
        /// Fetches the login page at the host path plus /login and returns what it sets: the XSRF
        /// token value followed by one Cookie header string when the token is present, the header
        /// string alone otherwise, and an empty list on a non-200 status or any exception.
        /// </summary>
        public async Task<List<string>> GeLoginToken(Uri host, string path)
        {
            List<string> loginToken = new List<string>();
            try
            {
                // Accepts the server certificate when the platform reports no error. On chain
                // errors it tries a custom chain that adds the certificate file at path, skips
                // revocation and allows an unknown root, and accepts when that chain's root
                // matches the file byte for byte or the platform chain now builds, as long as the
                // host name matched.
                var httpHandler = new HttpClientHandler()
                {
                    ServerCertificateCustomValidationCallback = (message, cert, chain, sslPolicyErrors) =>
                    {
                        if (sslPolicyErrors == SslPolicyErrors.None)
                        {
                            return true;
                        }

                        if ((sslPolicyErrors & SslPolicyErrors.RemoteCertificateChainErrors) !=
                            SslPolicyErrors.None)
                        {
                            // Custom validation immediately following can act on chain errors.
                            var customChain = new X509Chain();
                            customChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                            customChain.ChainPolicy.VerificationFlags =
                                X509VerificationFlags.AllowUnknownCertificateAuthority;
                            // The certificate file is read inside the callback, so a missing or
                            // unreadable file fails the request, which ends in the catch below
                            // with an empty list.
                            customChain.ChainPolicy.ExtraStore.Add(new X509Certificate2(path));

                            // Evaluate the certificate with the custom chain.
                            var chainBuild = customChain.Build(cert);

                            // Get the custom chain root (last).
                            var chainRoot = customChain.ChainElements[customChain.ChainElements.Count - 1].Certificate;

                            // Compare the custom chain to the preferred one.
                            var customRootMatch = chainBuild &&
                                                  chainRoot.RawData.SequenceEqual(
                                                      new X509Certificate2(path).RawData);

                            // Evaluate the original chain.
                            var originalChainBuild = chain.Build(cert);

                            return (customRootMatch || originalChainBuild) &&
                                   (sslPolicyErrors & SslPolicyErrors.RemoteCertificateNameMismatch) == SslPolicyErrors.None;
                        }

                        // Errors without a chain problem, such as a name mismatch or a missing
                        // certificate alone, reject the connection.
                        return false;
                    },
                    ClientCertificateOptions = ClientCertificateOption.Manual,
                    SslProtocols = SslProtocols.Tls12,
                    AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                    AllowAutoRedirect = false
                };
                // Each call builds a new handler and client; redirects are not followed
                // automatically and only TLS 1.2 is offered.
                HttpClient client = new HttpClient(httpHandler);
                Dictionary<string, string> headers = new Dictionary<string, string>
                {
                    {"Cache-Control", "no-cache"},
                    {"Accept-Charset", "utf-8"},
                    {"Connection", "close"},
                    {HttpRequestHeader.Accept.ToString(), "*/*"},
                    {"Mode", "cors"},
                };
                client.AddHeaders(headers);

                var loginUri = new Uri(host, host.AbsolutePath.TrimEnd('/') + "/login");
                var response = await client.GetAsync(loginUri);
                string xsrfToken = string.Empty;
                var dotNetCookieHeader = string.Empty;
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    // GetValues throws when the response sets no cookies, which the catch turns
                    // into an empty list.
                    var headerCookies = response.Headers.GetValues("Set-Cookie");
                    dotNetCookieHeader = string.Empty;
                    // Keeps the name=value part of each Set-Cookie header, e.g. 'A=1; Path=/;
                    // HttpOnly' becomes 'A=1'.
                    var cookies = headerCookies.Select(h => h.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()).Where(c => c != null).Select(c => c.Trim());
                    foreach (var c in cookies)
                    {
                        if (c.IndexOf("XSRF-TOKEN") >= 0)
                        {
                            // Drops the first 11 characters, the length of 'XSRF-TOKEN=', so
                            // 'XSRF-TOKEN=abc' yields 'abc'; the match is on the token name
                            // anywhere in the cookie.
                            xsrfToken = c.Substring(11);
                            loginToken.Add(xsrfToken);
                        }
                        // Every cookie, the XSRF one included, is appended with a trailing
                        // separator, e.g. 'A=1; XSRF-TOKEN=abc; '.
                        dotNetCookieHeader = dotNetCookieHeader + c + "; ";
                    }
                    // The header string goes last, so Authenticate finds the token at index 0 and
                    // the cookies at index 1.
                    loginToken.Add(dotNetCookieHeader);
                }
                return loginToken;
            }
            catch (Exception ex)
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// Runs the two login steps against the given values without storing them and returns true
        /// only when a session cookie came back; path names the certificate file used in the
        /// certificate check.
        /// </summary>
        public async Task<bool> TestServer(string url, string user, string password, string path)
        {
            var token = await GeLoginToken(new Uri(url), path);
            var session = await Authenticate(new Uri(url), user, password, path, token);

            return !string.IsNullOrEmpty(session);
        }

        /// <summary>
        /// Posts the credentials as a form to j_spring_security_check and expects a 302 redirect
        /// that sets cookies. It then follows the redirect by hand with those cookies and returns
        /// them joined as a Cookie header value if that GET succeeds; every other outcome,
        /// exceptions included, gives an empty string.
        /// </summary>
        private async Task<string> Authenticate(Uri host, string user, string password, string certPath, List<string> token)
        {
            try
            {
                // Same certificate policy as in GeLoginToken, here using the file at certPath.
                var httpHandler = new HttpClientHandler()
                {
                    ServerCertificateCustomValidationCallback = (message, cert, chain, sslPolicyErrors) =>
                    {
                        if (sslPolicyErrors == SslPolicyErrors.None)
                        {
                            return true;
                        }

                        if ((sslPolicyErrors & SslPolicyErrors.RemoteCertificateChainErrors) !=
                            SslPolicyErrors.None)
                        {
                            // Custom validation immediately following can act on chain errors.
                            var customChain = new X509Chain();
                            customChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                            customChain.ChainPolicy.VerificationFlags =
                                X509VerificationFlags.AllowUnknownCertificateAuthority;
                            customChain.ChainPolicy.ExtraStore.Add(new X509Certificate2(certPath));

                            // Evaluate the certificate with the custom chain.
                            var chainBuild = customChain.Build(cert);

                            // Get the custom chain root (last).
                            var chainRoot = customChain.ChainElements[customChain.ChainElements.Count - 1].Certificate;

                            // Compare the custom chain to the preferred one.
                            var customRootMatch = chainBuild &&
                                                  chainRoot.RawData.SequenceEqual(
                                                      new X509Certificate2(certPath).RawData);

                            // Evaluate the original chain.
                            var originalChainBuild = chain.Build(cert);

                            return (customRootMatch || originalChainBuild) &&
                                   (sslPolicyErrors & SslPolicyErrors.RemoteCertificateNameMismatch) == SslPolicyErrors.None;
                        }

                        return false;
                    },
                    ClientCertificateOptions = ClientCertificateOption.Manual,
                    SslProtocols = SslProtocols.Tls12,
                    AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                    AllowAutoRedirect = false
                };

                var client = new HttpClient(httpHandler);
                Dictionary<string, string> headers = new Dictionary<string, string>
                {
                    {"Cache-Control", "no-cache"},
                    {"Accept-Charset", "utf-8"},
                    {"Connection", "close"},
                    {HttpRequestHeader.Accept.ToString(), "*/*"},
                    {"Mode", "cors"},
                };
                client.AddHeaders(headers);
                var loginUri = string.Format("{0}/j_spring_security_check", host.ToString().TrimEnd('/'));
                var loginInfo = new Dictionary<string, string>
                {
                    {"j_username", user ?? string.Empty},
                    {"j_password", password ?? string.Empty},
                };
                // The CSRF field and login cookies are sent only when GeLoginToken found an XSRF
                // token, since only then does the list hold two entries.
                if (token.Count > 1)
                {
                    loginInfo.Add("_csrf", token[0]);
                    client.DefaultRequestHeaders.Add("Cookie", $"{token[1]}");
                }
                Uri uri = new Uri(loginUri);

                HttpResponseMessage response = await client.PostAsync(
                    uri,
                    new FormUrlEncodedContent(loginInfo));
                string sessionCookie = string.Empty;
                // Any status other than 302 Found leaves the result empty.
                if (response.StatusCode == HttpStatusCode.Found)
                {
                    var headerCookies = response.Headers.GetValues("Set-Cookie");
                    var location = response.Headers.Location;
                    // A redirect whose target mentions login or error, in any letter case, counts
                    // as rejected credentials; an absent Location header raises an exception that
                    // the catch turns into an empty string.
                    if (headerCookies.Any() && !string.IsNullOrEmpty(location.OriginalString) &&
                        !location.OriginalString.Contains("login", StringComparison.InvariantCultureIgnoreCase) &&
                        !location.OriginalString.Contains("error", StringComparison.InvariantCultureIgnoreCase))
                    {
                        foreach (string cookie in headerCookies)
                        {
                            // Keeps the part before the first ';' of each Set-Cookie and joins
                            // them with '; ', e.g. 'A=1; Path=/' and 'B=2; HttpOnly' give 'A=1;
                            // B=2'.
                            sessionCookie += (sessionCookie.Length > 0 ? "; " : string.Empty) + cookie.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)[0];
                            if (sessionCookie.IndexOf("XSRF-TOKEN") >= 0)
                            {
                                sessionCookie.Replace("XSRF-TOKEN", "X-XSRF-TOKEN");
                            }
                        }

                        uri = new Uri(response.RequestMessage.RequestUri.Scheme + "://" +
                                      response.RequestMessage.RequestUri.Authority + location.OriginalString);
                        Dictionary<string, string> header = new Dictionary<string, string>
                            {
                                {"Cookie", sessionCookie}
                            };
                        client.AddHeaders(header);
                        response = await client.GetAsync(uri);
                        // The cookie is returned only if the redirected page loads successfully.
                        sessionCookie = response.IsSuccessStatusCode ? sessionCookie : string.Empty;
                    }
                }

                return sessionCookie;
            }
            catch (Exception ex)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Reads the stored server, decrypts its password, logs in and replaces the cached
        /// configuration; with no provider or no record the cache becomes an empty configuration
        /// whose null Server makes the next call reload.
        /// </summary>
        private async Task LoadConfig()
        {
            if (_sessionProvider == null)
            {
                _configuration = new QdcConnectionConfiguration();
                return;
            }

            QdcServer server;
            using (var uow = _sessionProvider.CreateUnitOfWork())
            {
                server = await uow.QdcServer.GetById(_id);
            }

            if (server == null)
            {
                _configuration = new QdcConnectionConfiguration();
                return;
            }

            // A password that cannot be decrypted is used as stored.
            var pw = Decrypt(server.Password);
            var host = new Uri(server.Url);

            // The token has to be fetched before Authenticate, which sends its XSRF value and
            // cookies back to the server.
            var token = await GeLoginToken(host, server.CertPath);
            _configuration = new QdcConnectionConfiguration
            {
                Server = host,
                Cookie = await Authenticate(host, server.User, pw, server.CertPath, token),
                UserName = server.User,
                Password = pw,
                CertPath = server.CertPath,
            };
        }

        /// <summary>
        /// Encrypts the UTF-16 bytes of text with DES using the shared key and IV and returns
        /// Base64; e.g. 'abc' is 6 bytes, padded to one 8-byte block, giving 12 Base64 characters.
        /// </summary>
        private string Crypt(string text)
        {
            var enc = new System.Security.Cryptography.DESCryptoServiceProvider();
            var transform = enc.CreateEncryptor(key, iv);
            var bytes = Encoding.Unicode.GetBytes(text);
            return Convert.ToBase64String(transform.TransformFinalBlock(bytes, 0, bytes.Length));
        }

        /// <summary>
        /// Reverses Crypt: Base64 to bytes, DES decryption, then UTF-16 bytes to a string.
        /// </summary>
        private string Decrypt(string text)
        {
            try
            {
                var enc = new System.Security.Cryptography.DESCryptoServiceProvider();
                var transform = enc.CreateDecryptor(key, iv);
                var bytes = Convert.FromBase64String(text);
                bytes = transform.TransformFinalBlock(bytes, 0, bytes.Length);
                return Encoding.Unicode.GetString(bytes);
            }
            catch (Exception e)
            {
                // Any failure, such as text that is not Base64 or does not decrypt with this key,
                // returns the input unchanged.
                return text;
            }
        }
    }
}
