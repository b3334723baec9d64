/*
 * Runs the Torrenex station form end to end against a Python shopfloor server and reads the labels
 * that the BarTender stub writes to the console. Shopfloor is a shared xunit class fixture. Its
 * constructor starts the server, switches the working directory to the test binaries, sends
 * Console.Out to a StringWriter, and then polls until the server answers. Station raises the
 * form's own Load, KeyPress and FormClosing handlers, so scans arrive one key at a time. Output is
 * never cleared between tests, so each test counts the labels already printed and waits for the
 * next one.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Torrenex
{
    // Starts the shopfloor stand-in for the tests and catches the labels the BarTender stand-in prints.
    public class Shopfloor : IDisposable
    {
        /// <summary>
        /// The BarTender Engine(true) constructor starts a BarTender process, but this stub ignores
        /// the argument and starts nothing.
        /// </summary>
        static readonly string Stubs = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs");
        public readonly JObject WorkOrder = JObject.Parse(File.ReadAllText(Path.Combine(Stubs, "shopfloor.json")));
        public readonly StringWriter Output = new StringWriter();
        readonly HttpClient client = new HttpClient();
        Process server;

        public Shopfloor()
        {
            Start();
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            Console.SetOut(Output);
            // The loop retries every 100 ms, up to 100 extra tries. At i == 100 the filter is
            // false, so the last error escapes and the fixture fails.
            for (int i = 0; ; i++)
            {
                try
                {
                    OpenCarton();
                    break;
                }
                catch when (i < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Start()
        {
            server = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Stubs, "shopfloor.py") + "\"") { UseShellExecute = false });
        }

        public JToken Post(string route, JObject body)
        {
            // Blocks on the async calls. Any status other than success throws, and only the
            // reply's "data" member is returned.
            HttpResponseMessage reply = client.PostAsync(ConfigurationManager.AppSettings["Host"] + "/shopfloor/carton/" + route + "/", new StringContent(body.ToString(), Encoding.UTF8, "application/json")).Result;
            return JObject.Parse(reply.EnsureSuccessStatusCode().Content.ReadAsStringAsync().Result)["data"];
        }

        public JToken OpenCarton()
        {
            return Post("getCartonOpenByWO", new JObject { ["wo"] = WorkOrder["WONumber"] });
        }

        public string[] Labels()
        {
            // Console.SetOut wraps the writer in a synchronized writer that locks on itself, so
            // holding this lock keeps prints out while the text is read.
            lock (Console.Out)
            {
                // Anything before the first marker is skipped. For example, "x Label printed on P,
                // copies: 1 lblA=1" gives one label, "P, copies: 1 lblA=1".
                return Output.ToString().Split(new[] { "Label printed on " }, StringSplitOptions.None).Skip(1).ToArray();
            }
        }

        // Waits for the label after the first `before` ones: its substrings, and its printer line as "printer".
        public Dictionary<string, string> NextLabel(int before)
        {
            // If no new label appears after about 10 s, the indexing below throws
            // IndexOutOfRangeException.
            for (int i = 0; i < 100 && Labels().Length <= before; i++)
            {
                Thread.Sleep(100);
            }
            string[] lines = Labels()[before].Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // The key is the text before the first '=' and the value is the rest, so values may
            // contain '='. A repeated key throws.
            Dictionary<string, string> label = lines.Where(l => l.Contains("=")).ToDictionary(l => l.Split('=')[0], l => l.Substring(l.IndexOf('=') + 1));
            // This is the text after the marker, for example "P, copies: 1", so the printer name
            // and copy count are checked together.
            label["printer"] = lines[0];
            return label;
        }

        public void Dispose()
        {
            // Start can run the server again after this, as the waiting test does.
            server.Kill();
        }
    }

    // The form as Main makes it, with its Load, KeyPress and FormClosing raised through its own handlers.
    class Station : Torrenex
    {
        public Station()
        {
            OnLoad(EventArgs.Empty);
        }

        public void Scan(params string[] codes)
        {
            // Each code is followed by a carriage return, so "AB" becomes the keys 'A', 'B', '\r'.
            foreach (char key in string.Concat(codes.Select(code => code + "\r")))
            {
                OnKeyPress(new KeyPressEventArgs(key));
            }
        }

        public void CloseWindow()
        {
            OnFormClosing(new FormClosingEventArgs(CloseReason.UserClosing, false));
        }
    }

    public class StationTests : IClassFixture<Shopfloor>
    {
        readonly Shopfloor shopfloor;

        public StationTests(Shopfloor shopfloor)
        {
            this.shopfloor = shopfloor;
        }

        [Fact]
        public void TwoScansPrintTheOpenCartonsLabel()
        {
            string carton = (string)shopfloor.OpenCarton()["cartonSn"];
            int before = shopfloor.Labels().Length;
            new Station().Scan("TX1FULL0001", "TX1FULL0002");
            Dictionary<string, string> label = shopfloor.NextLabel(before);
            Assert.Equal(ConfigurationManager.AppSettings["Printer"] + ", copies: 1", label["printer"]);
            foreach (string field in new[] { "ModelName", "CodeAffiliate", "CodeUPC", "CartonGTIN" })
            {
                Assert.Equal((string)shopfloor.WorkOrder["Product"][field], label["lbl" + field]);
            }
            Assert.Equal(carton, label["lblCartonID"]);
            Assert.Equal("TX1FULL0001", label["lblGift1"]);
            Assert.Equal("TX1FULL0002", label["lblGift2"]);
        }

        [Fact]
        public void TheStationWaitsForTheShopfloorServerAtStart()
        {
            // Kills the shared server and restarts it 10 s later on another thread. The station
            // must keep retrying, and later tests find the server up again.
            shopfloor.Dispose();
            int before = shopfloor.Labels().Length;
            new Thread(() => { Thread.Sleep(10000); shopfloor.Start(); }).Start();
            new Station().Scan("TX1WAIT0001", "TX1WAIT0002");
            Assert.Equal("TX1WAIT0002", shopfloor.NextLabel(before)["lblGift2"]);
        }

        [Fact]
        public void AfterAPrintedCartonTheNextCartonIsFilled()
        {
            int before = shopfloor.Labels().Length;
            Station station = new Station();
            station.Scan("TX1NEXT0001", "TX1NEXT0002");
            string first = shopfloor.NextLabel(before)["lblCartonID"];
            // The second label is the one after the first, so this waits for index before + 1.
            station.Scan("TX1NEXT0003", "TX1NEXT0004");
            Dictionary<string, string> second = shopfloor.NextLabel(before + 1);
            Assert.NotEqual(first, second["lblCartonID"]);
            Assert.Equal("TX1NEXT0003", second["lblGift1"]);
            Assert.Equal("TX1NEXT0004", second["lblGift2"]);
        }

        [Fact]
        public void ACartonHoldingOneGiftPrintsAfterOneScan()
        {
            JToken carton = shopfloor.OpenCarton();
            // Puts one gift into the open carton directly through the server, so one scan from the
            // station fills it.
            shopfloor.Post("inputGiftToCarton", new JObject { ["wo"] = shopfloor.WorkOrder["WONumber"], ["cartonSn"] = carton["cartonSn"], ["giftSn"] = "TX1HELD0001" });
            int before = shopfloor.Labels().Length;
            new Station().Scan("TX1HELD0002");
            Dictionary<string, string> label = shopfloor.NextLabel(before);
            Assert.Equal((string)carton["cartonSn"], label["lblCartonID"]);
            Assert.Equal("TX1HELD0001", label["lblGift1"]);
            Assert.Equal("TX1HELD0002", label["lblGift2"]);
        }

        [Fact]
        public void OnlyScansThatKeepTheRulesAreSent()
        {
            int before = shopfloor.Labels().Length;
            // The test expects the wrong prefix, the short code and the repeated code to be
            // dropped. It also expects "tx1-rule.0003" to arrive as "TX1RULE0003".
            new Station().Scan("AB1RULE0001", "TX1RULE01", "TX1RULE0002", "TX1RULE0002", "tx1-rule.0003");
            Dictionary<string, string> label = shopfloor.NextLabel(before);
            Assert.Equal("TX1RULE0002", label["lblGift1"]);
            Assert.Equal("TX1RULE0003", label["lblGift2"]);
        }

        [Fact]
        public void ClosingTheWindowClosesTheLabelAndStopsTheEngine()
        {
            Station station = new Station();
            // Compares raw text by character length, because the Close and Stop lines are not
            // labels.
            int before = shopfloor.Output.ToString().Length;
            station.CloseWindow();
            string said = shopfloor.Output.ToString().Substring(before);
            Assert.Contains("Label closed: ", said);
            Assert.Contains("BarTender engine stopped", said);
        }
    }
}
