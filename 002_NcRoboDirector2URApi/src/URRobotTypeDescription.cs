using System.Drawing;
using System.Reflection;

namespace NcRoboDirector2.URApi
{
    /// <summary>
    /// Implementation of the RobotTypeDescription for a URRobot.
    /// </summary>
    public class URRobotTypeDescription : NcRoboDirector2.Core.IRobotTypeDescription
    {
        /// <summary>
        /// ID of the robot type.
        /// </summary>
        public int TypeID
        {
            get
            {
                return 1;
            }
        }

        /// <summary>
        /// Name of the robot type(s).
        /// </summary>
        public string TypeName
        {
            get
            {
                return "UR Robot";
            }
        }

        /// <summary>
        /// Supported robot model(s).
        /// </summary>
        public string[] SupportedModels
        {
            get
            {
                return new string[] { "UR3", "UR5", "UR10", "UR3e", "UR5e", "UR10e" };
            }
        }

        /// <summary>
        /// Producer of the robot.
        /// </summary>
        public string Producer
        {
            get
            {
                return "Universal Robots";
            }
        }

        /// <summary>
        /// Representative icon of the robot type.
        /// </summary>
        public Bitmap Icon
        {
            get
            {
                Assembly currentAssembly = typeof(URRobotTypeDescription).Assembly;
                // Each read creates a new Bitmap that the caller owns. The manifest name must
                // match the embedded resource exactly. If it doesn't, GetManifestResourceStream
                // yields null and the Bitmap constructor throws.
                return new Bitmap(currentAssembly.GetManifestResourceStream("NcRoboDirector2.URApi.Resources.UR10_300x300.png"));
            }
        }

        public string[] JointNames
        {
            get
            {
                // Array order is the joint index 0 to 5 used by MoveInJointCoordinates and by the
                // six-element coordinate arrays.
                return new string[] { "Base", "Shoulder", "Elbow", "Wrist 1", "Wrist 2", "Wrist 3" };
            }
        }
    }
}
