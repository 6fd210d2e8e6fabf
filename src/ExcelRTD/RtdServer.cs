using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using ExcelDna.Integration.Rtd;
using MarketProject.Excel.Models;
using Newtonsoft.Json;
using System.Threading;
using System.Runtime.InteropServices;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.AspNetCore.Http.Connections.Client;
using System.Threading.Tasks;
using System.Timers;
using MarketProject.Excel.Enums;

namespace MarketProject.Excel
{
    /// <summary>
    /// Keeps one hub connection for the current login and forwards hub pushes to topics by name;
    /// the static fields are shared with the worksheet functions.
    /// </summary>
    [ComVisible(true)]
    [ProgId(ServerProgId)]
    public class RtdServer : ExcelRtdServer
    {
        #region Private Fields

        private List<Topic> _topics = new List<Topic>();
        /// <summary>
        /// Key 0 is preset to the login name in ServerStart, and each name keeps only the first
        /// topic id recorded for it.
        /// </summary>
        private Dictionary<int, string> topicNames = new Dictionary<int, string>();


        #endregion

        #region Public Fields

        public const string ServerProgId = "Rtd.Server";
        public const string loginTopicName = "Login";

        /// <summary>
        /// Written by the Login function and read by the timer; oldLogin holds the values the
        /// current connection was built from.
        /// </summary>
        public static LoginModel loginModel = new LoginModel();
        private static LoginModel oldLogin = new LoginModel();
        public static List<AssetsInfoModel> results = new List<AssetsInfoModel>();
        public static ConnectionStatusEnum connectionStatus = ConnectionStatusEnum.Disconnected;
        private System.Timers.Timer recoTimer;
        private HubConnection hubConnection;

        #endregion

        #region RTD Overrides

        /// <summary>
        /// This will be called first, connections to SignalR Server and the UDF Function will be established here.
        /// </summary>
        protected override bool ServerStart()
        {
            // Must come before any status update so the login topic can be found by name.
            topicNames.Add(0, loginTopicName);

            // The flow goes like following
            // ServerStart > ConnectData > DisconnectData > ServerTerminate;

            // Reconnect
            recoTimer = new System.Timers.Timer();
            recoTimer.Elapsed += recoEvent;
            // Each tick only checks for changed login values; an unchanged login that failed is
            // not retried.
            recoTimer.Interval = 1000; // 1 seconds
            recoTimer.Enabled = true;

            UpdateConnectionStatus(ConnectionStatusEnum.Connecting);

            // The defaults are empty strings, so this wait happens only when Login set a null
            // email.
            try
            {
                // require connect parameters delay
                if (loginModel.Email is null)
                    Thread.Sleep(2000);

                // the reconnect timer connects again only when these parameters change
                oldLogin = new LoginModel { Url = loginModel.Url, Email = loginModel.Email, Password = loginModel.Password };
                // A failed authentication still returns true; only an exception makes this return
                // false.
                return ConnectToHub();
            }
            catch (Exception)
            {
                UpdateConnectionStatus(ConnectionStatusEnum.ConnectionFailed);
                return false;
            }
        }

        /// <summary>
        /// Runs on a pool thread. oldLogin is updated before connecting, so a login that fails is
        /// tried once, and a tick that overlaps a slow connect sees no change.
        /// </summary>
        private void recoEvent(object source, ElapsedEventArgs e)
        {
            // when parameters change, re-run
            if (oldLogin.CompareTo(loginModel) != 0)
            {
                oldLogin.Url = loginModel.Url;
                oldLogin.Email = loginModel.Email;
                oldLogin.Password = loginModel.Password;
                try
                {
                    ConnectToHub();
                }
                catch (Exception)
                {
                    UpdateConnectionStatus(ConnectionStatusEnum.ConnectionFailed);
                }
            }
        }

        /// <summary>
        /// Disposes the previous connection, posts the credentials, then builds and starts a new
        /// connection and blocks until the start ends. Errors from the request or the start
        /// propagate to the caller.
        /// </summary>
        private bool ConnectToHub()
        {
            // the connection of the former login parameters is let go, whatever this login gives
            Interlocked.Exchange(ref hubConnection, null)?.DisposeAsync();

            // A non-success HTTP status makes GetResponse throw, so it ends as ConnectionFailed
            // rather than AccessDenied.
            var isAuthenticated = AuthenticateUser(loginModel.Email, loginModel.Password, out Cookie returnedCookie);

            // if the authenticate success, connect to the server
            if (isAuthenticated)
            {
                // Handlers are attached before StartAsync so no push is missed. The matrix arrives
                // as JSON text of a 2D array, and isDisplay counts only when its text is exactly
                // True.
                var connection = new HubConnectionBuilder()
               .WithUrl($"{loginModel.Url}/hub/assets", options =>
               {
                   options.Cookies.Add(returnedCookie);
               })
               .Build();

                // Connection is shutting down
                connection.Closed += async (error) =>
                {
                    // a connection that a later login let go is not started again
                    if (connection != hubConnection)
                        return;

                    UpdateConnectionStatus(connection.State);

                    // Re-connect countdown, again after each failed attempt
                    while (connection == hubConnection && connection.State == HubConnectionState.Disconnected)
                    {
                        // Waits 0 to 4 whole seconds, picked again each attempt; for example Next
                        // returning 3 gives 3000 ms.
                        await Task.Delay(new Random().Next(0, 5) * 1000);
                        try
                        {
                            await connection.StartAsync();
                        }
                        catch (Exception)
                        {
                            // the server is still out of reach
                        }
                    }

                    // The loop also ends when another login replaced this connection; only the
                    // current one reports its state.
                    if (connection == hubConnection)
                        UpdateConnectionStatus(connection.State);
                };

                // Server sends data
                connection.On<object, object, object, object>("GetAssetsInfo", (nameObj, onClickJsonObj, matrixObj, isDisplay) =>
                {
                    // converts data to basic model
                    var assetInfo = new AssetsInfoModel
                    {
                        Name = nameObj.ToString(),
                        OnClickJson = onClickJsonObj.ToString(),
                        Matrix = JsonConvert.DeserializeObject<object[,]>(matrixObj.ToString()),
                        IsDisplay = isDisplay.ToString() == "True"
                    };

                    // process data
                    GetAssetsInfo(assetInfo);
                });

                // keep this connection, and let go one that another login made meanwhile
                Interlocked.Exchange(ref hubConnection, connection)?.DisposeAsync();

                // user connect and wait for server
                connection.StartAsync().Wait();

                UpdateConnectionStatus(connection.State);
            }
            else
            {
                // if authenticate failed, do not connect to the server
                UpdateConnectionStatus(ConnectionStatusEnum.AccessDenied);
            }
            return true;
        }

        /// <summary>
        /// Reconnecting is shown as Connecting; any other state falls back to Disconnected.
        /// </summary>
        private void UpdateConnectionStatus(HubConnectionState state)
        {
            ConnectionStatusEnum newConnectionStatus = ConnectionStatusEnum.Disconnected;
            switch (state)
            {
                case HubConnectionState.Connected: newConnectionStatus = ConnectionStatusEnum.Connected; break;
                case HubConnectionState.Connecting: newConnectionStatus = ConnectionStatusEnum.Connecting; break;
                case HubConnectionState.Disconnected: newConnectionStatus = ConnectionStatusEnum.Disconnected; break;
                case HubConnectionState.Reconnecting: newConnectionStatus = ConnectionStatusEnum.Connecting; break;
            }
            UpdateConnectionStatus(newConnectionStatus);
        }

        /// <summary>
        /// Update connection status to rtd login topic.
        /// </summary>
        private void UpdateConnectionStatus(ConnectionStatusEnum newConnectionStatus)
        {
            connectionStatus = newConnectionStatus;
            // A missing name gives the default key 0, the id preset in ServerStart. With no
            // connected topic, only the static status changes.
            var connectionTopicId = topicNames.FirstOrDefault(x => x.Value == loginTopicName).Key;
            var connectionTopic = _topics.FirstOrDefault(x => x.TopicId == connectionTopicId);

            if (!(connectionTopic is null))
            {
                connectionTopic.UpdateValue(connectionStatus);
            }
        }

        /// <summary>
        /// Handle data from SignalR server
        /// </summary>
        private void GetAssetsInfo(AssetsInfoModel assetsInfo)
        {
            // cache running data, when data incoming
            var result = results.FirstOrDefault(x => x.Name == assetsInfo.Name);
            // Entries are updated in place, so Assets sees the new matrix without the list
            // changing.
            if (result != null)
            {
                result.Matrix = assetsInfo.Matrix;
                result.OnClickJson = assetsInfo.OnClickJson;
                result.IsDisplay = assetsInfo.IsDisplay;
            }
            else
            {
                // if no data exist, init
                results.Add(new AssetsInfoModel { Name = assetsInfo.Name, IsDisplay = assetsInfo.IsDisplay, Matrix = assetsInfo.Matrix, OnClickJson = assetsInfo.OnClickJson });
            }

            // A push for a name that no cell requested is cached but notifies no topic.
            List<int> topicIds = topicNames.Where(x => x.Value == assetsInfo.Name).Select(n => n.Key).ToList();

            // comunicate to UDF function, with the name that being used by function.
            List<Topic> assetTopics = _topics.Where(x => topicIds.Contains(x.TopicId)).ToList();
            if (assetTopics.Count > 0)
            {
                assetTopics.ForEach(delegate (Topic topic)
                {
                    // The topic value is the JSON text. Its change makes Excel recalculate Assets,
                    // which reads the cached matrix itself.
                    topic.UpdateValue(JsonConvert.SerializeObject(assetsInfo.Matrix));
                });
            }
        }

        /// <summary>
        /// Authenticate user
        /// </summary>
        private static bool AuthenticateUser(string email, string password, out Cookie authCookie)
        {
            // Reads the address from loginModel at call time, not from a parameter.
            var request = WebRequest.Create($"{loginModel.Url}/Account/Login") as HttpWebRequest;
            request.Method = "POST";
            request.ContentType = "application/json";
            request.CookieContainer = new CookieContainer();

            var data = new LoginAccountModel
            {
                Email = email,
                Password = password
            };
            using (var streamWriter = new StreamWriter(request.GetRequestStream()))
            {
                streamWriter.Write(JsonConvert.SerializeObject(data));
            }
            using (var response = request.GetResponse() as HttpWebResponse)
            {
                // Success depends only on the ASP.NET Core Identity cookie being present; that
                // cookie is then sent on the hub connection.
                authCookie = response.Cookies[".AspNetCore.Identity.Application"];
            }

            if (authCookie != null)
            {
                // authentication succesful			
                return true;
            }
            else
            {
                // authentication failed
                return false;
            }
        }

        /// <summary>
        /// RTD calls this when it needs values.
        /// </summary>
        protected override object ConnectData(Topic topic, IList<string> topicInfo, ref bool newValues)
        {
            // Each entry is a name. A name not seen before is mapped to this topic id, and any
            // name but Login gets an empty cache entry, so Assets returns an empty array until
            // data arrives.
            foreach (var cur_topicInfo in topicInfo)
            {
                if (!topicNames.Values.Contains(cur_topicInfo))
                    topicNames.Add(topic.TopicId, cur_topicInfo);

                if (cur_topicInfo != loginTopicName && results.Exists(x => x.Name == cur_topicInfo) == false)
                {
                    results.Add(new AssetsInfoModel { Name = cur_topicInfo });
                }
            }

            // Save the topic, we will notify Excel by calling UpdateValue on it when new data arrives from
            // the external source.
            _topics.Add(topic);
            // Null is the initial value; later values come through UpdateValue.
            return null;
        }

        /// <summary>
        /// Only the topic goes; its name stays in topicNames and its data stays in results.
        /// </summary>
        protected override void DisconnectData(Topic topic)
        {
            // Called when Excel no longer needs a topic
            _topics.Remove(topic);
        }

        #endregion
    }
}
