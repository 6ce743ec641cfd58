/*
 * Sends a path through several positions as one script on the protocol channel. Execution first
 * fills in a path parameter from the movement settings if none was given. It then edits clones of
 * the positions in a new list, adding the tool offset where that applies. Finally it translates
 * the whole list using the controller version from the current status.
 */
using NcRoboDirector2.Core;
using System.Collections.Generic;
using System.Linq;

namespace NcRoboDirector2.URApi
{
    internal class URMoveToPositionCommand : SimpleRobotCommand<URRobotStatusUpdater, IURRobotConnection>
    {
        /// <summary>
        /// May be null; in that case ExecuteCommand builds the value from m_MovementSettings.
        /// </summary>
        private IList<PositionInfo> m_PositionInfos;
        private PathParameter m_Parameter;
        private RobotMovementSettings m_MovementSettings;


        public URMoveToPositionCommand(IList<PositionInfo> positions, PathParameter parameter, RobotMovementSettings movementSettings)
            : base(2)
        {
            m_PositionInfos = positions;
            m_Parameter = parameter;
            m_MovementSettings = movementSettings;
        }


        protected override bool ExecuteCommand(URRobotStatusUpdater urStatus, IURRobotConnection urConnection)
        {
            if (m_Parameter == null)
            {
                // The default is stored in m_Parameter, so it is built only on the first execution
                // and later runs reuse it. It uses the settings' speed and acceleration, 0 as the
                // third argument and a sliding route type.
                m_Parameter = new PathParameter(m_MovementSettings.SpeedRad, m_MovementSettings.AccelerationRad, 0, RoutePathType.Sliding);
            }

            // All edits below go to clones held in a new list, so m_PositionInfos keeps its
            // original entries across executions.
            var targetPositions = m_PositionInfos.Select(p => p.Clone() as PositionInfo).ToList();
            for (int t = 0; t < targetPositions.Count; t++)
            {
                // Unless both UseOffset and UseToolSpaceCoordinates are set, every position is
                // sent unchanged.
                if (m_MovementSettings.UseOffset)
                {
                    if (m_MovementSettings.UseToolSpaceCoordinates)
                    {
                        // Joint-space positions stay as given. Other positions get the tool offset
                        // and are switched to tool coordinates for the move.
                        if (targetPositions[t].PreferredComparison != PositionInfo.Comparison.JointSpace)
                        {
                            targetPositions[t] = targetPositions[t].WithToolOffset(m_MovementSettings.ToolOffset);
                            targetPositions[t].SetPreferredComparison(true, true); // use tool-coordinates when moving
                        }
                    }
                }
            }
            // The same tool-space flag that chose the offset handling is also passed to the
            // translator.
            var urScript = URCommandTranslator.MoveOverMultiplePositions(targetPositions, m_Parameter, m_MovementSettings.UseToolSpaceCoordinates, urStatus.Status.ControllerVersion, true);
            urConnection.SendMessageToProtocol(urScript);
            return true;
        }
    }
}
