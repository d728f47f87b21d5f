/*
 * Groups a socket, a fixed 256-byte byte buffer and a StringBuilder for received text in one
 * object whose fields are all public.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Management;

using System.Collections.Concurrent;
using static System.Environment;

namespace ZENBERA.NLM
{
    public class StateObject
    {
        public Socket workSocket = null;
        public const int BufferSize = 256;
        public byte[] buffer = new byte[BufferSize];
        public StringBuilder sb = new StringBuilder();
    }
}
