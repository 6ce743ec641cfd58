/*
 * Waits after a motion has been sent until the robot's program has run and stopped. Optionally it
 * also waits until general purpose output 7 reports completion and the measured position matches
 * the target within tolerance. ExecuteCommand polls the status updater every 10 ms and uses
 * 2-second windows to give up when the program never starts or the bit never arrives. It returns
 * false on cancellation or failure. The position check first waits for fresh Cartesian and joint
 * packets, so a position sampled before the motion ended is not compared.
 */
using System.Diagnostics;
using System.Threading;

using NcRoboDirector2.Core;

using Resource = NcRoboDirector2.URApi.Properties.Resources;

namespace NcRoboDirector2.URApi
{
    class URAtPositionNotifyCommand : WaitingRobotCommand<URRobotStatusUpdater, IURRobotConnection>
    {
        private const int DEFAULT_THREAD_DELAY = 10;
        private PositionInfo m_PositionInfo;
        private RobotMovementSettings m_MovementSettings;
        private bool m_CheckPosition;
        private bool m_bitConfirmation;

        /// <summary>
        /// With checkPosition true, both positionInfo and movementSettings must be given. This lets
        /// the final comparison use m_MovementSettings without a null check.
        /// </summary>
        public URAtPositionNotifyCommand(bool checkPosition, PositionInfo positionInfo, RobotMovementSettings movementSettings, bool bitConfirmation, bool requiresLock = false)
            : base(RobotCommandTypeInfo.None, requiresLock)
        {
            if (checkPosition)
            {
                if (null == positionInfo || null == movementSettings)
                    throw new System.ArgumentException("Invalid argument configuration.");
            }

            m_CheckPosition = checkPosition;
            m_PositionInfo = positionInfo;
            m_bitConfirmation = bitConfirmation;
            m_MovementSettings = movementSettings;
        }
        
        protected override bool ExecuteCommand(URRobotStatusUpdater statusUpdater)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();

            PositionInfo posInfoCalc = m_PositionInfo;
            //Set doubleSpace, if required and if using tool space and not joint space
            if (m_MovementSettings != null && posInfoCalc != null && m_MovementSettings.UseOffset && m_MovementSettings.UseToolSpaceCoordinates && posInfoCalc.PreferredComparison != PositionInfo.Comparison.JointSpace)
            {
                // With offset and tool-space settings, the comparison target becomes the
                // tool-offset pose. Targets that prefer joint space keep their original
                // coordinates.
                posInfoCalc = posInfoCalc.WithToolOffset(m_MovementSettings.ToolOffset);
                posInfoCalc.SetPreferredComparison(true, true);
            }

            //If the status shows no movement within 2 seconds, also abort.
            while (stopwatch.ElapsedMilliseconds <= 2000 && statusUpdater.IsProgramRunning != true && statusUpdater.IsProgramPaused != true && !CancellationRequested && (m_bitConfirmation == false || !checkConfirmatonBit(statusUpdater)))
            {
                // The loop ends at the first of four events: the program runs or pauses, the 2 s
                // window passes, cancellation arrives, or, with bit confirmation, bit 7 is already
                // True. The last case covers a motion that finished before the first poll.
                Thread.Sleep(DEFAULT_THREAD_DELAY);
            }

            if (CancellationRequested)
            {
                return false;
            }

            if (m_bitConfirmation)
            {
                // The outer loop repeats while bit 7 is not set. It waits out the running or
                // paused program, then gives the bit up to 2 s to appear. If the program is
                // running or paused again, the wait starts over. If the program has stopped and
                // the bit is still False, the motion is reported as failed.
                bool confirmed = checkConfirmatonBit(statusUpdater);
                while (!confirmed)
                {
                    while ((statusUpdater.IsProgramRunning == true || statusUpdater.IsProgramPaused == true) && CancellationRequested == false)
                    {
                        Thread.Sleep(DEFAULT_THREAD_DELAY);
                    }

                    // Restarted here so the 2 s window for the bit counts from the moment the
                    // program stopped.
                    stopwatch.Restart();
                    while (!checkConfirmatonBit(statusUpdater) && CancellationRequested == false)
                    {
                        Thread.Sleep(DEFAULT_THREAD_DELAY);
                        if (2000 < stopwatch.ElapsedMilliseconds)
                        {
                            break;
                        }
                    }

                    if (statusUpdater.IsProgramRunning == true || statusUpdater.IsProgramPaused == true)
                    {
                        if (CancellationRequested)
                        {
                            return false;
                        }
                        confirmed = checkConfirmatonBit(statusUpdater);
                    }
                    else if (!checkConfirmatonBit(statusUpdater))
                    {
                        Logger.AddEntry(LoggingLevelInfo.Error, string.Format(Resource.strErrPositionReachedFailedNoConfirmation, RobotID));
                        return false;
                    }
                    else
                    {
                        confirmed = true;
                    }
                }
            }
            else
            {
                //If the status shows no movement within 2 seconds, also abort.
                while (stopwatch.ElapsedMilliseconds <= 2000 && statusUpdater.IsProgramRunning != true && statusUpdater.IsProgramPaused != true && !CancellationRequested)
                {
                    // This window uses the same stopwatch as the first loop and is not restarted,
                    // so little or none of the 2 s is left by now.
                    Thread.Sleep(DEFAULT_THREAD_DELAY);
                }

                //While moving, wait until finished
                while ((statusUpdater.IsProgramRunning == true || statusUpdater.IsProgramPaused == true) && CancellationRequested == false)
                {
                    // No timeout here: only cancellation or the program leaving both the running
                    // and paused states ends the wait.
                    Thread.Sleep(DEFAULT_THREAD_DELAY);
                }
            }


            //Verify that the movement is completed-
            if (CancellationRequested)
            {
                return false;
            }

            //Verify that the robot is at the exact position (if not requested otherwise).
            if (!m_CheckPosition)
                return true;

            // Allows up to 5 comparisons; each pass waits up to 1 s for a new Cartesian packet and
            // then up to 1 s for a new joint packet.
            int maxRetries = 5;
            // Resetting both events first means the waits below count only packets that arrive
            // after the motion has ended.
            statusUpdater.NewCartesianPacketArrived.Reset();
            statusUpdater.NewJointPacketArrived.Reset();
            for (; maxRetries > 0; maxRetries--)
            {
                if (!statusUpdater.NewCartesianPacketArrived.WaitOne(1000) || !statusUpdater.NewJointPacketArrived.WaitOne(1000))
                {
                    Logger.AddEntry(LoggingLevelInfo.Warn, string.Format(Resource.strWarnPositionReachedNoPositionData, RobotID));
                    // On a packet timeout the counter is set to 1, so the loop's decrement ends it
                    // after this pass; the comparison still runs once on whatever status is held.
                    maxRetries = 1;
                }


                PositionInfo status = statusUpdater.Status.PositionInfo;


                if (status != null)
                {
                    // The measured position is compared in tool or joint space according to
                    // UseToolSpaceCoordinates, using ToleranceJointRad and ToleranceTool as
                    // limits.
                    status.SetPreferredComparison(m_MovementSettings.UseToolSpaceCoordinates, false);
                    if (PositionInfo.PreferenceEquals(status, posInfoCalc, m_MovementSettings.ToleranceJointRad, m_MovementSettings.ToleranceTool, false))
                        return true;
                }
            }
            Logger.AddEntry(LoggingLevelInfo.Error, string.Format(Resource.strErrPositionReachedFailedCoordinatesMismatch, RobotID));
            return false;
        }

        private bool checkConfirmatonBit(URRobotStatusUpdater status)
        {
            // Output 7 is the bit GetCommand clears before each move. Motion scripts built with
            // sendReachedConfirmation set it True at their end.
            return status.GeneralPurposeDigitalOutput[7];
        }
    }
}
