/*
 * Holds mailbox database properties read from Exchange PowerShell output, with an explicit
 * conversion that copies five named properties from a PSObject.
 */
using Aspose.Email.Storage.Pst;
using Microsoft.Exchange.WebServices.Data;
using System;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Security;

namespace Dorletia
{
    public class ExchangeDatabase
    {
        public string identity { get; set; }
        public string name { get; set; }
        public Guid guid { get; set; }
        public string edbfilepath { get; set; }
        public string logfolderpath { get; set; }

        /// <summary>
        /// Each value is cast directly, so a property holding another type makes the whole
        /// conversion throw.
        /// </summary>
        public static explicit operator ExchangeDatabase(PSObject p)
        {
            ExchangeDatabase d = new ExchangeDatabase();
            d.identity = (string)p.Properties["identity"].Value;
            d.guid = (Guid)p.Properties["guid"].Value;
            d.name = (string)p.Properties["name"].Value;
            d.edbfilepath = (string)p.Properties["edbfilepath"].Value;
            d.logfolderpath = (string)p.Properties["logfolderpath"].Value;
            return d;
        }
    }
}
