/*
 * Extends the MQTT communication class with a string identifier that tags trace messages and is
 * handed to child connections. Children made through CreateInstance are added to the inherited
 * ComList under objComListLock and removed again when they raise Disposed. Their trace events are
 * routed through this instance's OnTrace. AllConnectionConnected walks that tree of children
 * recursively. SendData bounds the base send by the settings' communication timeout and traces
 * timeouts, cancellations and errors before returning numeric codes for them.
 */
namespace TwinCAT.Analytics.StorageProvider.Communication.Helper;


public class TcIoTCommunication_MQTT_Ex : TwinCAT.IoT.MQTT.TcIoTCommunication_MQTT
{
    /// <summary>
    /// Used as the "(Identifier) " prefix on trace messages and as the default identifier for
    /// children created by the parameterless and will-only CreateInstance overloads.
    /// </summary>
    public string Identifier { get; set; } = "";
    /// <summary>
    /// Works on any ITcIoTCommunication; for other implementations it changes nothing, returns
    /// false and sets oldIdentifier to an empty string.
    /// </summary>
    public static bool SetIdentifier(TwinCAT.IoT.Definition.ITcIoTCommunication comm, string newIdentifier, out string oldIdentifier)
    {
        oldIdentifier = "";

        if (comm is TcIoTCommunication_MQTT_Ex commex)
        {
            oldIdentifier = commex.Identifier;
            commex.Identifier = newIdentifier;
            return true;
        }

        return false;
    }


    #region Constructors
    /// <summary>
    /// Each constructor that takes an identifier passes its other arguments to the matching base
    /// constructor and then stores the identifier. Each overload without one chains to its
    /// counterpart with an empty identifier.
    /// </summary>
    public TcIoTCommunication_MQTT_Ex(TwinCAT.IoT.MQTT.ConnectionSettings settings, string identifier) : base(settings)
    {
        this.Identifier = identifier;

    }
    public TcIoTCommunication_MQTT_Ex(TwinCAT.IoT.Definition.IMqttConnectionSettings settings, string identifier) : base(settings)
    {
        this.Identifier = identifier;

    }
    public TcIoTCommunication_MQTT_Ex(TwinCAT.IoT.MQTT.ConnectionSettings settings) : this(settings, "")
    {
    }
    public TcIoTCommunication_MQTT_Ex(TwinCAT.IoT.Definition.IMqttConnectionSettings settings) : this(settings, "")
    {
    }
    public TcIoTCommunication_MQTT_Ex(string broker, string identifier) : base(broker)
    {
        this.Identifier = identifier;

    }
    public TcIoTCommunication_MQTT_Ex(string broker) : this(broker, "")
    {
    }
    public TcIoTCommunication_MQTT_Ex(string broker, int port, string identifier) : base(broker, port)
    {
        this.Identifier = identifier;

    }
    public TcIoTCommunication_MQTT_Ex(string broker, int port) : this(broker, port, "")
    {
    }
    public TcIoTCommunication_MQTT_Ex(TwinCAT.IoT.MQTT.ConnectionSettings settings, string willTopic, string willMsg, string identifier) : base(settings, willTopic, willMsg)
    {
        this.Identifier = identifier;

    }
    public TcIoTCommunication_MQTT_Ex(TwinCAT.IoT.Definition.IMqttConnectionSettings settings, string willTopic, string willMsg, string identifier) : base(settings, willTopic, willMsg)
    {
        this.Identifier = identifier;

    }
    public TcIoTCommunication_MQTT_Ex(TwinCAT.IoT.MQTT.ConnectionSettings settings, string willTopic, string willMsg) : this(settings, willTopic, willMsg, "")
    {
    }
    public TcIoTCommunication_MQTT_Ex(TwinCAT.IoT.Definition.IMqttConnectionSettings settings, string willTopic, string willMsg) : this(settings, willTopic, willMsg, "")
    {
    }
    public TcIoTCommunication_MQTT_Ex(string broker, int port, string user, string pwd, string identifier) : base(broker, port, user, pwd)
    {
        this.Identifier = identifier;


    }

    public TcIoTCommunication_MQTT_Ex(string broker, int port, string user, string pwd) : this(broker, port, user, pwd, "")
    {
    }
    public TcIoTCommunication_MQTT_Ex(string broker, int port, string user, string pwd, string willTopic, string willMsg, string identifier) : base(broker, port, user, pwd, willTopic, willMsg)
    {
        this.Identifier = identifier;

    }
    public TcIoTCommunication_MQTT_Ex(string broker, int port, string user, string pwd, string willTopic, string willMsg) : this(broker, port, user, pwd, willTopic, willMsg, "")
    {
    }
    public TcIoTCommunication_MQTT_Ex(string broker, int port, string user, string pwd, string ca, string cert, string key, string key_Pwd, string identifier) : base(broker, port, user, pwd, ca, cert, key, key_Pwd)
    {
        this.Identifier = identifier;


    }
    public TcIoTCommunication_MQTT_Ex(string broker, int port, string user, string pwd, string ca, string cert, string key, string key_Pwd) : this(broker, port, user, pwd, ca, cert, key, key_Pwd, "")
    {
    }
    public TcIoTCommunication_MQTT_Ex(string broker, int port, string user, string pwd, string willTopic, string willMsg, string ca, string cert, string key, string key_Pwd, string identifier) : base(broker, port, user, pwd, willTopic, willMsg, ca, cert, key, key_Pwd)
    {
        this.Identifier = identifier;

    }
    public TcIoTCommunication_MQTT_Ex(string broker, int port, string user, string pwd, string willTopic, string willMsg, string ca, string cert, string key, string key_Pwd) : this(broker, port, user, pwd, willTopic, willMsg, ca, cert, key, key_Pwd, "")
    {
    }
    #endregion

    
    public bool AllConnectionConnected
    {
        get
        {
            if (Connected)
            {
                // Recurses into every child of this extended type, so the result is true only if
                // the whole subtree is connected. Children of other TcIoTCommunication types are
                // skipped, and an empty ComList yields true once this instance is connected.
                return this.ComList.OfType<TcIoTCommunication_MQTT_Ex>().All(a => a.AllConnectionConnected);
            }
            else { return false; }

        }
    }
    public TwinCAT.IoT.TcIoTCommunication CreateInstance(string identifier)
    {
        return this.CreateInstance("", "", identifier);
    }
    public override TwinCAT.IoT.TcIoTCommunication CreateInstance()
    {
        return CreateInstance("", "", Identifier);
    }
    public override TwinCAT.IoT.TcIoTCommunication CreateInstance(string willTopic, string willMsg)
    {
        return CreateInstance(willTopic, willMsg, Identifier);
    }

    public virtual TwinCAT.IoT.TcIoTCommunication CreateInstance(string willTopic, string willMsg, string identifier)
    {
        // The child shares this instance's Settings and copies RetainsLeaveBehind and
        // AdditionalLogTrace. Only the will topic, will message and identifier differ.
        var com = new TcIoTCommunication_MQTT_Ex(Settings, willTopic, willMsg, identifier)
        {
            RetainsLeaveBehind = RetainsLeaveBehind,
            AdditionalLogTrace = AdditionalLogTrace
        };
        // These subscriptions let the parent drop the child from ComList when it is disposed and
        // re-emit the child's traces as its own.
        com.Disposed += Com_Disposed;
        com.Trace += Com_Trace;

        // Like the removal in Com_Disposed, this add takes objComListLock.
        lock (objComListLock)
        {
            ComList.Add(com);
        }

        return com;
    }
    void Com_Disposed(object? sender, EventArgs e)
    {
        lock (objComListLock)
        {
            // Removes by position from IndexOf, so a sender that is not in the list is ignored
            // rather than causing an error.
            var comindex = ComList.IndexOf((TwinCAT.IoT.TcIoTCommunication)sender!);
            if (comindex >= 0)
            {
                ComList.RemoveAt(comindex);
            }
        }
    }
    void Com_Trace(object? sender, TwinCAT.IoT.Definition.ITcIoTTraceEventArgs e)
    {
        OnTrace((TwinCAT.IoT.TcIoTTraceEventArgs)e);
    }
    protected override void OnTrace(TwinCAT.IoT.TcIoTTraceEventArgs e)
    {
        // A message that already begins with "(" is passed on unchanged. A child's trace that
        // arrives here already prefixed with the child's identifier therefore keeps that prefix
        // instead of gaining the parent's as well. For example, "(A) x" stays "(A) x", while "x"
        // becomes "(P) x" for identifier P.
        if (e.Message.StartsWith("("))
        {
            base.OnTrace(e);
        }
        else
        {
            base.OnTrace(new TwinCAT.IoT.TcIoTTraceEventArgs(e.TraceSeverity, $"({Identifier}) {e.Message}", e.Timestamp));

        }
    }

    public override int SendData(string topic, byte[] data, bool retain)
    {
        using var cts = new System.Threading.CancellationTokenSource();
        // CommunicationTimeout is read as ticks. For example, 50,000,000 ticks gives 5 s, which is
        // 5000 ms for both the cancellation and the wait.
        var timeoutMs = System.TimeSpan.FromTicks(Settings.CommunicationTimeout);
        cts.CancelAfter(timeoutMs);
        // The token only stops the task if it has not started yet. A send already running is not
        // interrupted, and on timeout this method returns without waiting for it.
        var task = System.Threading.Tasks.Task.Run(() => base.SendData(topic, data, retain), cts.Token);
        try
        {
            // Both the wait timeout and the token's CancelAfter use the same span. Either a false
            // result or an OperationCanceledException can therefore signal the timeout, and both
            // lead to 254.
            if (task.Wait((int)timeoutMs.TotalMilliseconds, cts.Token))
            {
                var result = task.Result;
                return result;
            }
            else
            {
                OnTrace(new(TwinCAT.IoT.TcIoTTraceEventArgs.Severity.Error, $"SendData timeout after {timeoutMs.TotalMilliseconds}ms: Topic:{topic}"));
                return 254;

            };
        }
        catch (System.OperationCanceledException)
        {
            OnTrace(new(TwinCAT.IoT.TcIoTTraceEventArgs.Severity.Error, $"SendData cancelled after {timeoutMs.TotalMilliseconds}ms: Topic:{topic}"));
            return 254;
        }
        catch (AggregateException ex) when (ex.InnerException is OperationCanceledException)
        {
            OnTrace(new(TwinCAT.IoT.TcIoTTraceEventArgs.Severity.Error, $"SendData cancelled: Topic:{topic}"));
            return 254;
        }
        catch (AggregateException ex)
        {
            OnTrace(new(TwinCAT.IoT.TcIoTTraceEventArgs.Severity.Error, $"SendData error: {ex.InnerException?.Message ?? ex.Message}"));
            return 255;
        }
    }

}
