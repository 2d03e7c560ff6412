using System;
using System.IO;
using com.evtaro.einvoice.core;
using com.evtaro.einvoice.core.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Example
{
    /// <summary>
    /// Does the host's part: reads a request JSON from the file named on the command line, wraps it
    /// as the web page does and prints what DataProcessing.ProcessMessage gives back.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            Common.Uri = "data";
            Common.IsLog = true;
            var request = File.ReadAllText(args[0]);
            var message = new JObject { ["data"] = request.Base64Encode().CompressString() };
            var result = DataProcessing.ProcessMessage(message);
            Console.WriteLine(JsonConvert.SerializeObject(result, Formatting.Indented));
        }
    }
}
