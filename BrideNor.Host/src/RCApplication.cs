/*
 * Bridges one client connection to the host's video pipeline. Frames and control messages handed
 * in by the host are queued and then written to the peer's outgoing stream by one background task,
 * while a second task reads and parses packets arriving from the peer. Connection events drive the
 * lifecycle: a start request checks the peer's protocol version and launches or restarts the
 * outgoing task, the start of reading launches the incoming task, and a disconnect unsubscribes
 * the handlers and completes the outgoing queue. State and task creation are changed under
 * ThisLock; Start must run while the state is still NONE, and the outgoing task moves the state to
 * DATAFLOW and finally to STOPPED. The public send methods only enqueue and return without waiting
 * for any network write.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using Proxy.Mono.Host.PhServer;
using Proxy.Mono.Transport.PrxNetClient;
using Proxy.Mono.Common.Host;
using Proxy.Mono.Utility.PrxLog;
using Proxy.Mono.Common.MediaDataStream;
using Nito.AsyncEx;

namespace BrideNor.Host
{
    /// <summary>
    /// Host-side application for a single client connection; Id is a fresh Guid per instance and is
    /// what ApplicationDisconnected reports.
    /// </summary>
    public class RCApplication : IHostApplication
    {
        /// <summary>
        /// Initial input size; the input grows for a larger packet.
        /// </summary>
        private const int INPUT_BUFFER_SIZE = 4096;
        /// <summary>
        /// Starting capacity of the reusable serialization stream; a MemoryStream created with a
        /// capacity expands if a packet serializes to more than this.
        /// </summary>
        private const int OUTPUT_BUFFER_SIZE = 65536;

        /// <summary>
        /// Unit of work for the outgoing task. Which of Error, Flag or Value is filled depends on
        /// the constructor used; Flag is set to true only by RestartOutgoingStream, and Value
        /// carries the media packet for the video and error types.
        /// </summary>
        private class InternalMessage
        {
            public InternalMessage(InternalMessageType messageType)
            {
                MessageType = messageType;
            }

            public InternalMessage(InternalMessageType messageType, string error)
            {
                MessageType = messageType;
                Error = error;
            }

            public InternalMessage(InternalMessageType messageType, bool flag)
            {
                MessageType = messageType;
                Flag = flag;
            }

            public InternalMessage(InternalMessageType messageType, object value)
            {
                MessageType = messageType;
                Value = value;
            }

            public enum InternalMessageType
            {
                Start,
                Started,
                Stop,
                Stopped,
                Restart,
                VideoParameters,
                VideoData,
                VideoDataBatch,
                Error,
            }

            public InternalMessageType MessageType { get; private set; }
            public string Error { get; private set; }
            public bool Flag { get; private set; }
            public object Value { get; private set; }
        }

        /// <summary>
        /// Output state of the outgoing task. It is created by the first Start or Restart, reused
        /// across restarts, and set to null when the task ends.
        /// </summary>
        private class OutgoingDataState
        {
            public System.IO.Stream OutgoingStream;
            /// <summary>
            /// Reused by SendMediaPacket for every packet, rewound to position 0 before each
            /// serialization, so one buffer serves the whole session.
            /// </summary>
            public MemoryStream CachedSerializationStream;
            /// <summary>
            /// Holds the code of the last error packet passed through ProcessInternalMessage.
            /// </summary>
            public int LastError;

            public OutgoingDataState()
            {
                OutgoingStream = null;
                CachedSerializationStream = new MemoryStream(OUTPUT_BUFFER_SIZE);
                LastError = 0;
            }
        }

        public Guid Id { get; }
        public event EventHandler<EventArgs> OnIncompatibleVersion;
        public event EventHandler<RCAppErrorEventArgs> OnApplicationError;
        public event EventHandler<EventArgs> OnStartOutgoing;
        public event EventHandler<EventArgs> OnRestartOutgoing;
        public event EventHandler<EventArgs> OnInternalRestartOutgoing;

        /// <summary>
        /// Guards CurrentState and the one-time creation of the two tasks, which event handlers and
        /// the tasks reach from different threads.
        /// </summary>
        private object ThisLock = new object();
        private OutgoingDataState CurrentOutgoingDataState;

        public enum State
        {
            NONE,
            LOCALSINKATTACHED,
            DATAFLOW,
            STOPPED
        }

        public enum VideoSendingStatus
        {
            CONTINUE,
            STOP
        }

        /// <summary>
        /// Moves NONE to LOCALSINKATTACHED in Start, then to DATAFLOW when the outgoing task begins
        /// (only from LOCALSINKATTACHED), and to STOPPED whenever the outgoing task ends for any
        /// reason.
        /// </summary>
        private State CurrentState = State.NONE;
        private MobileHost Host;
        private ClientApplication ClientApp = null;
        private Task outgoingDataTask;
        private Task incomingDataTask;
        /// <summary>
        /// Unbounded queue read only by OutgoingDataTask, so messages are handled one at a time in
        /// the order they were enqueued.
        /// </summary>
        private AsyncProducerConsumerQueue<InternalMessage> QueueToOutgoingDataTask = new AsyncProducerConsumerQueue<InternalMessage>();
        private AsyncProducerConsumerQueue<InternalMessage> QueueFromIncomingDataTask = new AsyncProducerConsumerQueue<InternalMessage>();

        /// <summary>
        /// Subscribes to the connection's events, which stay attached until OnAppDisconnected
        /// removes them. The protocol version starts at 3 until a start request decides it.
        /// </summary>
        public RCApplication(ClientApplication clientApp, MobileHost host)
        {
            Log.WriteInfo(
                Module.RcHostApp,
                "RCApplication Called");

            DecidedProtocolVersion = 3;

            ClientApp = clientApp;
            Host = host;
            Id = Guid.NewGuid();

            ClientApp.Disconnected += OnAppDisconnected;
            ClientApp.GeneralFailureError += OnAppGeneralFailureError;
            ClientApp.MediumStart += OnAppMediumStart;
            ClientApp.RequestStart += OnAppRequestStart;
            ClientApp.BeginReading += OnAppBeginReading;
            ClientApp.MediumHandlerIncomingStopped += OnMediumHandlerIncomingStopped;
        }

        public string Application { get { return ClientApp.CurrentConnection.Application; } }
        public ClientApplication ClientApplicationInstance { get { return ClientApp; } }

        public event EventHandler<AppIdEventArgs> ApplicationDisconnected;

        /// <summary>
        /// Runs once: any later call finds a state other than NONE and only logs. The state changes
        /// inside the lock, but the sink and host notifications run outside it.
        /// </summary>
        public void Start()
        {
            Log.WriteInfo(
                Module.RcHostApp,
                "Start Called");

            lock (ThisLock)
            {
                if (CurrentState != State.NONE)
                {
                    Log.WriteError(
                        Module.RcHostApp,
                        "Start Wrong state: {0}", CurrentState);

                    return;
                }

                CurrentState = State.LOCALSINKATTACHED;
            }

            ClientApp.LocalSinkAttached();

            Host.ApplicationStarted(this);
        }

        /// <summary>
        /// Closes the connection and returns true regardless of outcome; it does not touch the
        /// queue or the state itself.
        /// </summary>
        public bool Stop()
        {
            Log.WriteInfo(
                Module.RcHostApp,
                "Stop Called");

            ClientApp.Close(false);
            return true;
        }

        /// <summary>
        /// Tells the peer an error code on the connection, as a refused version request does.
        /// </summary>
        public void SendError(int error)
        {
            ClientApp.SendError(error);
        }

        /// <summary>
        /// Restarts the outgoing stream from this end (new screen parameters): the outgoing task
        /// restarts it and raises OnInternalRestartOutgoing.
        /// </summary>
        public void RestartOutgoingStream()
        {
            // Flag true marks this restart as coming from this end, which makes
            // ProcessInternalMessage raise OnInternalRestartOutgoing instead of OnRestartOutgoing.
            QueueToOutgoingDataTask.Enqueue(new InternalMessage(InternalMessage.InternalMessageType.Restart, true));
        }

        public string PeerDisplayName { get { return ClientApp?.CurrentConnection?.Peer?.DisplayName; } }

        /// <summary>
        /// The descriptor is written later by the outgoing task, after anything already queued.
        /// CONTINUE is returned at once; after a disconnect the enqueue throws instead.
        /// </summary>
        public VideoSendingStatus SendVideoParameters(Proxy.Mono.Common.MediaDataStream.PacketVideoDescriptor descriptor)
        {
            QueueToOutgoingDataTask.Enqueue(
                new InternalMessage(
                    InternalMessage.InternalMessageType.VideoParameters, 
                    descriptor));

            return VideoSendingStatus.CONTINUE;
        }

        public VideoSendingStatus SendVideoData(Proxy.Mono.Common.MediaDataStream.PacketVideoData data)
        {
            QueueToOutgoingDataTask.Enqueue(
                new InternalMessage(
                    InternalMessage.InternalMessageType.VideoData,
                    data));

            return VideoSendingStatus.CONTINUE;
        }

        public VideoSendingStatus SendVideoDataBatch(Proxy.Mono.Common.MediaDataStream.PacketVideoDataBatch dataBatch)
        {
            QueueToOutgoingDataTask.Enqueue(
                new InternalMessage(
                    InternalMessage.InternalMessageType.VideoDataBatch,
                    dataBatch));

            return VideoSendingStatus.CONTINUE;
        }

        public VideoSendingStatus SendError(Proxy.Mono.Common.MediaDataStream.PacketMediaError err)
        {
            QueueToOutgoingDataTask.Enqueue(
                new InternalMessage(
                    InternalMessage.InternalMessageType.Error,
                    err));

            // Returns STOP because ProcessInternalMessage ends the outgoing task after writing an
            // error packet, so any frame queued behind it would never be sent.
            return VideoSendingStatus.STOP;
        }

        public State GetCurrentState()
        {
            lock (ThisLock)
            {
                return CurrentState;
            }
        }
        
        /// <summary>
        /// A requested version below 3 is refused: the peer gets an error code and
        /// OnIncompatibleVersion is raised. Otherwise the version is fixed at 3 and the outgoing
        /// task is started, or, if it already exists, sent a Restart. For example, a request for 2
        /// is refused, while a request for 5 is accepted and DecidedProtocolVersion becomes 3.
        /// </summary>
        private void OnAppRequestStart(object sender, EventArgs e)
        {
            Log.WriteInfo(
                Module.RcHostApp,
                "OnAppRequestStart Requested protocol version: {0}",
                ClientApp.OutgoingMediumRequestedVersion);

            if (ClientApp.OutgoingMediumRequestedVersion < 3)
            {
                Log.WriteError(
                    Module.RcHostApp,
                    "OnAppRequestStart Error: Incompatible protocol version. Mimimum version required: {0}, Got request for version: {1}",
                    (ushort)3,
                    ClientApp.OutgoingMediumRequestedVersion);

                ClientApp.SendError(-1073430526);

                if (OnIncompatibleVersion != null)
                    OnIncompatibleVersion(this, EventArgs.Empty);
            }
            else
            {
                if (ClientApp.OutgoingMediumRequestedVersion < 3)
                    DecidedProtocolVersion = ClientApp.OutgoingMediumRequestedVersion;
                else
                    DecidedProtocolVersion = 3;

                Log.WriteInfo(
                    Module.RcHostApp,
                    "OnAppRequestStart Decided protocol version: {0}",
                    DecidedProtocolVersion);

                // The null check and Task.Run share the lock so two start requests cannot create
                // two outgoing tasks; the Restart is enqueued after the lock is released.
                bool restartOutDataTask = false;
                lock (ThisLock)
                {
                    if (outgoingDataTask == null)
                    {
                        outgoingDataTask = Task.Run(async () =>
                        {
                            await OutgoingDataTask();
                        });
                    }
                    else
                    {
                        restartOutDataTask = true;
                    }
                }

                if (restartOutDataTask)
                    QueueToOutgoingDataTask.Enqueue(new InternalMessage(InternalMessage.InternalMessageType.Restart));
            }
        }

        private void OnAppBeginReading(object sender, EventArgs e)
        {
            Log.WriteInfo(
                Module.RcHostApp,
                "Incoming stream started");

            // The reader is created once per instance; later BeginReading events leave the
            // existing task running.
            lock (ThisLock)
            {
                if (incomingDataTask == null)
                {
                    incomingDataTask = Task.Run(async () =>
                    {
                        await IncomingDataTask();
                    });
                }
            }
        }

        private void OnAppMediumStart(object sender, EventArgs e)
        {
            Log.WriteInfo(
                Module.RcHostApp,
                "Got Medium Start");
        }

        private void OnMediumHandlerIncomingStopped(IAsfMediumHandlerIncoming sender)
        {
            Log.WriteInfo(
                Module.RcHostApp,
                "Incoming stream stopped");
        }

        private void OnAppGeneralFailureError(object sender, Proxy.Mono.Transport.PrxNetClient.ErrorEventArgs e)
        {
            Log.WriteInfo(
                Module.RcHostApp,
                "Got General Failure Error: {0}",
                e.Exception.Message);

            if (OnApplicationError != null)
                OnApplicationError(this, new RCAppErrorEventArgs(e.Exception));
        }

        private void OnAppDisconnected(object sender, DisconnectedEventArgs e)
        {
            Log.WriteInfo(
                Module.RcHostApp,
                "Got Disconnected");

            // Unsubscribing first keeps later connection events from reaching this instance after
            // it has reported its disconnect.
            ClientApp.Disconnected -= OnAppDisconnected;
            ClientApp.GeneralFailureError -= OnAppGeneralFailureError;
            ClientApp.MediumStart -= OnAppMediumStart;
            ClientApp.RequestStart -= OnAppRequestStart;
            ClientApp.BeginReading -= OnAppBeginReading;
            ClientApp.MediumHandlerIncomingStopped -= OnMediumHandlerIncomingStopped;
            // Ends the outgoing task once it has sent what is queued; a later send throws.
            QueueToOutgoingDataTask.CompleteAdding();

            if (ApplicationDisconnected != null)
                ApplicationDisconnected(this, new AppIdEventArgs(Id));
        }

        /// <summary>
        /// Primes the output state with a synthetic Start, then drains the queue until a message
        /// handler returns false (Stop or Error) or the queue is completed and empty. Any exception
        /// is logged and ends the task. The finally block always sets STOPPED and drops the output
        /// state, whichever way the loop ended.
        /// </summary>
        private async Task OutgoingDataTask()
        {
            Log.WriteInfo(
                Module.RcHostApp,
                "OutgoingDataTask Started");

            try
            {
                lock (ThisLock)
                {
                    if (CurrentState == State.LOCALSINKATTACHED)
                        CurrentState = State.DATAFLOW;
                }

                if (await ProcessInternalMessage(new InternalMessage(InternalMessage.InternalMessageType.Start)))
                {
                    // OutputAvailableAsync returns false only once CompleteAdding has been called
                    // and the queue is empty, which is how a disconnect ends this loop after the
                    // pending packets are sent.
                    while (await QueueToOutgoingDataTask.OutputAvailableAsync())
                    {
                        InternalMessage imsg = QueueToOutgoingDataTask.Dequeue();

                        if (!await ProcessInternalMessage(imsg))
                        {
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteError(
                    Module.RcHostApp,
                    "OutgoingDataTask Exception: {0}",
                    ex.Message);

                Log.WriteException(
                    Module.RcHostApp,
                    ex);
            }
            finally
            {
                lock (ThisLock)
                {
                    CurrentState = State.STOPPED;
                }

                if (CurrentOutgoingDataState != null)
                {
                    CurrentOutgoingDataState = null;
                }
            }

            Log.WriteInfo(
                Module.RcHostApp,
                "OutgoingDataTask Finished");
        }

        /// <summary>
        /// Reads the peer's stream into a growable buffer, parses every whole packet it holds, and
        /// moves a trailing partial packet to the front before the next read. It ends on EOF, when
        /// ProcessIncomingPacket returns false, or on any exception, which is logged. For example,
        /// if the buffer holds one whole 60-byte packet and 10 bytes of the next, the first is
        /// parsed (pos 60, currentDataSize 10), the loop stops on the incomplete second one, and
        /// those 10 bytes are copied to offset 0.
        /// </summary>
        private async Task IncomingDataTask()
        {
            Log.WriteInfo(
                Module.RcHostApp,
                "IncomingDataTask Started");

            try
            {
                byte[] input_buffer = new byte[INPUT_BUFFER_SIZE];
                int currentDataSize = 0;

                while (true)
                {
                    // The buffer grows to hold the whole packet whose header starts it.
                    int needed = MediaPacket.HeaderSize + MediaPacket.GetPacketSizeFromHeader(input_buffer, 0, currentDataSize);
                    // Growing before the read ensures the read has room for the rest of the packet
                    // whose header is already buffered.
                    if (needed > input_buffer.Length)
                        Array.Resize(ref input_buffer, needed);

                    // Appends after any bytes kept from the previous pass, so a packet split
                    // across reads is rebuilt.
                    int lastReadSize = await ClientApp.IncomingStream.ReadAsync(input_buffer, currentDataSize, input_buffer.Length - currentDataSize);
                    if (lastReadSize == 0)
                    {
                        // Reached EOF.
                        Log.WriteInfo(
                            Module.RcHostApp,
                            "IncomingDataTask Reached EOF.");
                        break;
                    }

                    currentDataSize += lastReadSize;

                    int pktSize = MediaPacket.GetPacketSizeFromHeader(input_buffer, 0, currentDataSize);
                    // Nothing is parsed until a whole packet (header plus body) is buffered; while
                    // the header is incomplete the size is 0 and the count left is negative.
                    if (currentDataSize - MediaPacket.HeaderSize < pktSize)
                    {
                        // Continue reading next chunk of data.
                    }
                    else
                    {
                        int pos = 0;
                        bool stopProcessing = false;

                        while (true)
                        {
                            MediaPacket pkt;

                            // A view over the unparsed bytes starting at pos; Parse reads one
                            // packet from it using the connection's actual protocol version.
                            using (MemoryStream ms = new MemoryStream(input_buffer, pos, currentDataSize))
                            {
                                pkt = MediaPacket.Parse(ms, ClientApp.CurrentConnection.ActualProtocolVersion);
                            }

                            // Consuming pkt.Size bytes keeps pos and currentDataSize consistent
                            // with the next header check.
                            pos += pkt.Size;
                            currentDataSize -= pkt.Size;

                            if (!await ProcessIncomingPacket(pkt))
                            {
                                stopProcessing = true;
                                break;
                            }

                            pktSize = MediaPacket.GetPacketSizeFromHeader(input_buffer, pos, currentDataSize);
                            if (currentDataSize - MediaPacket.HeaderSize < pktSize)
                            {
                                break;
                            }
                        }

                        if (stopProcessing)
                            break;

                        // Array.Copy copies overlapping ranges within one array correctly, so the
                        // leftover bytes can be moved down in place.
                        if (currentDataSize > 0)
                        {
                            // Need to move pending in buffer data to reuse it after next read.
                            Array.Copy(input_buffer, pos, input_buffer, 0, currentDataSize);
                            pos = 0;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteError(
                    Module.RcHostApp,
                    "IncomingDataTask Exception: {0}",
                    ex.Message);

                Log.WriteException(
                    Module.RcHostApp,
                    ex);
            }

            Log.WriteInfo(
                Module.RcHostApp,
                "IncomingDataTask Finished");
        }

        /// <summary>
        /// Returns false to end the outgoing loop after Stop or Error, and true otherwise,
        /// including for unknown types after logging them. Start and Restart share their setup,
        /// except that Restart first resets the outgoing stream and asks the peer to start
        /// incoming.
        /// </summary>
        private async Task<bool> ProcessInternalMessage(InternalMessage imsg)
        {
            switch (imsg.MessageType)
            {
                case InternalMessage.InternalMessageType.Start:
                case InternalMessage.InternalMessageType.Restart:
                    {
                        if (imsg.MessageType == InternalMessage.InternalMessageType.Start)
                        {
                            Log.WriteInfo(
                                Module.RcHostApp,
                                "ProcessInternalMessage Got 'Start'.");
                        }
                        else
                        {
                            Log.WriteInfo(
                                Module.RcHostApp,
                                "ProcessInternalMessage Got 'Restart'.");

                            ClientApp.ResetOutgoingStream();
                            ClientApp.RequestStartIncoming();
                        }

                        // Created only once and kept across restarts, so the serialization buffer
                        // survives a Restart.
                        if (CurrentOutgoingDataState == null)
                        {
                            CurrentOutgoingDataState = new OutgoingDataState();
                        }

                        // The stream is read again on every Start and Restart so that writes go to
                        // the stream in use after a reset.
                        CurrentOutgoingDataState.OutgoingStream = ClientApp.OutgoingStream;

                        // The peer is told the decided version before the start sequence, on each
                        // start and each restart.
                        ClientApp.SendMediumControlFyiActualProtocol((ushort)DecidedProtocolVersion);
                        ClientApp.SendMediumStartSequence();

                        // Start raises OnStartOutgoing, a Restart from RestartOutgoingStream (Flag
                        // true) raises OnInternalRestartOutgoing, and a Restart from a second peer
                        // start request raises OnRestartOutgoing.
                        if (imsg.MessageType == InternalMessage.InternalMessageType.Start)
                        {
                            if (OnStartOutgoing != null)
                                OnStartOutgoing(this, EventArgs.Empty);
                        }
                        else if (imsg.Flag)
                        {
                            if (OnInternalRestartOutgoing != null)
                                OnInternalRestartOutgoing(this, EventArgs.Empty);
                        }
                        else if (imsg.MessageType == InternalMessage.InternalMessageType.Restart)
                        {
                            if (OnRestartOutgoing != null)
                                OnRestartOutgoing(this, EventArgs.Empty);
                        }
                    }
                    return true;

                case InternalMessage.InternalMessageType.Stop:
                    {
                        Log.WriteInfo(
                            Module.RcHostApp,
                            "ProcessInternalMessage Got 'Stop'.");
                    }
                    return false;

                case InternalMessage.InternalMessageType.VideoParameters:
                case InternalMessage.InternalMessageType.VideoData:
                case InternalMessage.InternalMessageType.VideoDataBatch:
                    {
                        // Value is cast to MediaPacket, so anything enqueued with these types must
                        // be one; otherwise the cast throws and the outgoing task ends.
                        await SendMediaPacket((MediaPacket)imsg.Value);
                    }
                    return true;

                case InternalMessage.InternalMessageType.Error:
                    {
                        Log.WriteInfo(
                            Module.RcHostApp,
                            "ProcessInternalMessage Got 'Error : {0:X}'.",
                            ((PacketMediaError)imsg.Value).ErrorCode);

                        // The code is recorded before sending; returning false afterwards ends the
                        // task, so nothing queued later is written.
                        CurrentOutgoingDataState.LastError = ((PacketMediaError)imsg.Value).ErrorCode;

                        await SendMediaPacket((MediaPacket)imsg.Value);
                    }
                    return false;

                default:
                    {
                        Log.WriteError(
                            Module.RcHostApp,
                            "ProcessInternalMessage Got Unknown message: {0}.",
                            imsg.MessageType);
                    }
                    break;
            }

            return true;
        }

        private async Task<bool> ProcessIncomingPacket(MediaPacket pkt)
        {
            switch (pkt.PacketType)
            {
                case MediaPacketType.ControlFyiDisplaySize:
                    {
                    }
                    break;

                case MediaPacketType.ControlFyiEmulatePress:
                    {
                    }
                    break;

                case MediaPacketType.ControlFyiCommand:
                    {
                    }
                    break;

                case MediaPacketType.ControlFyiReportHostContentOrientation:
                    {
                    }
                    break;
            }

            return true;
        }

        /// <summary>
        /// Serializes into the shared buffer from offset 0 and writes its first pkt.Size bytes, so
        /// pkt.Size must match the serialized length. GetBuffer returns the underlying array
        /// without copying, and leaveOpen true keeps the cached stream usable after the writer is
        /// disposed. This method is called only from the outgoing task, which is the only writer to
        /// the buffer.
        /// </summary>
        private async Task SendMediaPacket(MediaPacket pkt)
        {
            CurrentOutgoingDataState.CachedSerializationStream.Position = 0;

            using (BinaryWriter writer = new BinaryWriter(CurrentOutgoingDataState.CachedSerializationStream, System.Text.Encoding.Default, true))
            {
                pkt.Serialize(writer);

                CurrentOutgoingDataState.CachedSerializationStream.Position = 0;

                await CurrentOutgoingDataState.OutgoingStream.WriteAsync(
                    CurrentOutgoingDataState.CachedSerializationStream.GetBuffer(), 
                    0, 
                    pkt.Size);
            }
        }

        /// <summary>
        /// Set to 3 by the constructor and set again by each accepted start request; sent to the
        /// peer on every Start and Restart.
        /// </summary>
        public int DecidedProtocolVersion { get; private set; }

        private InstanceLogger instanceLogger;
        /// <summary>
        /// Created on first use, which is the constructor's first log call.
        /// </summary>
        private InstanceLogger Log
        {
            get
            {
                if (instanceLogger == null)
                    instanceLogger = new InstanceLogger(DebugLogger.Log, this);
                return instanceLogger;
            }
        }
    }

    /// <summary>
    /// Carries the exception from a connection general-failure event to OnApplicationError
    /// subscribers.
    /// </summary>
    public class RCAppErrorEventArgs : EventArgs
    {
        public RCAppErrorEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; private set; }
    }
}
