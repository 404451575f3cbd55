using Microsoft.Win32.TaskScheduler;
using Microsoft.CSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace MSLicenseAgent_NG
{
    class LicenseAgent
    {
        static async Task Main(string[] args)
        { }
    }
}
