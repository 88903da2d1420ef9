/*
 * Keeps the app connected to a service over two named pipes, handling the messages the service
 * sends and sending requests back. Connect starts one background thread per pipe name. Each thread
 * repeatedly connects its pipe's slot under that slot's lock. A client is accepted only after the
 * server process's service executable passes a signature check. Each accepted client reads UTF-16
 * messages in message mode and raises MessageReceived, which ServicePipe parses from XML and
 * dispatches by type. Outgoing requests are wrapped in the same XML envelope and written to one
 * non-ignored pipe, with the caller blocking until the write finishes.
 */
using System;
using System.IO.Pipes;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NotificationApp.NamedPipe.Message;


namespace NotificationApp.NamedPipe
{
    public class ServicePipe
    {
        /// <summary>
        /// The single shared instance; the constructor is private, so every caller goes through
        /// this field.
        /// </summary>
        public static readonly ServicePipe Instance = new ServicePipe();

        /// <summary>
        /// Set by Connect and invoked from OnDisconnected once no pipe is left in _connectedPipes.
        /// </summary>
        public PipeClosed _PipeClosed;
        /// <summary>
        /// Raised on the pipe's read callback thread when a FinishNotificationApp message is
        /// processed, not on the UI thread.
        /// </summary>
        public event CloseApp OnFinishNotificationApp;

        /// <summary>
        /// Holds one pipe's client and the handlers attached to it together with its own lock, so
        /// connect and stop on the same pipe never overlap.
        /// </summary>
        private class Container
        {
            public NamedPipeClient Client;
            /// <summary>
            /// The delegate instances are stored so that -= can remove exactly what was attached; a
            /// new lambda written at the removal site would not be equal to them.
            /// </summary>
            public NamedPipeClient.MessageReceivedHandler MessageReceived;
            public NamedPipeClient.DisconnectedEventHandler Disconnected;
            public Object Lock = new Object();
        }

        

        /// <summary>
        /// Slot for the pipe named Global.PipeName; _Container2 holds the one named
        /// Global.PipeName2.
        /// </summary>
        Container _Container1 = new Container();
        Container _Container2 = new Container();

        public delegate void CloseApp();
        public delegate void PipeClosed();
        private ServicePipe()
        {
        }

        /// <summary>
        /// Names of pipes whose client passed Start and has not yet disconnected; the list is also
        /// its own lock.
        /// </summary>
        System.Collections.Generic.List<String> _connectedPipes = new System.Collections.Generic.List<string>();

        /// <summary>
        /// Guarded by _DeviceNotificationRegisterLockObj, so repeated register or unregister
        /// messages do not attach or end the device listener twice.
        /// </summary>
        bool _DeviceChangesRegistered = false;
        Object _DeviceNotificationRegisterLockObj = new Object();

        /// <summary>
        /// Background threads do not keep the process alive, so these endless loops end with the
        /// app.
        /// </summary>
        private void CreatePipeThread(string name, bool isPipe2 = false)
        {
            Thread t = new Thread(() => MainBackgroundThread(name,isPipe2));
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Start the service pipe connection
        /// </summary>
        public void Connect(PipeClosed pipeClosed)
        {
            _PipeClosed = pipeClosed;
            // Each call starts two more threads; the per-slot locks still keep each slot to one
            // client at a time.
            CreatePipeThread(Global.PipeName,false);
            CreatePipeThread(Global.PipeName2,true);
        }

        /// <summary>
        /// Stop runs while the handlers are still attached, so its DisconnectedEvent still clears
        /// the slot and updates _connectedPipes. The handlers are detached only afterwards, and the
        /// slot is emptied even if Client was already null.
        /// </summary>
        private void StopPipe(string name, ref Container container)
        {
            var pipeClient = container.Client;

            if (pipeClient != null)
            {
                pipeClient.Stop();
            }

            if (pipeClient != null)
            {
                pipeClient.MessageReceived -= container.MessageReceived;
                pipeClient.DisconnectedEvent -= container.Disconnected;
            }

            container.Client = null;
        }

        /// <summary>
        /// The lock is held for the whole ConnectToPipe call, including the blocking Start, so a
        /// stop on the same slot waits until the connect attempt returns.
        /// </summary>
        void ThreadProtectedConnect(String name, ref Container container, Boolean isPipe2)
        {
            lock (container.Lock)
            {
                if (container.Client == null)
                {
                    ConnectToPipe(name, ref container, isPipe2);
                }
            }
        }

        void ThreadProtectedStop(String name, ref Container container)
        {
            lock (container.Lock)
            {
                StopPipe(name, ref container); 
            }
        }

        /// <summary>
        /// Never returns. Each pass connects the slot only if it is empty, then sleeps; for
        /// example, an interval of 5 becomes TimeSpan(0, 0, 5), which is five seconds. Any
        /// exception from the connect path is logged, and the slot's client is stopped so the next
        /// pass starts fresh.
        /// </summary>
        private void MainBackgroundThread(String name, bool isPipe2)
        {
            while (true)
            {
                try
                {
                    if (isPipe2)
                    {
                        ThreadProtectedConnect(name, ref _Container2, isPipe2);
                    }
                    else
                    {
                        ThreadProtectedConnect(name, ref _Container1, isPipe2);

                    }

                    Thread.Sleep(new TimeSpan(0, 0, Global.PipeCheckIntervalInSeconds));
                }
                catch (Exception e)
                {
                    Logger.HpLogger.Log.Exception(e, "VELLANEX Exception");

                    if (isPipe2)
                    {
                        ThreadProtectedStop(name, ref _Container2);
                    }
                    else
                    {
                        ThreadProtectedStop(name, ref _Container1);
                    }
                }
            }
        }

        /// <summary>
        /// Fires _PipeClosed each time the list becomes or stays empty on a disconnect. With both
        /// pipes connected, the first drop leaves a count of 1 and does nothing; the second drop
        /// leaves 0 and invokes it.
        /// </summary>
        private void OnDisconnected(String name)
        {
            Logger.HpLogger.Log.Verbose("Service pipe " + name + " disconnected");
            lock (_connectedPipes)
            {
                if (_connectedPipes.Contains(name))
                {
                    _connectedPipes.Remove(name);
                }
                if (_connectedPipes.Count == 0)
                {
                    _PipeClosed?.Invoke();
                }
            }
        }

        /// <summary>
        /// Runs under the slot's lock from ThreadProtectedConnect. On success the name is recorded
        /// in _connectedPipes; on rejection the slot is left empty, so the next pass of the thread
        /// tries again.
        /// </summary>
        private void ConnectToPipe(String name, ref Container container, Boolean isPipe2)
        {
            Logger.HpLogger.Log.Verbose("Connecting to service pipe named " + name);

            container.Client = new NamedPipeClient(name);
            var pipeClient = container.Client;
            // The slot is copied to a local because a lambda cannot capture a ref parameter; the
            // copy points to the same Container object.
            var slot = container;
            pipeClient.IsPipe2 = isPipe2;

            // Handlers are attached before Start because Start begins reading as soon as the
            // server is verified. Each lambda captures this client, so a message handler knows
            // which pipe it came from. They are kept in the container so that they can be detached.
            // A disconnect empties the slot (unless it already holds a newer client), so the
            // pipe's thread connects again.
            container.MessageReceived = (message) => OnMessageReceived(pipeClient, message);
            container.Disconnected = () => { Interlocked.CompareExchange(ref slot.Client, null, pipeClient); OnDisconnected(name); };
            pipeClient.MessageReceived += container.MessageReceived;
            pipeClient.DisconnectedEvent += container.Disconnected;

            // Start blocks until the pipe is connected, retrying every second. It returns true
            // only after the server check passes, and reading has already begun by then.
            bool connected = pipeClient.Start();
            if (!connected)
            {
                // Detached first, so stopping the rejected pipe does not count as a disconnect.
                pipeClient.MessageReceived -= container.MessageReceived;
                pipeClient.DisconnectedEvent -= container.Disconnected;
                pipeClient.Stop();

                container.Client = null;
            }
            else
            {
                Logger.HpLogger.Log.Verbose("Service pipe connected");
                lock (_connectedPipes)
                {
                    _connectedPipes.Add(name);
                }
            }
        }

        /// <summary>
        /// After an IgnoreOtherPipes message, only the pipe that sent it is listened to and sent
        /// to. Because the flag lives on the client object, a freshly reconnected client starts
        /// with Ignore false again.
        /// </summary>
        private void SetClientToIgnore(NamedPipeClient client, NamedPipeMessage msg)
        {
            if (msg.MessageType == NotificationAppMessageType.IgnoreOtherPipes)
            {
                if (_Container1.Client != null)
                    _Container1.Client.Ignore = true;
                if (_Container2.Client != null)
                    _Container2.Client.Ignore = true;
                client.Ignore = false;
            }
        }

        /// <summary>
        /// A parse failure throws out of this method; NamedPipeClient.EndReadCallBack catches it
        /// and logs it, so the pipe keeps reading.
        /// </summary>
        private void OnMessageReceived(NamedPipeClient client, string message)
        {
            Logger.HpLogger.Log.TraceIn();

            var msg = Helper.XmlSerializationExtension.ParseXmlToObject<NamedPipeMessage>(message);

            // This runs before the Ignore check, so an IgnoreOtherPipes message from an ignored
            // pipe clears its own flag and is accepted.
            SetClientToIgnore(client, msg);
          

            if (client.Ignore == false)
            {
                Logger.HpLogger.Log.Verbose("Accepting Message: " + message);
                ProcessMessage(msg, client);
            }
            else // DiscardMessage
            {
                Logger.HpLogger.Log.Verbose("Discarding Message: " + message);
            }

            Logger.HpLogger.Log.TraceOut();
        }

        private void ProcessMessage(NamedPipeMessage receivedMessage, NamedPipeClient client)
        {
            Logger.HpLogger.Log.TraceIn();
            
            // Captured because the pipe callbacks do not run on the UI thread; the device listener
            // calls below are marshalled through its Dispatcher.
            var currentApp = System.Windows.Application.Current;

            switch (receivedMessage.MessageType)
            {
                case NotificationAppMessageType.Toast:
                    Logger.HpLogger.Log.Verbose("Received message type: Toast");
                    VellanexToastNotification.Show(receivedMessage.Message);
                    break;
                case NotificationAppMessageType.SystemStatusUpdate:                  
                    Logger.HpLogger.Log.Verbose("Received message type: SystemStatusUpdate");                  
                    // The payload is itself an XML document stored as a string inside the
                    // envelope, so it is parsed a second time into its own type.
                    var systemStatus = Helper.XmlSerializationExtension.ParseXmlToObject<Message.SystemStatusUpdate.SystemStatusNotification>(receivedMessage.Message);
                    UpdateDashboardStatus(systemStatus);
                    break;
                case NotificationAppMessageType.ManifestUpdate:
                    Logger.HpLogger.Log.Verbose("Received message type: ManifestUpdate");
                    var manifestUpdate = Helper.XmlSerializationExtension.ParseXmlToObject<Message.ManifestUpdate.ManifestUpdate>(receivedMessage.Message);
                    // Only these two fields from the manifest update are copied into the shared
                    // status information.
                    Vellanex.VellanexStatusInformation.Instance.FaultOperationMode = manifestUpdate.FaultOperationMode;
                    Vellanex.VellanexStatusInformation.Instance.OverwritePermission = manifestUpdate.OverwritePermission;
                    break;
                case NotificationAppMessageType.UpdateUncompliantItem:
                    Logger.HpLogger.Log.Verbose("Received message type: UpdateUncompliantItem");
                    var updateUncompliantItem = Helper.XmlSerializationExtension.ParseXmlToObject<Message.UpdateUncompliantItem.UpdateUncompliantItem>(receivedMessage.Message);
                    Vellanex.VellanexStatusInformation.Instance.UpdateUncompliantWatchedItem(updateUncompliantItem.ItemToUpdate);
                    break;
                case NotificationAppMessageType.FinishNotificationApp:
                    Logger.HpLogger.Log.Verbose("Received message type: FinishNotificationApp");
                    OnFinishNotificationApp?.Invoke();
                    Logger.HpLogger.Log.Verbose("Invoked OnFinishNotificationApp()");
                    break;
                case NotificationAppMessageType.DeactivateAgent:
                    {
                        Logger.HpLogger.Log.Verbose("Received message type: DeactivateAgent");
                        try
                        {
                            // Builds the path of the taskbar pin shortcut under the user's roaming
                            // profile, named after Global.ProductName. Any failure to remove it is
                            // only logged, so processing still ends normally.
                            string pinnedFilepath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), @"AppData\Roaming\Microsoft\Internet Explorer\Quick Launch\User Pinned\TaskBar\" + Global.ProductName +".lnk");
                            TaskBarPinnedHandler.RemovePinnedIcon(pinnedFilepath);
                        }
                        catch(Exception e)
                        {
                            Logger.HpLogger.Log.Verbose(e.Message);
                        }
                     
                        break;
                    }
                case NotificationAppMessageType.RegisterNetworkDeviceNodeChages:
                    {
                        Logger.HpLogger.Log.Verbose("Received message type: RegisterNetworkDeviceNodeChages");
                        var registerDeviceChanged = Helper.XmlSerializationExtension.ParseXmlToObject<Message.DeviceNotification.RegisterNetworkDeviceChanges>(receivedMessage.Message);
                       
                        // Only two cases act: Unregister while registered, and any other event
                        // while not registered. A repeated register or an Unregister while nothing
                        // is registered is ignored.
                        lock (_DeviceNotificationRegisterLockObj) 
                        {
                            if(registerDeviceChanged.EventToListen == Message.DeviceNotification.DeviceEvent.Unregister && _DeviceChangesRegistered) // unsubscribe
                            {
                                try
                                {                                   
                                    try
                                    {
                                        // The finally below still ends listening when removing the
                                        // handler throws, and the flag is then cleared.
                                        DeviceNotification.DeviceNotificationListener.Instance.OnNetworkAdapterTreeChanged -= Instance_OnDeviceChanged;
                                    }
                                    catch { }
                                }
                                finally
                                {
                                    // Dispatcher.Invoke blocks this pipe thread until the UI
                                    // thread has run the call.
                                    currentApp.Dispatcher.Invoke(() => {
                                        DeviceNotification.DeviceNotificationListener.Instance.EndListen();
                                    });
                                }
                                _DeviceChangesRegistered = false;
                            }
                            else if (registerDeviceChanged.EventToListen != Message.DeviceNotification.DeviceEvent.Unregister && _DeviceChangesRegistered == false)// subscribe
                            {
                                // The change handler is attached only when the DevNodeChanged flag
                                // is set, but listening starts and the flag is set for any
                                // non-Unregister event.
                                if (registerDeviceChanged.EventToListen.HasFlag(Message.DeviceNotification.DeviceEvent.DevNodeChanged))
                                {
                                    DeviceNotification.DeviceNotificationListener.Instance.OnNetworkAdapterTreeChanged += Instance_OnDeviceChanged;
                                }

                                currentApp.Dispatcher.Invoke(() => {
                                    // Without a main window, a hidden window is created to give
                                    // StartListen a window to use.
                                    DeviceNotification.DeviceNotificationListener.Instance.StartListen(currentApp.MainWindow == null ? CreateHiddenWindow() : currentApp.MainWindow);
                                });
                                _DeviceChangesRegistered = true;
                            }
                        }
                        break;
                    }
                default:
                    break;
            }

            Logger.HpLogger.Log.TraceOut();
        }


        void UpdateDashboardStatus(Message.SystemStatusUpdate.SystemStatusNotification systemStatus)
        {
            Logger.HpLogger.Log.TraceIn();
            // The uncompliant item list is replaced before the overall status is set.
            Vellanex.VellanexStatusInformation.Instance.UpdateUncompliantWatchedItemList(systemStatus.UncompliantItems);
            Vellanex.VellanexStatusInformation.Instance.Status = systemStatus.Status;
            Logger.HpLogger.Log.TraceOut();
        }

        /// <summary>
        /// Showing the window once, minimized and kept off the taskbar, creates its native handle,
        /// which WPF keeps after Hide. The original WindowState and ShowInTaskbar values are then
        /// restored on the hidden window.
        /// </summary>
        private System.Windows.Window CreateHiddenWindow()
        {
            var tmpWindow = new System.Windows.Window();
            var helper = new System.Windows.Interop.WindowInteropHelper(tmpWindow);

            System.Windows.WindowState currentWindowState = tmpWindow.WindowState;
            bool currentShowInTaskbar = tmpWindow.ShowInTaskbar;
            tmpWindow.ShowInTaskbar = false;
            tmpWindow.WindowState = System.Windows.WindowState.Minimized;
            tmpWindow.Show();

            IntPtr handle = helper.Handle;
         
            tmpWindow.Hide();
            tmpWindow.ShowInTaskbar = currentShowInTaskbar;
            tmpWindow.WindowState = currentWindowState;

            return tmpWindow;
        }

        /// <summary>
        /// Forwards each network adapter tree change to the service as DevNodeChanged, with no
        /// device name.
        /// </summary>
        private void Instance_OnDeviceChanged()
        {
            SendNetworkAdapterDeviceNodeChanged(Message.DeviceNotification.DeviceEvent.DevNodeChanged, null);
        }

        /// <summary>
        /// Blocks until the write callback completes the task. A write error completes the task
        /// with an exception, so Wait throws an AggregateException; an unconnected pipe returns
        /// false without writing.
        /// </summary>
        bool SendWaitableMessage(String msg, NamedPipeClient pipe)
        {
            var task = pipe.SendMessage(msg);
            task.Wait();
            return task.Result;
        }

        /// <summary>
        /// Pipe 1 is preferred. If both pipes are ignored or empty, nothing is sent and the result is
        /// false.
        /// </summary>
        bool SendWaitableMessage(String msg)
        {
            bool result = false;
            // For an empty slot, ?. yields null, and null == false is false, so empty slots are
            // skipped just like ignored ones.
            if (_Container1.Client?.Ignore == false)
            {
                result = SendWaitableMessage(msg, _Container1.Client);
            }
            else if (_Container2.Client?.Ignore == false)
            {
                result = SendWaitableMessage(msg, _Container2.Client);
            }

            return result;
        }

        /// <summary>
        /// The payload is serialized to XML, placed in the envelope's Message string, and the
        /// envelope is serialized again. The same pattern is used by the other Send methods, and
        /// each sends over at most one pipe.
        /// </summary>
        public bool SendResumeSuspendedItem(Message.ResumeSuspendedItem.ResumeSuspendedItem resumeSuspendedItem)
        {
            Logger.HpLogger.Log.TraceIn();
            var namedPipeMessage = new NamedPipeMessage()
            {
                MessageType =  NotificationAppMessageType.ResumeSuspendedItem,
                Message = Helper.XmlSerializationExtension.SerializeObjectToXml<Message.ResumeSuspendedItem.ResumeSuspendedItem>(resumeSuspendedItem)
            };

            var stringMessage = Helper.XmlSerializationExtension.SerializeObjectToXml<NamedPipeMessage>(namedPipeMessage);

            bool result = SendWaitableMessage(stringMessage);

            Logger.HpLogger.Log.TraceOut();

            return result;
        }

        public bool SendRemoveNetworkIsolation(Message.RemoveNetworkIsolation.ChangeNetworkIsolationState removeNetworkIsolation )
        {
            Logger.HpLogger.Log.TraceIn();
            var namedPipeMessage = new NamedPipeMessage()
            {
                MessageType = NotificationAppMessageType.RemoveNetworkIsolation,
                Message = Helper.XmlSerializationExtension.SerializeObjectToXml<Message.RemoveNetworkIsolation.ChangeNetworkIsolationState>(removeNetworkIsolation)
                };

            var stringMessage = Helper.XmlSerializationExtension.SerializeObjectToXml<NamedPipeMessage>(namedPipeMessage);

            bool result = SendWaitableMessage(stringMessage);

            Logger.HpLogger.Log.TraceOut();

            return result;
        }
     
        /// <summary>
        /// Called from Instance_OnDeviceChanged with a null dbcc_name, which is serialized as is
        /// into the notification.
        /// </summary>
        public bool SendNetworkAdapterDeviceNodeChanged(Message.DeviceNotification.DeviceEvent devEvent, string dbcc_name)
        {
            Logger.HpLogger.Log.TraceIn();

            var deviceNotification = new Message.DeviceNotification.DeviceNotification()
            {
                EventDispatched = devEvent,
                Dbcc_name = dbcc_name
            };

            var namedPipeMessage = new NamedPipeMessage()
            {
                MessageType = NotificationAppMessageType.NotifyNetworkDeviceNodeChanged,
                Message = Helper.XmlSerializationExtension.SerializeObjectToXml<Message.DeviceNotification.DeviceNotification>(deviceNotification)
            };

            var stringMessage = Helper.XmlSerializationExtension.SerializeObjectToXml<NamedPipeMessage>(namedPipeMessage);

            bool result = SendWaitableMessage(stringMessage);

            Logger.HpLogger.Log.TraceOut();
            return result;
        }
    }

    /// <summary>
    /// Wraps one NamedPipeClientStream for a single connection. Once stopped, the stream is
    /// disposed, so the owner builds a new client to reconnect.
    /// </summary>
    public class NamedPipeClient
    {
        private readonly NamedPipeClientStream pipeClient;
        /// <summary>
        /// Bytes per read; in UTF-16 that is 256 chars. A longer message arrives in several reads
        /// that EndReadCallBack joins.
        /// </summary>
        private const int BufferSize = 512;
        
        /// <summary>
        /// Set first thing in Stop, so the read that fails when the stream is disposed does not
        /// call Stop again.
        /// </summary>
        private bool isStopping;
        public delegate void MessageReceivedHandler(string message);
        public delegate void DisconnectedEventHandler();
      
        public event DisconnectedEventHandler DisconnectedEvent;
        public event MessageReceivedHandler MessageReceived;

        private String _name;
        /// <summary>
        /// Lets only one read callback call Stop for an end of stream it detects.
        /// </summary>
        private readonly Object lockingObject = new Object();
        public Boolean IsPipe2 = false;
        /// <summary>
        /// Written by ServicePipe; this class only stores it.
        /// </summary>
        public Boolean Ignore = false;

        /// <summary>
        /// Read state for one incoming message: Buffer takes each raw chunk, and StringBuilder
        /// collects the decoded text until the message is complete.
        /// </summary>
        private class Info
        {
            public byte[] Buffer;
            public StringBuilder StringBuilder;

            public Info()
            {
                Buffer = new byte[BufferSize];
                StringBuilder = new StringBuilder();
            }

            public void Reset()
            {
                Buffer = new byte[BufferSize];
                StringBuilder.Clear();
            }
        }

        public NamedPipeClient(string pipeName)
        {
            _name = pipeName;
            // The server is on the local machine ("."). The Asynchronous option lets the BeginRead
            // and BeginWrite calls run as overlapped I/O.
            pipeClient = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        }

    

        /// <summary>
        /// EndWrite throws if the write failed, and that exception reaches the task through
        /// SendMessage's catch. Otherwise the stream is flushed and the result is true.
        /// </summary>
        private bool EndWriteCallBack(IAsyncResult asyncResult)
        {
            pipeClient.EndWrite(asyncResult);
            pipeClient.Flush();

            return true;
        }
          


        /// <summary>
        /// Blocks until a server accepts the connection. It then returns true only if the server's
        /// service executable passes the signature check, in which case the first read has been
        /// queued.
        /// </summary>
        public bool Start()
        {
            bool aProperConnection = false;

            while (!pipeClient.IsConnected)
            {
                try
                {
                    // The 1 ms timeout makes an absent server fail at once, and the loop below
                    // paces retries at one per second. Message read mode is needed for
                    // IsMessageComplete in EndReadCallBack.
                    pipeClient.Connect(1);
                    pipeClient.ReadMode = PipeTransmissionMode.Message;
                }
                catch (Exception ex)
                {
                    //InvalidOperationException -possible because the connection is no longer accepting for a while
                    Logger.HpLogger.Log.Exception(ex, "pipe name = " + this._name);
                }

                if (!pipeClient.IsConnected)
                {
                    Thread.Sleep(1000);
                }
            }

            if (pipeClient.IsConnected)
            {
                try
               {
                    uint procId;
#pragma warning disable CA1806 // Do not ignore method results
                    // Gets the process id of the server end, which the WMI query below maps to a
                    // Windows service.
                    Helper.NativeMethods.GetNamedPipeServerProcessId(pipeClient.SafePipeHandle, out procId);
#pragma warning restore CA1806 // Do not ignore method results

                    string pathName = "";
                    // Looks up the executable path of the service running in that process. If no
                    // service matches, pathName stays at its initial value.
                    string query = "SELECT PathName FROM Win32_Service WHERE ProcessId = " + procId.ToString();
                    using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
                    {
                        using (ManagementObjectCollection results = searcher.Get())
                        {
                            using (var service = results.Cast<ManagementObject>().FirstOrDefault())
                            {
                                if (service != null)
                                {
                                    pathName = (string)service["PathName"];
                                }
                            }
                        }
                    }
                    bool codeSigned = false;
                    string publisher;
                    // The publisher is read from this app's own assembly. The connection is
                    // accepted only when that succeeds and ValidateSignaturesFromAssembly returns
                    // true for the service path and that publisher.
                    bool allowed = AssemblySignatureAuthentication.Instance.GetPublisher(Assembly.GetExecutingAssembly().Location, out publisher);
                    if (allowed)
                    {
                        codeSigned = AssemblySignatureAuthentication.Instance.ValidateSignaturesFromAssembly(pathName, publisher);
                    }

                    if (codeSigned)
                    {
                        aProperConnection = true;
                        // Reading starts only for an accepted connection; a rejected pipe is
                        // stopped by the caller without ever being read.
                        this.BeginRead(new Info());
                    }
                }
                catch (Exception ex)
                {
                    //InvalidOperationException -possible because the connection is no longer accepting for a while
                    Logger.HpLogger.Log.Exception(ex, "pipe name = " + this._name);
                }
            }
            else
            { 
                Logger.HpLogger.Log.Verbose("pipe name " + this._name + " never connected");
            }

            return aProperConnection;
        }

        /// <summary>
        /// Waits for the server to read what was written, ignoring errors, then closes the stream.
        /// DisconnectedEvent is raised on every call, including for a stream that was never
        /// connected.
        /// </summary>
        public void Stop()
        {
            isStopping = true;
            try
            {               
                if(pipeClient.IsConnected)
                    pipeClient.WaitForPipeDrain();
            }
            catch (Exception) { }
            finally
            {
                pipeClient.Close();
                pipeClient.Dispose();

                DisconnectedEvent?.Invoke();
            } 
        }

        public Task<bool> SendMessage(string message)
        {
            var task = new TaskCompletionSource<bool>();
            if(pipeClient != null && pipeClient.IsConnected)
            {
                // Encoded as UTF-16 to match the Encoding.Unicode decoding on the read side.
                byte[] buffer = Encoding.Unicode.GetBytes(message);

                pipeClient.BeginWrite(buffer, 0, buffer.Length, asyncResult =>
                {
                    try
                    {
                        task.SetResult(EndWriteCallBack(asyncResult));
                    }
                    catch (Exception e)
                    {
                        task.SetException(e);
                    }
                }, null);
            }
            else
            {
                task.SetResult(false);
            }
            

            return task.Task;
        }

        /// <summary>
        /// Exceptions are swallowed, and if the pipe is no longer connected nothing is queued.
        /// Either way, this client's read chain ends here.
        /// </summary>
        private void BeginRead(Info info)
        {
            try{
                if (pipeClient.IsConnected)
                    pipeClient.BeginRead(info.Buffer, 0, BufferSize, EndReadCallBack, info);
            }
            catch (Exception) { }
            
        }

        /// <summary>
        /// Runs on an I/O completion thread for each chunk. For example, a 600-char message is 1200
        /// bytes and arrives as reads of 512, 512 and 176 bytes, with only the last one reporting
        /// IsMessageComplete.
        /// </summary>
        private void EndReadCallBack(IAsyncResult result)
        {
            // A read that fails, e.g. because Stop disposed the stream, counts as end of stream.
            int bytesRead = 0;
            try
            {
                bytesRead = pipeClient.EndRead(result);
            }
            catch (Exception) { }
            // Zero bytes means the server closed the pipe, or the read failed above.
            if (bytesRead > 0)
            {
                Info info = (Info)result.AsyncState;

                info.StringBuilder.Append(Encoding.Unicode.GetString(info.Buffer, 0, bytesRead));

                if (!pipeClient.IsMessageComplete)
                {
                    BeginRead(info);
                }
                else
                {
                    // Trailing NUL characters are stripped from the joined text before it is
                    // handed on.
                    string message = info.StringBuilder.ToString().TrimEnd('\0');

                    try
                    {
                        OnMessageReceived(message);
                    }
                    catch (Exception ex)
                    {
                        // A handler failure is only logged, so reading goes on with the next message.
                        Logger.HpLogger.Log.Exception(ex, "pipe name = " + this._name);
                    }
                    info.Reset();
                    // The next read is queued only after the handlers return, so messages on one
                    // pipe are handled one at a time and in order.
                    BeginRead(new Info());
                }
            }
           
           
            else
            {
                // The check is repeated inside the lock so that only one callback can start Stop,
                // and none does after Stop has set isStopping.
                if (isStopping == false)
                {
                    lock (lockingObject)
                    {
                        if (isStopping == false)
                        {
                            Stop();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handlers run synchronously on the read callback thread, and any exception they throw is
        /// caught in EndReadCallBack.
        /// </summary>
        private void OnMessageReceived(string message)
        {
            MessageReceived?.Invoke(message);
        }
    }
}
