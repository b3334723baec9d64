/*
 * Runs a form that reads scanned gift serial numbers from key presses and packs them two to a
 * carton through a shopfloor HTTP service, printing a carton label with BarTender. On load it
 * fetches the product and the open carton for the station's work order, retrying every second
 * until the service answers OK. It then opens the label and starts a background loop. Key presses
 * queue serials under a lock. The loop posts the oldest serial with a generated weight, and when
 * the carton reaches two gifts it prints the label and fetches the next open carton.
 */
using Newtonsoft.Json;
using Seagull.BarTender.Print;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Torrenex
{
    /// <summary>
    /// Wraps the product reply, whose payload sits under a "data" key; the property names must
    /// match the JSON keys for Newtonsoft to fill them.
    /// </summary>
    public class GetData
    {
        public Data data { get; set; }
    }

    public class Data
    {
        public string WONumber { get; set; }
        public Product Product { get; set; }
    }

    /// <summary>
    /// CodeAASPV is the prefix a scanned serial must start with to be queued. The weight limits are
    /// sent as the step limits and, cut to whole numbers, bound the generated weight.
    /// </summary>
    public class Product
    {
        public string ModelName { get; set; }
        public string CodeAASPV { get; set; }
        public string CodeUPC { get; set; }
        public string CodeAffiliate { get; set; }
        public string CartonGTIN { get; set; }
        public double GiftWeightMin { get; set; }
        public double GiftWeightMax { get; set; }
    }

    public class GetCarton
    {
        public DataCarton data { get; set; }
    }

    /// <summary>
    /// giftSn lists the gifts already in the open carton; its length seeds the gift count.
    /// </summary>
    public class DataCarton
    {
        public string cartonSn { get; set; }
        public string[] giftSn { get; set; }
    }

    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Torrenex());
        }
    }

    public partial class Torrenex : Form
    {
        readonly string Host = ConfigurationManager.AppSettings["Host"];
        readonly string UserID = ConfigurationManager.AppSettings["UserID"];
        readonly string StationID = ConfigurationManager.AppSettings["StationID"];
        readonly string Printer = ConfigurationManager.AppSettings["Printer"];
        readonly HttpClient Client = new HttpClient();
        readonly Random Rd = new Random();
        Thread WorkerThread;
        /// <summary>
        /// The StationID setting split on '_': [0] is sent as line_id, [1] as station_name and [2]
        /// parsed as station_index, so the setting needs at least three parts. For example
        /// "L1_PACK_03" gives "L1", "PACK" and 3.
        /// </summary>
        string[] StationParts;
        GetData DataStored;
        GetCarton CartonStored;
        /// <summary>
        /// Holds keystrokes until Enter; LastInput keeps the last accepted serial so an immediate
        /// rescan is not queued twice.
        /// </summary>
        string DataInput = "";
        string LastInput = "";
        readonly List<string> GiftInput = new List<string>();
        /// <summary>
        /// Serials for the label being built; PrintCarton reads entries 0 and 1.
        /// </summary>
        readonly List<string> GiftPrint = new List<string>();
        int GiftQty;

        Engine engine;
        LabelFormatDocument label;

        public Torrenex()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Returns the status name and the body, for example "OK" for 200 and "NotFound" for 404.
        /// Network errors surface as exceptions from the callers' Wait and land in their catch
        /// blocks.
        /// </summary>
        async Task<string[]> Post(string url, string payload)
        {
            HttpResponseMessage message = await Client.PostAsync(url, new StringContent(payload, Encoding.UTF8, "application/json"));
            string res = await message.Content.ReadAsStringAsync();
            return new string[] { message.StatusCode.ToString(), res };
        }

        void GetProductInfo()
        {
            string payload;
            while (true)
            {
                try
                {
                    payload = "{\"data_type\":\"GET_PRODUCT_INFO\",\"dut_id\":\"none\",\"station_id\":\"" + StationID + "\",\"data\":null}";
                    // Running Post through Task.Run lets its awaits continue on the thread pool,
                    // so Wait does not deadlock when this runs on the UI thread during Load.
                    Task<string[]> Req = Task.Run(() => Post(Host + "/shopfloor/api/sendrecvdatasfc/", payload));
                    Req.Wait();
                    if (Req.Result[0].Equals("OK"))
                    {
                        DataStored = JsonConvert.DeserializeObject<GetData>(Req.Result[1]);
                        return;
                    }
                    else
                    {
                        Thread.Sleep(1000);
                    }
                } catch
                {
                    Thread.Sleep(1000);
                }
            }
        }

        /// <summary>
        /// Also runs on the worker thread after each printed carton. It resets GiftQty and seeds
        /// GiftPrint with the carton's first gift so the next label pairs that gift with the next
        /// scan.
        /// </summary>
        void GetCartonInfo()
        {
            string payload;
            while (true)
            {
                try
                {
                    payload = "{\"wo\":\"" + DataStored.data.WONumber + "\"}";
                    Task<string[]> Req = Task.Run(() => Post(Host + "/shopfloor/carton/getCartonOpenByWO/", payload));
                    Req.Wait();
                    if (Req.Result[0].Equals("OK"))
                    {
                        CartonStored = JsonConvert.DeserializeObject<GetCarton>(Req.Result[1]);
                        GiftQty = CartonStored.data.giftSn.Length;
                        if (GiftQty > 0)
                        {
                            GiftPrint.Add(CartonStored.data.giftSn[0]);
                        }
                        return;
                    }
                    else
                    {
                        Thread.Sleep(1000);
                    }
                } catch
                {
                    Thread.Sleep(1000);
                }
            }
        }

        void InputGift()
        {
            string payload;
            try
            {
                // The step time and the weight are random. The weight is a whole number in [min,
                // max) plus a fraction rounded to one place. For limits 350.7 and 360.2 it comes
                // from Next(350, 360), so 355 plus 0.4 gives 355.4.
                int totalTime = Rd.Next(999);
                double weight = Rd.Next((int)DataStored.data.Product.GiftWeightMin, (int)DataStored.data.Product.GiftWeightMax) + Math.Round(Rd.NextDouble(), 1);
                payload = "{\"station_name\":\"" + StationParts[1] + "\",\"line_id\":\"" + StationParts[0] + "\",\"station_index\":" + int.Parse(StationParts[2]).ToString() + ",\"wo\":\"" + DataStored.data.WONumber + "\",\"giftSn\":\"" + GiftInput[0] + "\",\"cartonSn\":\"" + CartonStored.data.cartonSn + "\",\"User\":\"" + UserID + "\",\"Description\":\"Scale\",\"Result\":true,\"TotalTime\":" + totalTime.ToString() + ",\"data\":[{\"id\":\"GiftWeight\",\"name\":\"Scale The Gift\",\"step_name\":\"Gift_Weight\",\"result\":\"PASS\",\"value\":\"" + weight.ToString() + "\",\"lower_limit\":\"" + DataStored.data.Product.GiftWeightMin.ToString() + "\",\"upper_limit\":\"" + DataStored.data.Product.GiftWeightMax.ToString() + "\",\"unit\":\"g\",\"time\":" + totalTime.ToString() + ",\"enable\":true}]}";
                Task<string[]> Req = Task.Run(() => Post(Host + "/shopfloor/carton/inputGiftToCarton/", payload));
                Req.Wait();
                // On any other status the gift stays at the head of the queue and Loop sends it
                // again.
                if (Req.Result[0].Equals("OK"))
                {
                    GiftPrint.Add(GiftInput[0]);
                    lock (GiftInput)
                    {
                        GiftInput.RemoveAt(0);
                    }
                    GiftQty++;
                    // Two gifts close the carton. If the carton started empty, the first gift
                    // gives a count of 1 and the second gives 2, which prints. If it already held
                    // one gift, the next accepted gift prints.
                    if (GiftQty > 1)
                    {
                        PrintCarton(CartonStored.data.cartonSn);
                        GiftPrint.Clear();
                        GetCartonInfo();
                    }
                }
                else
                {
                    Thread.Sleep(1000);
                }
            }
            catch
            {
                // Loop sends the gift again while it is still queued
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Fills the named substrings of the open label document and prints one copy. The label
        /// must be opened by First_Setup first, and GiftPrint needs at least two entries.
        /// </summary>
        void PrintCarton(string cartonSn)
        {
            label.SubStrings["lblModelName"].Value = DataStored.data.Product.ModelName;
            label.SubStrings["lblCodeAffiliate"].Value = DataStored.data.Product.CodeAffiliate;
            label.SubStrings["lblCodeUPC"].Value = DataStored.data.Product.CodeUPC;
            label.SubStrings["lblGift1"].Value = GiftPrint[0];
            label.SubStrings["lblGift2"].Value = GiftPrint[1];
            label.SubStrings["lblCartonID"].Value = cartonSn;
            label.SubStrings["lblCartonGTIN"].Value = DataStored.data.Product.CartonGTIN;
            label.Print();
        }

        /// <summary>
        /// Polls the queue every 100 ms and handles one serial per pass, so serials are posted in
        /// scan order.
        /// </summary>
        private void Loop()
        {
            while (true)
            {
                Thread.Sleep(100);
                if (GiftInput.Count > 0)
                {
                    InputGift();
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread, so the form stays blocked until both the product and carton
        /// requests succeed. If the label or printer setup throws, the worker is never started and
        /// queued serials are not sent.
        /// </summary>
        private void First_Setup(object obj, EventArgs arg)
        {
            StationParts = StationID.Split('_');
            GetProductInfo();
            GetCartonInfo();
            try
            {
                engine = new Engine(true);
                // Label.btw is looked up in the current working directory, not the executable's
                // folder.
                label = engine.Documents.Open(Directory.GetCurrentDirectory() + "\\Label.btw");
                engine.Window.Visible = false;
                label.PrintSetup.PrinterName = Printer;
                label.PrintSetup.IdenticalCopiesOfLabel = 1;
            }
            catch
            {
                MessageBox.Show("Error With Label File Or Printer");
                return;
            }
            WorkerThread = new Thread(Loop)
            {
                IsBackground = true
            };
            WorkerThread.Start();
        }

        private void Key_Pressed(object obj, KeyPressEventArgs arg)
        {
            // Only ASCII letters and digits are kept; any other key, apart from Enter, is dropped.
            if (((arg.KeyChar >= '0') && (arg.KeyChar <= '9')) || ((arg.KeyChar >= 'A') && (arg.KeyChar <= 'Z')) || ((arg.KeyChar >= 'a') && (arg.KeyChar <= 'z')))
            {
                DataInput += arg.KeyChar.ToString();
            }
            if (arg.KeyChar == '\r')
            {
                DataInput = DataInput.ToUpper();
                // A serial is queued only if, after upper-casing, it starts with the product
                // prefix, does not start with "0810", is longer than 9 characters and differs from
                // the last accepted one.
                if (DataInput.StartsWith(DataStored.data.Product.CodeAASPV) && !DataInput.StartsWith("0810") && DataInput.Length > 9 && !LastInput.Equals(DataInput))
                {
                    LastInput = DataInput;
                    lock (GiftInput)
                    {
                        GiftInput.Add(DataInput);
                    }
                }
                // The buffer is cleared on every Enter, whether or not the serial was accepted.
                DataInput = "";
            }
        }

        /// <summary>
        /// The engine is stopped even if closing the label throws. The outer catch also absorbs the
        /// null references left when setup failed before the label or engine was assigned.
        /// </summary>
        private void Finish(object obj, FormClosingEventArgs arg)
        {
            try
            {
                try
                {
                    label.Close(SaveOptions.DoNotSaveChanges);
                } finally
                {
                    engine.Stop();
                }
            } catch
            {

            }
        }
    }
}
