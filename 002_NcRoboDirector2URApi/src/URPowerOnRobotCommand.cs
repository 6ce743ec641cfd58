/*
 * Powers on the robot through dashboard messages alone: it closes popups, sends power-on and then
 * releases the brakes. The calling thread blocks for 3 × 500 ms + 5000 ms = 6.5 seconds in total.
 */
using NcRoboDirector2.Core;

namespace NcRoboDirector2.URApi
{
    internal class URPowerOnRobotCommand : SimpleRobotCommand<URRobotStatusUpdater, IURRobotConnection>
    {
        public URPowerOnRobotCommand() : base(1)
        { }


        protected override bool ExecuteCommand(URRobotStatusUpdater urStatus, IURRobotConnection urConnection)
        {
            // The ordinary popup is closed both before and after the safety popup, with a 500 ms
            // pause after each message.
            var dashboardCommand = URCommandTranslator.ClosePopup;
            urConnection.SendMessageToDashboard(dashboardCommand);
            System.Threading.Thread.Sleep(500);
            dashboardCommand = URCommandTranslator.CloseSafetyPopup;
            urConnection.SendMessageToDashboard(dashboardCommand);
            System.Threading.Thread.Sleep(500);
            dashboardCommand = URCommandTranslator.ClosePopup;
            urConnection.SendMessageToDashboard(dashboardCommand);
            System.Threading.Thread.Sleep(500);
            dashboardCommand = URCommandTranslator.PowerOn;
            urConnection.SendMessageToDashboard(dashboardCommand);            
            // This longer pause separates power-on from brake release; success is then reported
            // without checking the robot's state.
            System.Threading.Thread.Sleep(5000);
            dashboardCommand = URCommandTranslator.BrakeRelease;
            urConnection.SendMessageToDashboard(dashboardCommand);
            return true;
        }
    }
}
