/*
 * Declares the manager's license modes, with None as the zero default ahead of Standalone and
 * Network, and internal numeric codes for check-in, check-out, end-date, borrow and return
 * commands.
 */
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using ZENBERA.NLM.View;
using System.Net.Http.Headers;
using System.IO.Pipes;
using LicenseAPI;

namespace ZENBERA.NLM
{
    public enum LicenseType
    {
        None = 0,
        Standalone = 1,
        Network = 2,
    }

    internal enum NLM_Commands
    {
        CheckIn = 0,
        CheckOut = 1,
        GetEndDate = 2,
        Borrow = 3,
        Return = 4
    }
}
