using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json;
using Xunit;

namespace MarketProject.Excel.Tests
{
    /// <summary>
    /// Runs the market server stand-in on a free port of 127.0.0.1 with the tests' own data file, and logs
    /// the sheet in once: the RTD server starts once per process, so the order of the logins lives here.
    /// </summary>
    public class MarketServerFixture : IDisposable
    {
        #region Public Fields

        public const string Email = "trader@example.com";
        public const string Password = "secret";
        public readonly string DataFile = Path.GetTempFileName();
        public readonly string Url = $"http://127.0.0.1:{FreePort()}";
        public readonly Lazy<List<string>> Statuses;

        #endregion

        private Process server;

        public MarketServerFixture()
        {
            WriteData(12.5);
            StartServer();

            // a URL where nothing listens, then a wrong password, then the right one, as the user corrects the sheet;
            // then a URL where nothing listens once more, and the right one again
            var nowhere = $"http://127.0.0.1:{FreePort()}";
            // Built on first use by whichever test runs first, since xUnit fixes no order between
            // them; the RTD server keeps its state per process, so both tests share this sequence.
            Statuses = new Lazy<List<string>>(() =>
            {
                var statuses = new List<string> { (string)RtdLogin.Login(nowhere, Email, Password) };
                foreach (var (url, password) in new[] { (Url, "wrong"), (Url, Password), (nowhere, Password), (Url, Password) })
                {
                    // This value only satisfies definite assignment; the lambda overwrites it on
                    // its first call.
                    string status = statuses.Last();
                    // Repeats the login until its status differs from the previous one; after 15
                    // seconds the unchanged status is added and the assertion on the list fails.
                    Until(() => (status = (string)RtdLogin.Login(url, Email, password)) != statuses.Last());
                    statuses.Add(status);
                }
                return statuses;
            });
        }

        public void StartServer()
        {
            // E.g. ...\tests\ExcelRTD.Tests\bin\Debug\net48\ becomes
            // ...\stubs\MarketServer\bin\Debug\net10.0\.
            var serverDirectory = AppDomain.CurrentDomain.BaseDirectory
                .Replace(Path.Combine("tests", "ExcelRTD.Tests"), Path.Combine("stubs", "MarketServer")).Replace("net48", "net10.0");
            server = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(serverDirectory, "MarketServer.dll")}\" --urls {Url} --data \"{DataFile}\"") { UseShellExecute = false });
            // Waits until the port accepts connections; after 15 seconds it goes on regardless.
            Until(() => { try { new TcpClient("127.0.0.1", new Uri(Url).Port).Close(); return true; } catch (SocketException) { return false; } });
        }

        public void WriteData(double price)
        {
            File.WriteAllText(DataFile, JsonConvert.SerializeObject(new
            {
                accounts = new[] { new { email = Email, password = Password } },
                assets = new[]
                {
                    new { name = "Bonds", onClickJson = "{}", isDisplay = false, matrix = new object[][] { new object[] { "", "Yield" }, new object[] { "", 4.1 } } },
                    new { name = "Stocks", onClickJson = "{}", isDisplay = true, matrix = new object[][] { new object[] { "", "Symbol", "Price" }, new object[] { "", "ACME", price } } }
                }
            }));
        }

        /// <summary>
        /// Waits, as Excel's recalculations do, until the condition holds or some seconds have passed.
        /// </summary>
        public static void Until(Func<bool> condition)
        {
            // Returns silently on timeout; the caller's later assertion decides.
            for (var stop = DateTime.Now.AddSeconds(15); !condition() && DateTime.Now < stop;)
                Thread.Sleep(200);
        }

        private static int FreePort()
        {
            // Port 0 makes the system choose a free port; the listener is stopped so the server
            // can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void StopServer()
        {
            server.Kill();
            server.WaitForExit();
        }

        public void Dispose()
        {
            StopServer();
            File.Delete(DataFile);
        }
    }

    public class SheetTests : IClassFixture<MarketServerFixture>
    {
        private readonly MarketServerFixture fixture;

        public SheetTests(MarketServerFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void LoginReportsFailureDenialAndConnectionAsTheParametersChange()
        {
            Assert.Equal(new[] { "ConnectionFailed", "AccessDenied", "Connected", "ConnectionFailed", "Connected" }, fixture.Statuses.Value);

            // the server is down for longer than a reconnect countdown, and the sheet connects again once it is back
            fixture.StopServer();
            MarketServerFixture.Until(() => (string)RtdLogin.Login(fixture.Url, MarketServerFixture.Email, MarketServerFixture.Password) != "Connected");
            Thread.Sleep(5000);
            fixture.StartServer();
            MarketServerFixture.Until(() => (string)RtdLogin.Login(fixture.Url, MarketServerFixture.Email, MarketServerFixture.Password) == "Connected");
            Assert.Equal("Connected", RtdLogin.Login(fixture.Url, MarketServerFixture.Email, MarketServerFixture.Password));
        }

        [Fact]
        public void AssetsShowsTheDisplayedMatrixNumberedAndFollowsItsEdits()
        {
            Assert.Equal("Connected", fixture.Statuses.Value.Last());
            object[,] stocks = null;
            MarketServerFixture.Until(() => (stocks = RtdAssets.Assets("Stocks")).Length > 0);
            // The blank first column becomes the row number: "#" in the header, then "1" for the
            // first data row.
            Assert.Equal(new object[,] { { "#", "Symbol", "Price" }, { "1", "ACME", 12.5 } }, stocks);

            // Bonds arrives before Stocks, but is not to be displayed
            Assert.Empty(RtdAssets.Assets("Bonds"));
            Assert.Empty(RtdAssets.Assets("Unknown"));

            fixture.WriteData(13.75);
            // Equals compares the boxed doubles by value, where == on object would compare
            // references.
            MarketServerFixture.Until(() => Equals((stocks = RtdAssets.Assets("Stocks"))[1, 2], 13.75));
            Assert.Equal(new object[,] { { "#", "Symbol", "Price" }, { "1", "ACME", 13.75 } }, stocks);

            // a refused login lets the former connection go, so the edits stop reaching the sheet
            MarketServerFixture.Until(() => (string)RtdLogin.Login(fixture.Url, MarketServerFixture.Email, "wrong") == "AccessDenied");
            fixture.WriteData(15);
            // Three seconds span about three broadcasts of the server, any of which would have
            // carried 15.
            Thread.Sleep(3000);
            Assert.Equal(13.75, RtdAssets.Assets("Stocks")[1, 2]);
            // Logs in again so that the other test, which may run next, finds the sheet connected.
            MarketServerFixture.Until(() => (string)RtdLogin.Login(fixture.Url, MarketServerFixture.Email, MarketServerFixture.Password) == "Connected");
        }
    }
}
