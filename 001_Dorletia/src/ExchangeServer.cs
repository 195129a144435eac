using System;
using System.Management.Automation;

namespace Dorletia
{
    public class ExchangeServer
    {
        public string identity { get; set; }
        public string name { get; set; }
        public Guid guid { get; set; }
        public string id { get; set; }
        public string domain { get; set; }
        public string fqdn { get; set; }
        public string admindisplayversion { get; set; }
        public string site { get; set; }
        public string serverrole { get; set; }
        public string datapath { get; set; }
        public string edition { get; set; }

        public static explicit operator ExchangeServer(PSObject p)
        {
            ExchangeServer ret = new ExchangeServer();
            ret.identity = (string)p.Properties["identity"].Value;
            ret.guid = (Guid)p.Properties["guid"].Value;
            ret.name = (string)p.Properties["name"].Value;
            ret.id = (string)p.Properties["id"].Value;
            ret.domain = (string)p.Properties["domain"].Value;
            ret.fqdn = (string)p.Properties["fqdn"].Value;
            ret.admindisplayversion = (string)p.Properties["admindisplayversion"].Value;
            ret.site = (string)p.Properties["site"].Value;
            ret.serverrole = (string)p.Properties["serverrole"].Value;
            ret.datapath = (string)p.Properties["datapath"].Value;
            ret.edition = (string)p.Properties["edition"].Value;
            return ret;
        }
    }
}
