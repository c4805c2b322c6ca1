// Stand-in for the PTM server: its in-memory state (users, tokens, executions, program
// assignments), seeded from the data folder, and the self-signed HTTPS certificate of the gateway.
//
// data/users.json: an array of users { id?, email?, password?, verified, region ("row"|"usa"),
// language?, personalNumber? (BankID), programs: [{ guid, name, from, to }], executions: [...] }.
// Program "from"/"to" are a date ("2025-01-31") or a number of days from today (-7, 30).
// Seeded executions are items as the app posts them, with "daysAgo" in place of "executedAt".
// data/programs/<guid>.xml: the PTSet XML of each program ({{GATEWAY}} becomes the gateway URL).
// data/media/: pictures, videos and pages the XML names; data/media/thumbs/: their thumbnails.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace PtmServer
{
    /// <summary>
    /// State is held in plain lists and dictionaries without locks of their own, so the request
    /// handlers lock the store around each use. Tokens are 24 random bytes written as 48 lowercase
    /// hex characters. IssueToken files one Session under both the access token and the refresh
    /// token, so revoking through one access token clears the entries sharing its refresh token;
    /// Merge points the joining user's sessions at the surviving account before that user is
    /// removed. Load turns a numeric program date into days from today's UTC date and a daysAgo of
    /// 2 into now minus 172800 seconds. ProgramFile and MediaFile accept only a bare file name, and
    /// MediaFile uses the thumbs copy only when one is asked for and exists.
    /// </summary>
    public record Assignment(string Guid, string Name, DateTime ValidFrom, DateTime ValidTo);

    public record Execution(JsonObject Item, long Modified);

    /// <summary>One sign-in: its refresh token and, per access token, when that expires.</summary>
    public class Session(User user, string region, string refresh, DateTime expires)
    {
        public User User { get; set; } = user;
        public string Region { get; } = region;
        public string Refresh { get; } = refresh;
        public DateTime Expires { get; } = expires;
    }

    public class User
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string? Email { get; set; }
        public string? Password { get; set; }
        public bool Verified { get; set; }
        public string Region { get; set; } = "row";
        public string? Language { get; set; }
        public long EulaAcceptedTimestamp { get; set; }
        public string? PersonalNumber { get; set; }
        public List<Assignment> Programs { get; } = [];
        public List<Execution> Executions { get; } = [];

        public object ToUserData() => new
        {
            id = Id, email = Email, emailVerified = Verified, language = Language,
            hasPassword = Password != null, eulaAcceptedTimestamp = EulaAcceptedTimestamp
        };
    }

    public class Store
    {
        public static readonly string[] Regions = ["row", "usa"];
        private readonly string _dataDir;
        private readonly int _tokenLifetime;
        private int _executionCounter;

        public List<User> Users { get; } = [];
        public Dictionary<string, Session> AccessTokens { get; } = [];
        public Dictionary<string, Session> RefreshTokens { get; } = [];
        public Dictionary<string, User> VerifyTokens { get; } = [];
        public Dictionary<string, User> ResetTokens { get; } = [];

        private Store(string dataDir, int tokenLifetime)
        {
            _dataDir = dataDir;
            _tokenLifetime = tokenLifetime;
        }

        public static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        public static string NewToken() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));

        public string NewExecutionId() => $"ex-{++_executionCounter}";

        public static Store Load(string dataDir, int tokenLifetime)
        {
            var store = new Store(dataDir, tokenLifetime);
            var users = JsonNode.Parse(File.ReadAllText(Path.Combine(dataDir, "users.json")))!.AsArray();
            foreach (var u in users.Select(n => n!.AsObject()))
            {
                var user = new User
                {
                    Email = (string?)u["email"], Password = (string?)u["password"],
                    Verified = (bool?)u["verified"] ?? false, Region = (string?)u["region"] ?? "row",
                    Language = (string?)u["language"], PersonalNumber = (string?)u["personalNumber"]
                };
                user.Id = (string?)u["id"] ?? user.Id;
                foreach (var p in u["programs"]?.AsArray() ?? [])
                {
                    user.Programs.Add(new Assignment((string)p!["guid"]!, (string?)p["name"] ?? "",
                        SeedDate(p["from"]), SeedDate(p["to"])));
                }
                foreach (var e in u["executions"]?.AsArray() ?? [])
                {
                    var item = e!.DeepClone().AsObject();
                    item["id"] = store.NewExecutionId();
                    if (item.Remove("daysAgo", out var days))
                        item["executedAt"] = Now() - (long)days! * 86400;
                    user.Executions.Add(new Execution(item, Now()));
                }
                store.Users.Add(user);
            }
            return store;
        }

        private static DateTime SeedDate(JsonNode? value) => value!.GetValueKind() == JsonValueKind.Number
            ? DateTime.UtcNow.Date.AddDays((int)value)
            : DateTime.SpecifyKind(DateTime.Parse((string)value!), DateTimeKind.Utc);

        /// <summary>A user by e-mail address, in one region or (null) in any.</summary>
        public User? FindByEmail(string? email, string? region = null) => Users.FirstOrDefault(u =>
            u.Email != null && string.Equals(u.Email, email?.Trim(), StringComparison.OrdinalIgnoreCase) &&
            (region == null || u.Region == region));

        public User? UserForToken(string authorization, string region)
        {
            string token = authorization.StartsWith("Bearer ") ? authorization[7..] : "";
            return AccessTokens.TryGetValue(token, out var session) && session.Region == region &&
                session.Expires > DateTime.UtcNow && Users.Contains(session.User) ? session.User : null;
        }

        /// <summary>A new access token; a new refresh token unless one is being used.</summary>
        public object IssueToken(User user, string region, string? refreshToken = null)
        {
            string access = NewToken();
            refreshToken ??= NewToken();
            var session = new Session(user, region, refreshToken, DateTime.UtcNow.AddSeconds(_tokenLifetime));
            AccessTokens[access] = session;
            RefreshTokens[refreshToken] = session;
            return new { access_token = access, token_type = "Bearer", expires_in = _tokenLifetime, refresh_token = refreshToken };
        }

        /// <summary>Ends the session of one access token, or every session of the user.</summary>
        public void RevokeTokens(User user, string? authorization = null)
        {
            string? refresh = authorization != null && AccessTokens.TryGetValue(authorization.Replace("Bearer ", ""), out var s) ? s.Refresh : null;
            bool Ends(Session s) => refresh == null ? s.User == user : s.Refresh == refresh;
            foreach (var key in AccessTokens.Where(t => Ends(t.Value)).Select(t => t.Key).ToList()) AccessTokens.Remove(key);
            foreach (var key in RefreshTokens.Where(t => Ends(t.Value)).Select(t => t.Key).ToList()) RefreshTokens.Remove(key);
        }

        /// <summary>The signed-in identity joins an existing account: its sessions, BankID number and executions move over.</summary>
        public void Merge(User from, User into)
        {
            into.PersonalNumber ??= from.PersonalNumber;
            into.Executions.AddRange(from.Executions);
            foreach (var session in AccessTokens.Values.Concat(RefreshTokens.Values).Where(s => s.User == from))
                session.User = into;
            Users.Remove(from);
        }

        public void SendVerificationMail(User user, string baseUrl)
        {
            string token = NewToken();
            VerifyTokens[token] = user;
            PrintMail(user.Email!, "Confirm your e-mail address", $"Open this link to confirm your address:\n{baseUrl}/verify-email?token={token}");
        }

        public static void PrintMail(string to, string subject, string text)
        {
            Console.WriteLine($"----- e-mail to {to} -----\nSubject: {subject}\n\n{text}\n-----");
        }

        public string? ProgramFile(string? guid)
        {
            if (string.IsNullOrEmpty(guid) || Path.GetFileName(guid) != guid) return null;
            var path = Path.Combine(_dataDir, "programs", guid + ".xml");
            return File.Exists(path) ? path : null;
        }

        public string? MediaFile(string? name, bool thumbnail)
        {
            if (string.IsNullOrEmpty(name) || Path.GetFileName(name) != name) return null;
            var thumb = Path.Combine(_dataDir, "media", "thumbs", name);
            var path = Path.Combine(_dataDir, "media", name);
            return thumbnail && File.Exists(thumb) ? thumb : File.Exists(path) ? path : null;
        }

        public object ToProgramInfo(Assignment a)
        {
            var file = ProgramFile(a.Guid);
            int count = file == null ? 0 : XDocument.Load(file).Descendants("ENTITY")
                .Count(e => (string?)e.Attribute("FdNumber") != "0.1090011");
            return new
            {
                guid = a.Guid, name = a.Name, exerciseCount = count,
                lastUpdate = file == null ? DateTime.UtcNow : File.GetLastWriteTimeUtc(file),
                printTemplateName = "", validFromUtc = a.ValidFrom, validToUtc = a.ValidTo, status = 1
            };
        }

        /// <summary>A self-signed certificate for 127.0.0.1 and localhost, its PEM written to certFile.</summary>
        public static X509Certificate2 CreateCertificate(string certFile)
        {
            using var rsa = RSA.Create(2048);
            var request = new CertificateRequest("CN=PTM server stand-in", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddIpAddress(IPAddress.Loopback);
            names.AddDnsName("localhost");
            request.CertificateExtensions.Add(names.Build());
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
            using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
            Directory.CreateDirectory(Path.GetDirectoryName(certFile)!);
            File.WriteAllText(certFile, certificate.ExportCertificatePem());
            return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
        }
    }
}
