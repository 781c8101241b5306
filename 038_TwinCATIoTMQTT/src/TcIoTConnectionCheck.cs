/*
 * Runs a diagnostic sequence against the broker named in the connection settings. It first
 * resolves or pings the broker address, then validates the CA and client certificates when
 * certificates are enabled, and finally attempts a real MQTT connect. Each step is reported
 * through the CheckSubResults event. A final CheckEndResult event carries the verdict, which is
 * Error if any step set the shared error flag and OK otherwise. CheckAsync only moves the blocking
 * CheckSync onto the thread pool, so events are raised on whichever thread runs the check.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Resources;
using System.Security.Cryptography;
using System.Threading.Tasks;
using TwinCAT.IoT.Definition;

namespace TwinCAT.IoT.MQTT
{
    /// <summary>
    /// Holds no state apart from its two events, so one instance can run checks repeatedly;
    /// concurrent runs would raise their events to the same subscribers interleaved.
    /// </summary>
    public class TcIoTConnectionCheck
    {
        #region Constructor/Destructor

        public TcIoTConnectionCheck()
        {
        }

        #endregion //Constructor/Destructor

        #region Events

        /// <summary>
        /// Raised once per reported step, and also for each trace message forwarded from the
        /// connection attempt, so a single check usually raises it many times.
        /// </summary>
        public event EventHandler<CheckResultEventArgs> CheckSubResults;
        /// <summary>
        /// Raised once when CheckSync completes normally, carrying the same state that CheckSync
        /// returns.
        /// </summary>
        public event EventHandler<CheckEndResultEventArgs> CheckEndResult;

        #endregion //Events

        #region Methods

        /// <summary>
        /// This is async void, so callers cannot await it or observe its result; the outcome is
        /// visible only through the two events.
        /// </summary>
        [Obsolete("Use CheckAsync or CheckSync instead.")]
        public async void Check(ConnectionSettings settings)
        {
            _ = await CheckAsync(settings).ConfigureAwait(false);
        }

        /// <summary>
        /// Runs the whole blocking check on the thread pool. Any exception escaping CheckSync
        /// becomes ResultState.Error, and in that case CheckEndResult has not been raised.
        /// </summary>
        public async Task<ResultState> CheckAsync(ConnectionSettings settings)
        {
            try
            {
                return await Task.Run(() =>
                {
                    return CheckSync(settings);
                }).ConfigureAwait(false);
            }
            catch (Exception)
            {
                return ResultState.Error;
            }
        }

        /// <summary>
        /// Runs every step in order and continues after failures, so each step is reported. Only
        /// steps that set the error flag decide the final verdict; warnings are reported but never
        /// change it.
        /// </summary>
        public ResultState CheckSync(ConnectionSettings settings)
        {
            // errCode and errMsg are scratch values filled in by the catch blocks before they
            // report the failure.
            int errCode = 0;
            string errMsg = string.Empty;
            // Holds the label of the step in progress, so a catch block reports an exception under
            // the step that threw it.
            string test = string.Empty;
            bool error = false;

            // A literal IP address skips DNS and is pinged directly; any other text is treated as
            // a host name and resolved first.
            if (IPAddress.TryParse(settings.Broker, out IPAddress ipAddress))
            {
                try
                {
                Ping ping = new Ping();
                // Uses a 3000 ms timeout. A non-success status is reported as a Warning with the
                // IPStatus value as its code and does not set the error flag, so an unreachable
                // ping alone cannot fail the check.
                PingReply pingReply = ping.Send(ipAddress, 3000);
                if (pingReply.Status == IPStatus.Success)
                {
                    // Broker IP address reachable
                    OnCheckSubResults($"Check broker ip address [{ipAddress.ToString()}] (Ping)", ResultState.OK, 0, "Success", "");
                }
                else
                {
                    // ping failed!
                    OnCheckSubResults($"Check broker ip address [{ipAddress.ToString()}] (Ping)", ResultState.Warning, (int)pingReply.Status, Enum.GetName<IPStatus>(pingReply.Status), "");
                }
                }
                catch (Exception ex)
                {
                    // Ping exceptions are also only warnings, reported with the generic code 255.
                    OnCheckSubResults($"Check broker ip address [{ipAddress.ToString()}] (Ping)", ResultState.Warning, 255, ex.Message, "Exception");
                }
            }
            else
            {
                test = $"Check broker host name [{settings.Broker}]";
                try
                {
                    System.Net.IPHostEntry? hostEntr = null;
                    // GetHostEntry might cause "host not found" exception!
                    hostEntr = System.Net.Dns.GetHostEntry(settings.Broker);
                    // GetHostEntry throws when the host is unknown, so resolution failures
                    // normally arrive through the catch blocks below rather than through this
                    // branch.
                    if (hostEntr != null)
                    {
                        // Only the first resolved address is reported and pinged, even when DNS
                        // returns several.
                        if (hostEntr.AddressList.Count() > 0)
                        {
                            OnCheckSubResults($"{test} IP:{hostEntr.AddressList[0]?.ToString()}", ResultState.OK, 0, "Success", "");

                            Ping ping = new Ping();
                            // Same 3000 ms timeout and the same warning-only handling as the
                            // direct IP ping above.
                            PingReply pingReply = ping.Send(hostEntr.AddressList[0], 3000);
                            if (pingReply.Status == IPStatus.Success)
                            {
                                // Broker IP address reachable
                                OnCheckSubResults($"Check broker ip address [{hostEntr.AddressList[0].ToString()}] (Ping)", ResultState.OK, 0, "Success", "");
                            }
                            else
                            {
                                // ping failed!
                                OnCheckSubResults($"Check broker ip address [{hostEntr.AddressList[0].ToString()}] (Ping)", ResultState.Warning, (int)pingReply.Status, Enum.GetName<IPStatus>(pingReply.Status), "");
                            }
                        }
                        else
                        {
                            OnCheckSubResults($"{test}", ResultState.Error, 255, "No IP found for broker host name.", "");
                        }
                    }
                    else
                    {
                        OnCheckSubResults($"{test}", ResultState.Error, 255, "Broker host name couldn't be resolved", "");
                        error = true;
                    }
                }
                catch (SocketException ex)
                {
                    // A SocketException carries the resolver's own error code, which is passed on
                    // instead of the generic 255.
                    errCode = ex.ErrorCode;
                    errMsg = ex.Message;
                    error = true;
                    OnCheckSubResults($"{test}", ResultState.Error, errCode, errMsg, "SocketException");
                }
                catch (ArgumentException ex)
                {
                    // ArgumentException also covers ArgumentNullException, for example a null
                    // broker name; its HResult becomes the reported code.
                    errCode = ex.HResult;
                    errMsg = ex.Message;
                    error = true;
                    OnCheckSubResults($"{test}", ResultState.Error, errCode, errMsg, "ArgumentException");
                }
                catch (Exception ex)
                {
                    // Any other failure gets 255, the code this class uses for failures that have
                    // no native code.
                    errCode = 255;
                    errMsg = ex.Message;
                    error = true;
                    OnCheckSubResults($"{test}", ResultState.Error, errCode, errMsg, "Exception");
                }
            }

            // Certificate checks run only when enabled. The CA and client checks sit in separate
            // try blocks, so an exception in the first still lets the second run.
            if (settings.WithCertificates)
            {
                try
                {
                    test = $"Check CA certificate";
                    if (!string.IsNullOrEmpty(settings.CA_Certificate))
                    {
                        // Only the file name appears in messages, not the full path.
                        string Cert = Path.GetFileName(settings.CA_Certificate);

                        // Exceptions from the helper other than the two types caught below are not
                        // handled here and escape CheckSync.
                        CertificateCheckResult result = MqttSecurity.CheckCACertificate(settings.CA_Certificate);
                        if (!result.Error)
                        {
                            OnCheckSubResults($"{test}" + $" '{Cert}' {result.IssuerName}", ResultState.OK, 0, "Success", "");
                            // The effective date must lie strictly before now; a date equal to now
                            // counts as not yet valid and sets the error flag.
                            if (result.EffectiveDT.CompareTo(DateTime.Now) < 0)
                            {
                                OnCheckSubResults($"{test}" + $" '{Cert}' EffectiveDate:{result.EffectiveDT.ToString()}", ResultState.OK, 0, "Success", "");
                            }
                            else
                            {
                                OnCheckSubResults($"{test}" + $" '{Cert}' EffectiveDate not valid! ", ResultState.Error, 255, $"EffectiveDate:{result.EffectiveDT.ToString()}", "");
                                error = true;
                            }

                            // Expiration must be now or later, so a certificate expiring at
                            // exactly this moment still passes.
                            if (result.ExperationDT.CompareTo(DateTime.Now) >= 0)
                            {
                                OnCheckSubResults($"{test}" + $" '{Cert}' ExpirationDate:{result.ExperationDT.ToString()}", ResultState.OK, 0, "Success", "");
                            }
                            else
                            {
                                OnCheckSubResults($"{test}" + $" '{Cert}' Expirationdate expired!", ResultState.Error, 255, $"ExpirationDate:{result.ExperationDT.ToString()}", "");
                                error = true;
                            }

                            // The struct constructor turns a null validation text into an empty
                            // string. Any non-empty text is reported only as a Warning with code 0
                            // and does not fail the check.
                            if (!string.IsNullOrEmpty(result.ValidateResult))
                            {
                                OnCheckSubResults($"{test}" + $" Validation result: ", ResultState.Warning, 0, result.ValidateResult, "");
                            }
                        }
                        else
                        {
                            // The helper reported failure without throwing, and its exception
                            // message becomes the step message.
                            OnCheckSubResults($"{test}", ResultState.Error, 255, result.ExceptionMsg, "");
                            error = true;
                        }
                    }
                    else
                    {
                        OnCheckSubResults($"{test}", ResultState.Error, 255, "No CA Root certificate available", "");
                    }
                }
                catch (CryptographicException ex)
                {
                    // For cryptographic and argument errors, the inner exception's message
                    // replaces the outer one whenever an inner exception exists.
                    errCode = ex.HResult;
                    if (ex.InnerException != null)
                    {
                        errMsg = ex.InnerException.Message;
                    }
                    else
                    {
                        errMsg = ex.Message;
                    }
                    error = true;
                    OnCheckSubResults($"{test}", ResultState.Error, errCode, errMsg, "CryptographicException");
                }
                catch (ArgumentException ex)
                {
                    errCode = ex.HResult;
                    if (ex.InnerException != null)
                    {
                        errMsg = ex.InnerException.Message;
                    }
                    else
                    {
                        errMsg = ex.Message;
                    }
                    error = true;
                    OnCheckSubResults($"{test}", ResultState.Error, errCode, errMsg, "ArgumentException");
                }

                try
                {
                    // Applies the same date and validation rules as the CA block. The certificate
                    // path, key path and key password are handed to the helper together.
                    test = $"Check client certificate with private key";
                    if (!string.IsNullOrEmpty(settings.Cert_Certificate))
                    {
                        string ClientCert = Path.GetFileName(settings.Cert_Certificate);
                        // The key path and password are passed through unchecked; only the
                        // certificate path is tested for emptiness before the call.
                        CertificateCheckResult result = MqttSecurity.CheckClientCertificate(settings.Cert_Certificate, settings.Key_Certificate, settings.Key_Pwd);
                        if (!result.Error)
                        {
                            OnCheckSubResults($"{test}" + $" '{ClientCert}' {result.IssuerName}", ResultState.OK, 0, "Success", "");
                            if (result.EffectiveDT.CompareTo(DateTime.Now) < 0)
                            {
                                OnCheckSubResults($"{test}" + $" '{ClientCert}' EffectiveDate:{result.EffectiveDT.ToString()}", ResultState.OK, 0, "Success", "");
                            }
                            else
                            {
                                OnCheckSubResults($"{test}" + $" '{ClientCert}' EffectiveDate not valid! ", ResultState.Error, 255, $"EffectiveDate:{result.EffectiveDT.ToString()}", "");
                                error = true;
                            }

                            if (result.ExperationDT.CompareTo(DateTime.Now) >= 0)
                            {
                                OnCheckSubResults($"{test}" + $" '{ClientCert}' ExpirationDate:{result.ExperationDT.ToString()}", ResultState.OK, 0, "Success", "");
                            }
                            else
                            {
                                OnCheckSubResults($"{test}" + $" '{ClientCert}' Expirationdate expired!", ResultState.Error, 255, $"ExpirationDate:{result.ExperationDT.ToString()}", "");
                                error = true;
                            }

                            if (!string.IsNullOrEmpty(result.ValidateResult))
                            {
                                OnCheckSubResults($"{test}" + $" Validation result: ", ResultState.Warning, 0, result.ValidateResult, "");
                            }
                        }
                        else
                        {
                            OnCheckSubResults($"{test}", ResultState.Error, 255, result.ExceptionMsg, "");
                            error = true;
                        }
                    }
                    else
                    {
                        OnCheckSubResults($"{test}", ResultState.Error, 255, "No client certificate available", "");
                    }
                }
                catch (CryptographicException ex)
                {
                    // Same inner-message preference as in the CA block.
                    errCode = ex.HResult;
                    if (ex.InnerException != null)
                    {
                        errMsg = ex.InnerException.Message;
                    }
                    else
                    {
                        errMsg = ex.Message;
                    }
                    error = true;
                    OnCheckSubResults($"{test}", ResultState.Error, errCode, errMsg, "CryptographicException");
                }
                catch (ArgumentException ex)
                {
                    errCode = ex.HResult;
                    if (ex.InnerException != null)
                    {
                        errMsg = ex.InnerException.Message;
                    }
                    else
                    {
                        errMsg = ex.Message;
                    }
                    error = true;
                    OnCheckSubResults($"{test}", ResultState.Error, errCode, errMsg, "ArgumentException");
                }
            }

            ProcessThreadCollection currentThreads = Process.GetCurrentProcess().Threads;
            try
            {
                // The label is set before the connection object is built, so a constructor
                // exception is also reported under the connect step.
                test = "Connect client to broker";
                int res = 0;
                using (TcIoTCommunication_MQTT mqttCom = new TcIoTCommunication_MQTT(settings))
                {
                    // Trace is subscribed before Connect, so messages emitted during the attempt
                    // are forwarded as sub-results of this check.
                    mqttCom.Trace += MqttCom_Trace;
                    // Connect's return value is only compared with 0. Any other value is reported
                    // as 255 with a fixed message, so the actual value is not passed on.
                    res = mqttCom.Connect();
                } //using -> disconnect...

                if (res == 0)
                {
                    OnCheckSubResults($"{test}", ResultState.OK, 0, "Success", "");
                }
                else
                {
                    OnCheckSubResults($"{test}", ResultState.Error, 255, $"Connection couldn't be established", "");
                    error = true;
                }
            }
            catch (Exception ex)
            {
                errCode = 255;
                // Prefers the inner exception's message when one exists, as in the certificate
                // blocks.
                if (ex.InnerException != null)
                {
                    errMsg = ex.InnerException.Message;
                }
                else
                {
                    errMsg = ex.Message;
                }
                error = true;
                OnCheckSubResults($"{test}", ResultState.Error, errCode, errMsg, "Exception");
            }

            // The verdict is binary: Warning sub-results never make the final result Warning, so
            // only OK or Error are returned and announced here.
            if (error)
            {
                OnCheckEndResult(ResultState.Error);
                return ResultState.Error;
            }
            else
            {
                OnCheckEndResult(ResultState.OK);
                return ResultState.OK;
            }
        }

        /// <summary>
        /// Maps trace severity 2 to Warning and 3 to Error. Every other severity stays None, so
        /// informational traces still appear as sub-results but without a grade.
        /// </summary>
        private void MqttCom_Trace(object? sender, ITcIoTTraceEventArgs e)
        {
            ResultState state = ResultState.None;
            switch (e.TraceSeverity)
            {
                case 2:
                    state = ResultState.Warning;
                    break;

                case 3:
                    state = ResultState.Error;
                    break;
            }
            // Every forwarded trace uses the same label and code 0; only the trace message and the
            // mapped grade differ.
            OnCheckSubResults("Check client connection to broker", state, 0, e.Message, "");
        }
        #endregion //Methods

        #region Event

        /// <summary>
        /// Raises CheckSubResults synchronously on the thread running the check. With no
        /// subscribers, no event args object is created.
        /// </summary>
        protected void OnCheckSubResults(string test, ResultState state, int res, string msg, string exName)
        {
            if (CheckSubResults!=null)
            {
                CheckSubResults(this, new CheckResultEventArgs(test,state,res,msg,exName));
            }
        }

        /// <summary>
        /// Reached only at the end of CheckSync, with the same value that CheckSync then returns.
        /// </summary>
        protected void OnCheckEndResult(ResultState state)
        {
            if (CheckEndResult != null)
            {
                CheckEndResult(this, new CheckEndResultEventArgs(state));
            }
        }

        #endregion
    }


    /// <summary>
    /// Describes one reported step: its label, its grade, a numeric code, a message and the
    /// exception type name. The code is 0 for success, 255 for generic failures, and otherwise an
    /// exception code or ping status.
    /// </summary>
    public class CheckResultEventArgs:EventArgs
    {
        public CheckResultEventArgs(string test, ResultState state, int code, string msg, string exName)
        {
            this.Test=test;
            this.Result=state;
            this.ErrorCode=code;
            this.Message=msg;
            this.ExceptionName=exName;
        }

        public string Test { get; }

        public ResultState Result { get; }

        /// <summary>
        /// May be 0 even for a Warning, as with validation texts and forwarded traces.
        /// </summary>
        public int ErrorCode { get; }

        public string Message { get; }

        /// <summary>
        /// Empty unless the step ended in an exception, including the ping exception case.
        /// </summary>
        public string ExceptionName { get; }
    }

    public class CheckEndResultEventArgs : EventArgs
    {
        /// <summary>
        /// The internal constructor means only this assembly creates end results; consumers receive
        /// them but never build them.
        /// </summary>
        internal CheckEndResultEventArgs(ResultState state)
        {
            this.Result = state;
        }

        /// <summary>
        /// Always OK or Error, as produced by CheckSync.
        /// </summary>
        public ResultState Result { get; }
    }

}
