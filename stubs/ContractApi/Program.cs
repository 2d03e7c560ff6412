// Stand-in for the contract API that DataProcessing fetches e-contracts from and sends them back to
// signed (FileUploads/GetFileById and FileUploads/UpdateContent). It listens on 127.0.0.1 at the port
// given, serves the contracts of the folder given (<Id>.pdf) and stores what is sent back there
// (<Id>.signed.pdf). Usage: ContractApi.exe PORT FOLDER
using System;
using System.IO;
using System.Net;
using System.Text;
using com.evtaro.einvoice.core.Models;
using com.evtaro.einvoice.core.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ContractApi
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var listener = Listen(int.Parse(args[0]));
            Console.WriteLine($"Contract API stand-in on http://127.0.0.1:{args[0]}/ serving {args[1]}");
            Serve(listener, args[1]);
        }

        public static HttpListener Listen(int port)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            return listener;
        }

        public static void Serve(HttpListener listener, string folder)
        {
            while (true)
            {
                var context = listener.GetContext();
                string body;
                using (var reader = new StreamReader(context.Request.InputStream))
                    body = reader.ReadToEnd();
                var status = 200;
                string answer;
                try
                {
                    answer = Answer(context.Request.Url.AbsolutePath, body, folder);
                }
                catch (FileNotFoundException ex)
                {
                    status = 404;
                    answer = JsonConvert.SerializeObject(new { error = ex.Message });
                }
                catch (Exception ex)
                {
                    status = 500;
                    answer = JsonConvert.SerializeObject(new { error = ex.Message });
                }
                var bytes = Encoding.UTF8.GetBytes(answer);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private static string Answer(string path, string body, string folder)
        {
            if (path.EndsWith("/FileUploads/GetFileById"))
            {
                // The body is the request DataProcessing posts; its first contract names the file.
                var contract = JsonConvert.DeserializeObject<SignJson>(body).PdfDatas[0];
                var file = Path.Combine(folder, contract.Id + ".pdf");
                if (!File.Exists(file))
                    throw new FileNotFoundException("No contract " + contract.Id);
                return JsonConvert.SerializeObject(new ResultData { Result = Convert.ToBase64String(File.ReadAllBytes(file)) });
            }
            if (path.EndsWith("/FileUploads/UpdateContent"))
            {
                // The body is {'data':'...'}: the request, Base64-encoded and compressed, as a message.
                var data = JObject.Parse(body)["data"].Value<string>();
                var request = JsonConvert.DeserializeObject<SignJson>(data.DecompressString().Base64Decode());
                foreach (var contract in request.PdfDatas)
                    File.WriteAllBytes(Path.Combine(folder, contract.Id + ".signed.pdf"), contract.PdfData);
                return JsonConvert.SerializeObject(new ResultGetData
                {
                    Result = new Notify("success", "Signed", request.PdfDatas.Count + " signed contract(s) stored.")
                });
            }
            throw new FileNotFoundException("No such service " + path);
        }
    }
}
