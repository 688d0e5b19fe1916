/*
 * Wraps one discovered device and the HaloClient built for its endpoint, exposing change-notifying
 * properties for UI binding. Connect logs in, falling back to a password derived from Mac when
 * none is given, then Refresh loads users, network info and RTSP authentication, and a background
 * worker polls the device's config every 15 seconds. Most request methods call ConnectionCheck
 * first and then forward a single request to the client. Dispose clears the session state, stops
 * the health loop and raises ConnectionChanged with false.
 */
using Renlerex.App.Base;
using Renlerex.Halo.Client;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace Renlerex.Halo.SetupTool.Data
{
    public class HaloDevice : NotifyBase
    {
        /// <summary>
        /// Client is created from this value once in the constructor, so setting Endpoint later
        /// does not change where requests go.
        /// </summary>
        private IPEndPoint _endpoint;
        public IPEndPoint Endpoint
        {
            get => _endpoint;
            set => SetNotify(ref _endpoint, value);
        }
        private string _displayName;
        public string DisplayName
        {
            get => _displayName;
            set => SetNotify(ref _displayName, value);
        }

        /// <summary>
        /// Set by the scanner to the advertised service name.
        /// </summary>
        private string _name;
        public string Name
        {
            get => _name;
            set => SetNotify(ref _name, value);
        }

        private string _mac;
        public string Mac
        {
            get => _mac;
            set => SetNotify(ref _mac, value);
        }

        /// <summary>
        /// Only set inside this class: true after a login succeeds, false after Dispose, a failed
        /// Connect or a failed health check.
        /// </summary>
        private bool _connected;
        public bool Connected
        {
            get => _connected;
            private set => SetNotify(ref _connected, value);
        }

        private HaloUser _currentUser;
        public HaloUser CurrentUser
        {
            get => _currentUser;
            private set => SetNotify(ref _currentUser, value);
        }

        /// <summary>
        /// Keyed by user name; ToDictionary throws if the device reports two users with the same
        /// name.
        /// </summary>
        private IDictionary<string, HaloUser> _users;
        public IDictionary<string, HaloUser> Users
        {
            get => _users;
            private set => SetNotify(ref _users, value);
        }

        private HaloNetInfo _net;
        public HaloNetInfo Net
        {
            get => _net;
            private set => SetNotify(ref _net, value);
        }

        private RtspAuthentication? _authentication;
        public RtspAuthentication? Authentication
        {
            get => _authentication;
            private set => SetNotify(ref _authentication, value);
        }

        /// <summary>
        /// A public delegate field rather than an event. It is raised with true after Connect,
        /// false from Dispose, or the exception when a connect or health check fails.
        /// </summary>
        public EventHandler<ConnectionChangedEventArgs> ConnectionChanged;

        protected HaloClient Client { get; }

        public HaloDevice(IPEndPoint endpoint)
        {
            Endpoint = endpoint;
            Connected = false;
            Client = new HaloClient(Endpoint);
        }

        /// <summary>
        /// Uppercases Mac and keeps only A–F and digits, for example "00-1a-2b-3c-4d-5e" becomes
        /// "001A2B3C4D5E"; a null Mac gives null.
        /// </summary>
        private string _GetDefaultPassword()
        {
            var mac = Mac;
            if (null != mac)
                mac = new string(mac.ToUpper().Where(c => (('A' <= c && c <= 'F') || char.IsNumber(c))).ToArray());
            return mac;
        }

        public async Task Connect(string user, string pass)
        {
            try
            {
                // Reconnecting first tears down the old session, which cancels its health worker
                // and raises ConnectionChanged(false) before the new attempt.
                if (Connected)
                    Dispose();

                if (string.IsNullOrEmpty(pass))
                    pass = _GetDefaultPassword();

                await _ConnectInternal(user, pass);
                ConnectionChanged?.Invoke(this, new ConnectionChangedEventArgs(true));
            }
            catch (Exception e)
            {
                // Resetting Connected makes ConnectionCheck reject further requests; listeners are
                // notified before the exception goes back to the caller.
                Connected = false;
                ConnectionChanged?.Invoke(this, new ConnectionChangedEventArgs(e));
                throw e;
            }
        }

        private async Task _ConnectInternal(string user, string pass)
        {
            var u = await Client.Connect(user, pass);
            // Connected must be true before Refresh, because Refresh's ConnectionCheck would throw
            // otherwise; if Refresh fails, Connect's catch sets it back to false.
            Connected = true;
            await Refresh();
            CurrentUser = u;

            // A new worker is made on every login; the previous one was cancelled by Dispose in
            // Connect.
            _bgHealthCheck = new BackgroundWorker();
            _bgHealthCheck.WorkerSupportsCancellation = true;
            _bgHealthCheck.DoWork += _bgHealthCheck_DoWork;
            _bgHealthCheck.RunWorkerAsync();
        }

        private BackgroundWorker _bgHealthCheck;
        private async void _bgHealthCheck_DoWork(object sender, DoWorkEventArgs e)
        {
            // The loop ends once Connected is false, which a failed fetch here or Dispose sets, or
            // once Dispose has cancelled its worker.
            var worker = (BackgroundWorker)sender;
            while (Connected && !worker.CancellationPending)
            {
                try
                {
                    await Client.Fetch("/api/config/");
                    await Task.Delay(15 * 1000);
                }
                catch (Exception ex)
                {
                    // A fetch that fails after Dispose cancelled this worker, as one in flight does
                    // once Dispose drops the credentials, belongs to the ended session and must not
                    // end a new one. Any other fetch error is treated as a lost connection and ends
                    // the loop on its next check.
                    if (worker.CancellationPending)
                        break;
                    Connected = false;
                    ConnectionChanged?.Invoke(this, new ConnectionChangedEventArgs(ex));
                }
            }
        }

        /// <summary>
        /// Both requests finish before any property is assigned, so a failure in either leaves the
        /// previous Users and Net untouched.
        /// </summary>
        public async Task Refresh()
        {
            ConnectionCheck();
            var users = await Client.GetUsers();
            var dict = users.ToDictionary(usr => usr.Name);
            var net = await Client.GetNetInfo();
            Users = dict;
            Net = net;
            Authentication = Client.Authentication;
        }
        /// <summary>
        /// Sends the current Net object, so callers edit the instance loaded by Refresh and then
        /// save it.
        /// </summary>
        public Task SaveNet()
        {
            ConnectionCheck();
            return Client.Save(Net);
        }

        public Uri GetBaseUri(bool includeCredentials = false)
        {
            // UriBuilder's default http scheme is used with the client's host and port, and with the
            // logged-in credentials when they are asked for.
            var build = new UriBuilder
            {
                Host = Client.Endpoint.Address.ToString(),
                Port = Client.Endpoint.Port
            };
            if (includeCredentials)
            {
                build.UserName = Client.Username;
                build.Password = Client.Password;
            }
            return build.Uri;
        }
        public Uri GetStreamUri(bool includeCredentials = false)
        {
            var baseUri = GetBaseUri(includeCredentials);
            // The leading slash makes this an absolute path, replacing any path on the base URI.
            return new Uri(baseUri, "/api/gfx/stream.jpeg");
        }

        public Task<string[]> GetAvailableLogs()
        {
            ConnectionCheck();
            return Client.Fetch<string[]>("/api/logs");
        }
        public Task<string> GetLog(string logName)
        {
            ConnectionCheck();
            // logName is inserted into the path exactly as given.
            return Client.Fetch($"/api/logs/{logName}");
        }

        public Task<string> GetIfconfig()
        {
            ConnectionCheck();
            return Client.Fetch("/api/device/exec?command=ifconfig");
        }
        public Task<string> GetDhcpcd()
        {
            ConnectionCheck();
            return Client.Fetch("/api/device/net?advanced=true");
        }

        public async Task<string> ChangePassword(string username, string password)
        {
            ConnectionCheck();
            var content = JsonContent.From(new { password });
            // The new password is posted as a JSON object with a single password field.
            var res = await Client.Fetch($"/api/device/users/{username}", HttpMethod.Post, content);
            // When the logged-in user's own password changes, the session logs in again with the
            // new one; if that fails, this method throws even though the change was already
            // posted.
            if (CurrentUser.Name == username)
                await Connect(username, password);
            return res;
        }

        public Task<string> SaveDhcpcd(string dhcpcd)
        {
            ConnectionCheck();
            // Sends the raw text to the same endpoint that GetDhcpcd reads from.
            var content = new StringContent(dhcpcd, System.Text.Encoding.UTF8, "application/text");
            return Client.Fetch($"/api/device/net?advanced=true", HttpMethod.Post, content);
        }

        public Task<string> SaveServerconf(string serverconf)
        {
            ConnectionCheck();
            var content = new StringContent(serverconf, System.Text.Encoding.UTF8, "application/json");
            return Client.Fetch("/api/config", HttpMethod.Post, content);
        }

        public async Task<string> UploadPackage(byte[] data, string key, bool force = false)
        {
            ConnectionCheck();
            // Unless force is set, the device is asked first and the upload is refused with
            // NotSupportedException while an upgrade is pending.
            if (!force)
            {
                var upkPending = await Client.Fetch<bool>("/api/upk", HttpMethod.Get);
                if (upkPending)
                    throw new NotSupportedException("Device has a pending upgrade");
            }
            return await Client.UploadPackage(data, key);
        }

        public Task<string> GetServerconf()
        {
            ConnectionCheck();
            return Client.Fetch("/api/config");
        }

        public Task<string> GetKey()
        {
            ConnectionCheck();
            return Client.GetSecurityKey();
        }

        public Task<string> Reboot(bool softReboot, string key)
        {
            ConnectionCheck();
            // Builds command=soft-reboot or command=reboot and appends the key with surrounding
            // quotes trimmed, so a key of "k1" in quotes is sent as verify=k1.
            return Client?.Fetch($"/api/device/exec?command={(softReboot ? "soft-" : "")}reboot&verify=" + key.Trim('"', '\''));
        }

        /// <summary>
        /// Throws HttpRequestException so callers can handle this the same way as a network
        /// failure.
        /// </summary>
        public void ConnectionCheck()
        {
            if (!Connected)
                throw new HttpRequestException("Not connected");
        }

        public void Dispose()
        {
            CurrentUser = null;
            Net = null;
            Connected = false;
            Authentication = null;
            // Connected is already false here, so the health loop also ends at its next check.
            _bgHealthCheck?.CancelAsync();
            _bgHealthCheck = null;
            Client.Disconnect();
            ConnectionChanged?.Invoke(this, new ConnectionChangedEventArgs(false));
        }
    }
}
