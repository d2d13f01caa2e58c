/*
 * Runs a Windows Forms window that listens on a TCP port for JSON commands and uses them to drive
 * an XPression engine's sequencer. Socket callbacks decode each received buffer, hand it to
 * processMessage on the window thread, answer "ok" and re-arm the receive. processMessage splits
 * the text into command objects and dispatches CUE, LOAD, EXECUTE, UPDATE and SETOFFLINE to engine
 * methods, which find take items and groups by uid and by the "EVRIVIK" name prefix. Three
 * BackgroundWorker loops run alongside: one drops dead client sockets, one deletes finished take
 * items, groups and materials, and one drains a shared log queue into files and the console.
 * Form1_Load sets all of this up in a fixed order, and closing the window only cancels the loops;
 * the process exits once all three have stopped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Runtime.InteropServices;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Text.RegularExpressions;
using System.Net.NetworkInformation;
using System.Diagnostics;
using System.ComponentModel;
using System.Drawing;
using Newtonsoft.Json;
using XPression;

namespace evrivik_xpression_interface
{
    public partial class MainForm : Form
    {
        #region Variables
        /// <summary>
        /// Set by Form1_FormClosing; checkBackgroundWorkers ends the process only when this is true
        /// and all three workers have stopped.
        /// </summary>
        public bool shutDown = false;
        /// <summary>
        /// Last client number handed out; OnClientConnect raises it with Interlocked.Increment, so
        /// the first client gets 1 and numbers are never reused.
        /// </summary>
        private int clientId = 0;
        /// <summary>
        /// True only after initXPression created the engine; every sequencer and material method
        /// checks it first and does nothing while it is false.
        /// </summary>
        public bool XP = false;

        /// <summary>
        /// Holds the settings read from Configuration.cfg; importConfiguration and
        /// exportConfiguration walk its properties by reflection, so each property becomes one
        /// "[name] value" line and must be an int.
        /// </summary>
        public class ConfigurationClass
        {
            public int port { get; set; }
        }
        public ConfigurationClass config;
        /// <summary>
        /// Shared receive callback, created by the first WaitForData call and reused for every
        /// client and every receive.
        /// </summary>
        public AsyncCallback pfnWorkerCallBack;
        private Socket sockServer;
        /// <summary>
        /// Client sockets in connection order, where client number n sits at index n-1;
        /// disconnected entries are set to null rather than removed, so these positions never
        /// shift.
        /// </summary>
        public List<Socket> clients;
        /// <summary>
        /// Per-receive state passed through BeginReceive's state argument, so OnDataReceived knows
        /// which socket and client number the bytes came from.
        /// </summary>
        public class SocketPacket
        {
            public Socket m_currentSocket;
            public int clientId;
            /// <summary>
            /// A single receive reads at most 8192 bytes into this buffer; anything beyond that
            /// arrives in the next receive.
            /// </summary>
            public byte[] dataBuffer = new byte[8192];
            // Constructor which takes a Socket and a client number
            public SocketPacket(Socket socket, int clientNumber)
            {
                m_currentSocket = socket;
                clientId = clientNumber;
            }
        }

        /// <summary>
        /// Shape of one incoming JSON command; Json.NET fills whichever of these properties the
        /// message carries and leaves the rest at their defaults, and each command reads only some
        /// of them.
        /// </summary>
        public class evrivikClass
        {
            public string command { get; set; }
            public string path { get; set; }
            public int channel { get; set; }
            public string uid { get; set; }
            public string type { get; set; }
            public Boolean waitforexecute { get; set; }
            public string duration { get; set; }
            public List<evrivikSceneDataClass> scene { get; set; }
            /// <summary>
            /// Each dictionary is read as one field: the converters below take only its first key
            /// as the object name and its first value as the content.
            /// </summary>
            public IEnumerable<Dictionary<string, string>> fields { get; set; }
        };

        public class evrivikSceneDataClass
        {
            public string name { get; set; }
            public IEnumerable<Dictionary<string, string>> fields { get; set; }
        };

        /// <summary>
        /// Group behaviour for a multi-scene CUE; processCueCommand maps "ROLL" to roll, "SCROLL"
        /// to crawl and anything else to standard.
        /// </summary>
        private enum templateType
        {
            standard = 0,
            crawl = 1,
            roll = 2
        };
        /// <summary>
        /// CUE command after conversion; channel here is already zero-based, ready to compare
        /// against the engine's frame buffer count.
        /// </summary>
        private class cueTemplateClass
        {
            public int channel { get; set; }
            public string uid { get; set; }
            public templateType type { get; set; }
            public Boolean waitForExecute { get; set; }
            public string duration { get; set; }
            public List<templateClass> template { get; set; }
        };

        private class templateClass
        {
            public string name { get; set; }
            public List<templateFieldsClass> fields { get; set; }
        };

        private class templateFieldsClass
        {
            public string name { get; set; }
            public string value { get; set; }
        };

        /// <summary>
        /// UPDATE command reduced to the uid of the take item to change and the name/value pairs to
        /// write into it.
        /// </summary>
        private class updateTemplateClass
        {
            public string uid { get; set; }
            public List<templateFieldsClass> fields { get; set; }
        };

        /// <summary>
        /// Null when initXPression failed; code that uses it is guarded by XP.
        /// </summary>
        public xpEngine engine;
        public xpSequencer sequencer;
        /// <summary>
        /// Shared slot for the last group fetched or created on the window thread; setupSequencer,
        /// cueTemplate, execute, setOffline and updateTemplate all overwrite it, so it carries no
        /// meaning from one call to the next.
        /// </summary>
        public xpTakeItemGroup tiGroup;
        /// <summary>
        /// Out target reused by cueTemplate and getSequencerItemID; it holds whichever take item
        /// was touched last.
        /// </summary>
        public xpTakeItem tItem;
        // groups made by a CUE that wait for their EXECUTE; the cleanup keeps them
        private HashSet<string> cuedGroups = new HashSet<string>();
        public class sequencerTakeItemsClass
        {
            public xpTakeItem item { get; set; }
            public string uid { get; set; }
        }

        /// <summary>
        /// Raised atomically before each new material is named, so material names stay distinct
        /// even when one uid creates several.
        /// </summary>
        public int matCounter = 0;



        /// <summary>
        /// Runs clearUnusedEvrivikItems every five seconds; see startGarbageCollector.
        /// </summary>
        private BackgroundWorker bgGarbage;

        #region Log variables
        /// <summary>
        /// Queue of pending log entries, shared between every thread that calls Log and the bgLogs
        /// worker; additions and removals lock on the list itself.
        /// </summary>
        private List<LogClass> Logs;
        private BackgroundWorker bgLogs;
        /// <summary>
        /// The entry type's name becomes the log file prefix, so Status entries go to
        /// Status_yyyyMMdd.log and so on; only Status entries also appear in the console.
        /// </summary>
        public enum LoggingType
        {
            Undefined,
            Status,
            Error,
            Data
        }
        private class LogClass
        {
            public LoggingType Type { get; set; }
            public string Content { get; set; }
        }
        #endregion

        #endregion
        #region Initialize
        public MainForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Every function-key case is empty, so key presses reach the form through KeyPreview but
        /// change nothing.
        /// </summary>
        private void Form1_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                case Keys.F1: break;
                case Keys.F2: break;
                case Keys.F3: break;
                case Keys.F4: break;
                case Keys.F5: break;
                case Keys.F6: break;
                case Keys.F7: break;
                case Keys.F8: break;
                case Keys.F9: break;
                case Keys.F10: break;
                case Keys.F11: break;
            }
        }

        /// <summary>
        /// Builds the text shown in lblIP from local interfaces that are up, keeping only IPv4
        /// addresses (no ':' in the text) other than 127.0.0.1.
        /// </summary>
        private string getIpAddresses()
        {
            string IpAddress = string.Empty;
            List<string> addresses = new List<string>();

            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (ni.OperationalStatus == OperationalStatus.Up)
                {
                    foreach (UnicastIPAddressInformation ip in ni.GetIPProperties().UnicastAddresses)
                    {
                        // IPv4
                        if (!ip.Address.IsIPv6LinkLocal && !ip.Address.ToString().Contains(":"))
                        {
                            // IP Address
                            if (ip.Address.ToString() != "127.0.0.1")
                            {
                                addresses.Add(ip.Address.ToString());
                            }
                        }
                    }
                }
            }

            if (addresses.Count > 0)
            {
                // With two matching addresses the result is both joined by " / "; with none the
                // method returns the empty string.
                IpAddress = string.Join(" / ", addresses);
            }

            return IpAddress;
        }

        /// <summary>
        /// The order matters: logging must exist before the first Log call, configuration must be
        /// read before the server binds its port, and the engine must exist before the sequencer is
        /// cleaned and before the garbage worker starts touching it.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {

            setupFormLayout();
            setupLogging();
            String applicationStart = String.Format(Environment.NewLine + "{0}\tAPPLICATION STARTED" + Environment.NewLine, DateTime.Now.ToString("HH:mm:ss.fff"));
            Log(LoggingType.Status, applicationStart);
            setupConfiguration();
            startMonitoring();
            setupSyncServer();
            // On failure this leaves XP false, so setupSequencer and every later command become
            // no-ops while the socket server keeps answering.
            initXPression();
            setupSequencer();
            startGarbageCollector();
        }

        /// <summary>
        /// Closing becomes a shutdown request: sockets are disconnected, the three workers are
        /// asked to cancel, and the close itself is cancelled; the real exit happens in
        /// checkBackgroundWorkers once every worker has finished.
        /// </summary>
        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            string applicationClosing = String.Format("{0}\tShutting down..." + Environment.NewLine, DateTime.Now.ToString("HH:mm:ss.fff"));
            Log(LoggingType.Status, applicationClosing);
            if (sockServer.Connected == true)
            {
                sockServer.Disconnect(true);
            }
            foreach (Socket client in clients)
            {
                if (client != null)
                {
                    client.Disconnect(true);
                }
            }
            if (bgMonitoring.IsBusy == true)
                bgMonitoring.CancelAsync();

            if (bgGarbage.IsBusy == true)
                bgGarbage.CancelAsync();

            if (bgLogs.IsBusy == true)
                bgLogs.CancelAsync();

            shutDown = true;
            // Keeps the window open; Environment.Exit in checkBackgroundWorkers ends the process
            // instead.
            e.Cancel = true;
        }
        /// <summary>
        /// Called from each worker's RunWorkerCompleted handler, so it runs once per finished
        /// worker; only the call that sees all three idle while shutDown is set does anything.
        /// </summary>
        private void checkBackgroundWorkers()
        {
            if (bgMonitoring.IsBusy == false && bgGarbage.IsBusy == false && bgLogs.IsBusy == false)
            {
                if (shutDown == true)
                {
                    String applicationClosing = String.Format("{0}\tAPPLICATION STOPPED" + Environment.NewLine, DateTime.Now.ToString("HH:mm:ss.fff"));
                    Log(LoggingType.Status, applicationClosing);
                    // The log worker has already stopped at this point, so the remaining queue is
                    // written synchronously before the process exits.
                    processLogs();
                    Environment.Exit(0);
                }
            }
        }
        #endregion

        #region Main Form Layout
        /// <summary>
        /// Prepares the owner-drawn client list and a read-only console; the list draws itself
        /// through LstClients_DrawItem.
        /// </summary>
        private void setupFormLayout()
        {
            this.KeyPreview = true;


            lstClients.ScrollAlwaysVisible = false;
            lstClients.DrawMode = DrawMode.OwnerDrawFixed;
            lstClients.DrawItem += new DrawItemEventHandler(LstClients_DrawItem);
            lstClients.SelectionMode = SelectionMode.None;
            lstClients.ClearSelected();
            // UpdateClientList uses this height to size the panels, so changing it changes the
            // layout arithmetic there.
            lstClients.ItemHeight = 18;

            txtConsole.Enabled = true;
            txtConsole.ReadOnly = true;
            txtConsole.GotFocus += new EventHandler(ConsoleGotFocus);
            txtConsole.ScrollBars = RichTextBoxScrollBars.None;
            txtConsole.WordWrap = false;
        }
        /// <summary>
        /// sends a tab to the console, this removes the cursor from the RTF
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ConsoleGotFocus(object sender, EventArgs e)
        {
            // simulate pressing tab to get out of the richtextbox
            SendKeys.Send("{tab}");
        }
        /// <summary>
        /// Draws the ListBox Items
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void LstClients_DrawItem(object sender, DrawItemEventArgs e)
        {
            ListBox lst = sender as ListBox;

            // Nothing is drawn while no client slots exist; a negative index carries no item and
            // is skipped.
            if (clients != null && clients.Count > 0 && lst.Items.Count > 0)
            {
                if (e.Index < 0)
                    return;

                if (lst.Items[e.Index] != null)
                {
                    string items = (string)lst.Items[e.Index];

                    e.DrawBackground();
                    // Each row is painted black, with a green bullet at x=5 and the host text in
                    // white at x=30, both offset from the row's top.
                    e.Graphics.FillRectangle(Brushes.Black, e.Bounds);
                    using (Font bullet = new Font("Tahoma", 16f, FontStyle.Bold), text = new Font("Tahoma", 8f, FontStyle.Bold))
                    {
                        e.Graphics.DrawString("•", bullet, Brushes.ForestGreen, 5, e.Bounds.Top - 5);
                        e.Graphics.DrawString(items, text, Brushes.White, 30, e.Bounds.Top + 2);
                    }
                }
            }
        }
        #endregion

        #region Configuration
        /// <summary>
        /// Creates the defaults first so importConfiguration has an object to write into, whether
        /// or not the file exists.
        /// </summary>
        private void setupConfiguration()
        {
            config = new ConfigurationClass();
            importConfiguration();
        }
        private void importConfiguration()
        {
            string file = Application.StartupPath + "\\Configuration.cfg";
            // A missing file is created with port 10001, so the first run always produces a file
            // that can be edited.
            if (!File.Exists(file))
            {
                // no config file available yet, so create it
                config.port = 10001;
                exportConfiguration();
            }
            else
            {
                // config file does exist - import
                IEnumerable<string> lines = File.ReadLines(file);
                // Counts every line, blank and comment lines included, so the number in an error
                // message is the line's 1-based position in the file.
                int idx = 1;
                foreach (string line in lines)
                {
                    // Lines that are blank or contain '#' anywhere are skipped whole.
                    if (line != null && line.Trim() != String.Empty && !line.Contains("#"))
                    {
                        try
                        {
                            var props = config.GetType().GetProperties();
                            foreach (var prop in props)
                            {
                                // Matching is a plain substring test, so a line such as "[port]
                                // 10001" sets every property whose name appears anywhere in it.
                                if (line.Contains(prop.Name))
                                {
                                    // The value is whatever follows the first ']': "[port] 10001"
                                    // gives " 10001", trimmed to 10001. Text that is not an
                                    // integer throws and is logged below without stopping the
                                    // loop.
                                    prop.SetValue(config, Convert.ToInt32(line.Substring(line.IndexOf("]") + 1).Trim()));
                                }
                            }
                        }
                        catch (Exception)
                        {
                            string errorMessage = string.Format("{0}\t<importConfiguration>\tError online {1} of {2}.{3}",
                                DateTime.Now.ToString("HH:mm:ss.fff"), idx.ToString(), file, Environment.NewLine);
                            Log(LoggingType.Error, errorMessage);
                        }
                    }
                    idx++;
                }
            }
        }
        private void exportConfiguration()
        {
            string result = string.Empty;
            var props = config.GetType().GetProperties();
            foreach (var prop in props)
            {
                // Writes one "[name] value" line per property, the same form importConfiguration
                // parses; with the defaults this is "[port] 10001".
                result += "[" + prop.Name + "] " + prop.GetValue(config) + Environment.NewLine;
            }
            File.WriteAllText(Application.StartupPath + "\\Configuration.cfg", result, Encoding.UTF8);
        }
        #endregion

        #region Monitoring Tasks
        private BackgroundWorker bgMonitoring;
        /// <summary>
        /// Starts the worker that polls client sockets every 200 ms; its completion feeds the
        /// shutdown check.
        /// </summary>
        public void startMonitoring()
        {
            bgMonitoring = new BackgroundWorker();
            bgMonitoring.WorkerSupportsCancellation = true;
            bgMonitoring.DoWork += new DoWorkEventHandler(bgMonitoring_DoWork);
            bgMonitoring.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bgMonitoring_RunWorkerCompleted);
            if (!bgMonitoring.IsBusy == true)
            {
                bgMonitoring.RunWorkerAsync();
            }
        }

        private void bgMonitoring_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;
            // IsBusy stays true while DoWork runs, so this loops until cancellation is requested.
            while (worker.IsBusy == true)
            {
                if (worker.CancellationPending == true)
                {
                    e.Cancel = true;
                    return;
                }

                try
                {
                    checkConnectionClients();
                    // An exception in checkConnectionClients skips this sleep, so the next check
                    // follows at once.
                    Thread.Sleep(200);
                }
                catch (Exception ex)
                {
                    string errorMessage = string.Format("{0}\t<bgMonitoring_DoWork>\tError while monitoring: {1}.{2}", DateTime.Now.ToString("HH:mm:ss.fff"), ex.Message, Environment.NewLine);
                    Log(LoggingType.Error, errorMessage);
                }
            }
        }

        private void bgMonitoring_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            checkBackgroundWorkers();
        }

        #endregion

        #region Connection monitoring
        /// <summary>
        /// Runs on the monitoring worker's thread. Socket.Poll with SelectRead returns true for a
        /// closed connection as well as for pending data, so a true poll with zero bytes available
        /// is taken to mean the peer has gone.
        /// </summary>
        private void checkConnectionClients()
        {
            if (clients != null && clients.Count > 0)
            {

                int count = 0;
                foreach (Socket s in clients)
                {
                    if (s != null)
                    {
                        // This is how you can determine whether a socket is still connected.
                        if (s.Poll(1000, SelectMode.SelectRead) && s.Available == 0)
                        {
                            s.Disconnect(true);
                            s.Close();
                            // Setting the slot to null instead of removing it keeps client number
                            // n at index n-1 for sendMessage and OnDataReceived.
                            clients[count] = null;
                            UpdateClientListControl();
                        }
                    }
                    count++;
                }
            }
        }
        #endregion

        #region Update Controls
        /// <summary>
        /// Sets text, optional colours and visibility on a label, text box or rich text box,
        /// marshalling to the control's thread when called from a worker; other control types are
        /// ignored.
        /// </summary>
        public void updateText(Control ctrl, string content, Color? face = null, Color? background = null, bool visible = true)
        {
            if (ctrl != null)
            {
                if (ctrl is Label || ctrl is TextBox || ctrl is RichTextBox)
                {
                    if (ctrl.InvokeRequired == true)
                    {
                        ctrl.Invoke((MethodInvoker)delegate
                        {
                            ctrl.Text = content;
                            if (face != null) ctrl.ForeColor = (Color)face;
                            if (background != null) ctrl.BackColor = (Color)background;
                            ctrl.Visible = visible;
                        });
                    }
                    else
                    {
                        ctrl.Text = content;
                        if (face != null) ctrl.ForeColor = (Color)face;
                        if (background != null) ctrl.BackColor = (Color)background;
                        ctrl.Visible = visible;
                    }
                }
            }
        }
        #endregion

        #region Server
        /// <summary>
        /// The list must exist before startServer, because the first accept callback adds to it.
        /// </summary>
        private void setupSyncServer()
        {
            clients = new List<Socket>();
            startServer();
            UpdateClientListControl();
        }

        private void startServer()
        {
            try
            {
                // Listens on all local IPv4 addresses at the configured port; a bind failure, such
                // as the port being taken, is logged and leaves the program without a listener.
                sockServer = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                IPEndPoint ipLocal = new IPEndPoint(IPAddress.Any, config.port);
                // Bind the socket to the local endpoint
                sockServer.Bind(ipLocal);
                // Start listening
                sockServer.Listen(4);
                // Accepting is asynchronous; OnClientConnect runs for each connection and re-arms
                // the accept itself.
                sockServer.BeginAccept(new AsyncCallback(OnClientConnect), null);
                // Reads the port back from the bound socket so lblIP shows the port actually in
                // use.
                string IpAddressInfo = string.Format("{0}   PORT:{1}", getIpAddresses(), ((IPEndPoint)sockServer.LocalEndPoint).Port.ToString());
                updateText(lblIP, IpAddressInfo);
            }
            catch (SocketException se)
            {
                string errorMessage = string.Format("{0}\t<startServer>\tError trying to initialize the Server-socket: {1}{2}", DateTime.Now.ToString("HH:mm:ss.fff"), se.Message, Environment.NewLine);
                Log(LoggingType.Error, errorMessage);
            }
        }

        /// <summary>
        /// Deze subroutine wordt gecalled nadat een client zich geconnect heeft
        /// </summary>
        /// <param name="asyn"></param>
        public void OnClientConnect(IAsyncResult asyn)
        {
            try
            {
                Socket workerSocket = sockServer.EndAccept(asyn);
                // The Add below follows this increment, so with connections handled one at a time,
                // client n lands at index n-1; for example, the third client gets 3 and index 2.
                int workerId = Interlocked.Increment(ref clientId);
                clients.Add(workerSocket);
                // dit hernestart het luisteren naar een client connectie, ook als deze client hieronder faalt
                Thread thread = new Thread(() => sockServer.BeginAccept(new AsyncCallback(OnClientConnect), null));
                // The new accept starts before this client is greeted, so a failure further down
                // does not stop later connections.
                thread.Start();
                String msg = "Welcome client " + workerId + "\n";
                // sendMessage finds the socket by number, so this call must follow the Add above.
                sendMessage(msg, workerId);
                WaitForData(workerSocket, workerId);
                UpdateClientListControl();
            }
            catch (ObjectDisposedException)
            {
                string errorMessage = string.Format("{0}\t<OnClientConnect>\tConnection was closed {1}", DateTime.Now.ToString("HH:mm:ss.fff"), Environment.NewLine);
                Log(LoggingType.Error, errorMessage);
            }
            catch (SocketException se)
            {
                string errorMessage = string.Format("{0}\t<OnClientConnect>\tAn error occured when a client tried to connect: {1}{2}", DateTime.Now.ToString("HH:mm:ss.fff"), se.Message, Environment.NewLine);
                Log(LoggingType.Error, errorMessage);
            }
        }

        // Start waiting for data from the client
        public void WaitForData(Socket s, int clientNumber)
        {
            try
            {
                if (pfnWorkerCallBack == null)
                {
                    // Specify the call back function which is to be 
                    // invoked when there is any write activity by the 
                    // connected client
                    pfnWorkerCallBack = new AsyncCallback(OnDataReceived);
                }
                SocketPacket theSocPkt = new SocketPacket(s, clientNumber);
                // Each receive gets a fresh SocketPacket, so buffers are never shared between
                // clients or between successive receives.
                s.BeginReceive(theSocPkt.dataBuffer, 0, theSocPkt.dataBuffer.Length, SocketFlags.None, pfnWorkerCallBack, theSocPkt);
            }
            catch (SocketException se)
            {
                string errorMessage = string.Format("{0}\t<WaitForData>\tAn error occured while waiting for data: {1}{2}", DateTime.Now.ToString("HH:mm:ss.fff"), se.Message, Environment.NewLine);
                Log(LoggingType.Error, errorMessage);
            }
        }
        /// <summary>
        /// Deze subroutine wordt gecalled als een client data stuurt
        /// </summary>
        /// <param name="asyn">Delegate</param>
        public void OnDataReceived(IAsyncResult asyn)
        {
            SocketPacket socketPacket = (SocketPacket)asyn.AsyncState;
            try
            {
                // EndReceive returns the number of bytes read into the packet's buffer.
                int iRx = socketPacket.m_currentSocket.EndReceive(asyn);
                if (iRx == 0) throw new SocketException((int)SocketError.ConnectionReset); // zero bytes: the client closed the connection
                // Implementatie om de inkomende bericht Char om te zetten in een String?
                char[] chars = new char[iRx + 1];
                Decoder d = Encoding.UTF8.GetDecoder();
                int charLen = d.GetChars(socketPacket.dataBuffer, 0, iRx, chars, 0);
                // The char array is one longer than the byte count, so unused slots stay '\0' and
                // are stripped here; UTF-8 never decodes to more chars than bytes, so the array
                // always fits.
                String tempData = new String(chars).Replace("\0", string.Empty);

                Log(LoggingType.Data, tempData);

                // Invoke blocks this socket thread until processMessage has finished on the window
                // thread, so command handling runs on that thread and the "ok" reply is sent only
                // after the commands ran.
                this.Invoke(new MethodInvoker(() => processMessage(tempData)));

                String responseString = "ok";
                byte[] byData = Encoding.ASCII.GetBytes(responseString);
                // The reply is sent for every receive, whether or not the text held a valid
                // command.
                socketPacket.m_currentSocket.Send(byData);

                // Re-arming the receive after the reply keeps this client being read; when an
                // exception occurs above, the receive is not re-armed and the client is no longer
                // read.
                WaitForData(socketPacket.m_currentSocket, socketPacket.clientId);
            }
            catch (ObjectDisposedException)
            {
                string errorMessage = string.Format("{0}\t<OnDataReceived>\tSocket has been closed{1}", DateTime.Now.ToString("HH:mm:ss.fff"), Environment.NewLine);
                Log(LoggingType.Error, errorMessage);
                Debugger.Log(0, "1", "\nOnDataReceived: Socket has been closed\n");
            }
            catch (SocketException se)
            {
                // A zero-byte read was turned into ConnectionReset above, so a normal close and a
                // reset take the same path: free the slot, refresh the list and close the socket.
                if (se.ErrorCode == (int)SocketError.ConnectionReset)
                {
                    string errorMessage = string.Format("{0}\tClient {1} disconnected{2}", DateTime.Now.ToString("HH:mm:ss.fff"), socketPacket.clientId.ToString(), Environment.NewLine);
                    Log(LoggingType.Status, errorMessage);
                    // Uses the n-1 position rule: client 2's socket is cleared at index 1.
                    clients[socketPacket.clientId - 1] = null;
                    UpdateClientListControl();
                    socketPacket.m_currentSocket.Close();
                }
                else
                {
                    string errorMessage = string.Format("{0}\t<OnDataReceived>\tAn error occured while receiving data: {1}{2}", DateTime.Now.ToString("HH:mm:ss.fff"), se.Message, Environment.NewLine);
                    Log(LoggingType.Error, errorMessage);
                }
            }
        }

        /// <summary>
        /// Marshals UpdateClientList onto the list's thread, so socket callbacks and the monitoring
        /// worker can call it.
        /// </summary>
        private void UpdateClientListControl()
        {
            if (lstClients.InvokeRequired)
            {
                lstClients.Invoke((MethodInvoker)delegate
                {
                    UpdateClientList();
                });
            }
            else
            {
                UpdateClientList();
            }
        }

        /// <summary>
        /// Sends the same UTF-8 bytes to every connected client; a SocketException from one send
        /// ends the loop, so the clients after it miss the message.
        /// </summary>
        private void broadcastMessage(string messageContents)
        {
            try
            {
                byte[] msg = Encoding.UTF8.GetBytes(messageContents);

                Socket client = null;
                for (int i = 0; i < clients.Count; i++)
                {
                    client = clients[i];
                    if (client != null)
                    {
                        if (client.Connected == true)
                        {
                            client.Send(msg);
                        }
                    }
                }
            }
            catch (SocketException se)
            {
                string errorMessage = string.Format("{0}\t<broadcastMessage>\tError trying to send a message: {1}{2}", DateTime.Now.ToString("HH:mm:ss.fff"), se.Message, Environment.NewLine);
                Log(LoggingType.Error, errorMessage);
            }
        }

        private void ButtonStopListenClick(object sender, EventArgs e)
        {
            CloseSockets();
        }

        /// <summary>
        /// Geeft het ip-adres van de host
        /// </summary>
        /// <returns></returns>
        private string GetIP()
        {
            // Returns the first address DNS lists for this host, or the empty string when there is
            // none.
            String strHostName = Dns.GetHostName();

            // Find host by name
            IPHostEntry iphostentry = Dns.GetHostEntry(strHostName);
            String strReturn = "";

            // Grab the first IP addresses
            foreach (IPAddress ipaddress in iphostentry.AddressList)
            {
                strReturn = ipaddress.ToString();
                return strReturn;
            }
            return strReturn;
        }

        private void ButtonCloseClick(object sender, EventArgs e)
        {
            CloseSockets();
            this.Close();
        }

        /// <summary>
        /// Closes the listener and every open client socket; the list keeps its entries, so the
        /// slots still hold the closed sockets.
        /// </summary>
        private void CloseSockets()
        {
            if (sockServer != null)
            {
                sockServer.Close();
            }

            Socket client = null;
            for (int i = 0; i < clients.Count; i++)
            {
                client = clients[i];
                if (client != null)
                {
                    client.Close();
                    client = null;
                }
            }
        }

        /// <summary>
        /// Rebuilds the list on the window thread, doing a reverse DNS lookup for every connected
        /// client to show "hostname  [address]".
        /// </summary>
        private void UpdateClientList()
        {
            lstClients.Items.Clear();

            for (int i = 0; i < clients.Count; i++)
            {
                if (clients[i] != null)
                {
                    Socket client = clients[i];
                    if (client.Connected == true)
                    {
                        IPEndPoint remoteIpEndPoint = client.RemoteEndPoint as IPEndPoint;
                        IPHostEntry hostEntry = Dns.GetHostEntry(remoteIpEndPoint.Address);
                        String clientName = hostEntry.HostName + "  [" + remoteIpEndPoint.Address + "]";
                        lstClients.Items.Add(clientName);
                    }
                }
            }
            // Panel heights come from the non-null slots, which can include sockets that are no
            // longer connected. With two open slots and ItemHeight 18, panClients becomes 2*18+22
            // = 58 and panConsole 340-58 = 282.
            var openClients = clients.Where(x => x != null);
            panClients.Height = openClients.Count() * lstClients.ItemHeight + 22;
            panConsole.Height = 340 - (openClients.Count() * lstClients.ItemHeight + 22);
            lstClients.Invalidate();
        }

        /// <summary>
        /// Encodes as ASCII, so characters outside that range are sent as '?'.
        /// </summary>
        private void sendMessage(string msg, int clientNumber)
        {
            // Convert the reply to byte array
            byte[] byData = Encoding.ASCII.GetBytes(msg);

            // Client numbers start at 1, hence the -1.
            Socket client = clients[clientNumber - 1];
            client.Send(byData);
        }
        #endregion

        #region Process Messages
        /// <summary>
        /// Process the received message
        /// </summary>
        /// <param name="receivedMessage"></param>
        private void processMessage(string receivedMessage)
        {
            string iMessage = receivedMessage;
            // Runs on the window thread through Invoke. Newlines are removed before counting, so a
            // command spread over several lines still parses.
            iMessage = iMessage.Replace(Environment.NewLine, string.Empty);
            iMessage = iMessage.Trim();

            //Log message data
            string logMessage = string.Format("{0}\tMessage Received: {1}{2}", DateTime.Now.ToString("HH:mm:ss.fff"), iMessage, Environment.NewLine);
            Log(LoggingType.Data, logMessage);

            // Each occurrence of {"command marks the start of one command object; this counts
            // them, and text with none is ignored entirely.
            int messages = Regex.Matches(iMessage, "{\"command").Count; // should only be 1 message per input, otherwise are we missing some!?

            if (messages >= 1)
            {
                //there doesnt seem to be json-delimiter in samples, but this might happen...
                iMessage = iMessage.Replace("{\"command", "\x0" + "{\"command");
                // A '\0' is inserted before each marker and the text is split on it. For
                // {"command":"CUE",…}{"command":"EXECUTE",…} this gives an empty piece and then
                // one piece per command; the empty piece is skipped below.
                string[] messageData = iMessage.Split(new string[] { "\x0" }, StringSplitOptions.None);

                foreach (string chunk in messageData)
                {
                    if (chunk.Contains("{\"command"))
                    {
                        try
                        {
                            // Json.NET matches property names without regard to case by default,
                            // so "UID" or "Uid" also fill uid.
                            evrivikClass importedData = JsonConvert.DeserializeObject<evrivikClass>(chunk);
                            if (importedData != null)
                            {
                                string result = string.Empty;
                                // The command name is compared upper-cased, so "cue" works. An
                                // unknown name matches no case and is dropped, and a missing
                                // command throws here and is logged by the catch.
                                switch (importedData.command.ToUpper())
                                {
                                    case "CUE":
                                        cueTemplateClass newCue = processCueCommand(importedData);
                                        logMessage = string.Format("{0}\tReceived a CUE-command{1}", DateTime.Now.ToString("HH:mm:ss.fff"), Environment.NewLine);
                                        Log(LoggingType.Status, logMessage);
                                        if (newCue != null)
                                        {
                                            cueTemplate(newCue);
                                        }
                                        break;
                                    case "LOAD":
                                        string project = processLoadCommand(importedData);
                                        logMessage = string.Format("{0}\tReceived a LOAD-command{1}", DateTime.Now.ToString("HH:mm:ss.fff"), Environment.NewLine);
                                        Log(LoggingType.Status, logMessage);
                                        // An empty result means the path was blank or the file was
                                        // missing, so the LOAD is ignored.
                                        if (project != string.Empty)
                                        {
                                            loadProject(project);
                                        }
                                        break;
                                    case "EXECUTE":
                                        result = processTemplateID(importedData);
                                        logMessage = string.Format("{0}\tReceived an EXECUTE-command{1}", DateTime.Now.ToString("HH:mm:ss.fff"), Environment.NewLine);
                                        Log(LoggingType.Status, logMessage);
                                        if (result != string.Empty)
                                        {
                                            execute(result);
                                        }
                                        break;
                                    case "UPDATE":
                                        updateTemplateClass ut = processUpdateCommand(importedData);
                                        logMessage = string.Format("{0}\tReceived an UPDATE-command{1}", DateTime.Now.ToString("HH:mm:ss.fff"), Environment.NewLine);
                                        Log(LoggingType.Status, logMessage);
                                        if (ut != null)
                                        {
                                            updateTemplate(ut);
                                        }
                                        break;
                                    case "SETOFFLINE":
                                        result = processTemplateID(importedData);
                                        logMessage = string.Format("{0}\tReceived a SETOFFLINE-command{1}", DateTime.Now.ToString("HH:mm:ss.fff"), Environment.NewLine);
                                        Log(LoggingType.Status, logMessage);
                                        if (result != string.Empty)
                                        {
                                            setOffline(result);
                                        }
                                        break;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // An error in one command is logged with the whole received text, and
                            // the loop moves on to the next command in the same message.
                            logMessage = string.Format("{0}\t<processMessage>\tAn error occured while processing the message: {1} - Error:{2}{3}",
                                    DateTime.Now.ToString("HH:mm:ss.fff"), receivedMessage, ex.Message, Environment.NewLine);
                            Log(LoggingType.Error, logMessage);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Turns a CUE command into a cueTemplateClass, filling defaults first so any field the
        /// JSON lacks keeps a known value.
        /// </summary>
        private cueTemplateClass processCueCommand(evrivikClass data)
        {
            cueTemplateClass result = new cueTemplateClass();
            result.uid = string.Empty;
            result.type = templateType.standard;
            result.channel = 0;
            // waitforexecute is a bool, so a message without it gives false and a single scene is
            // executed right after cueing.
            result.waitForExecute = data.waitforexecute;
            result.duration = string.Empty;
            result.template = new List<templateClass>();

            // A null uid differs from the empty string and is also copied, as null.
            if (data != null && data.uid != string.Empty)
            { result.uid = data.uid; }
            // Channels arrive one-based: channel 3 becomes frame buffer 2, while 0 or a negative
            // number leaves frame buffer 0.
            if (data != null && data.channel > 0)
            { result.channel = data.channel - 1; }
            // "SCROLL" maps to crawl; an unknown type such as "FADE" falls back to standard.
            if (data != null && !string.IsNullOrEmpty(data.type))
            {
                switch (data.type.ToUpper())
                {
                    case "ROLL":
                        result.type = templateType.roll;
                        break;
                    case "SCROLL":
                        result.type = templateType.crawl;
                        break;
                    default:
                        result.type = templateType.standard;
                        break;
                }
            }
            // A null duration is also copied; cueTemplate's Convert.ToInt16 turns null into 0.
            if (data != null && data.duration != string.Empty)
            { result.duration = data.duration; }
            if (data != null && data.scene != null && data.scene.Count > 0)
            {
                foreach (evrivikSceneDataClass scene in data.scene)
                {
                    templateClass temp = new templateClass();
                    temp.name = scene.name;
                    temp.fields = new List<templateFieldsClass>();

                    // Each dictionary contributes one field from its first entry, so
                    // [{"Title":"Hello"},{"Logo":"logo.png"}] gives Title=Hello and Logo=logo.png.
                    // An empty dictionary makes First() throw, which processMessage logs.
                    if (scene.fields != null && scene.fields.Count() > 0)
                    {
                        temp.fields = new List<templateFieldsClass>();
                        foreach (Dictionary<string, string> field in scene.fields)
                        {
                            string fieldKey = field.Keys.First();
                            string fieldValue = field.Values.First();
                            temp.fields.Add(new templateFieldsClass { name = fieldKey, value = fieldValue });
                        }
                    }
                    result.template.Add(temp);
                }
            }
            return result;
        }

        /// <summary>
        /// Builds the UPDATE payload the same way: the uid plus one name/value pair from the first
        /// entry of each dictionary.
        /// </summary>
        private updateTemplateClass processUpdateCommand(evrivikClass data)
        {
            updateTemplateClass result = new updateTemplateClass();
            result.uid = string.Empty;
            result.fields = new List<templateFieldsClass>();

            if (data != null && data.uid != string.Empty)
            { result.uid = data.uid; }
            if (data != null && data.fields != null && data.fields.Count() > 0)
            {
                result.uid = data.uid;
                result.fields = new List<templateFieldsClass>();
                foreach (Dictionary<string, string> field in data.fields)
                {
                    string fieldKey = field.Keys.First();
                    string fieldValue = field.Values.First();
                    result.fields.Add(new templateFieldsClass { name = fieldKey, value = fieldValue });
                }
            }
            return result;
        }
        /// <summary>
        /// Returns the trimmed path only when the file exists, and the empty string otherwise; a
        /// missing path property throws here and is logged by processMessage.
        /// </summary>
        private string processLoadCommand(evrivikClass data)
        {
            string result = string.Empty;
            string project = data.path.Replace(Environment.NewLine, string.Empty).Trim();
            if (project != string.Empty)
            {
                if (File.Exists(project))
                {
                    result = project;
                }
            }
            return result;
        }
        /// <summary>
        /// Shared by EXECUTE and SETOFFLINE: returns the trimmed uid, or the empty string, which
        /// makes the caller skip the command.
        /// </summary>
        private string processTemplateID(evrivikClass data)
        {
            string result = string.Empty;
            string uid = data.uid.Replace(Environment.NewLine, string.Empty).Trim();
            if (uid != string.Empty)
            {
                result = uid;
            }
            return result;
        }
        #endregion

        #region XPression Functions
        /// <summary>
        /// The XPRESSION_ENGINE environment variable can name a .NET type to create as the engine;
        /// Type.GetType is told to throw, so a wrong name lands in the catch. Without the variable,
        /// the engine COM class is created from a fixed class id.
        /// </summary>
        private void initXPression()
        {
            try
            {
                string engineTypeName = Environment.GetEnvironmentVariable("XPRESSION_ENGINE");
                var engineType = engineTypeName == null ? Marshal.GetTypeFromCLSID(new Guid("313CF0C8-2F04-4A83-839E-075D70E89FE7")) : Type.GetType(engineTypeName, true);
                engine = (xpEngine)Activator.CreateInstance(engineType);
                sequencer = engine.Sequencer;
                // Shows the engine's own window; the sequencer reference is taken first so later
                // calls can use it directly.
                engine.ShowGUI(true);
                XP = true;
            }
            catch (Exception e)
            {
                engine = null;
                XP = false;
                string errorMessage = string.Format("{0}\t<initXPression>\tError while trying to initialize the XPression-engine: {1}{2}", DateTime.Now.ToString("HH:mm:ss.fff"), e.Message, Environment.NewLine);
                Log(LoggingType.Error, errorMessage);
            }
        }

        /// <summary>
        /// Resets the sequencer to a known state: groups with "EVRIVIK" in their name are deleted,
        /// a single empty "EVRIVIK" group is kept or created, and every material with "EVRIVIK" in
        /// its name is removed. Called at start-up and after each project load.
        /// </summary>
        private void setupSequencer()
        {
            if (XP == true)
            {
                if (sequencer != null)
                {
                    // Find and remove existing possible EVRIVIK-groups
                    List<xpTakeItemGroup> cueZgroups = new List<xpTakeItemGroup>();
                    xpTakeItemGroup groupTakeitem;
                    // Matches are collected first and deleted after the loop, so deleting does not
                    // shift group indexes while they are being read.
                    for (int grpIndex = 0; grpIndex < sequencer.GroupCount; grpIndex++)
                    {
                        sequencer.GetGroup(grpIndex, out groupTakeitem);
                        if (groupTakeitem.Name.Contains("EVRIVIK"))
                        {
                            cueZgroups.Add(groupTakeitem);
                        }

                    }
                    foreach (xpTakeItemGroup tg in cueZgroups)
                    {
                        sequencer.DeleteTakeItemByID(tg.ID);
                    }

                    // The deletions above also match this group's own name, so it is normally
                    // recreated here; the else branch empties it if it survived.
                    sequencer.GetGroupByName("EVRIVIK", out tiGroup);
                    if (tiGroup == null)
                    {
                        sequencer.CreateGroup("EVRIVIK", null, out tiGroup);
                    }
                    else
                    {
                        if (tiGroup.ItemCount > 0)
                        {
                            // Deletes the first item repeatedly until the count reaches zero, so
                            // no index can go stale while items disappear.
                            do
                            {
                                tiGroup.GetFirstTakeItem(out xpBaseTakeItem takeItem);
                                sequencer.DeleteTakeItemByID(takeItem.ID);
                            }
                            while (tiGroup.ItemCount > 0);
                        }
                    }
                    //Also clean materials
                    List<xpMaterial> evrivikMaterials = searchAllEvrivikMaterials();
                    clearSelectedEvrivikMaterials(evrivikMaterials);
                }
            }
        }

        /// <summary>
        /// Does nothing when the requested file is already the active project; otherwise closes the
        /// current project, loads the new one and, only on success, resets the sequencer for it.
        /// </summary>
        private void loadProject(string urlProject)
        {
            if (XP == true)
            {
                if (engine.ActiveProject.FileName != urlProject)
                {
                    engine.CloseProject();
                    if (engine.LoadProject(urlProject))
                    {
                        string logMessage = string.Format("{0}\tThe selected project [{1}] was loaded.{2}", DateTime.Now.ToString("HH:mm:ss.fff"), urlProject, Environment.NewLine);
                        Log(LoggingType.Status, logMessage);
                        setupSequencer();
                    }
                }
            }

        }
        /// <summary>
        /// Puts a CUE into the sequencer. More than one scene builds its own "EVRIVIK_&lt;uid&gt;"
        /// group and leaves it waiting for EXECUTE. Exactly one scene becomes a take item in the
        /// shared "EVRIVIK" group, cued at once and executed unless waitForExecute is set. A
        /// command with no scenes does nothing.
        /// </summary>
        private void cueTemplate(cueTemplateClass selectedTemplate)
        {
            if (XP == true)
            {
                xpScene xTemplate;
                xpPublishedObject scenePublishedObject;

                //Check for existence of TakeItems
                int takeItemID = getSequencerItemID(selectedTemplate.uid);
                // A previous take item with the same uid is removed first, so a repeated CUE
                // replaces it rather than duplicating it; getSequencerItemID returns only the last
                // match.
                if (takeItemID > -1)
                {
                    sequencer.DeleteTakeItemByID(takeItemID);
                }

                if (selectedTemplate.template.Count > 1)
                {
                    //Create group
                    sequencer.CreateGroup("EVRIVIK_" + selectedTemplate.uid, null, out tiGroup);
                    // Recording the name keeps the garbage worker from deleting this offline group
                    // until EXECUTE or SETOFFLINE removes it from the set.
                    lock (cuedGroups) { cuedGroups.Add(tiGroup.Name); }
                    switch (selectedTemplate.type)
                    {
                        case templateType.roll:
                            tiGroup.Mode = TakeItemGroupMode.gm_RollCrawl;
                            tiGroup.Effect = TakeItemGroupEffect.ge_Roll;
                            break;
                        case templateType.crawl:
                            tiGroup.Mode = TakeItemGroupMode.gm_RollCrawl;
                            tiGroup.Effect = TakeItemGroupEffect.ge_Crawl;
                            break;
                        case templateType.standard:
                            tiGroup.Mode = TakeItemGroupMode.gm_Timed;
                            tiGroup.ItemTiming = ItemTiming.it_PerGroup;
                            break;
                    }
                    // The duration string must parse as a 16-bit integer: "12" gives 12 and null
                    // gives 0, while text such as "12s" throws, which processMessage logs after
                    // the group already exists.
                    tiGroup.Duration = Convert.ToInt16(selectedTemplate.duration);
                    tiGroup.Seconds = 30;
                    // A channel beyond the engine's outputs leaves the group on its default frame
                    // buffer instead of failing.
                    if (selectedTemplate.channel < engine.OutputFrameBufferCount)
                    {
                        tiGroup.FrameBufferIndex = selectedTemplate.channel;
                    }
                    foreach (templateClass template in selectedTemplate.template)
                    {
                        // Scenes not found by name are skipped without a log line, so the group
                        // can hold fewer items than the command listed.
                        if (engine.SceneExistsByName(template.name))
                        {
                            engine.GetSceneByName(template.name, out xTemplate, true);
                            sequencer.CreateTakeItem(xTemplate, tiGroup, out tItem);
                            // Every item in the group carries the uid as its name, which is what
                            // execute, setOffline and updateTemplate search for.
                            tItem.Name = selectedTemplate.uid;
                            // loading replacement content
                            foreach (templateFieldsClass field in template.fields)
                            {
                                tItem.GetPublishedObjectByName(field.name, out scenePublishedObject);
                                if (scenePublishedObject != null)
                                {
                                    updateObjectContent(scenePublishedObject, selectedTemplate.uid, field);
                                }
                            }


                        }
                    }
                    string logMessage = string.Format("{0}\tAdded {1}-group to Sequencer with ID:{2}{3}",
                        DateTime.Now.ToString("HH:mm:ss.fff"), selectedTemplate.type.ToString(), selectedTemplate.uid, Environment.NewLine);
                    Log(LoggingType.Status, logMessage);
                }
                else if (selectedTemplate.template.Count == 1)
                {
                    // Single scenes share the "EVRIVIK" group made by setupSequencer; the garbage
                    // worker clears its items once they are neither cued, online nor paused.
                    sequencer.GetGroupByName("EVRIVIK", out tiGroup);
                    templateClass template = selectedTemplate.template[0];

                    if (engine.SceneExistsByName(template.name))
                    {
                        engine.GetSceneByName(template.name, out xTemplate, true);
                        sequencer.CreateTakeItem(xTemplate, tiGroup, out tItem);
                        tItem.Name = selectedTemplate.uid;
                        if (selectedTemplate.channel < engine.OutputFrameBufferCount)
                        {
                            tItem.FrameBufferIndex = selectedTemplate.channel;
                        }
                        // loading replacement content
                        foreach (templateFieldsClass field in template.fields)
                        {
                            tItem.GetPublishedObjectByName(field.name, out scenePublishedObject);
                            if (scenePublishedObject != null)
                            {
                                updateObjectContent(scenePublishedObject, selectedTemplate.uid, field);
                            }
                        }

                        string logMessage = string.Format("{0}\tAdded {1}-scene to Sequencer with ID:{2}{3}",
                            DateTime.Now.ToString("HH:mm:ss.fff"), template.name, selectedTemplate.uid, Environment.NewLine);
                        Log(LoggingType.Status, logMessage);
                        // The item is cued and focused before any execute, so a later EXECUTE
                        // finds it in the cued state that execute requires.
                        tItem.Cue();
                        tItem.SetFocus();
                        logMessage = string.Format("{0}\tScene {1}({2}) cued{3}",
                            DateTime.Now.ToString("HH:mm:ss.fff"), template.name, selectedTemplate.uid, Environment.NewLine);
                        Log(LoggingType.Status, logMessage);
                        if (selectedTemplate.waitForExecute == false)
                        {
                            tItem.Execute();
                            logMessage = string.Format("{0}\tScene {1}({2}) executed{3}",
                                DateTime.Now.ToString("HH:mm:ss.fff"), template.name, selectedTemplate.uid, Environment.NewLine);
                            Log(LoggingType.Status, logMessage);
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Fills a published object of a take item from one field. Property 0 decides whether the
        /// value is taken as text or as a media file path for a new material; other property types
        /// are left unchanged.
        /// </summary>
        private void updateObjectContent(xpPublishedObject selectedObj, string selectedUID, templateFieldsClass selectedField)
        {
            selectedObj.GetPropertyInfo(0, out string objectName, out PropertyType objectType);
            var value = selectedField.value;

            xpMaterial newMaterial;
            xpBaseShader newShader;
            xpVideoShader newVideo;

            string logMessage;


            switch (objectType)
            {
                case PropertyType.pt_String:
                    selectedObj.SetPropertyString(0, value);
                    logMessage = string.Format("{0}\tText: '{1}' set for object {2}{3}", DateTime.Now.ToString("HH:mm:ss.fff"), value, selectedField.name, Environment.NewLine);
                    Log(LoggingType.Status, logMessage);
                    break;
                case PropertyType.pt_Material:
                    // A value that is not an existing file leaves the object unchanged.
                    if (File.Exists(value))
                    {
                        // The counter goes into the name, so uid "x1" with counter 4 gives
                        // "EVRIVIK_MAT_x1_4", the pattern that searchAllEvrivikMaterials(uid)
                        // later finds for deletion.
                        Interlocked.Increment(ref matCounter);
                        newMaterial = engine.CreateMaterial();
                        newMaterial.Name = string.Format("EVRIVIK_MAT_{0}_{1}", selectedUID, matCounter);
                        logMessage = string.Format("{0}\tCreated material: '{1}'{2}", DateTime.Now.ToString("HH:mm:ss.fff"), newMaterial.Name, Environment.NewLine);
                        Log(LoggingType.Status, logMessage);

                        //Set Material based Media
                        bool isVideo = (value.Contains(".mov") || value.Contains(".avi") || value.Contains(".mpg") || value.Contains(".mpeg"));
                        // The file type is chosen by substring: "clip.mov" selects the video
                        // shader and "logo.png" the texture shader, and a path matching neither
                        // list still gets the bare material assigned below.
                        if (isVideo)
                        {
                            newMaterial.AddShader("Video", 0, out newShader);
                            newVideo = (xpVideoShader)newShader;
                            newVideo.SetFileName(value);
                            logMessage = string.Format("{0}\tAssigned video: '{1}' to material{2}", DateTime.Now.ToString("HH:mm:ss.fff"), value, Environment.NewLine);
                            Log(LoggingType.Status, logMessage);
                        }
                        else if (value.Contains(".png") || value.Contains(".jpg") || value.Contains(".bmp") || value.Contains(".tga") || value.Contains(".psd"))
                        {
                            newMaterial.AddShader("Texture2D", 0, out newShader);
                            newShader.SetFileName(value);
                            logMessage = string.Format("{0}\tAssigned texture: '{1}' to material{2}", DateTime.Now.ToString("HH:mm:ss.fff"), value, Environment.NewLine);
                            Log(LoggingType.Status, logMessage);
                        }
                        selectedObj.SetPropertyMaterial(0, 0, newMaterial);
                    }
                    break;
            }
        }
        /// <summary>
        /// Like updateObjectContent, but for objects found directly in a scene: the object's type
        /// name decides between setting text and assigning a new material built from a media file.
        /// </summary>
        private void updateOnlineObjectContent(xpBaseObject selectedObj, string selectedUID, templateFieldsClass selectedField)
        {
            selectedObj.GetPropertyInfo(0, out string objectType, out string objectName);
            var value = selectedField.value;

            xpMaterial newMaterial;
            xpBaseShader newShader;
            xpVideoShader newVideo;

            string logMessage;

            // The type name is compared upper-cased; types other than these five are left
            // unchanged.
            switch (objectType.ToUpper())
            {
                case "TEXT":
                    xpTextObject newTextObject = (xpTextObject)selectedObj;
                    newTextObject.Text = value;
                    logMessage = string.Format("{0}\tText: '{1}' set for object {2}{3}", DateTime.Now.ToString("HH:mm:ss.fff"), value, newTextObject.Name, Environment.NewLine);
                    Log(LoggingType.Status, logMessage);
                    break;
                case "QUAD":
                case "SLAB":
                case "SPHERE":
                case "BACKGROUND":
                    if (File.Exists(value))
                    {
                        Interlocked.Increment(ref matCounter);
                        newMaterial = engine.CreateMaterial();
                        newMaterial.Name = string.Format("EVRIVIK_MAT_{0}_{1}", selectedUID, matCounter);

                        ////Set Material based Media

                        bool isVideo = (value.Contains(".mov") || value.Contains(".avi") || value.Contains(".mpg") || value.Contains(".mpeg"));
                        if (isVideo)
                        {
                            newMaterial.AddShader("Video", 0, out newShader);
                            newVideo = (xpVideoShader)newShader;
                            newVideo.SetFileName(value);
                            logMessage = string.Format("{0}\tAssigned video: '{1}' to material{2}", DateTime.Now.ToString("HH:mm:ss.fff"), value, Environment.NewLine);
                            Log(LoggingType.Status, logMessage);
                        }
                        else if (value.Contains(".png") || value.Contains(".jpg") || value.Contains(".bmp") || value.Contains(".tga") || value.Contains(".psd"))
                        {
                            newMaterial.AddShader("Texture2D", 0, out newShader);
                            newShader.SetFileName(value);
                            logMessage = string.Format("{0}\tAssigned texture: '{1}' to material{2}", DateTime.Now.ToString("HH:mm:ss.fff"), value, Environment.NewLine);
                            Log(LoggingType.Status, logMessage);
                        }
                        selectedObj.SetMaterial(0, newMaterial);
                    }
                    break;
            }

        }

        /// <summary>
        /// Applies an UPDATE to take items named after the uid. An item already on air gets its
        /// text set directly in the scene shown on its frame buffer layer. An item not on air has
        /// its published objects refilled and, if cued, is cued again so the new content is loaded.
        /// </summary>
        private void updateTemplate(updateTemplateClass selectedTemplate)
        {
            if (XP == true)
            {
                var itemCount = sequencer.ItemCount;

                Boolean isSeqItem = false;
                xpTakeItem seqItem;
                xpPublishedObject seqPublishedObject;
                xpBaseObject onlineTextObject;
                xpTextObject onlineTextField;
                xpScene onlineScene;


                for (int i = 0; i < itemCount; i++)
                {
                    sequencer.GetTakeItemByIndex(i, out seqItem);
                    if (seqItem != null)
                    {
                        // Items are matched by the Name that cueTemplate set to the uid.
                        if (seqItem.Name == selectedTemplate.uid)
                        {
                            isSeqItem = true;

                            if (seqItem.State == OnlineState.osOnline)
                            {
                                var fbIndex = seqItem.FrameBufferIndex;
                                var layer = seqItem.Layer;
                                xpOutputFrameBuffer fb;

                                engine.GetOutputFrameBuffer(fbIndex, out fb);
                                fb.GetSceneOnLayer(layer, out onlineScene);
                                if (onlineScene != null)
                                {
                                    if (selectedTemplate.fields != null)
                                    {
                                        foreach (templateFieldsClass field in selectedTemplate.fields)
                                        {
                                            onlineScene.GetObjectByName(field.name, out onlineTextObject);
                                            // Every named object is cast to a text object here, so
                                            // an UPDATE on air sets text only.
                                            onlineTextField = (xpTextObject)onlineTextObject;
                                            onlineTextField.Text = field.value;
                                            string logMessage = string.Format("{0}\tText: '{1}' updated for object {2}{3}", DateTime.Now.ToString("HH:mm:ss.fff"), field.value, field.name, Environment.NewLine);
                                            Log(LoggingType.Status, logMessage);
                                        }
                                    }
                                }
                                // Stops at the first on-air match; items not on air do not stop
                                // the loop, so several such items with this uid are all updated.
                                break;
                            }
                            else
                            {
                                if (selectedTemplate.fields != null)
                                {
                                    foreach (templateFieldsClass field in selectedTemplate.fields)
                                    {
                                        seqItem.GetPublishedObjectByName(field.name, out seqPublishedObject);
                                        if (seqPublishedObject != null)
                                        {
                                            updateObjectContent(seqPublishedObject, selectedTemplate.uid, field);
                                        }
                                    }
                                    // Cueing again after the change pushes the new values into an
                                    // item that was already cued.
                                    if (seqItem.State == OnlineState.osCued)
                                    {
                                        seqItem.Cue();
                                    }
                                }
                            }
                        }
                    }
                }

                // When no take item carries the uid, a group whose name is the uid itself is
                // looked up and, if found, taken offline.
                if (isSeqItem == false)
                {
                    sequencer.GetGroupByName(selectedTemplate.uid, out tiGroup);
                    if (tiGroup != null)
                    {
                        tiGroup.SetOffline();
                    }
                }
            }
        }
        /// <summary>
        /// Executes the first take item named uid that is cued or paused; items in any other state
        /// are passed over. When there is no such item, the "EVRIVIK_&lt;uid&gt;" group from a
        /// multi-scene CUE is executed instead.
        /// </summary>
        private void execute(string uid)
        {
            if (XP == true)
            {
                var itemCount = sequencer.ItemCount;
                Boolean isSeqItem = false;
                xpTakeItem seqItem;
                for (int i = 0; i < itemCount; i++)
                {
                    sequencer.GetTakeItemByIndex(i, out seqItem);
                    if (seqItem != null && seqItem.Name == uid)
                    {
                        if (seqItem.State == OnlineState.osCued || seqItem.State == OnlineState.osPaused)
                        {
                            isSeqItem = true;
                            seqItem.Execute();
                            string logMessage = string.Format("{0}\tPerformed EXECUTE on template {1}{2}", DateTime.Now.ToString("HH:mm:ss.fff"), seqItem.Name, Environment.NewLine);
                            Log(LoggingType.Status, logMessage);
                            break;
                        }
                    }
                }
                if (isSeqItem == false)
                {
                    sequencer.GetGroupByName("EVRIVIK_" + uid, out tiGroup);
                    if (tiGroup != null)
                    {
                        tiGroup.Execute();
                        // Dropping the name from cuedGroups lets the garbage worker delete the
                        // group once it goes offline.
                        lock (cuedGroups) { cuedGroups.Remove(tiGroup.Name); }
                        string logMessage = string.Format("{0}\tPerformed EXECUTE on grpup {1}{2}", DateTime.Now.ToString("HH:mm:ss.fff"), tiGroup.Name, Environment.NewLine);
                        Log(LoggingType.Status, logMessage);
                    }
                }
            }
        }

        /// <summary>
        /// Mirror of execute: takes the first on-air or paused take item named uid offline, or else
        /// the "EVRIVIK_&lt;uid&gt;" group.
        /// </summary>
        private void setOffline(string uid)
        {
            if (XP == true)
            {
                var itemCount = sequencer.ItemCount;
                Boolean isSeqItem = false;
                xpTakeItem seqItem;
                for (int i = 0; i < itemCount; i++)
                {
                    sequencer.GetTakeItemByIndex(i, out seqItem);
                    if (seqItem != null && seqItem.Name == uid)
                    {
                        if (seqItem.State == OnlineState.osOnline || seqItem.State == OnlineState.osPaused)
                        {
                            isSeqItem = true;
                            seqItem.SetOffline();
                            string logMessage = string.Format("{0}\tPerformed SETOFFLINE on template {1}{2}", DateTime.Now.ToString("HH:mm:ss.fff"), seqItem.Name, Environment.NewLine);
                            Log(LoggingType.Status, logMessage);
                            break;
                        }
                    }
                }
                if (isSeqItem == false)
                {
                    sequencer.GetGroupByName("EVRIVIK_" + uid, out tiGroup);
                    if (tiGroup != null)
                    {
                        tiGroup.SetOffline();
                        // Once removed from the set, the group is offline and unprotected, so the
                        // next garbage pass deletes it.
                        lock (cuedGroups) { cuedGroups.Remove(tiGroup.Name); }
                        string logMessage = string.Format("{0}\tPerformed SETOFFLINE on group {1}{2}", DateTime.Now.ToString("HH:mm:ss.fff"), tiGroup.Name, Environment.NewLine);
                        Log(LoggingType.Status, logMessage);
                    }
                }
            }
        }


        #region Helper functions
        //helper function(s)
        private int getSequencerItemID(string uid)
        {
            //find sequencer take item by name
            int result = -1;
            // Scans every take item and keeps the last match, returning its ID, or -1 when none
            // matches or the engine is missing.
            if (XP == true)
            {
                for (int i = 0; i < sequencer.ItemCount; i++)
                {
                    sequencer.GetTakeItemByIndex(i, out tItem);
                    if (tItem != null)
                    {
                        if (tItem.Name == uid)
                        {
                            result = tItem.ID;
                        }
                    }

                }
            }
            return result;
        }
        #endregion

        #endregion

        #region Garbage Collector
        /// <summary>
        /// Starts the worker that cleans the sequencer every five seconds; its completion feeds the
        /// shutdown check.
        /// </summary>
        public void startGarbageCollector()
        {
            bgGarbage = new BackgroundWorker();
            bgGarbage.WorkerSupportsCancellation = true;
            bgGarbage.DoWork += new DoWorkEventHandler(bgGarbage_DoWork);
            bgGarbage.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bgGarbage_RunWorkerCompleted);
            if (!bgGarbage.IsBusy == true)
            {
                bgGarbage.RunWorkerAsync();
            }
        }

        private void bgGarbage_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;
            while (worker.IsBusy == true)
            {
                if (worker.CancellationPending == true)
                {
                    e.Cancel = true;
                    return;
                }

                try
                {
                    clearUnusedEvrivikItems();
                    // An exception skips this sleep, so after a failure the next pass starts at
                    // once.
                    Thread.Sleep(5000);
                }
                catch (Exception ex)
                {
                    string errorMessage = string.Format("{0}\t<bgGarbage_DoWork>\tError while running the Garbage Collector: {1}.{2}", DateTime.Now.ToString("HH:mm:ss.fff"), ex.Message, Environment.NewLine);
                    Log(LoggingType.Error, errorMessage);
                }
            }
        }

        private void bgGarbage_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            checkBackgroundWorkers();
        }

        /// <summary>
        /// Runs on the garbage worker's thread. Deletes every "EVRIVIK_" group that is offline and
        /// not waiting in cuedGroups, then every item of the "EVRIVIK" group that is not cued,
        /// online or paused, together with that item's materials.
        /// </summary>
        private void clearUnusedEvrivikItems()
        {
            if (XP == true)
            {
                // Find and remove existing possible EVRIVIK-Takeitems, (DELAYED) offline and &/ not in use
                List<xpTakeItemGroup> cueZgroups = new List<xpTakeItemGroup>();
                xpTakeItemGroup groupTakeitem;

                // The underscore in "EVRIVIK_" excludes the shared "EVRIVIK" group, which is
                // handled separately below.
                for (int grpIndex = 0; grpIndex < sequencer.GroupCount; grpIndex++)
                {
                    sequencer.GetGroup(grpIndex, out groupTakeitem);
                    if (groupTakeitem.Name.Contains("EVRIVIK_"))
                    {
                        lock (cuedGroups)
                        {
                            // The set is locked because the window thread adds and removes names
                            // while this check runs.
                            if (groupTakeitem.IsOnline == false && !cuedGroups.Contains(groupTakeitem.Name))
                            {
                                cueZgroups.Add(groupTakeitem);
                            }
                        }
                    }
                }
                foreach (xpTakeItemGroup tg in cueZgroups)
                {
                    sequencer.DeleteTakeItemByID(tg.ID);
                }

                sequencer.GetGroupByName("EVRIVIK", out xpTakeItemGroup tiGroup); // a local: the window thread uses the field
                if (tiGroup != null)
                {
                    List<xpBaseTakeItem> cueZitems = new List<xpBaseTakeItem>();
                    if (tiGroup.ItemCount > 0)
                    {
                        // Items are walked with GetFirstTakeItem and GetNextTakeItem and only
                        // collected, so the chain is not changed while it is being followed.
                        tiGroup.GetFirstTakeItem(out xpBaseTakeItem takeItem);
                        do
                        {
                            if (((xpTakeItem)takeItem).State != OnlineState.osCued && ((xpTakeItem)takeItem).State != OnlineState.osOnline && ((xpTakeItem)takeItem).State != OnlineState.osPaused)
                            {
                                cueZitems.Add(takeItem);
                            }
                            tiGroup.GetNextTakeItem(takeItem, out takeItem);
                        }
                        while (takeItem != null);

                        foreach (xpTakeItem takeitem in cueZitems)
                        {
                            sequencer.DeleteTakeItemByID(takeitem.ID);
                            // Materials are found by the item's name, which is its uid, matching
                            // the names updateObjectContent gave them.
                            List<xpMaterial> evrivikMaterials = searchAllEvrivikMaterials(takeitem.Name);
                            clearSelectedEvrivikMaterials(evrivikMaterials);

                        }
                    }
                }
                // Logged as Data, so on every pass it goes to the Data log file and not to the
                // console.
                string message = string.Format("{0}\tCleared unused scenes and materials{1}",
                    DateTime.Now.ToString("HH:mm:ss.fff"), Environment.NewLine);
                Log(LoggingType.Data, message);
            }
        }
        /// <summary>
        /// Finds the materials made for one uid: "EVRIVIK_MAT_x1_4" matches uid "x1", while
        /// "EVRIVIK_MAT_x10_4" does not. The uid is escaped so characters such as '.' count
        /// literally.
        /// </summary>
        private List<xpMaterial> searchAllEvrivikMaterials(string selectedUID)
        {
            List<xpMaterial> result = new List<xpMaterial>();
            if (XP == true)
            {
                xpMaterial materialFilter;
                for (int matIndex = 0; matIndex < engine.MaterialCount; matIndex++)
                {
                    engine.GetMaterial(matIndex, out materialFilter);
                    if (Regex.IsMatch(materialFilter.Name, "^EVRIVIK_MAT_" + Regex.Escape(selectedUID) + "_[0-9]+$"))
                    {
                        result.Add(materialFilter);
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Finds every material with "EVRIVIK" anywhere in its name, whatever uid created it;
        /// setupSequencer uses it to clear them all.
        /// </summary>
        private List<xpMaterial> searchAllEvrivikMaterials()
        {
            List<xpMaterial> result = new List<xpMaterial>();
            if (XP == true)
            {
                xpMaterial materialFilter;
                for (int matIndex = 0; matIndex < engine.MaterialCount; matIndex++)
                {
                    engine.GetMaterial(matIndex, out materialFilter);
                    if (materialFilter.Name.Contains("EVRIVIK"))
                    {
                        result.Add(materialFilter);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Deletes each listed material from the engine; a null or empty list does nothing.
        /// </summary>
        private void clearSelectedEvrivikMaterials(List<xpMaterial> evrivikMaterials)
        {
            if (XP == true)
            {
                if (evrivikMaterials != null && evrivikMaterials.Count > 0)
                {
                    foreach (xpMaterial material in evrivikMaterials)
                    {
                        engine.DeleteMaterial(material);
                    }
                }
            }
        }
        #endregion

        #region Logging procedures
        /// <summary>
        /// Must run before the first Log call, because Log locks on the list created here.
        /// </summary>
        public void setupLogging()
        {
            Logs = new List<LogClass>();

            bgLogs = new BackgroundWorker();
            bgLogs.WorkerSupportsCancellation = true;
            bgLogs.DoWork += new DoWorkEventHandler(BgLogs_DoWork);
            bgLogs.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BgLogs_RunWorkerCompleted);
            if (!bgLogs.IsBusy == true)
            {
                bgLogs.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Calls processLogs over and over, with no pause, until cancellation is requested.
        /// </summary>
        private void BgLogs_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;
            while (worker.IsBusy == true)
            {
                if (worker.CancellationPending == true)
                {
                    e.Cancel = true;
                    return;
                }

                try
                {
                    processLogs();
                }
                catch (Exception ex)
                {
                    string errorMessage = string.Format("{0}\t<BgLogs_DoWork>\tError while tryinig to process the logs: {1}{2}", DateTime.Now.ToString("HH:mm:ss.fff"), ex.Message, Environment.NewLine);
                    Log(LoggingType.Error, errorMessage);
                }
            }
        }

        private void BgLogs_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            checkBackgroundWorkers();
        }

        /// <summary>
        /// Writes queued entries oldest first until the queue is empty, each appended to
        /// LOGS\&lt;Type&gt;_&lt;yyyyMMdd&gt;.log beside the executable; Status entries also go to
        /// the console. Called by the log worker and once more by checkBackgroundWorkers at exit.
        /// </summary>
        private void processLogs()
        {
            if (Logs != null && Logs.Count > 0)
            {
                LogClass iLog;
                // Taken once per pass, so all entries written in one pass go to the same dated
                // file.
                var startTime = DateTime.Now;
                do
                {
                    iLog = Logs[0];
                    //determine type file to write to
                    string logFile = String.Format("{0}{1}_{2}.log", Path.GetFullPath(Path.Combine(Application.ExecutablePath, @"..\LOGS\")), iLog.Type, startTime.ToString("yyyyMMdd"));

                    //create LOGS folder
                    if (!Directory.Exists(Path.GetFullPath(Path.Combine(Application.ExecutablePath, @"..\LOGS\"))))
                    {
                        // Combining the executable path with "..\LOGS\" and normalising it gives
                        // the LOGS folder beside the executable, created on first use.
                        Directory.CreateDirectory(Path.GetFullPath(Path.Combine(Application.ExecutablePath, @"..\LOGS\")));
                    }

                    File.AppendAllText(logFile, iLog.Content, Encoding.UTF8);

                    if (iLog.Type == LoggingType.Status)
                    {
                        updateStatusConsole(iLog.Content);
                    }

                    // An entry is removed only after it was written, so an exception while writing
                    // leaves it at the head of the queue for the next pass.
                    lock (Logs) { Logs.RemoveAt(0); }
                }
                while (Logs.Count > 0);
            }
        }

        /// <summary>
        /// Queues one entry from any thread; a null type becomes Undefined and null content becomes
        /// the empty string. processLogs writes the entry later.
        /// </summary>
        public void Log(LoggingType? logType, string logContent)
        {
            LogClass newLog = new LogClass();
            newLog.Type = LoggingType.Undefined;
            newLog.Content = string.Empty;
            if (logType != null) { newLog.Type = (LoggingType)logType; }
            if (logContent != null) { newLog.Content = logContent; }
            lock (Logs) { Logs.Add(newLog); }
        }
        /// <summary>
        /// Appends to the console on its own thread, replacing tabs with two spaces, then scrolls
        /// to the end.
        /// </summary>
        private void updateStatusConsole(string content)
        {
            if (txtConsole.InvokeRequired == true)
            {
                txtConsole.Invoke((MethodInvoker)delegate
                {
                    this.txtConsole.Text += content.Replace("\t", "  ");
                    txtConsole.SelectionStart = txtConsole.Text.Length;
                    txtConsole.ScrollToCaret();
                });
            }
            else
            {
                this.txtConsole.Text += content.Replace("\t", "  ");
                txtConsole.SelectionStart = txtConsole.Text.Length;
                txtConsole.ScrollToCaret();
            }

        }
        #endregion
    }
}
