/*
 * Connects to lab stations through the AxLORBEREXClient ActiveX control, which lives on a
 * dedicated STA thread running a Windows Forms message loop. Initialize creates that thread and
 * captures its synchronization context, and Open, Send and Close marshal their client calls onto
 * it with ExecuteSync and SendAndWait. After Open, a Forms timer on the same thread polls
 * GetApplications and rebuilds the device array when the count changes, which drives IsConnected
 * and the state-changed callback. Incoming messages reach OnNext as bytes, errors reach OnError,
 * and OnDispose ends the loop and the thread.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace CalbeTor.Connections.Lorberex
{
    public class IVLSConnection : DeviceConnection
    {
        private const int TIMER_INTERVAL = 2000; //2seconds

        /// <summary>
        /// Created on _ocxThread; other threads reach it only through _ocxContext.
        /// </summary>
        private AxIxviTor.AxLORBEREXClient _client;
        private SynchronizationContext _ocxContext;
        private Thread _ocxThread;
        private System.Windows.Forms.Timer _pollTimer;
        private IVLSConnectionStringBuilder _builder;
        private Action _onConnectionChangedCallback;
        private Action<string> _onFileReceivedCallback;
        /// <summary>
        /// Rebuilt by formsTimer_Tick when the polled count differs, and emptied by Close or a
        /// failed poll; IVLSDevices returns this array itself.
        /// </summary>
        private VetLabStation[] _connectedDevices;
        private int _connectedDevicesCount;
        public override bool IsConnected => _connectedDevicesCount > 0;
        public string SoftwareID { get; private set; }
        public VetLabStation[] IVLSDevices => _connectedDevices;
        private object _deviceLock = new object();


        public IVLSConnection(IVLSConnectionStringBuilder builder) {
            Initialize(builder);
        }

        public IVLSConnection(string connectionString) {
            Initialize(new IVLSConnectionStringBuilder(connectionString));
        }

        public override void Close() {
            // Runs on the OCX thread: the poll timer and the client stop, and the device list is
            // emptied so IsConnected reads false; Stop's result is discarded.
            _ocxContext.ExecuteSync(() =>
            {
                _pollTimer.Stop();
                var result = _client.Stop();
                lock (_deviceLock)
                {
                    _connectedDevicesCount = 0;
                    _connectedDevices = new VetLabStation[0];
                }
                return result;
            });
            _ocxThread.Join(5000);
        }

        public override void Open() {
            // Builder values are checked on the calling thread before the client is touched, so a
            // missing FileDirectory or a HailingInterval of zero or less fails without
            // marshalling.
            if(string.IsNullOrEmpty(_builder.FileDirectory) || !System.IO.Directory.Exists(_builder.FileDirectory)) {
                throw new ValidationException("FileDir is invalid or missing");
            }
            if(_builder.HailingInterval <= 0) {
                throw new ValidationException("HailingInterval must be greater than zero");
            }

            SoftwareID = _builder.SoftwareID;

            _ocxContext.ExecuteSync(() =>
            {
                try
                {
                    //Set the client properties
                    _client.FileDirectory = _builder.FileDirectory;
                    _client.HailingInterval = _builder.HailingInterval;

                    //Do registration if needed
                    if(SoftwareID == null) {
                        var id = _client.Register();

                        if(string.IsNullOrEmpty(id)) {
                            throw new IVLSConnectionException(_client.GetLastErrorMessage(), -999);
                        }
                        SoftwareID = id;
                    }

                    // Start and the timer are each skipped when already running; a failed poll
                    // stops only the timer, which a later Open starts again.
                    if(!_client.Started) {
                        var r = _client.Start(SoftwareID, "CalbeTor");

                        //start call could fail
                        if(r < 0) {
                            throw new IVLSConnectionException(_client.GetLastErrorMessage(), r);
                        }
                    }

                    //we fire a timer every two seconds
                    if(!_pollTimer.Enabled) {
                        _pollTimer.Start();
                    }
                }
                catch(Exception e) {
                    // Every failure in this block, including the IVLSConnectionException values
                    // thrown above, reaches the caller wrapped in a new IVLSConnectionException
                    // with the original as inner exception.
                    throw new IVLSConnectionException("Failed to open connection", e);
                }
                return 0;
            });
        }

        public override void Send(byte[] data) {
            var s = System.Text.Encoding.UTF8.GetString(data);
            // The string goes through as Send's state and SendData's code comes back; a negative
            // code counts as failure, and the error text is then fetched in a second marshalled
            // call.
            var res = _ocxContext.SendAndWait(
                (string s1) => { return _client.SendData(s1); },
                s
            );

            if(res < 0) {
                throw new IVLSConnectionException(_ocxContext.ExecuteSync(() => _client.GetLastErrorMessage()), res);
            }
        }

        public void SetConnectionStateChangedCallback(Action onChanged) {
            _onConnectionChangedCallback = onChanged;
        }

        public void SetFileReceivedCallback(Action<string> onFileReceived) {
            _onFileReceivedCallback = onFileReceived;
        }

        private void Initialize(IVLSConnectionStringBuilder builder)
        {
            _builder = builder;
            // Blocks the constructor until the OCX thread has finished setup or captured an
            // exception.
            var ocxWaiter = new ManualResetEvent(false);
            Exception initException = null;
            _ocxThread = new Thread(() =>
            {
                //We need to create a form to pump messages for activex
                var form = new Form();
                try
                {
                    // Creating the Form installs the Windows Forms synchronization context on this
                    // thread, so Current is the context every later marshalled call uses.
                    _ocxContext = SynchronizationContext.Current;
                    _client = new AxIxviTor.AxLORBEREXClient();
                    _client.MessageReceived += ocxClient_MessageReceived;
                    _client.ErrorOccured += (s,e) => 
                    {
                        // Error -113 is dropped while no device is connected; any other error, or
                        // -113 with devices connected, goes to OnError.
                        if(e.number == -113 && _connectedDevicesCount == 0) {
                            return;
                        }
                        OnError(new IVLSConnectionException(e.description, e.number));
                    };
                    _client.FileReceived += (s, e) =>
                    {
                        _onFileReceivedCallback?.Invoke(e.filePath);
                    };

                    //This should be done before control is actually loaded
                    //it needs Forms.Application to operational
                    _client.CreateControl();

                    //we setup a 2 seconds timer query for devices
                    _pollTimer = new System.Windows.Forms.Timer();
                    // A Forms timer raises Tick on this thread's message loop, so formsTimer_Tick
                    // calls _client directly.
                    _pollTimer.Interval = TIMER_INTERVAL;
                    _pollTimer.Tick += formsTimer_Tick;
                    // Set before Application.Run, which does not return until OnDispose posts
                    // ExitThread.
                    ocxWaiter.Set();

                    Application.Run();
                }
                catch(ThreadAbortException)
                {
                }
                catch(Exception e)
                {
                    // The failure is stored for Initialize to rethrow on the constructing thread;
                    // the event must still be set or the constructor would wait forever.
                    initException = e;
                    ocxWaiter.Set();
                }
            });
            _ocxThread.SetApartmentState(ApartmentState.STA);
            _ocxThread.Start();
            ocxWaiter.WaitOne();
            if(initException != null) {
                if(initException.HResult == -2147221164) { //OCX not registered
                    throw new IVLSConnectionException("LORBEREXClient.ocx does not seems to be registered", initException);
                }
                throw new IVLSConnectionException("Failed to initialize LORBEREXClient", initException);
            }
        }

        private void formsTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                var result = _client.GetApplications();
                var apps = result == null ? new object[0] : (Array)result;

                // Only a change in count rebuilds the list and raises the callback: 2 stations
                // polled while 2 are stored returns here even if they are different stations.
                if(_connectedDevicesCount == apps.Length) {
                    return;
                }

                lock (_deviceLock)
                {
                    _connectedDevicesCount = apps.Length;
                    _connectedDevices = new VetLabStation[_connectedDevicesCount];
                    // Positions 1 through Length of apps fill slots 0 through Length-1, each entry
                    // read late-bound for ID, Name, Address and Version.
                    for (var i = 1; i <= apps.Length; i++)
                    {
                        dynamic app = apps.GetValue(i);
                        _connectedDevices[i - 1] = new VetLabStation(
                            app.ID,
                            app.Name,
                            app.Address,
                            app.Version
                        );
                    }
                    _onConnectionChangedCallback?.Invoke();
                }
            }
            catch(Exception ex) {
                //on error assume devices are gone
                _connectedDevicesCount = 0;
                _connectedDevices = new VetLabStation[0];
                _onConnectionChangedCallback?.Invoke();

                // Polling stays off after a failure until Open starts the timer again.
                var timer = (sender as System.Windows.Forms.Timer);
                timer.Stop();
                OnError(ex);
            }
        }

        void ocxClient_MessageReceived(object sender, AxIxviTor._DIDEXXClientEvents_MessageReceivedEvent e)
        {
            // Each text message is passed on as its UTF-8 bytes, the reverse of the decoding in
            // Send.
            var message = System.Text.Encoding.UTF8.GetBytes(e.message);
            OnNext(message);
        }

        protected override void OnDispose() {
            base.OnDispose();
            // Null after a first dispose, so a repeated call skips the shutdown.
            if(_ocxThread != null) {
                
                // Ends the message loop started in Initialize, and only that one, on its own thread
                // so that the thread can exit. A thread that does not exit within 5 seconds is
                // aborted.
                _ocxContext.Post(s => Application.ExitThread(), null);
                if(!_ocxThread.Join(5000)) {
                    _ocxThread.Abort();
                }
                _ocxThread = null;
            }
        }
    }
}
