using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Minevio.IEExtensionFramework;
using Minevio.IEExtensionFramework.Protocol;
using Xunit;

namespace Minevio.Tests
{
    public class ProtocolTests : IInternetProtocolSink, IDisposable
    {
        private readonly string _path = Path.Combine(Path.GetTempPath(), "minevio-" + Guid.NewGuid().ToString("N"));
        private readonly StringBuilder _reports = new StringBuilder();

        public void Dispose()
        {
            Directory.Delete(_path, true);
            File.Delete(_path + ".html");
        }

        // urlmon's side: the sink that the protocol reports to
        void IInternetProtocolSink.Switch(IntPtr pProtocolData)
        {
        }
        void IInternetProtocolSink.ReportProgress(uint ulStatusCode, string szStatusText)
        {
            _reports.AppendFormat("progress {0} {1};", ulStatusCode, szStatusText);
        }
        void IInternetProtocolSink.ReportData(uint grfBSCF, uint ulProgress, uint ulProgressMax)
        {
            _reports.AppendFormat("data {0} {1}/{2};", grfBSCF, ulProgress, ulProgressMax);
        }
        void IInternetProtocolSink.ReportResult(int hrResult, uint dwError, string szResult)
        {
            _reports.AppendFormat("result {0};", hrResult);
        }

        [Fact]
        public void ServesExtensionFiles()
        {
            Directory.CreateDirectory(Path.Combine(_path, "pages"));
            File.WriteAllText(Path.Combine(_path, "pages", "options page.html"), "<html>options</html>");
            var protocol = new ExtensionProtocol(new ExtensionProtocolMetadata
            {
                ProtocolName = "ext-c21f6d906844484d",
                BaseUrl = "ext-c21f6d906844484d://content/",
                SecuredBaseUrl = "ext-c21f6d906844484d://securedcontent/",
                BaseResourceUrl = "ext-c21f6d906844484d://resource/",
                ExtensionPath = _path
            });

            Assert.Equal(0, protocol.Start("ext-c21f6d906844484d://securedcontent/pages/options%20page.html?v=2#top", this, null, 0, IntPtr.Zero));
            Assert.Equal("progress 13 text/html;data 13 20/20;result 0;", _reports.ToString());
            IntPtr buffer = Marshal.AllocHGlobal(16);
            try
            {
                uint read;
                var data = new StringBuilder();
                Assert.Equal(0, protocol.Read(buffer, 16, out read));
                data.Append(Marshal.PtrToStringAnsi(buffer, (int)read));
                Assert.Equal(1, protocol.Read(buffer, 16, out read));
                data.Append(Marshal.PtrToStringAnsi(buffer, (int)read));
                Assert.Equal("<html>options</html>", data.ToString());
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }

            Assert.Equal(unchecked((int)0x800C0005), protocol.Start("ext-c21f6d906844484d://resource/missing.js", this, null, 0, IntPtr.Zero));
            Assert.Equal(unchecked((int)0x800C0005), protocol.Start("ext-0000000000000000://content/pages/options%20page.html", this, null, 0, IntPtr.Zero));

            // Nothing outside the extension path is served
            File.WriteAllText(_path + ".html", "<html>outside</html>");
            Assert.Equal(unchecked((int)0x800C0005), protocol.Start("ext-c21f6d906844484d://content/pages/..%2F..%2F" + Path.GetFileName(_path) + ".html", this, null, 0, IntPtr.Zero));
        }
    }
}
