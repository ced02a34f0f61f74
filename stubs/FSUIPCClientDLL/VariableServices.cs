// Stand-in for the FSUIPC client library's MSFS variable services (package FSUIPCClientDLL is not
// served here): the LVar members the MSFS client calls. The LVars come from SetLVar, which a test
// or a run calls in place of the simulator's WASM module.
using System;
using System.Collections.Generic;

namespace FSUIPC
{
    public enum LOGLEVEL
    {
        LOG_LEVEL_NONE,
        LOG_LEVEL_INFO,
        LOG_LEVEL_BUFFER,
        LOG_LEVEL_DEBUG,
        LOG_LEVEL_TRACE
    }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(string logEntry)
        {
            LogEntry = logEntry;
        }

        public string LogEntry { get; }
    }

    public class FsLVar
    {
        public FsLVar(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public double Value { get; internal set; }
    }

    public class FsLVarList : List<FsLVar>
    {
        public FsLVar this[string name] => Find(l => l.Name == name);

        public bool Exists(string name) => this[name] != null;
    }

    public static class MSFSVariableServices
    {
        public static LOGLEVEL LogLevel { get; set; }
        public static bool IsRunning { get; private set; }
        public static FsLVarList LVars { get; } = new();
        public static FsLVarList LVarsChanged { get; private set; } = new();

        public static event EventHandler OnValuesChanged;
        public static event EventHandler<LogEventArgs> OnLogEntryReceived;

        public static void Init()
        {
            OnLogEntryReceived?.Invoke(null, new LogEventArgs("Initialised"));
        }

        public static void Start() => IsRunning = true;

        public static void Stop() => IsRunning = false;

        /// <summary>
        /// Sets an LVar as the simulator would; while running, the change is reported through
        /// OnValuesChanged with LVarsChanged holding the changed variable.
        /// </summary>
        public static void SetLVar(string name, double value)
        {
            var lvar = LVars[name];
            if (lvar == null)
            {
                LVars.Add(lvar = new FsLVar(name));
            }

            lvar.Value = value;
            if (IsRunning)
            {
                LVarsChanged = new FsLVarList { lvar };
                OnValuesChanged?.Invoke(null, EventArgs.Empty);
            }
        }
    }
}
