// Stand-in for PowerShell's PowerShell class (System.Management.Automation): the commands are sent
// to the runspace's pwsh process; output, error and progress records come back as they are written.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation.Runspaces;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace System.Management.Automation
{
    public sealed class PSDataStreams
    {
        internal PSDataStreams(Guid instanceId)
        {
            Error = new PSDataCollection<ErrorRecord> { SourceId = instanceId };
            Progress = new PSDataCollection<ProgressRecord> { SourceId = instanceId };
        }

        public PSDataCollection<ErrorRecord> Error { get; private set; }
        public PSDataCollection<ProgressRecord> Progress { get; private set; }

        public void ClearStreams()
        {
            Error.Clear();
            Progress.Clear();
        }
    }

    public sealed class PowerShell : IDisposable
    {
        private readonly JArray commands = new JArray();
        private JObject current;
        private Runspace ownRunspace;
        private InvocationResult running;

        private PowerShell()
        {
            InstanceId = Guid.NewGuid();
            Streams = new PSDataStreams(InstanceId);
            InvocationStateInfo = new PSInvocationStateInfo(PSInvocationState.NotStarted, null);
        }

        public static PowerShell Create() { return new PowerShell(); }

        public Runspace Runspace { get; set; }
        public Guid InstanceId { get; private set; }
        public PSDataStreams Streams { get; private set; }
        public PSInvocationStateInfo InvocationStateInfo { get; private set; }
        public bool HadErrors { get; private set; }

        public PowerShell AddScript(string script)
        {
            current = new JObject { ["script"] = true, ["text"] = script, ["args"] = new JArray() };
            commands.Add(current);
            return this;
        }

        public PowerShell AddCommand(string cmdlet)
        {
            current = new JObject { ["script"] = false, ["text"] = cmdlet, ["args"] = new JArray() };
            commands.Add(current);
            return this;
        }

        public PowerShell AddParameter(string parameterName, object value) { return AddArg(parameterName, value); }
        public PowerShell AddParameter(string parameterName) { return AddArg(parameterName, true); }
        public PowerShell AddArgument(object value) { return AddArg(null, value); }

        private PowerShell AddArg(string name, object value)
        {
            if (current == null) throw new InvalidOperationException("A command is required to add a parameter.");
            // Each argument goes to pwsh as JSON, so the command gets a copy of the value and not
            // the object itself, which a PowerShell runspace in the same process would pass.
            var arg = new JObject { ["n"] = name };
            if (value is ScriptBlock) arg["sb"] = value.ToString();
            else arg["v"] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
            ((JArray)current["args"]).Add(arg);
            return this;
        }

        /// <summary>
        /// An empty command list is sent as it is, where PowerShell's Invoke throws when no command
        /// has been added.
        /// </summary>
        public Collection<PSObject> Invoke()
        {
            var output = new PSDataCollection<PSObject>();
            Execute(output, null);
            ThrowIfFailed();
            return new Collection<PSObject>(new List<PSObject>(output));
        }

        public IAsyncResult BeginInvoke()
        {
            return BeginInvoke<PSObject, PSObject>(null, new PSDataCollection<PSObject>());
        }

        /// <summary>
        /// The input collection is ignored and there is no check for an invocation already running,
        /// where PowerShell pipes the input to the commands and throws while the instance is busy.
        /// </summary>
        public IAsyncResult BeginInvoke<TInput, TOutput>(PSDataCollection<TInput> input, PSDataCollection<TOutput> output)
        {
            if (output == null) throw new ArgumentNullException("output");
            output.SourceId = InstanceId;
            var result = new InvocationResult(null, null);
            var collected = new PSDataCollection<PSObject>();
            collected.DataAdded += (s, e) => output.Add((TOutput)(typeof(TOutput) == typeof(PSObject) ? collected[e.Index] : collected[e.Index].BaseObject));
            result.Output = output as PSDataCollection<PSObject> ?? collected;
            InvocationStateInfo = new PSInvocationStateInfo(PSInvocationState.Running, null);
            new Thread(() => Execute(collected, result)) { IsBackground = true }.Start();
            return result;
        }

        public PSDataCollection<PSObject> EndInvoke(IAsyncResult asyncResult)
        {
            var result = asyncResult as InvocationResult;
            if (result == null) throw new ArgumentException("The IAsyncResult was not returned by BeginInvoke.", "asyncResult");
            result.AsyncWaitHandle.WaitOne();
            ThrowIfFailed();
            return result.Output;
        }

        public void Stop()
        {
            EndStop(BeginStop(null, null));
        }

        public IAsyncResult BeginStop(AsyncCallback callback, object state)
        {
            var stop = new InvocationResult(callback, state);
            InvocationResult run = running;
            if (run == null)
            {
                stop.Complete();
                return stop;
            }
            InvocationStateInfo = new PSInvocationStateInfo(PSInvocationState.Stopping, null);
            try { (Runspace ?? ownRunspace).Process.Stop(); } catch { }
            new Thread(() => { run.AsyncWaitHandle.WaitOne(); stop.Complete(); }) { IsBackground = true }.Start();
            return stop;
        }

        public void EndStop(IAsyncResult asyncResult)
        {
            asyncResult.AsyncWaitHandle.WaitOne();
        }

        private void ThrowIfFailed()
        {
            if (InvocationStateInfo.State == PSInvocationState.Failed && InvocationStateInfo.Reason != null)
                throw InvocationStateInfo.Reason;
            if (InvocationStateInfo.State == PSInvocationState.Stopped)
                throw new PipelineStoppedException();
        }

        /// <summary>Runs the commands to the end; the outcome goes to InvocationStateInfo, never out as an exception.</summary>
        private void Execute(PSDataCollection<PSObject> output, InvocationResult result)
        {
            var marker = result ?? new InvocationResult(null, null);
            running = marker;
            Exception reason = null;
            PSInvocationState state = PSInvocationState.Failed;
            HadErrors = false;
            InvocationStateInfo = new PSInvocationStateInfo(PSInvocationState.Running, null);
            try
            {
                if (Runspace == null && ownRunspace == null)
                {
                    ownRunspace = RunspaceFactory.CreateRunspace();
                    ownRunspace.Open();
                }
                var request = new JObject { ["op"] = "run", ["cmds"] = commands };
                JObject done = (Runspace ?? ownRunspace).Process.Run(request, rec =>
                {
                    switch ((string)rec["k"])
                    {
                        case "o":
                            output.Add(PSObject.AsPSObject(PwshProcess.ToValue(rec["v"])));
                            break;
                        case "e":
                            HadErrors = true;
                            Streams.Error.Add(PwshProcess.ToErrorRecord(rec));
                            break;
                        case "p":
                            Streams.Progress.Add(new ProgressRecord((int)rec["i"], (string)rec["a"], (string)rec["d"])
                            {
                                CurrentOperation = (string)rec["o"],
                                PercentComplete = (int)rec["pc"],
                                SecondsRemaining = (int)rec["sr"],
                                ParentActivityId = (int)rec["pi"],
                                RecordType = (ProgressRecordType)(int)rec["rt"]
                            });
                            break;
                    }
                });
                state = (PSInvocationState)Enum.Parse(typeof(PSInvocationState), (string)done["st"]);
                if (done["r"] != null)
                {
                    var ex = new RuntimeException((string)done["r"], (string)done["x"]);
                    if (done["er"] != null) ex.ErrorRecord = PwshProcess.ToErrorRecord((JObject)done["er"]);
                    reason = ex;
                }
            }
            catch (Exception ex)
            {
                reason = ex;
            }
            if (state == PSInvocationState.Failed) HadErrors = true;
            InvocationStateInfo = new PSInvocationStateInfo(state, reason);
            output.Complete();
            running = null;
            marker.Complete();
        }

        public void Dispose()
        {
            if (ownRunspace != null)
            {
                ownRunspace.Dispose();
                ownRunspace = null;
            }
        }

        private sealed class InvocationResult : IAsyncResult
        {
            private readonly ManualResetEvent done = new ManualResetEvent(false);
            private readonly AsyncCallback callback;

            internal InvocationResult(AsyncCallback callback, object state)
            {
                this.callback = callback;
                AsyncState = state;
            }

            internal PSDataCollection<PSObject> Output { get; set; }

            internal void Complete()
            {
                IsCompleted = true;
                done.Set();
                callback?.Invoke(this);
            }

            public object AsyncState { get; private set; }
            public WaitHandle AsyncWaitHandle { get { return done; } }
            public bool CompletedSynchronously { get { return false; } }
            public bool IsCompleted { get; private set; }
        }
    }
}
