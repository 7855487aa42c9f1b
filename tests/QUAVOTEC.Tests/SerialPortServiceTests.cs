using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
using QUAVOTEC.Models;
using QUAVOTEC.Service;
using QUAVOTEC.ViewModels;
using Xunit;

namespace QUAVOTEC.Tests
{
    /// <summary>
    /// SerialPortService against a pseudo-terminal: the service opens its slave end as the port,
    /// and the test plays the tester on its master end.
    /// </summary>
    public sealed class SerialPortServiceTests : IDisposable
    {
        [DllImport("libc.so.6", SetLastError = true)]
        private static extern int openpty(out int master, out int slave, IntPtr name, IntPtr termp, IntPtr winp);

        [DllImport("libc.so.6")]
        private static extern IntPtr ttyname(int fd);

        [DllImport("libc.so.6")]
        private static extern int close(int fd);

        private readonly int _slave;
        private readonly string _portName;
        private readonly FileStream _tester;
        private readonly SerialPortService _service = new SerialPortService();

        public SerialPortServiceTests()
        {
            Assert.Equal(0, openpty(out int master, out _slave, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero));
            _portName = Marshal.PtrToStringAnsi(ttyname(_slave));
            _tester = new FileStream(new SafeFileHandle((IntPtr)master, true), FileAccess.ReadWrite, 1);
        }

        public void Dispose()
        {
            _service.Disconnect();
            _tester.Dispose();
            close(_slave);
        }

        [Fact]
        public async Task SentFrameArrivesWholeAtTheTester()
        {
            Assert.True(_service.Connect(_portName, 9600, 8, StopBits.One, Parity.None));
            var frame = new byte[] { 1, 3, 0, 1, 0x55, 0x77, 0x6B, 0x7C };
            _service.SendData(frame);

            var received = new byte[frame.Length];
            await Task.Run(() =>
            {
                int n = 0;
                while (n < received.Length)
                    n += _tester.Read(received, n, received.Length - n);
            }).WaitAsync(TimeSpan.FromSeconds(5));
            Assert.Equal(frame, received);
        }

        [Fact]
        public void ReplyWrittenInPiecesArrivesWholeInOneEvent()
        {
            var events = new List<byte[]>();
            _service.DataReceived += (sender, data) => { lock (events) events.Add(data); };
            Assert.True(_service.Connect(_portName, 9600, 8, StopBits.One, Parity.None));

            // A "2300" reading, longer than a binary reply, arriving a few bytes at a time as a
            // 9600 baud line brings it.
            var reply = Encoding.UTF8.GetBytes("[T,12.34,1.23,4.56,10.0,1,3]");
            for (int i = 0; i < reply.Length; i += 4)
            {
                _tester.Write(reply, i, Math.Min(4, reply.Length - i));
                _tester.Flush();
                Thread.Sleep(4);
            }

            Thread.Sleep(500);
            lock (events)
            {
                Assert.Single(events);
                Assert.Equal(reply, events[0]);
            }
        }

        [Fact]
        public void FailedOpenGivesFalseAndOneErrorOfItsKind()
        {
            var errors = new List<ErrorData>();
            _service.ErrorOccurred += errors.Add;

            Assert.False(_service.Connect("/dev/no-such-port", 9600, 8, StopBits.One, Parity.None));
            Assert.False(_service.Connect(_portName, 9600, 3, StopBits.One, Parity.None));

            // The kind of a missing port depends on the system: Linux reports it as access refused.
            Assert.Equal(2, errors.Count);
            Assert.Equal("port_settings_err", errors[1].Key);
            Assert.Equal("/dev/no-such-port", errors[0].Args[0]);
            Assert.All(errors, e => Assert.False(string.IsNullOrEmpty(LocalizationViewModel.Instance[e.Key])));
            // A port that failed to open is not remembered, so the port dialog comes back.
            Assert.Equal("", _service.GetPortName());
            Assert.False(_service.IsConnected);
        }
    }
}
