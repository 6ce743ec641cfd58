using System;
using System.Diagnostics;
using NcRoboDirector2.Core;

namespace NcRoboDirector2.URApi
{
    internal class URSetDigitalOutputCommand : SimpleRobotCommand<URRobotStatusUpdater, IURRobotConnection>
    {
        private Tuple<Int32, Boolean>[] m_Bits;
        public URSetDigitalOutputCommand(params Tuple<Int32, Boolean>[] bits)
            : base(0)
        {
            m_Bits = bits;
        }

        protected override bool ExecuteCommand(URRobotStatusUpdater urStatus, IURRobotConnection urConnection)
        {
            // Only Digital-Out and Index-Output can be set in script-executing-mode --> Digital-Out-Byte (CB-Version 3.0 or higher)
            var urScript = URCommandTranslator.SetGeneralPurposeDigitalOutput(m_Bits, urStatus.Status.ControllerVersion);
            urConnection.SendMessageToProtocol(urScript);

            // wait for the output-message to appear in the status-packet received from robot (this is necessary to determine that the set operation was actually successful)
            var tryCount = 20;
            var sw = new Stopwatch();
            sw.Start();
            // The event is reset before polling so the first wait blocks for a packet that arrives
            // after the send.
            urStatus.NewDigitalOutputPacketArrived.Reset();
            // Ends on cancellation, after 2000 ms, or after 20 rounds. With 100 ms waits, both
            // limits fall near 2 s.
            while (!this.CancellationRequested && sw.ElapsedMilliseconds < 2000 && tryCount > 0)
            {
                urStatus.NewDigitalOutputPacketArrived.WaitOne(100);
                var isSuccessfullyFinished = true;
                // Every requested bit must match the reported output. Item1 is the output index
                // and Item2 the wanted state. An empty array succeeds at once.
                foreach (var t in m_Bits)
                    if (t.Item2 != urStatus.GeneralPurposeDigitalOutput[t.Item1])
                    {
                        isSuccessfullyFinished = false;
                        break;
                    }

                if (isSuccessfullyFinished)
                    return true;
                urStatus.NewDigitalOutputPacketArrived.Reset();
                tryCount--;
            }

            // Timeouts and cancellation both end here and return false.
            Logger.AddEntry(LoggingLevelInfo.Error, Properties.Resources.strErrSetDigitalOutputTimeout);
            return false;
        }
    }
}
