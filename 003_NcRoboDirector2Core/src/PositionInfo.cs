using System;
using System.Linq;

namespace NcRoboDirector2.Core
{
    /// <summary>
    /// A robot position in tool space (x, y, z [m] and a rotation vector [rad], as Universal
    /// Robots writes poses) and in joint space [rad], with the way it prefers to be compared.
    /// </summary>
    public class PositionInfo : ICloneable
    {
        /// <summary>
        /// How two positions are compared.
        /// </summary>
        public enum Comparison
        {
            /// <summary>
            /// By the distance of the tool center points.
            /// </summary>
            LowestTcpDistance,
            /// <summary>
            /// By the joint coordinates.
            /// </summary>
            JointSpace,
            /// <summary>
            /// By the tool coordinates.
            /// </summary>
            ToolSpace,
            /// <summary>
            /// By the tool coordinates, taken as they are.
            /// </summary>
            Cartesian,
            /// <summary>
            /// By the tool coordinates, by the joints where a position has no tool coordinates.
            /// </summary>
            TOOL_FIRST
        }

        public PositionInfo(Comparison preferredComparison)
            : this(new double[6], new double[6], preferredComparison)
        {
        }

        public PositionInfo(double[] coordinatesToolSpace, double[] coordinatesJointSpace, Comparison preferredComparison)
        {
            CoordinatesToolSpace = coordinatesToolSpace;
            CoordinatesJointSpace = coordinatesJointSpace;
            PreferredComparison = preferredComparison;
        }

        public double[] CoordinatesToolSpace { get; set; }

        public double[] CoordinatesJointSpace { get; set; }

        public Comparison PreferredComparison { get; private set; }

        /// <summary>
        /// Prefers the tool coordinates (only them when exclusive) or the joint coordinates.
        /// </summary>
        public void SetPreferredComparison(bool useToolSpace, bool exclusive)
        {
            PreferredComparison = useToolSpace ? (exclusive ? Comparison.ToolSpace : Comparison.TOOL_FIRST) : Comparison.JointSpace;
        }

        /// <summary>
        /// Gets the position of the tool when it is moved by the given offset in its own frame.
        /// </summary>
        /// <param name="toolOffset">x, y, z [m] and a rotation vector [rad].</param>
        public PositionInfo WithToolOffset(double[] toolOffset)
        {
            PositionInfo ret = (PositionInfo)Clone();
            double[,] rotation = ToMatrix(CoordinatesToolSpace[3], CoordinatesToolSpace[4], CoordinatesToolSpace[5]);
            double[,] combined = Multiply(rotation, ToMatrix(toolOffset[3], toolOffset[4], toolOffset[5]));
            double[] rotationVector = ToRotationVector(combined);
            for (int i = 0; i < 3; i++)
            {
                ret.CoordinatesToolSpace[i] = CoordinatesToolSpace[i]
                    + rotation[i, 0] * toolOffset[0] + rotation[i, 1] * toolOffset[1] + rotation[i, 2] * toolOffset[2];
                ret.CoordinatesToolSpace[i + 3] = rotationVector[i];
            }
            return ret;
        }

        /// <summary>
        /// Compares two positions the way the first one prefers. Joints must differ by at most
        /// toleranceJointRad, tool positions by at most toleranceTool and tool orientations by
        /// at most toleranceJointRad. With requireBoth, joints and tool must both match.
        /// </summary>
        public static bool PreferenceEquals(PositionInfo first, PositionInfo second, double toleranceJointRad, double toleranceTool, bool requireBoth)
        {
            if (first == null || second == null)
            {
                return false;
            }

            bool hasJoints = first.CoordinatesJointSpace != null && second.CoordinatesJointSpace != null;
            bool hasTool = first.CoordinatesToolSpace != null && second.CoordinatesToolSpace != null;
            bool jointsEqual = hasJoints && first.CoordinatesJointSpace.Zip(second.CoordinatesJointSpace, (a, b) => Math.Abs(a - b)).All(d => d <= toleranceJointRad);
            bool tcpEqual = hasTool && TcpDistance(first, second) <= toleranceTool;
            bool toolEqual = tcpEqual && OrientationDifference(first, second) <= toleranceJointRad;

            if (requireBoth)
            {
                return jointsEqual && toolEqual;
            }

            switch (first.PreferredComparison)
            {
                case Comparison.JointSpace:
                    return jointsEqual;
                case Comparison.ToolSpace:
                case Comparison.Cartesian:
                    return toolEqual;
                case Comparison.TOOL_FIRST:
                    return hasTool ? toolEqual : jointsEqual;
                default:
                    return tcpEqual;
            }
        }

        public object Clone()
        {
            return new PositionInfo((double[])CoordinatesToolSpace?.Clone(), (double[])CoordinatesJointSpace?.Clone(), PreferredComparison);
        }

        #region Rotation helpers
        private static double TcpDistance(PositionInfo first, PositionInfo second)
        {
            double dx = first.CoordinatesToolSpace[0] - second.CoordinatesToolSpace[0];
            double dy = first.CoordinatesToolSpace[1] - second.CoordinatesToolSpace[1];
            double dz = first.CoordinatesToolSpace[2] - second.CoordinatesToolSpace[2];
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        private static double OrientationDifference(PositionInfo first, PositionInfo second)
        {
            double[,] a = ToMatrix(first.CoordinatesToolSpace[3], first.CoordinatesToolSpace[4], first.CoordinatesToolSpace[5]);
            double[,] b = ToMatrix(second.CoordinatesToolSpace[3], second.CoordinatesToolSpace[4], second.CoordinatesToolSpace[5]);
            double trace = 0;
            for (int i = 0; i < 3; i++)
                for (int k = 0; k < 3; k++)
                    trace += a[k, i] * b[k, i];
            return Math.Acos(Math.Max(-1, Math.Min(1, (trace - 1) / 2)));
        }

        /// <summary>
        /// Rodrigues' formula: the rotation matrix of a rotation vector.
        /// </summary>
        private static double[,] ToMatrix(double rx, double ry, double rz)
        {
            double angle = Math.Sqrt(rx * rx + ry * ry + rz * rz);
            double[,] m = { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };
            if (angle < 1e-12)
            {
                return m;
            }
            double x = rx / angle, y = ry / angle, z = rz / angle;
            double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            m[0, 0] = t * x * x + c; m[0, 1] = t * x * y - s * z; m[0, 2] = t * x * z + s * y;
            m[1, 0] = t * x * y + s * z; m[1, 1] = t * y * y + c; m[1, 2] = t * y * z - s * x;
            m[2, 0] = t * x * z - s * y; m[2, 1] = t * y * z + s * x; m[2, 2] = t * z * z + c;
            return m;
        }

        private static double[] ToRotationVector(double[,] m)
        {
            double angle = Math.Acos(Math.Max(-1, Math.Min(1, (m[0, 0] + m[1, 1] + m[2, 2] - 1) / 2)));
            if (angle < 1e-12)
            {
                return new double[3];
            }
            double[] axis;
            if (Math.PI - angle < 1e-6)
            {
                // Near half a turn the axis is read from the diagonal.
                axis = new[] { Math.Sqrt(Math.Max(0, (m[0, 0] + 1) / 2)), Math.Sqrt(Math.Max(0, (m[1, 1] + 1) / 2)), Math.Sqrt(Math.Max(0, (m[2, 2] + 1) / 2)) };
                if (m[0, 1] < 0) axis[1] = -axis[1];
                if (m[0, 2] < 0) axis[2] = -axis[2];
                if (axis[0] == 0 && m[1, 2] < 0) axis[2] = -axis[2];
            }
            else
            {
                double s = 2 * Math.Sin(angle);
                axis = new[] { (m[2, 1] - m[1, 2]) / s, (m[0, 2] - m[2, 0]) / s, (m[1, 0] - m[0, 1]) / s };
            }
            return axis.Select(a => a * angle).ToArray();
        }

        private static double[,] Multiply(double[,] a, double[,] b)
        {
            double[,] r = new double[3, 3];
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    r[i, j] = a[i, 0] * b[0, j] + a[i, 1] * b[1, j] + a[i, 2] * b[2, j];
            return r;
        }
        #endregion
    }
}
