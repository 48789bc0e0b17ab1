/*
 * Fetches packages from an HTTP server by blocking on HttpClient calls through AsyncHelper. A GET
 * on the base URL returns a JSON array of RemotePackage, and base/download/name/version returns
 * one package's bytes. Non-success status codes are logged and turned into null or an empty array,
 * and unpacking runs locally through PackageReader.
 */
using CalbeTor.Package;
using Newtonsoft.Json;
using System.Net.Http;

namespace CalbeTor.Domain.Infrastructure.Package
{
    public class RestRemoteService : IRemotePackageService
    {
        private readonly string _baseUrl;
        private readonly ILogger _logger;

        public RestRemoteService(string baseUrl, ILogFactory logFactory)
        {
            _baseUrl = baseUrl;
            _logger = logFactory.Create<RestRemoteService>();
        }

        public byte[] DownloadPackage(string name, string version)
        {
            // The client and the response are created and disposed for each call.
            using (var client = new HttpClient())
            using (var response = AsyncHelper.RunSync(() => client.GetAsync(_baseUrl + "/download/" + name + "/" + version)))
            {
                if (response.IsSuccessStatusCode)
                {
                    // The body is read before the response is disposed at the end of the using
                    // block.
                    return AsyncHelper.RunSync(() => response.Content.ReadAsByteArrayAsync());
                }
                _logger.Error("DownloadPackage returned non-success response code: {statusCode}", response.StatusCode);
                return null;
            }
        }

        public RemotePackage[] GetAvailablePackages()
        {
            using (var client = new HttpClient())
            using (var response = AsyncHelper.RunSync(() => client.GetAsync(_baseUrl ?? "")))
            {
                if (response.IsSuccessStatusCode)
                {
                    return JsonConvert.DeserializeObject<RemotePackage[]>(response.Content.ReadAsStringAsync().Result);
                }
                _logger.Error("GetAvailablePackages returned non-success response code: {statusCode}", response.StatusCode);
                // Callers get an empty list instead of null on failure.
                return new RemotePackage[0];
            }
        }

        public PackageInfo UnpackPackage(string name, byte[] data)
        {
            var package = PackageReader.Read(name, data);
            return package.Package;
        }
    }
}
