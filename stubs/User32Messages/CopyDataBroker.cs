// Stands in for user32 FindWindow and SendMessage(WM_COPYDATA) across processes, which Mono's
// window system does not carry from one process to another: a window that registers its title
// listens on a local named pipe of that title; FindWindow connects to it and SendMessage hands the
// message and its copied data over that pipe, returning the window procedure's result. Window
// messages are registered in-process (RegisterWindowMessage).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace User32Messages
{
    public static class CopyDataBroker
    {
        /// <summary>Delivers one message to the window; returns the window procedure's result.</summary>
        public delegate IntPtr Receiver(int msg, IntPtr wParam, IntPtr dwData, byte[] data);

        private const int PingMessage = 0;
        private static readonly Dictionary<int, string> Found = new Dictionary<int, string>();
        private static readonly Dictionary<string, uint> RegisteredMessages = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase);
        private static int lastHandle = 0x7000;

        /// <summary>As user32 does: one id per name, from the range 0xC000 through 0xFFFF.</summary>
        public static uint RegisterWindowMessage(string name)
        {
            lock (RegisteredMessages)
            {
                if (!RegisteredMessages.TryGetValue(name, out uint message))
                {
                    message = (uint)(0xC000 + RegisteredMessages.Count);
                    RegisteredMessages[name] = message;
                }

                return message;
            }
        }

        /// <summary>Makes the window titled <paramref name="windowName"/> reachable until disposed.</summary>
        public static IDisposable Listen(string windowName, Receiver receiver)
        {
            return new Listener(PipeName(windowName), receiver);
        }

        /// <summary>A handle for the window of that title, or zero when no such window listens.</summary>
        public static IntPtr FindWindow(string windowName)
        {
            string pipeName = PipeName(windowName);
            if (Exchange(pipeName, PingMessage, IntPtr.Zero, IntPtr.Zero, new byte[0]) == null)
            {
                return IntPtr.Zero;
            }
            lock (Found)
            {
                int handle = ++lastHandle;
                Found[handle] = pipeName;
                return (IntPtr)handle;
            }
        }

        /// <summary>Sends a message with its data to a window found by FindWindow; false when not delivered.</summary>
        public static bool Send(IntPtr hWnd, int msg, IntPtr wParam, IntPtr dwData, byte[] data, out IntPtr result)
        {
            string pipeName;
            lock (Found)
            {
                Found.TryGetValue(hWnd.ToInt32(), out pipeName);
            }
            IntPtr? answer = pipeName == null ? null : Exchange(pipeName, msg, wParam, dwData, data);
            result = answer ?? IntPtr.Zero;
            return answer.HasValue;
        }

        private static string PipeName(string windowName)
        {
            var name = new StringBuilder("User32Messages.");
            foreach (char c in windowName ?? string.Empty)
            {
                name.Append(char.IsLetterOrDigit(c) ? c : '_');
            }
            return name.ToString();
        }

        private static IntPtr? Exchange(string pipeName, int msg, IntPtr wParam, IntPtr dwData, byte[] data)
        {
            try
            {
                using (var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut))
                {
                    pipe.Connect(500);
                    var writer = new BinaryWriter(pipe);
                    writer.Write(msg);
                    writer.Write(wParam.ToInt64());
                    writer.Write(dwData.ToInt64());
                    writer.Write(data.Length);
                    writer.Write(data);
                    writer.Flush();
                    return new IntPtr(new BinaryReader(pipe).ReadInt64());
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        private sealed class Listener : IDisposable
        {
            private readonly string pipeName;
            private readonly Receiver receiver;
            private volatile bool running = true;

            public Listener(string pipeName, Receiver receiver)
            {
                this.pipeName = pipeName;
                this.receiver = receiver;
                new Thread(Loop) { IsBackground = true, Name = pipeName }.Start();
            }

            public void Dispose()
            {
                if (running)
                {
                    running = false;
                    Exchange(pipeName, PingMessage, IntPtr.Zero, IntPtr.Zero, new byte[0]);
                }
            }

            private void Loop()
            {
                while (running)
                {
                    try
                    {
                        using (var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1))
                        {
                            pipe.WaitForConnection();
                            var reader = new BinaryReader(pipe);
                            int msg = reader.ReadInt32();
                            var wParam = new IntPtr(reader.ReadInt64());
                            var dwData = new IntPtr(reader.ReadInt64());
                            byte[] data = reader.ReadBytes(reader.ReadInt32());
                            IntPtr result = msg == PingMessage || !running ? IntPtr.Zero : receiver(msg, wParam, dwData, data);
                            var writer = new BinaryWriter(pipe);
                            writer.Write(result.ToInt64());
                            writer.Flush();
                        }
                    }
                    catch (Exception)
                    {
                        Thread.Sleep(100);
                    }
                }
            }
        }
    }
}
