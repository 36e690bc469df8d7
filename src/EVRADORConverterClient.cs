/*
 * Uploads one file as multipart form data to a remote eSlog conversion endpoint through a
 * configured proxy, and returns the converted bytes with the file name taken from the response
 * headers. The constructor builds one HttpClient that Convert reuses for every call. Dispose
 * releases it, so the client should be disposed once, after all conversions are done. Convert
 * blocks on each asynchronous call through Result instead of awaiting it.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using PrileDor.Model;

namespace PrileDor
{
    public class EVRADORConverterClient : IDisposable
    {
        private readonly HttpClient httpClient;
        private string evradorConverterRootUrl;
        private string proxyAddress;

        public EVRADORConverterClient(string evradorConverterRootUrl, string proxyAddress)
        {
            this.evradorConverterRootUrl = evradorConverterRootUrl;
            this.proxyAddress = proxyAddress;
            // The second WebProxy argument makes local addresses bypass the proxy.
            httpClient = new HttpClient(new HttpClientHandler() { Proxy = new WebProxy(proxyAddress,true)});
        }

        public ResponseFile Convert(byte[] fileBytes, string fileName, bool withComments = true)
        {
            var ret = new ResponseFile();

            if (httpClient == null)
                throw new ApplicationException("Povezava ni inicializirana.");

            using (var content = new MultipartFormDataContent())
            {
                content.Add(new ByteArrayContent(fileBytes), "formFile", fileName);
                content.Add(new StringContent(withComments.ToString()), "addComments");
                content.Add(new StringContent(Const.AppID), "mehString");
                content.Add(new StringContent(Const.ProductVersion), "version");

                var uri = new Uri(evradorConverterRootUrl.TrimEnd('/') + "/api/Data/ESlogConvert", UriKind.Absolute);
                using (var response = httpClient.PostAsync(uri.ToString(), content).Result)
                {
                    // Only status 200 counts as success; any other status throws, so a
                    // ResponseFile is returned only with data.
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        ret.FileData = response.Content.ReadAsByteArrayAsync().Result;
                        // Takes the "filename=" part of Content-Disposition; First throws if that
                        // part is missing; quotes around the name are dropped.
                        ret.FileName = response.Content.Headers.GetValues("Content-Disposition")?.FirstOrDefault()?.Split(";")
                            .First(o => o.ToLower().Contains("filename="))?.Replace("filename=", "").Trim().Trim('"');
                    }
                    else if (response.Content.ReadAsStringAsync().Result.ToUpper().StartsWith("<!DOCTYPE"))
                    {
                        // When the error body is an HTML page rather than a message, the reason
                        // phrase is thrown instead of the markup.
                        throw new Exception(response.ReasonPhrase);
                    }
                    else
                    {
                        throw new Exception(response.Content.ReadAsStringAsync().Result);
                    }
                }
            }
            return ret;
        }
        public void Dispose()
        {
            httpClient?.Dispose();
        }
    }
}
