/*
 * Asks the controller whether a position is reachable. It sends the script from
 * IsReachableToDigitalOutput, waits for that program to run and stop, and then reads standard
 * output 7 into Result. When the bit stays False, a close popup command goes to the dashboard.
 */
using System;
using System.Diagnostics;

using NcRoboDirector2.Core;

namespace NcRoboDirector2.URApi
{
    class URIsPositionReachableCommand : SimpleRobotCommand<URRobotStatusUpdater, IURRobotConnection>
    {
        private PositionInfo m_PositionInfo;
        private RobotMovementSettings m_MovementSettings;

        public URIsPositionReachableCommand(PositionInfo positionInfo, RobotMovementSettings movementSettings)
            : base(RobotCommandTypeInfo.None, false, false)
        {
            m_PositionInfo = positionInfo;
            m_MovementSettings = movementSettings;
        }

        protected override bool ExecuteCommand(URRobotStatusUpdater urStatus, IURRobotConnection urConnection)
        {
            PositionInfo posInfoToCheck = m_PositionInfo;
            // Applies the same tool-offset adjustment as URAtPositionNotifyCommand, so the
            // reachability check and the later position comparison use the same pose.
            if ( m_MovementSettings.UseOffset 
                 && m_MovementSettings.UseToolSpaceCoordinates 
                 && posInfoToCheck.PreferredComparison != PositionInfo.Comparison.JointSpace)
            {
                //Add space offset, if required.
                posInfoToCheck = posInfoToCheck.WithToolOffset(m_MovementSettings.ToolOffset);
                posInfoToCheck.SetPreferredComparison(true, true);
            }

            string strPositionReachableCheck = URCommandTranslator.IsReachableToDigitalOutput(
                posInfoToCheck, 
                m_MovementSettings.UseToolSpaceCoordinates,
                urStatus.Status.ControllerVersion);
            urConnection.SendMessageToProtocol(strPositionReachableCheck);

            int resultingDigitalOutputIndex = 7;
            
            //Wait for movement program to be started before trying to determine the result
            Stopwatch timer = new Stopwatch();
            timer.Start();
            bool seenMovementActive = false;
            // Polls every 10 ms for at least 200 ms and for as long as the program runs. Once a
            // run has been seen and the program has stopped, the loop exits early. If the program
            // never starts, the loop ends after 200 ms.
            while (200 > timer.ElapsedMilliseconds || true == urStatus.IsProgramRunning)
            {
                if (true == urStatus.IsProgramRunning)
                {
                    seenMovementActive = true;
                }
                else if (seenMovementActive)
                {
                    break;
                }

                System.Threading.Thread.Sleep(10);
            }

            //Try to retreive the digital output up to two times
            for(int retries = 2; retries > 0; --retries)
            {
                // Each of the two tries waits up to 200 ms for a fresh digital output packet; the
                // bit is read whether or not a packet arrived.
                urStatus.NewDigitalOutputPacketArrived.Reset();
                urStatus.NewDigitalOutputPacketArrived.WaitOne(200);
                Result = urStatus.GeneralPurposeDigitalOutput[resultingDigitalOutputIndex];
                if((bool)Result == true)
                {
                    //We were successfull
                    break;
                }
            }

            if((bool)Result == false)
            {
                string closePopup = URCommandTranslator.ClosePopup;
                urConnection.SendMessageToDashboard(closePopup);
            }

            Core.Logger.AddEntry(LoggingLevelInfo.Diagnostics, string.Format("[UR] Reachability test took {0} ms.", timer.ElapsedMilliseconds));

            // Returns true even for an unreachable position; the reachability answer is carried
            // only by Result.
            return true;
        }
    }
}
