/*
 * Stand-in for the DSEA SDK process, the EPOS runtime that EposController finds by the process
 * name DSEASDK and reaches over TCP; no registry serves it. It listens on 127.0.0.1, writes its
 * port to %ProgramData%\DSEASDK\SDKCore\config.dat, greets each connection with
 * EvtSocketConnected and answers each Req* with its Ack*: ReturnCode 0, or non-zero for an
 * unknown CallID or HeadsetPath, and a new SFID for ReqEstablishConnection. After the softphone
 * logs in it reports each headset named on its command line with EvtHeadsetConnected. It prints
 * every message it receives and sends, and turns the lines typed on its standard input into
 * device events: accept, reject, hold, resume, end (for the last call it was told of), mute,
 * unmute, mutestatus, offhook, plug NAME, unplug NAME; close ends the connection, as the SDK does
 * when it stops. Each message goes out in a write of its own with a short pause after it, but the
 * acknowledge of the login and the headsets after it go out in one write, as the SDK may send them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace DSEASDK
{
    internal static class Program
    {
        private static readonly object s_lock = new object();
        // Headset name -> headset path
        private static readonly Dictionary<string, string> s_headsets = new Dictionary<string, string>();
        // The calls the softphone told of and that have not ended, the last one told of at the end
        private static readonly List<string> s_calls = new List<string>();
        private static NetworkStream s_stream;
        private static string s_sSFID;
        private static int s_iSFIDCounter;
        private static int s_iHeadsetCounter;
        private static int s_iIDForResponseCounter;
        private static string s_sActiveHeadsetPath;

        private static void Main(string[] args)
        {
            foreach (string name in args)
            {
                AddHeadset(name);
            }

            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;

            string folder = Path.Combine(Environment.GetEnvironmentVariable("ProgramData"), "DSEASDK", "SDKCore");
            Directory.CreateDirectory(folder);
            new XElement("Configuration", new XElement("PortNumber", port)).Save(Path.Combine(folder, "config.dat"));
            Console.WriteLine("DSEASDK stand-in: listening on 127.0.0.1:" + port);

            new Thread(() => AcceptClients(listener)) { IsBackground = true }.Start();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                ProcessCommand(line.Trim());
            }
            // Without a standard input the stand-in goes on serving until it is ended.
            Thread.Sleep(Timeout.Infinite);
        }

        private static void AcceptClients(TcpListener listener)
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private static void Serve(TcpClient client)
        {
            NetworkStream stream = client.GetStream();
            lock (s_lock)
            {
                s_stream = stream;
            }
            Send("EvtSocketConnected", "ReturnCode", "0");

            StringBuilder received = new StringBuilder();
            byte[] buffer = new byte[1024];
            int count;
            try
            {
                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    received.Append(Encoding.UTF8.GetString(buffer, 0, count));
                    foreach (XElement message in TakeDocuments(received))
                    {
                        Console.WriteLine("DSEASDK stand-in: received " + message.ToString(SaveOptions.DisableFormatting));
                        ProcessRequest(message);
                    }
                }
            }
            catch (Exception exception) when (exception is IOException || exception is ObjectDisposedException)
            {
                // The softphone went away, or the connection was closed.
            }
            Console.WriteLine("DSEASDK stand-in: connection closed");
        }

        // Takes the complete XML documents from the start of the received text; an incomplete last
        // one stays for the next read.
        private static List<XElement> TakeDocuments(StringBuilder received)
        {
            List<XElement> documents = new List<XElement>();
            string text = received.ToString();
            int from = text.IndexOf('<');
            while (from >= 0)
            {
                int next = text.IndexOf("<?xml", from + 1, StringComparison.Ordinal);
                try
                {
                    documents.Add(XDocument.Parse(next < 0 ? text.Substring(from) : text.Substring(from, next - from)).Root);
                }
                catch (XmlException)
                {
                    if (next < 0)
                    {
                        break;
                    }
                }
                from = next;
            }
            received.Remove(0, from < 0 ? text.Length : from);
            return documents;
        }

        private static void ProcessRequest(XElement request)
        {
            string name = request.Name.LocalName;
            if (!name.StartsWith("Req"))
            {
                return;
            }
            string callId = (string)request.Element("CallID");
            List<string> parameters = new List<string>();
            if (request.Element("ReqID") != null)
            {
                parameters.AddRange(new[] { "ReqID", (string)request.Element("ReqID") });
            }
            string returnCode = "0";

            lock (s_lock)
            {
                switch (name)
                {
                    case "ReqEstablishConnection":
                        s_sSFID = (++s_iSFIDCounter).ToString();
                        parameters.AddRange(new[] { "SFID", s_sSFID });
                        break;
                    case "ReqTerminateConnection":
                        s_sSFID = null;
                        break;
                    case "ReqActiveDeviceChanged":
                        string headsetPath = (string)request.Element("HeadsetPath");
                        returnCode = s_headsets.ContainsValue(headsetPath) ? "0" : "2";
                        if (returnCode == "0")
                        {
                            s_sActiveHeadsetPath = headsetPath;
                        }
                        break;
                    case "ReqIncomingCall":
                    case "ReqOutgoingCall":
                        s_calls.Remove(callId);
                        s_calls.Add(callId);
                        break;
                    case "ReqInCallAccepted":
                    case "ReqOutCallAccepted":
                    case "ReqCallHeld":
                    case "ReqHeldCallResumed":
                        returnCode = s_calls.Remove(callId) ? "0" : "1";
                        if (returnCode == "0")
                        {
                            s_calls.Add(callId);
                        }
                        break;
                    case "ReqInCallRejected":
                    case "ReqOutCallRejected":
                    case "ReqCallEnded":
                        returnCode = s_calls.Remove(callId) ? "0" : "1";
                        break;
                }
            }

            parameters.AddRange(new[] { "ReturnCode", returnCode });
            string xml = Xml("Ack" + name.Substring(3), parameters.ToArray());

            if (name == "ReqSFLoggedIn")
            {
                List<KeyValuePair<string, string>> headsets;
                lock (s_lock)
                {
                    headsets = s_headsets.ToList();
                }
                foreach (KeyValuePair<string, string> headset in headsets)
                {
                    xml += Xml("EvtHeadsetConnected", "HeadsetName", headset.Key, "HeadsetPath", headset.Value);
                }
            }
            Write(xml);
        }

        private static void ProcessCommand(string command)
        {
            string argument = command.Contains(' ') ? command.Substring(command.IndexOf(' ') + 1) : string.Empty;
            string lastCallId;
            string sfid;
            string headsetPath;
            lock (s_lock)
            {
                lastCallId = s_calls.LastOrDefault();
                sfid = s_sSFID;
                headsetPath = s_sActiveHeadsetPath ?? s_headsets.Values.FirstOrDefault();
            }

            switch (command.Split(' ')[0])
            {
                case "accept":
                    Send("EvtInCallAccepted", "CallID", lastCallId);
                    break;
                case "reject":
                    EndCall(lastCallId);
                    Send("EvtInCallRejected", "CallID", lastCallId);
                    break;
                case "hold":
                    Send("EvtCallOnHold", "CallID", lastCallId);
                    break;
                case "resume":
                    Send("EvtHeldCallResumed", "CallID", lastCallId);
                    break;
                case "end":
                    EndCall(lastCallId);
                    Send("EvtCallEnded", "CallID", lastCallId);
                    break;
                case "mute":
                    Send("EvtMuteSoftphone", "SFID", sfid);
                    break;
                case "unmute":
                    Send("EvtUnmuteSoftphone", "SFID", sfid);
                    break;
                case "mutestatus":
                    Send("EvtGetSFMuteStatus", "SFID", sfid, "IDForResponse", NextIDForResponse());
                    break;
                case "offhook":
                    Send("EvtOffHook", "IDForResponse", NextIDForResponse(), "HeadsetPath", headsetPath);
                    break;
                case "plug":
                    Send("EvtHeadsetConnected", "HeadsetName", argument, "HeadsetPath", AddHeadset(argument));
                    break;
                case "unplug":
                    lock (s_lock)
                    {
                        s_headsets.TryGetValue(argument, out headsetPath);
                        s_headsets.Remove(argument);
                    }
                    Send("EvtHeadsetDisconnected", "HeadsetName", argument, "HeadsetPath", headsetPath);
                    break;
                case "close":
                    lock (s_lock)
                    {
                        s_stream?.Close();
                        s_stream = null;
                    }
                    break;
                default:
                    Console.WriteLine("DSEASDK stand-in: unknown command '" + command + "'. Commands: accept, reject, hold, resume, end, mute, unmute, mutestatus, offhook, plug NAME, unplug NAME, close.");
                    break;
            }
        }

        private static string AddHeadset(string name)
        {
            lock (s_lock)
            {
                string headsetPath = "\\\\?\\hid#dsea#" + (++s_iHeadsetCounter);
                s_headsets[name] = headsetPath;
                return headsetPath;
            }
        }

        private static void EndCall(string callId)
        {
            lock (s_lock)
            {
                s_calls.Remove(callId);
            }
        }

        private static string NextIDForResponse()
        {
            return Interlocked.Increment(ref s_iIDForResponseCounter).ToString();
        }

        // Sends one message: its name, then its parameters as name and value pairs.
        private static void Send(string name, params string[] parameters)
        {
            Write(Xml(name, parameters));
        }

        // One message as an XML document: its name, then its parameters as name and value pairs.
        private static string Xml(string name, params string[] parameters)
        {
            XElement message = new XElement(name);
            for (int i = 0; i < parameters.Length; i += 2)
            {
                message.Add(new XElement(parameters[i], parameters[i + 1]));
            }
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + message.ToString(SaveOptions.DisableFormatting);
        }

        // Sends messages in one write, then pauses.
        private static void Write(string xml)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(xml);
            lock (s_lock)
            {
                if (s_stream == null)
                {
                    Console.WriteLine("DSEASDK stand-in: no softphone connected, not sent: " + xml);
                    return;
                }
                try
                {
                    s_stream.Write(bytes, 0, bytes.Length);
                    Console.WriteLine("DSEASDK stand-in: sent " + xml);
                }
                catch (IOException)
                {
                    Console.WriteLine("DSEASDK stand-in: the softphone went away, not sent: " + xml);
                }
                Thread.Sleep(50);
            }
        }
    }
}
