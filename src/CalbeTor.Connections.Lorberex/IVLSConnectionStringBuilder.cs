using System;
using System.Collections.Generic;
using System.Text;

namespace CalbeTor.Connections.Lorberex
{
    public class IVLSConnectionStringBuilder : DeviceConnectionBuilder
    {
        public string SoftwareID { get; set; }
        public int ServerPort { get; set; }
        public int HailingInterval { get; set; }
        public bool UsingHailingServer { get; set; }
        public string FileDirectory { get; set; }
        public override string Interface => "IVLS";

        public IVLSConnectionStringBuilder() {
            SetDefaults();
        }

        public IVLSConnectionStringBuilder(string connectionString) : base(connectionString) {
        }

        public override DeviceConnection CreateConnection() {
            return new IVLSConnection(this);
        }

        public override string Build()
        {
            return BuildConnectionString();
        }

        protected override void ParseConnection(string connectionString)
        {
            SetDefaults();
            // A null or empty string leaves every default in place.
            if(string.IsNullOrEmpty(connectionString)) {
                return;
            }

            var parser = new Uri(connectionString);
            // Uri reports the scheme in lower case, so it is upper-cased for the comparison with
            // Interface.
            if(parser.Scheme.ToUpper() != Interface) {
                throw new ConnectionUriException("Scheme is not for IVLS", connectionString);
            }

            // Uri reports -1 when the string has no port and the scheme has no default, which
            // keeps 45500.
            if(parser.Port > 0) {
                ServerPort = parser.Port;
            }
            var qp = parser.DecodeQueryParams();
            if(qp.ContainsKey("filedir")) {
                FileDirectory = qp["filedir"];
            }
        
            if(qp.ContainsKey("ID")) {
                SoftwareID = qp["ID"];
            }

            int tmp;
            // Values that are not integers are ignored and the default stays; usehailserver is
            // true only for 1.
            if(qp.ContainsKey("hailinterval") && int.TryParse(qp["hailinterval"], out tmp)) {
                HailingInterval = tmp;
            }

            if(qp.ContainsKey("usehailserver") && int.TryParse(qp["usehailserver"], out tmp)) {
                UsingHailingServer = tmp == 1;
            }
        }

        private string BuildConnectionString() {
            var builder = new StringBuilder(Interface + "://localhost");
            if (ServerPort != 45500) {
                builder.Append($":{ServerPort}");
            }
            var parameters = new List<string>();

            if (!string.IsNullOrEmpty(SoftwareID)) {
                parameters.Add("ID=" + SoftwareID);
            }

            // Only the non-default false is written, so the flag always appears as
            // usehailserver=0.
            if (!UsingHailingServer) {
                    parameters.Add($"usehailserver={(UsingHailingServer ? 1 : 0)}");
            }

            if (HailingInterval != 15000) {
                parameters.Add($"hailinterval={HailingInterval}");
            }

            if (!string.IsNullOrEmpty(FileDirectory)) {
                parameters.Add("filedir=" + FileDirectory);
            }
          
            if (parameters.Count > 0) {
                builder.Append("?" + string.Join("&", parameters));
            }

            return builder.ToString();
        }

        private void SetDefaults()
        {
            SoftwareID = null;
            ServerPort = 45500;
            UsingHailingServer = true;
            HailingInterval = 15000;
            FileDirectory = string.Empty;
        }
    }
}
