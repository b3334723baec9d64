// Stand-in for BarTender's .NET Print SDK (Seagull.BarTender.Print), which no registry serves.
// It prints no real label: Print writes the label to standard output, with the members Torrenex calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Seagull.BarTender.Print
{
    public enum SaveOptions
    {
        DoNotSaveChanges
    }

    public class Engine
    {
        public Documents Documents { get; } = new Documents();
        public Window Window { get; } = new Window();

        public Engine(bool start)
        {
        }

        public void Stop()
        {
            Console.WriteLine("BarTender engine stopped");
        }
    }

    public class Documents
    {
        public LabelFormatDocument Open(string fileName)
        {
            if (!File.Exists(fileName))
            {
                throw new FileNotFoundException("Label format not found", fileName);
            }
            return new LabelFormatDocument(fileName);
        }
    }

    public class Window
    {
        public bool Visible { get; set; }
    }

    public class PrintSetup
    {
        public string PrinterName { get; set; }
        public int IdenticalCopiesOfLabel { get; set; }
    }

    public class SubString
    {
        public string Value { get; set; }
    }

    public class SubStrings
    {
        readonly Dictionary<string, SubString> items = new Dictionary<string, SubString>();
        internal readonly List<string> Names = new List<string>();

        public SubString this[string name]
        {
            get
            {
                if (!items.ContainsKey(name))
                {
                    items[name] = new SubString();
                    Names.Add(name);
                }
                return items[name];
            }
        }
    }

    public class LabelFormatDocument
    {
        readonly string fileName;

        public PrintSetup PrintSetup { get; } = new PrintSetup();
        public SubStrings SubStrings { get; } = new SubStrings();

        internal LabelFormatDocument(string fileName)
        {
            this.fileName = fileName;
        }

        /// <summary>
        /// Nothing is sent to a printer here, and no Result comes back as it does from BarTender's
        /// Print; each substring is written in the order it was first read through the indexer.
        /// </summary>
        public void Print()
        {
            StringBuilder text = new StringBuilder();
            text.AppendLine("Label printed on " + PrintSetup.PrinterName + ", copies: " + PrintSetup.IdenticalCopiesOfLabel);
            foreach (string name in SubStrings.Names)
            {
                text.AppendLine(name + "=" + SubStrings[name].Value);
            }
            Console.Write(text.ToString());
        }

        public void Close(SaveOptions options)
        {
            Console.WriteLine("Label closed: " + fileName + " (" + options + ")");
        }
    }
}
