// Stand-in for the fingerprint terminal (a device, not rebuilt here). It answers the text protocol
// of ../shared/device-protocol.md over TCP from a store kept in memory: users, fingerprint
// templates, attendance records, its clock and the values of the set commands.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DeviceStandIn
{
    /// <summary>
    /// Plays the terminal: listens for clients and answers the requests that carry its device ID
    /// </summary>
    public class StandInTerminal
    {
        #region Constant Declaration

        private const string _model          = "STANDIN";
        private const string _serial         = "000001";
        private const string _firmware       = "1.0-standin";
        private const int    _pageRows       = 8;
        private const int    _templateLength = 256;
        private const string _verifyMode     = "1";
        private const string _lineEnd        = "\r\n";

        #endregion

        #region Store

        /// <summary>
        /// An attendance record and whether kqnewdata has sent it
        /// </summary>
        private class Record
        {
            public string   UserID;
            public DateTime Time;
            public int      Status;
            public bool     IsNew;
        }

        /// <summary>
        /// A connected client and where its paged listing stands
        /// </summary>
        private class Client
        {
            public Socket     Socket;
            public List<byte> Received = new List<byte>();
            public string     PagedCommand = string.Empty;
            public int        Cursor;
            //"user,finger" of the template whose 256 bytes are expected next, or null
            public string     PendingTemplate;
        }

        private readonly object                     _lock      = new object();
        private readonly List<string[]>             _users     = new List<string[]>();
        private readonly Dictionary<string, byte[]> _templates = new Dictionary<string, byte[]>();
        private readonly List<Record>               _records   = new List<Record>();
        private readonly List<Client>               _clients   = new List<Client>();
        //Values of the set commands, by command name
        private readonly Dictionary<string, string> _settings  = new Dictionary<string, string>
        {
            { "setscope", "0,0,0,0,0,0" }, { "setwghead", "0" }, { "setlockdelay", "0" },
            { "setpassword", "0" }, { "setsleepclock", "0" }, { "setomjd", "0" },
            { "setlanip", "0,0,0,0" }, { "setlanmac", "0,0,0,0,0,0" }, { "setlangw", "0,0,0,0" },
            { "setlanmask", "0,0,0,0" }, { "setlansv", "0,0,0,0" }, { "anviz", "00000010" }
        };
        private TimeSpan                            _clockOffset = TimeSpan.Zero;

        private readonly string      _deviceID;
        private readonly TcpListener _listener;

        #endregion

        #region Methods

        /// <summary>
        /// Define where the terminal listens and its device ID
        /// </summary>
        public StandInTerminal(IPAddress address, int port, string deviceID)
        {
            _deviceID = deviceID;
            _listener = new TcpListener(address, port);
        }

        /// <summary>
        /// The terminal's clock: the machine's, moved by setdate and settime
        /// </summary>
        private DateTime Now
        {
            get { return DateTime.Now + _clockOffset; }
        }

        /// <summary>
        /// Start listening and serving clients
        /// </summary>
        public void Start()
        {
            _listener.Start();
            Thread acceptThread = new Thread(AcceptLoop);
            acceptThread.IsBackground = true;
            acceptThread.Start();
        }

        /// <summary>
        /// Stop listening and close every client
        /// </summary>
        public void Stop()
        {
            _listener.Stop();
            lock (_lock)
            {
                foreach (Client client in _clients)
                {
                    client.Socket.Close();
                }
                _clients.Clear();
            }
        }

        /// <summary>
        /// A user at the reader: add a new record with the terminal's clock, and push it as kqinfo
        /// to every client while the real-time flag is on
        /// </summary>
        /// <param name="userID">User ID of the punch</param>
        /// <param name="status">In/out status of the punch</param>
        public void Punch(string userID, int status)
        {
            lock (_lock)
            {
                Record record = new Record { UserID = userID, Time = Now, Status = status, IsNew = true };
                _records.Add(record);
                Console.WriteLine("punch " + userID + " " + status + " at " + record.Time);
                if (_settings["anviz"][4] != '1')
                    return;
                string kqinfo = "(kqinfo," + userID + "," + _verifyMode + "," + status + "," + record.Time.ToString("yy,MM,dd,HH,mm,ss") + ",00)" + _lineEnd;
                foreach (Client client in _clients)
                {
                    Write(client, Encoding.UTF8.GetBytes(kqinfo));
                }
            }
        }

        private void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    Client client = new Client { Socket = _listener.AcceptSocket() };
                    lock (_lock)
                    {
                        _clients.Add(client);
                    }
                    Thread clientThread = new Thread(() => Serve(client));
                    clientThread.IsBackground = true;
                    clientThread.Start();
                }
            }
            catch (Exception)
            {
                //Stopped
            }
        }

        private void Serve(Client client)
        {
            byte[] buffer = new byte[4096];
            try
            {
                int count;
                while ((count = client.Socket.Receive(buffer)) > 0)
                {
                    for (int i = 0; i < count; i++)
                    {
                        client.Received.Add(buffer[i]);
                    }
                    lock (_lock)
                    {
                        while (TakeRequest(client)) { }
                    }
                }
            }
            catch (Exception)
            {
                //Closed
            }
            lock (_lock)
            {
                _clients.Remove(client);
            }
            client.Socket.Close();
        }

        /// <summary>
        /// Answer the next whole request or template body received from a client
        /// </summary>
        /// <returns>If one was taken</returns>
        private bool TakeRequest(Client client)
        {
            if (client.PendingTemplate != null)
            {
                if (client.Received.Count < _templateLength)
                    return false;
                _templates[client.PendingTemplate] = client.Received.GetRange(0, _templateLength).ToArray();
                client.Received.RemoveRange(0, _templateLength);
                client.PendingTemplate = null;
                Console.WriteLine("template received");
                Write(client, Encoding.UTF8.GetBytes("(cmd,sendtemplet,ok)" + _lineEnd));
                return true;
            }

            int start = client.Received.IndexOf((byte)'(');
            int end   = start < 0 ? -1 : client.Received.IndexOf((byte)')', start);
            if (end < 0)
                return false;
            string request = Encoding.UTF8.GetString(client.Received.GetRange(start + 1, end - start - 1).ToArray());
            client.Received.RemoveRange(0, end + 1);

            string[] fields = request.Split(',');
            if (fields[0] != _deviceID || fields.Length < 2)
                return true;
            string answer;
            try
            {
                answer = Answer(client, fields);
            }
            catch (Exception ex)
            {
                Console.WriteLine("(" + request + ") not answered: " + ex.Message);
                return true;
            }
            if (answer != null)
            {
                Console.WriteLine("(" + request + ")");
                Write(client, Encoding.UTF8.GetBytes(answer + _lineEnd));
            }
            return true;
        }

        /// <summary>
        /// Carry out a request
        /// </summary>
        /// <returns>The answer, or null when it is written otherwise or not at all</returns>
        private string Answer(Client client, string[] fields)
        {
            string command = fields[1];
            if (command != client.PagedCommand)
            {
                client.PagedCommand = command;
                client.Cursor       = 0;
            }

            switch (command)
            {
                case "sysinfo":
                    return "(sysinfo," + _deviceID + "," + _model + "," + _serial + "," + _firmware + ")";
                case "software":
                    return "(software," + _firmware + ")";
                case "systime":
                    DateTime now = Now;
                    return "(systime," + now.ToString("yy,MM,dd,HH,mm,ss") + "," + (int)now.DayOfWeek + ")";
                case "dbdata":
                    return "(dbdata," + _users.Count + "," + _templates.Count + "," + _records.Count + "," + _records.FindAll(r => r.IsNew).Count + ")";
                case "ygdata":
                    return PagedAnswer(client, _users.ConvertAll(u => "(ygdata," + string.Join(",", u) + ")"), "(cmd,ygdataend,ok)");
                case "kqdata":
                    return PagedAnswer(client, _records.ConvertAll(RecordRow), "(cmd,kqdataend,ok)");
                case "kqnewdata":
                    List<Record> fresh = _records.FindAll(r => r.IsNew);
                    client.Cursor = 0;
                    string page = PagedAnswer(client, fresh.ConvertAll(RecordRow), "(cmd,kqdataend,ok)");
                    fresh.GetRange(0, Math.Min(_pageRows, fresh.Count)).ForEach(r => r.IsNew = false);
                    return page;
                case "ygadd":
                    string[] user = new string[] { fields[2], fields[3], fields[4], fields[5], fields[6] };
                    int index = _users.FindIndex(u => u[0] == user[0]);
                    if (index < 0)
                        _users.Add(user);
                    else
                        _users[index] = user;
                    break;
                case "ygdel":
                    _users.RemoveAll(u => u[0] == fields[2]);
                    foreach (string key in new List<string>(_templates.Keys))
                    {
                        if (key.StartsWith(fields[2] + ","))
                            _templates.Remove(key);
                    }
                    break;
                case "ygdelall":
                    _users.Clear();
                    _templates.Clear();
                    break;
                case "sysinit":
                    _users.Clear();
                    _templates.Clear();
                    _records.Clear();
                    break;
                case "setdate":
                    DateTime date = new DateTime(Int32.Parse(fields[2]), Int32.Parse(fields[3]), Int32.Parse(fields[4]));
                    _clockOffset += date + Now.TimeOfDay - Now;
                    break;
                case "settime":
                    TimeSpan time = new TimeSpan(Int32.Parse(fields[2]), Int32.Parse(fields[3]), Int32.Parse(fields[4]));
                    _clockOffset += Now.Date + time - Now;
                    break;
                case "syslan":
                    return "(cmd,syslan,ok," + _settings["setlanip"] + "," + _settings["setlanmac"] + ")";
                case "getscope":
                    return "(cmd,getscope,ok," + _settings["setscope"] + ")";
                case "getwghead":
                    return "(cmd,getwghead,ok," + _settings["setwghead"] + ")";
                case "getlockdelay":
                    return "(cmd,getlockdelay,ok," + _settings["setlockdelay"] + ")";
                case "gettemplet":
                    byte[] template;
                    if (!_templates.TryGetValue(fields[2] + "," + fields[3], out template))
                        return "(cmd,gettemplet,err,notfound)";
                    Console.WriteLine("(" + string.Join(",", fields) + ")");
                    //The header goes alone, and the template bytes in a later write
                    Write(client, Encoding.UTF8.GetBytes("(cmd,gettemplet,ok,0256)"));
                    Thread.Sleep(50);
                    Write(client, template);
                    return null;
                case "sendtemplet":
                    if (!_users.Exists(u => u[0] == fields[2]))
                        return "(cmd,sendtemplet,err,notfound)";
                    client.PendingTemplate = fields[2] + "," + fields[3];
                    return "(cmd,sendtemplet,ready)";
                default:
                    if (!_settings.ContainsKey(command))
                        return null;
                    _settings[command] = string.Join(",", fields, 2, fields.Length - 2);
                    break;
            }
            return "(cmd," + command + ",ok)";
        }

        /// <summary>
        /// The next page of a listing; the page that empties it ends with the end marker
        /// </summary>
        private static string PagedAnswer(Client client, List<string> rows, string endMarker)
        {
            int count = Math.Min(_pageRows, rows.Count - client.Cursor);
            string page = string.Concat(rows.GetRange(client.Cursor, count));
            client.Cursor += count;
            if (client.Cursor < rows.Count)
                return page;
            client.Cursor = 0;
            return page + endMarker;
        }

        private static string RecordRow(Record record)
        {
            return "(kqdata," + record.UserID + "," + record.Time.ToString("yyMMdd,HHmmss") + "," + record.Status + ")";
        }

        private static void Write(Client client, byte[] data)
        {
            try
            {
                client.Socket.Send(data);
            }
            catch (Exception)
            {
                //The client has gone; its own thread removes it
            }
        }

        #endregion
    }
}
