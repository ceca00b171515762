/*
 * Carries CommunicationMessage objects between product processes over a hidden NativeWindow. The
 * constructor names the window and, off Windows, registers that name with CopyDataBroker. Deliver
 * rebuilds each message that arrives through the broker as a native COPYDATASTRUCT and passes it
 * to WndProc on the thread that built the object, so a subclass sees the same WM_COPYDATA it would
 * get on Windows. Subclasses implement SendMessage, record target windows per process id with
 * addChannel and raise MessageReceived through OnMessageReceived. ShutDown stops broker delivery
 * before it lets go of the window.
 */
namespace Torleren.PelnoVik.InterProcessComms
{
    using System;
    using System.Collections;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Windows.Forms;
    using User32Messages;

    public enum CommunicationMessageTypeEnum
    {
        MsgFailStop
    }

    public enum VerboseTypeEnum
    {
        MSGVSTRING = 1
    }

    /// <summary>A message between processes of the product.</summary>
    public class CommunicationMessage
    {
        public CommunicationMessage()
        {
        }

        public CommunicationMessage(string id, int processId, CommunicationMessageTypeEnum msgType, int intField, string stringField)
        {
            ID = id;
            ProcessID = processId;
            MsgType = msgType;
            IntField = intField;
            StringField = stringField;
        }

        public string ID { get; set; }
        public int ProcessID { get; set; }
        public CommunicationMessageTypeEnum MsgType { get; set; }
        public int IntField { get; set; }
        public string StringField { get; set; }
    }

    public class MessageReceivedEventArgs : EventArgs
    {
        public MessageReceivedEventArgs(CommunicationMessage message)
        {
            Message = message;
        }

        public CommunicationMessage Message { get; private set; }
    }

    public delegate void MessageReceivedEventHandler(object sender, MessageReceivedEventArgs e);

    public interface ICommunication
    {
        event MessageReceivedEventHandler MessageReceived;

        bool SendMessage(CommunicationMessage comMsg);

        void ShutDown();
    }

    /// <summary>The Win32 COPYDATASTRUCT.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public class CopyDataStruct
    {
        public IntPtr dwData;
        /// <summary>
        /// cbData is the payload length in bytes and lpData points to the payload; dwData is a
        /// value passed alongside.
        /// </summary>
        public int cbData;
        public IntPtr lpData;
    }

    /// <summary>A progress or text message carried in WM_COPYDATA.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public class VerboseInfo
    {
        public VerboseTypeEnum nType;
        public int nGas;
        /// <summary>
        /// Marshalled as a fixed inline block of 1024 bytes, so the native struct always has the
        /// same size.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1024)]
        public byte[] sMsg;
    }

    /// <summary>
    /// Communication through a hidden window and WM_COPYDATA. A named window can be found by other
    /// processes; channels map process ids to the windows messages go to.
    /// </summary>
    public abstract class WindowMessageCommunication : NativeWindow, ICommunication
    {
        public const int WM_COPYDATA = 0x004A;

        /// <summary>
        /// These are the values a WndProc puts in the message result; InterOpUtil.SendMessage
        /// counts any non-zero result as handled.
        /// </summary>
        protected static readonly IntPtr msgProcessed = new IntPtr(1);
        protected static readonly IntPtr msgNotProcessed = IntPtr.Zero;

        /// <summary>
        /// Keys are process ids and values are window handles; addChannel replaces an earlier
        /// handle for the same id.
        /// </summary>
        protected readonly Hashtable channels = new Hashtable();

        private readonly SynchronizationContext context;
        private IDisposable listener;

        protected WindowMessageCommunication(string windowName)
        {
            // Captured so that Deliver can run WndProc on the constructing thread; when it is
            // null, Deliver runs WndProc on the calling thread instead.
            context = SynchronizationContext.Current;
            CreateHandle(new CreateParams { Caption = windowName });
            // Only a named window is registered with the broker, so an unnamed one cannot receive
            // through it.
            if (!string.IsNullOrEmpty(windowName) && Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                listener = CopyDataBroker.Listen(windowName, Deliver);
            }
        }

        public event MessageReceivedEventHandler MessageReceived;

        public abstract bool SendMessage(CommunicationMessage comMsg);

        public virtual void ShutDown()
        {
            if (listener != null)
            {
                listener.Dispose();
                listener = null;
            }
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                DestroyHandle();
            }
            else
            {
                // Mono's DestroyHandle fails on a window that is not a control's; the window goes with the process.
                ReleaseHandle();
            }
        }

        protected void addChannel(int processId, IntPtr hWnd)
        {
            channels[processId] = hWnd;
        }

        protected virtual void OnMessageReceived(MessageReceivedEventArgs e)
        {
            MessageReceived?.Invoke(this, e);
        }

        /// <summary>Hands a message that came through the broker to the window procedure, on the window's thread.</summary>
        private IntPtr Deliver(int msg, IntPtr wParam, IntPtr dwData, byte[] data)
        {
            IntPtr result = IntPtr.Zero;
            SendOrPostCallback call = state =>
            {
                // At least one byte is allocated, so an empty payload still gets a block while
                // cbData stays 0.
                IntPtr lpData = Marshal.AllocHGlobal(Math.Max(1, data.Length));
                IntPtr lpCds = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CopyDataStruct)));
                try
                {
                    Marshal.Copy(data, 0, lpData, data.Length);
                    Marshal.StructureToPtr(new CopyDataStruct { dwData = dwData, cbData = data.Length, lpData = lpData }, lpCds, false);
                    Message m = Message.Create(Handle, msg, wParam, lpCds);
                    WndProc(ref m);
                    // The result is copied out before the finally block frees both blocks. Because
                    // lpData is freed as soon as WndProc returns, a handler must copy any data it
                    // wants to keep.
                    result = m.Result;
                }
                finally
                {
                    Marshal.FreeHGlobal(lpCds);
                    Marshal.FreeHGlobal(lpData);
                }
            };
            if (context != null)
            {
                // Send blocks until call has run, so result is already set when it is returned.
                context.Send(call, null);
            }
            else
            {
                call(null);
            }
            return result;
        }
    }
}
