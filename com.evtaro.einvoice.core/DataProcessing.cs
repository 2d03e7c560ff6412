/*
 * Decodes a compressed signing request, signs the single PDF, contract PDFs or XML invoices it
 * describes with a certificate picked from the Windows store, and returns the same object with
 * per-item results. ProcessMessage unwraps the data field with DecompressString and Base64Decode,
 * deserializes it, and passes it to SignInvoice. Failures travel as exceptions whose message is a
 * result code such as INVALID_CONTENT or CERT_CANCEL, which ProcessMessage turns into a SignJson
 * with Result ERROR and the code in Note. The contract branch must set URL_DATA and URL_UPDATE
 * before GetDataEConTract and UpdateDataEConTract read them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using com.evtaro.einvoice.core.Models;
using com.evtaro.einvoice.core.Utilities;
using EinvoiceSignLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace com.evtaro.einvoice.core
{
    public static partial class DataProcessing
    {
        public static string URL_API_UPDATE = "/api/services/app/FileUploads/UpdateContent";
        public static string URL_API_DATA = "/api/services/app/FileUploads/GetFileById";
        /// <summary>
        /// Written into each outbound contract request and blanked again in the finally blocks of
        /// GetDataEConTract and UpdateDataEConTract.
        /// </summary>
        private static string apiUserName = "<API_USER_NAME>";
        private static string apiPassword = "<API_PASSWORD>";

        /// <summary>
        /// Reverses the sender's encoding in order: the data string is Base64 of a length-prefixed
        /// gzip buffer whose text is itself Base64 of the JSON. No exception escapes the try; the
        /// exception's message becomes Note, so codes thrown deeper reach the caller unchanged.
        /// </summary>
        public static SignJson ProcessMessage(JObject data)
        {
            try
            {
                Logger.Infor("Enter ProcessMessage");
                var dataInp = data["data"].Value<string>();
                var decompString = dataInp.DecompressString();
                var json = decompString.Base64Decode();
                var obj = ToSignJson(json);
                obj = SignInvoice(obj);
                return obj;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                Logger.Infor("Error Data: " + data["data"].Value<string>());
                return new SignJson { Result = "ERROR", Note = ex.Message };
            }
        }

        /// <summary>
        /// Any deserialization failure is reported as INVALID_CONTENT rather than the parser's own
        /// message.
        /// </summary>
        private static SignJson ToSignJson(this string jsonString)
        {
            try
            {
                return JsonConvert.DeserializeObject<SignJson>(jsonString);
            }
            catch
            {
                throw new Exception("INVALID_CONTENT");
            }
        }

        /// <summary>
        /// Picks one branch: a non-null PdfData wins, otherwise a non-empty PdfDatas list,
        /// otherwise the Eivs invoice list. In the two list branches a failed item rethrows, so an
        /// object returned from here has every item marked OK.
        /// </summary>
        private static SignJson SignInvoice(SignJson json)
        {
            Logger.Infor("Start Sign");
            // Read for every request but used only by the XML branch.
            var version = System.Configuration.ConfigurationSettings.AppSettings["SignVersion"]?.ToString();
            //PDF
            if (json.PdfData != null)
            {
                try
                {
                    // Any failure in this block, including NO_CERT or CERT_CANCEL from Token, is
                    // reported as CERT_NOTMATCH.
                    var cert = Token.GetCertificate(json.TaxCode);
                    Logger.Infor("get cert complete");
                    var data = Utilities.PdfSigner.Sign(json.PdfData, cert.Certificate);
                    Logger.Infor("sign complete");
                    json.PdfData = data;
                    json.Result = "OK";
                }
                catch(Exception ex)
                {
                    Logger.Error(ex);
                    throw new Exception("CERT_NOTMATCH");
                }
            }
            //CONTRACT
            else if (json.PdfDatas?.Count > 0)
            {
                var econtracts = json.PdfDatas;
                if (econtracts.Count == 0)
                {
                    json.Note = "Error";
                    throw new Exception("INVALID_CONTENT");
                }

                // A missing setting only marks Note with CERT_VERSION; signing goes on with a null
                // or empty SignVersion.
                var certVersion = System.Configuration.ConfigurationSettings.AppSettings["SignEContractVersion"]?.ToString();
                if (string.IsNullOrEmpty(certVersion))
                    json.Note = "CERT_VERSION";
                json.SignVersion = certVersion;

                var lstNew = new List<EContract>();
                // One certificate is chosen for all contracts, so the selection dialog appears
                // once per request.
                var cert = Token.GetCertificate(json.TaxCode);
                // A one-slot request reused in the loop, so each fetch carries only the contract
                // being signed.
                var jsonUpdate = new SignJson { PdfDatas = new List<EContract> { new EContract() } };
                string url = System.Configuration.ConfigurationSettings.AppSettings["apiSign"] ?? "https://api.contract-signing.example";
                // The service account and the contracts go to the contract API of the apiSign setting and to no other host.
                if (json.UrlApi?.IsAbsoluteUri == true && Uri.Compare(json.UrlApi, new Uri(url), UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) != 0)
                    throw new Exception("INVALID_CONTENT");
                try
                {
                    
                    // A null or relative UrlApi makes the Uri constructor throw and the apiSign
                    // setting is used instead. The paths start with a slash, so they replace the
                    // base's path rather than extend it.
                    URL_DATA = new Uri(json.UrlApi, URL_API_DATA);
                    URL_UPDATE = new Uri(json.UrlApi, URL_API_UPDATE);
                }
                catch (Exception)
                {
                    URL_DATA = new Uri(new Uri(url), URL_API_DATA);
                    URL_UPDATE = new Uri(new Uri(url), URL_API_UPDATE);
                }
                foreach (var item in econtracts)
                {
                    try
                    {
                        Logger.Infor(string.Format("PdfSigner Id: {0} Guid: {1} X: {2} Y: {3} PageIndex: {4} ", item.Id, item.Guid, item.X, item.Y, item.PageIndex));

                        jsonUpdate.PdfDatas[0] = item;
                        // GetDataEConTract logs its failures and returns null instead of throwing,
                        // so a failed download reaches Sign as null data.
                        item.PdfData = GetDataEConTract(jsonUpdate);
                        // json is passed by ref, so the library may replace the object this method
                        // goes on to update and return.
                        item.PdfData = EinvoiceSignLib.PdfSigner.Sign(item.PdfData, cert.Certificate, item.Positions, ref json);
                        item.Result = "OK";
                        lstNew.Add(item);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex);
                        item.Result = "E";
                        lstNew.Add(item);
                        // Each failure ends the request: SIGN_ERROR keeps its code only when there
                        // is a single contract, CERT_INSPIRE and CERT_NOTMATCH_INDIVIDUAL keep
                        // theirs, and anything else, including SIGN_ERROR among two or more
                        // contracts, becomes CERT_CANCEL.
                        if (ex.Message == "SIGN_ERROR" && econtracts.Count == 1)
                        {
                            throw new Exception("SIGN_ERROR");
                        }
                        if (ex.Message == "CERT_INSPIRE")
                        {
                            throw new Exception("CERT_INSPIRE");
                        }
                        if(ex.Message == "CERT_NOTMATCH_INDIVIDUAL")
                        {
                            throw new Exception("CERT_NOTMATCH_INDIVIDUAL");
                        }
                        else
                        {
                            throw new Exception("CERT_CANCEL");
                        }
                       
                    }
                }
                // Because any failure throws above, this list holds every contract in input order,
                // each marked OK.
                json.PdfDatas = lstNew;

                try
                {
                    // The signed bytes are posted first and then cleared, so the object returned
                    // to the caller carries only results and the Notify.
                    json.Notify = UpdateDataEConTract(json);
                    json.PdfDatas.ForEach(x => x.PdfData = null);
                }
                catch (Exception ex)
                {
                    Logger.Infor(string.Format("UpdateDataEConTract Exception data {0}", ex.Message));
                    // With two or more contracts the failure is only logged and the request still
                    // returns normally.
                    if (econtracts.Count == 1)
                        throw new Exception("SIGN_ERROR");
                }
            }
            else
            {
                //XML
                if (string.IsNullOrEmpty(version))
                    json.Note = "CERT_VERSION";
                json.SignVersion = version;

                var laEivs = json.Eivs;
                // Signer 0 signs as seller; any other value signs as buyer.
                var strSigner = json.Signer == 0 ? "seller" : "buyer";
                if (laEivs.Count == 0)
                {
                    json.Note = "Error";
                    throw new Exception("INVALID_CONTENT");
                }
                var lstNew = new List<Invoice>();
                var cert = Token.GetCertificate(json.TaxCode);
                var strErr = "";
                // Declared outside the loop and passed by ref, so the value ValidateNgayBienBan
                // sets for one invoice is what its call for the next invoice starts with; while it
                // is true the invoice date check is skipped.
                var isThongDiep = false;
                foreach (var invoice in laEivs)
                {
                    string signed;
                    try
                    {
                        //ký hóa đơn
                        signed = invoice.Content;
                        var xmlDoc = new XmlDocument();
                        xmlDoc.LoadXml(signed);
                        if (!XmlSigner.ValidateNgayBienBan(xmlDoc, cert.Certificate, ref isThongDiep))
                        {
                            throw new Exception("CERT_BB_INSPIRE");
                        }
                        if (!isThongDiep && !XmlSigner.ValidateNgayHoaDon(xmlDoc, cert.Certificate))
                        {
                            throw new Exception("CERT_INSPIRE");
                        }

                        var ngayHD = invoice.NGAY_HOA_DON;
                        // An unset date such as DateTime's default in year 1 falls below 2019 and
                        // is replaced by the current time before the date rule is checked.
                        if (ngayHD.Year < 2019) ngayHD = DateTime.Now;
                        strErr = XmlSigner.ValidateNgayHoaDonTT78(xmlDoc, ngayHD);
                        // A non-empty result becomes the exception message; the catch below keeps
                        // it only if it contains CERT_.
                        if (strErr.Length > 0)
                            throw new Exception(strErr);

                        // The goods manifest, when present, is signed with the same certificate,
                        // URI and role as the invoice.
                        signed = XmlSigner.Sign(xmlDoc, cert.Certificate, Common.Uri, strSigner);

                        //ký bảng kê khai hàng hóa
                        if (invoice.IsBangKe)
                        {
                            Logger.Infor("Sign BK");
                            var manifestDoc = new XmlDocument();
                            manifestDoc.LoadXml(invoice.Manifest);
                            invoice.Manifest = XmlSigner.Sign(manifestDoc, cert.Certificate, Common.Uri, strSigner);
                        }

                        // Content is replaced only after both signatures succeed, so a failure
                        // leaves the original XML in place.
                        invoice.Content = signed;
                        invoice.Result = "OK";
                        lstNew.Add(invoice);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex);
                        invoice.Result = "E";
                        lstNew.Add(invoice);
                        // For example CERT_INSPIRE or CERT_BB_INSPIRE pass through as they are,
                        // while an XmlException from LoadXml becomes CERT_CANCEL.
                        if (ex.Message.Contains("CERT_"))
                            throw new Exception(ex.Message);
                        throw new Exception("CERT_CANCEL");
                    }
                }

                json.Eivs = lstNew;
            }
            Logger.Infor("Sign - Done");
            return json;
        }

        /// <summary>
        /// Posts the one-contract request as JSON to URL_DATA and returns the Base64-decoded Result
        /// of the reply. An empty reply or any failure gives null.
        /// </summary>
        private static byte[] GetDataEConTract(SignJson obj)
        {
            byte[] result = null;
            try
            {
                obj.UserName = apiUserName;
                obj.Password =  apiPassword;
                // Serialized while the credentials are set, so they go out in the request body.
                var requestJson = JsonConvert.SerializeObject(obj);
                var httpWebRequest = (HttpWebRequest)WebRequest.Create(URL_DATA);
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/json";
                using (Stream stream = httpWebRequest.GetRequestStream())
                {
                    using (StreamWriter streamWriter = new StreamWriter(stream, Encoding.ASCII))
                    {
                        streamWriter.Write(requestJson);
                    }
                }

                var httpResponse = httpWebRequest.GetResponse();
                using (Stream stream = httpResponse.GetResponseStream() ?? Stream.Null)
                {
                    using (StreamReader streamReader = new StreamReader(stream))
                    {
                        string responseText = streamReader.ReadToEnd();
                        if (!string.IsNullOrEmpty(responseText))
                        {
                            var response = JsonConvert.DeserializeObject<ResultData>(responseText);
                            result = Convert.FromBase64String(response.Result);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Infor($"GetDataEConTract Exception {ex.Message}");
                Logger.Error(ex);
            }
            finally
            {
                // Runs on success and failure alike, so the credentials never remain on the object
                // after the call.
                obj.UserName = "";
                obj.Password = "";
            }
            return result;
        }
        /// <summary>
        /// Posts the whole signed request to URL_UPDATE and returns the Notify from the reply, or
        /// an error Notify when the reply is empty or anything fails.
        /// </summary>
        private static Notify UpdateDataEConTract(SignJson obj)
        {
            var result = new Notify("error", "An error occurred!","Signed to contract failed.");
            try
            {
                obj.UserName = apiUserName;
                obj.Password = apiPassword;
                var requestJson = JsonConvert.SerializeObject(obj);
                // Same layering ProcessMessage undoes on input: Base64 of the JSON, then
                // CompressString.
                var dataBase64 = requestJson.Base64Encode();
                var dataZip = dataBase64.CompressString();
                // The Base64 alphabet has no quote characters, so the payload needs no escaping
                // inside the single-quoted value.
                var data = "{'data':'" + dataZip + "'}";
                var httpWebRequest = (HttpWebRequest)WebRequest.Create(URL_UPDATE);
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/json";
                // Character count equals byte count here because the body is Base64 text in ASCII
                // punctuation, written with ASCII encoding.
                httpWebRequest.ContentLength = data.Length;
                using (Stream stream = httpWebRequest.GetRequestStream())
                {
                    using (StreamWriter streamWriter = new StreamWriter(stream, Encoding.ASCII))
                    {
                        streamWriter.Write(data);
                    }
                }
                var httpResponse = httpWebRequest.GetResponse();
                using (Stream stream = httpResponse.GetResponseStream() ?? Stream.Null)
                {
                    using (StreamReader streamReader = new StreamReader(stream))
                    {
                        string responseText = streamReader.ReadToEnd();
                        if (!string.IsNullOrEmpty(responseText))
                        {
                            var response = JsonConvert.DeserializeObject<ResultGetData>(responseText);
                            result = response.Result;
                        }
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                // Only Message is rewritten; the other fields keep the error defaults set at the
                // start.
                result.Message = $"Signed to contract failed. Exception: {ex.Message}";
                Logger.Infor(result.Message);
                Logger.Error(ex);
                return result;
            }
            finally
            {
                obj.UserName = "";
                obj.Password = "";
            }
        }
    }
}
