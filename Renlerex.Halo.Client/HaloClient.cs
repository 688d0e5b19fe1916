/*
 * Talks to a device's HTTP API: it reads users and network settings, writes network settings,
 * fetches a key and uploads a package. Every call passes through Fetch into FetchInternal, which
 * sends the request and, on any 4xx reply, retries once with Digest or Basic credentials built
 * from Username and Password. The header that works is then kept on the shared HttpClient for
 * later calls. Connect must set the credentials before any call that needs them, and Fetch turns
 * failed replies into HttpRequestException while its generic overloads parse the body as JSON.
 */
namespace Renlerex.Halo.Client {
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Net;
	using System.Net.Http;
	using System.Net.Http.Headers;
	using System.Security.Cryptography;
	using System.Text;
	using System.Text.RegularExpressions;
	using System.Threading.Tasks;
	using Newtonsoft.Json;

	public class HaloClient : IDisposable {
		/// <summary>
		/// Shared by all requests; its BaseAddress is the endpoint over plain http, and its
		/// DefaultRequestHeaders.Authorization holds the header that last succeeded.
		/// </summary>
		HttpClient _client;

		public IPEndPoint Endpoint { get; }
		public String Username { get; private set; }
		public String Password { get; private set; }
		/// <summary>
		/// Null until a retried request succeeds; after that it holds the scheme that worked.
		/// </summary>
		public RtspAuthentication? Authentication { get; private set; }

		public HaloClient(IPEndPoint endpoint) {
			Endpoint = endpoint;
			_client = new HttpClient() {
				BaseAddress = new UriBuilder("http://", endpoint.Address.ToString(), endpoint.Port).Uri,
				Timeout = TimeSpan.FromSeconds(5),
			};
		}

		/// <summary>
		/// Stores the credentials first because GetUsers goes through the authentication retry,
		/// which reads them. A name missing from the user list gets the User role.
		/// </summary>
		public async Task<HaloUser> Connect(String username, String password) {
			Username = username;
			Password = password;

			var l = (await GetUsers()).FirstOrDefault(u => u.Name == username)?.Role ?? HaloUserRole.User;
			return new HaloUser() {
				Name = username,
				Role = l,
			};
		}

        public void Disconnect() {
            // Clearing the stored header means the next request goes out without credentials
            // again, meets the 4xx reply and takes the retry path.
            _client.DefaultRequestHeaders.Authorization = null;
            Username = null;
            Password = null;
        }

		public async Task<IEnumerable<HaloUser>> GetUsers() {
			// The endpoint returns a JSON object mapping each user name to a role string; only
			// "admin", in any letter case, maps to Admin, and every other value maps to User.
			return (await Fetch<IDictionary<String, String>>("/api/device/users"))
				.Select(kv => {
					var l = HaloUserRole.User;
					if (kv.Value.ToLower() == "admin") l = HaloUserRole.Admin;
					return new HaloUser() {
                        Name = kv.Key,
						Role = l,
					};
				})
				.ToArray();
		}

		public async Task<HaloNetInfo> GetNetInfo() {
            var ni = new HaloNetInfo();
			// Anonymous template, so Fetch<T>(template, ...) deserializes into this same shape
			// with the three fields as strings.
			var obj = new {
				ip_address = "",
				routers = "",
				domain_name_servers = "",
			};

			try {
				obj = await Fetch(obj, "api/device/net");
			}
			catch (JsonSerializationException) {
				// This means we went into DHCP mode
				// Deserializing the JSON will cause errors
				return ni;
			}

			// An empty or missing ip_address leaves the default object, whose UseStatic is false.
			if (!String.IsNullOrEmpty(obj.ip_address)) {
                ni = new HaloNetInfo {
					UseStatic = true,
                    Routers = obj.routers,
                    DNS = obj.domain_name_servers,
				};

				// Accepts "a.b.c.d/" followed by an optional prefix length; without the slash the
				// match fails and IPAddress stays null.
				var regex = Regex.Match(obj.ip_address, @"(?<ip>(\d{1,3}\.){3}\d{1,3})/(?<mask>\d+)?");
				if (regex.Success) {
					ni.IPAddress = regex.Groups["ip"].ToString();

					if (regex.Groups["mask"].Length > 0) {
						var maskLen = int.Parse(regex.Groups["mask"].ToString());
						var mask = UInt32.MaxValue << (32 - maskLen);
						ni.Netmask = String.Join(".",
							new[] {
								(byte)((mask >> 24) & 0xFF),
								(byte)((mask >> 16) & 0xFF),
								(byte)((mask >> 8) & 0xFF),
								(byte)((mask >> 0) & 0xFF),
							}.Select(i => i.ToString())
						);
					}
				}
			}

			return ni;
		}

		/// <summary>
		/// Posts with no body. The static value is "True" or "False" from Boolean.ToString, and
		/// only a static setup appends address, routers and DNS, where CombinedAddress turns the
		/// netmask into a prefix length.
		/// </summary>
		public Task<String> Save(HaloNetInfo info) {
			var url = "/api/device/net?static=" + info.UseStatic.ToString();

			if (info.UseStatic) {
				url += "&ip_address=" + info.CombinedAddress;
				url += "&routers=" + info.Routers;
				url += "&domain_name_servers=" + info.DNS;
			}

			return Fetch(url, HttpMethod.Post);
		}

        public async Task<String> GetSecurityKey() {
			return await Fetch("/api/device/exec?command=get-key");
		}

		/// <summary>
		/// The query carries the lowercase hex SHA-1 of the exact bytes sent, plus the key with any
		/// leading and trailing double quotes removed.
		/// </summary>
		public async Task<String> UploadPackage(Byte[] data, String key) {
			var sha = HashSha1(data);

			var url = "/api/upk?sha1=" + sha + "&verify=" + key.Trim('"');
			var content = new ByteArrayContent(data, 0, data.Length);

			return await Fetch(url, HttpMethod.Post, content);
		}

		/// <summary>
		/// Defaults to GET. On a non-success status it throws HttpRequestException whose message is
		/// the numeric code, the word Error and the body, or the status name when the body is
		/// empty, e.g. "404 Error NotFound".
		/// </summary>
		public async Task<String> Fetch(String requestUrl, HttpMethod method = null, HttpContent content = null) {
			var res = await FetchInternal(requestUrl, method ?? HttpMethod.Get, content);

			if (res.IsSuccessStatusCode) return await res.Content.ReadAsStringAsync();

			var str = await res.Content.ReadAsStringAsync();
			str = String.IsNullOrEmpty(str) ? res.StatusCode.ToString() : str;

			throw new HttpRequestException(String.Format("{0} Error {1}", (Int32)res.StatusCode, str));
		}
		/// <summary>
		/// Parses the reply body as JSON into T; the template overload below serves anonymous
		/// types, which have no name to write as a type argument.
		/// </summary>
		public async Task<T> Fetch<T>(String requestUrl, HttpMethod method = null, HttpContent content = null) {
			return JsonConvert.DeserializeObject<T>(await Fetch(requestUrl, method, content));
		}
		public async Task<T> Fetch<T>(T template, String requestUrl, HttpMethod method = null, HttpContent content = null) where T : class {
			return JsonConvert.DeserializeAnonymousType<T>(await Fetch(requestUrl, method, content), template);
		}

		/// <summary>
		/// Sends the request and on any 4xx status retries once with credentials; the retried
		/// response, successful or not, is returned for Fetch to judge. Paths are normalized so
		/// "api/device/net" and "/api/device/net/" both become "/api/device/net", which is also the
		/// uri string hashed into the Digest response.
		/// </summary>
		private async Task<HttpResponseMessage> FetchInternal(String requestUrl, HttpMethod method = null, HttpContent content = null) {
			// Normalize the requestUrl
			requestUrl = "/" + requestUrl.Trim('/');

			// We need to clone the content so we can do a multi-step fetch
			HttpContent contentClone = null;
			// Buffered as bytes because an HttpRequestMessage can be sent only once; the retry
			// builds a new message whose body comes from this copy.
			if (content != null) {
				var bytes = await content.ReadAsByteArrayAsync();
				contentClone = new ByteArrayContent(bytes);
			}

			var req = new HttpRequestMessage(method, requestUrl);
			req.Content = content;

			var res = await _client.SendAsync(req);

			// Any 4xx status triggers the retry, not only 401, and this happens even when a stored
			// Authorization header was already sent.
			if (((Int32)res.StatusCode) / 100 == 4) {
				// We need to re-try the request with authentication credentials
				// We try Digest first, followed by Basic
				//https://tools.ietf.org/html/rfc2617
				var authH = res.Headers.WwwAuthenticate;
				// Picks out each token and its optional quoted or bare value, e.g. Digest
				// realm="r", nonce="n", qop="auth" yields Digest with no value, realm r, nonce n
				// and qop auth. Grouping by name keeps only the first value of a repeated name.
				var authHD = Regex.Matches(authH.ToString(), "(\\w+)(?:=(?:\"(?<v>[^\"]*)\"|(?<v>[^\\s,]*)))?")
					.Cast<Match>()
					.GroupBy(t => t.Groups[1].Value);
				var authParams = authHD.ToDictionary(
					t => t.Key,
					t => t.First().Groups["v"].Success ? t.First().Groups["v"].Value : null
				);

				// With no WWW-Authenticate header the text is empty, no Digest key exists, and
				// Basic is used.
				if (authParams.ContainsKey("Digest")) {
					var realm = authParams.ContainsKey("realm") ? authParams["realm"] : null;
					var opaque = authParams.ContainsKey("opaque") ? authParams["opaque"] : null;
					var nonce = authParams.ContainsKey("nonce") ? authParams["nonce"] : null;
					// Takes the first offered option, so "auth,auth-int" becomes "auth".
					var qop = authParams.ContainsKey("qop") ? authParams["qop"]?.Split(',')[0] : null;
					var nc = authParams.ContainsKey("nc") ? authParams["nc"] : "00000001";
					var algo = authParams.ContainsKey("algorithm") ? authParams["algorithm"] : "MD5";
					// Without a server cnonce, the 32 hex digits of a fresh GUID serve as the
					// client nonce.
					var cnonce = authParams.ContainsKey("cnonce") ? authParams["cnonce"] : Guid.NewGuid().ToString().Replace("-", String.Empty);

					// The response hashes HA1 (user, realm and password) with the nonce and HA2
					// (method and uri). When qop is present, nc, cnonce and qop sit between them,
					// and every hash is lowercase hex.
					var HA1 = HashMd5(Encoding.UTF8.GetBytes(Username + ":" + realm + ":" + Password));
					var HA2 = HashMd5(Encoding.UTF8.GetBytes(method.Method + ":" + requestUrl));

					var resp = qop == null
						? HA1 + ":" + nonce + ":" + HA2
						: HA1 + ":" + nonce + ":" + nc + ":" + cnonce + ":" + qop + ":" + HA2;
					resp = HashMd5(Encoding.UTF8.GetBytes(resp));

					// nc is the only bare value; all the others are wrapped in double quotes.
					var dparams = new List<String>{
						"username=\"" + Username + "\"",
						"realm=\"" + realm + "\"",
						"nonce=\"" + nonce + "\"",
						"uri=\"" + requestUrl + "\"",
						"response=\"" + resp + "\"",
						"algorithm=\"" + algo + "\"",
						"opaque=\"" + opaque + "\"",
						"qop=\"" + qop + "\"",
						"cnonce=\"" + cnonce + "\"",
						"nc=" + nc,
					};

					var header = String.Join(", ", dparams);

					var au = new AuthenticationHeaderValue("Digest", header);

					req = new HttpRequestMessage(method, requestUrl);
					req.Content = contentClone;
					req.Headers.Authorization = au;

					res = await _client.SendAsync(req);

					if (res.IsSuccessStatusCode) {
						// Kept as the default header so later requests send it up front. On
						// failure nothing is stored, and Fetch throws using the retried reply.
						_client.DefaultRequestHeaders.Authorization = au;
						this.Authentication = RtspAuthentication.Digest;
					}
				}
				else {
					// Basic credentials are "username:password" in UTF-8, Base64 encoded.
					var creds = Convert.ToBase64String(Encoding.UTF8.GetBytes(Username + ":" + Password));

					var au = new AuthenticationHeaderValue("Basic", creds);

					req = new HttpRequestMessage(method, requestUrl);
					req.Content = contentClone;
					req.Headers.Authorization = au;

					res = await _client.SendAsync(req);

					if (res.IsSuccessStatusCode) {
						_client.DefaultRequestHeaders.Authorization = au;
						this.Authentication = RtspAuthentication.Basic;
					}
				}

			}

			return res;
		}

		public void Dispose() {
			// Clears the credentials and the stored header before disposing the HttpClient.
			this.Disconnect();
			_client.Dispose();
		}

		/// <summary>
		/// Lowercase hex without separators: 32 characters for MD5, 40 for SHA-1.
		/// </summary>
		static String HashMd5(Byte[] value) {
			return BitConverter.ToString(MD5.Create().ComputeHash(value)).Replace("-", String.Empty).ToLower();
		}
		static String HashSha1(Byte[] value) {
			return BitConverter.ToString(SHA1.Create().ComputeHash(value)).Replace("-", String.Empty).ToLower();
		}
	}

	public static class JsonContent {
		/// <summary>
		/// Serializes to compact JSON with ISO dates and no type names, dropping null members only
		/// when ignoreNull is set. It wraps the result as application/json in UTF-8 unless another
		/// encoding is given.
		/// </summary>
		public static StringContent From(Object source, Encoding encoding = null, Boolean ignoreNull = false) {
			var json = JsonConvert.SerializeObject(source, Formatting.None, new JsonSerializerSettings {
				NullValueHandling = ignoreNull ? NullValueHandling.Ignore : NullValueHandling.Include,
				DateFormatHandling = DateFormatHandling.IsoDateFormat,
				TypeNameHandling = TypeNameHandling.None,
			});
			return new StringContent(json, encoding ?? Encoding.UTF8, "application/json");
		}
	}

}
