// Stand-in for the host's CommonLib library, which can't be had: the manager framework that
// joins managers. A manager's input is handed to another manager, which ties a sink of its own
// to it; requests made on the input reach that manager, and its events go back to the input.
using System.Collections.Generic;

namespace CommonLib.IManager
{
    /// <summary>
    /// One manager's end of a link to another manager.
    /// </summary>
    public abstract class IManInput
    {
        protected MAN_TYPE m_nManType;
        protected MAN_TYPE m_nDestManType;
        protected BaseMan m_BaseMan;
        internal IManInputSink m_Sink;

        public MAN_TYPE ManType
        {
            get
            {
                return this.m_nManType;
            }
        }

        /// <summary>
        /// Hands a request to the manager that accepted this input.
        /// </summary>
        public int Request(ref RequestObj ReqObj)
        {
            return this.m_Sink.Request(ref ReqObj);
        }

        public virtual int OnResponse(RequestObj ResObj)
        {
            return 0;
        }

        public virtual int OnEvent(EventObj EvtObj)
        {
            return 0;
        }

        public virtual int OnMedia(MediaObj MedObj)
        {
            return 0;
        }
    }

    /// <summary>
    /// The accepting manager's end of a link: takes requests made on the tied input.
    /// </summary>
    public abstract class IManInputSink
    {
        protected MAN_TYPE m_nManType;
        protected MAN_TYPE m_nDestManType;
        protected BaseMan m_BaseMan;
        internal IManInput m_Input;

        public void AcceptInput(IManInput Input)
        {
            this.m_Input = Input;
            Input.m_Sink = this;
        }

        public abstract int Request(ref RequestObj ReqObj);
    }

    /// <summary>
    /// A manager that the host loads: keeps its inputs and the sinks tied to other managers'
    /// inputs.
    /// </summary>
    public abstract class BaseMan
    {
        protected MAN_TYPE m_nManType;
        protected SERVICE_STATUS m_nStatus;
        private List<IManInput> m_lstInput = new List<IManInput>();
        private List<IManInputSink> m_lstInputSink = new List<IManInputSink>();

        public void AddInput(IManInput Input)
        {
            lock (this.m_lstInput)
                this.m_lstInput.Add(Input);
        }

        public void AddInputSink(IManInputSink Sink)
        {
            lock (this.m_lstInputSink)
                this.m_lstInputSink.Add(Sink);
        }

        /// <summary>
        /// Gives the event to every tied input whose manager type is in lstManType.
        /// </summary>
        public void OnEventEx(EventObj EvtObj, List<MAN_TYPE> lstManType)
        {
            lock (this.m_lstInputSink)
            {
                foreach (IManInputSink sink in this.m_lstInputSink)
                {
                    if (sink.m_Input != null && lstManType.Contains(sink.m_Input.ManType))
                        sink.m_Input.OnEvent(EvtObj);
                }
            }
        }

        public abstract int StartService();

        public abstract int StopService();

        public abstract int AcceptInput(IManInput Input);

        public abstract int Request(ref RequestObj ReqObj);

        public abstract int OnResponseEx(RequestObj ResObj);

        public abstract int OnResponse(RequestObj ResObj);

        public abstract int OnEvent(EventObj EvtObj);

        public virtual int OnMedia(MediaObj MedObj)
        {
            return 0;
        }
    }
}
